namespace FeedSync.Raven
{
    /// <summary>
    /// Settings for <see cref="Repository{T}"/>; adds nothing to the base.
    /// </summary>
    public class Configuration : ConfigurationBase
    {
    }
}

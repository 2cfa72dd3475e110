namespace FeedSync
{
    /// <summary>
    /// A typed clone, so callers get T back without the cast that System.ICloneable needs.
    /// </summary>
    public interface ICloneable<T>
    {
        T Clone();
    }
}

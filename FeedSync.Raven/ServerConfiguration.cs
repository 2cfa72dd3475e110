/*
 * Server-store settings, adding nothing to the shared base options.
 */
namespace FeedSync.Raven
{
    public class ServerConfiguration : ConfigurationBase
    {
    }
}

/*
 * Embedded-store settings that add the author name stamped on Sync records the repository creates.
 */
namespace FeedSync.Raven
{
    using System.Security.Principal;

    public class EmbeddedConfiguration : ConfigurationBase
    {
        public EmbeddedConfiguration()
        {
            this.DeviceAuthor = WindowsIdentity.GetCurrent().Name;
        }

        public string DeviceAuthor { get; set; }
    }
}

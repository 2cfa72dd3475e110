/*
 * Settings shared by repository configurations: the etag to read changes from, and index wait.
 */
namespace FeedSync.Raven
{
    using System;

    public abstract class ConfigurationBase
    {
        public ConfigurationBase()
        {
            // Index waits are unbounded by default.
            this.MaxIndexWait = TimeSpan.MaxValue;
        }

        public string LastEtag { get; set; }

        public TimeSpan MaxIndexWait { get; set; }
    }
}

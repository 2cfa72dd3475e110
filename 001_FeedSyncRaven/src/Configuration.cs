namespace FeedSync.Raven
{
    using System;

    public class Configuration
    {
        public Configuration()
        {
            // By default, index waits never time out.
            MaxIndexWait = TimeSpan.MaxValue;
        }

        /// <summary>
        /// Null or empty means changes are read from the beginning.
        /// </summary>
        public string LastEtag { get; set; }

        /// <summary>
        /// Maximum amount of time we can wait for updates to be included in the index.
        /// </summary>
        public TimeSpan MaxIndexWait { get; set; }
    }
}

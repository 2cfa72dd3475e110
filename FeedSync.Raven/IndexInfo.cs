namespace FeedSync.Raven
{
    using global::Raven.Database.Indexing;
    using System.Collections.Generic;
    
    /// <summary>
    /// Provides information about a RavenDB index to create.
    /// </summary>
    internal class IndexInfo
    {
        public IndexInfo()
        {
            // Starts with an empty map so callers can add entries without a null check.
            Indexes = new Dictionary<string, FieldIndexing>();
        }

        public string Name { get; set; }

        public string Map { get; set; }

        public IDictionary<string, FieldIndexing> Indexes { get; set; }
    }
}

/*
 * Adapts an embedded DocumentStore to IStoreActions, answering identity-property lookups from the
 * store's conventions and registering indexes through its database commands.
 */
namespace FeedSync.Raven
{
    using System;
    using System.Reflection;
    using global::Raven.Client.Document;
    using global::Raven.Database.Indexing;

    internal partial class EmbeddedStoreActions : IStoreActions
    {
        private readonly DocumentStore store;

        public EmbeddedStoreActions(DocumentStore store)
        {
            this.store = store;
        }

        public PropertyInfo GetIdentityProperty(Type type)
        {
            return this.store.Conventions.GetIdentityProperty(type);
        }

        public void PutIndex(IndexInfo index)
        {
            // Only the map is sent, and the final true overwrites any existing index with the same
            // name.
            this.store.DatabaseCommands.PutIndex(index.Name, new IndexDefinition { Map = index.Map }, true);
        }
    }
}

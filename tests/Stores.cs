/*
 * Holds the shared setup for both test classes: the Item payload type, stores opened with a chosen
 * bundle, ready-made received and conflicted Sync<Item> values, and local session writes. It also
 * reads back etags, raw metadata and payloads linked by sync id. Each write helper opens its own
 * session and saves it before returning, so the bundle's effects are visible to the next call.
 */
namespace FeedSync.Raven.Tests
{
    using System;
    using System.Linq;
    using global::Raven.Client.Document;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The string Id is what ServerRepository accepts as a payload key.
    /// </summary>
    public class Item
    {
        public string Id { get; set; }

        public string Title { get; set; }
    }

    /// <summary>
    /// Opens stores with a bundle loaded the way the host loads it, and writes and reads as a
    /// local user of the store does.
    /// </summary>
    internal static class Stores
    {
        /// <summary>
        /// Passing null loads no bundle, so tests can write documents before any sync metadata
        /// exists. For example, "002" loads FeedSync.Raven.Bundle002.
        /// </summary>
        public static DocumentStore Open(string bundle)
        {
            var store = new DocumentStore { Url = "http://localhost:8080", DataDirectory = "Data" };
            if (bundle != null)
            {
                store.DocumentDatabase.LoadPlugins("FeedSync.Raven.Bundle" + bundle);
            }

            return store;
        }

        public static Sync<Item> Received(string id, string title)
        {
            // Each call stamps a new record as created by "remote" at the current time.
            return Sync<Item>.Create(id, "remote", DateTimeOffset.UtcNow, new Item { Title = title });
        }

        /// <summary>
        /// The conflicting version shares the id, so the record has exactly one entry in Conflicts.
        /// </summary>
        public static Sync<Item> Conflicted(string id)
        {
            var sync = Received(id, "x");
            sync.Conflicts.Add(Received(id, "y"));
            return sync;
        }

        /// <summary>
        /// Stores a new item locally and returns its metadata after the save.
        /// </summary>
        public static SyncMetadata Put(DocumentStore store, Item item)
        {
            using (var session = store.OpenSession())
            {
                session.Store(item);
                session.SaveChanges();
                // Metadata is read after SaveChanges, so it includes the SyncId the bundle wrote
                // during the save.
                return session.GetMetadataFor(item).AsSyncMetadata();
            }
        }

        public static SyncMetadata Edit(DocumentStore store, string id, string title)
        {
            using (var session = store.OpenSession())
            {
                // Load, the title change and the save happen in one session, so the change is
                // tracked and written as an update.
                var item = session.Load<Item>(id);
                item.Title = title;
                session.SaveChanges();
                return session.GetMetadataFor(item).AsSyncMetadata();
            }
        }

        public static void Delete(DocumentStore store, string id)
        {
            using (var session = store.OpenSession())
            {
                session.Delete(session.Load<Item>(id));
                session.SaveChanges();
            }
        }

        public static string Etag(DocumentStore store, string id)
        {
            // Reads the etag as a string from the raw document. Tests use it for
            // Configuration.LastEtag and for etag-bounded queries.
            return store.DocumentDatabase.Get(id, null).Metadata.Value<string>("@etag");
        }

        /// <summary>
        /// The payload documents linked to a sync id.
        /// </summary>
        public static Item[] Linked(DocumentStore store, string syncId)
        {
            // Uses the same index and where clause that SyncStore builds for lookup by sync id.
            var query = new SyncStore<Item>().QueryDocumentBySyncId(syncId);
            using (var session = store.OpenSession())
            {
                return session.LuceneQuery<Item>(query.IndexName).Where(query.WhereClause).ToArray();
            }
        }

        public static JObject Metadata(DocumentStore store, string id)
        {
            // Returns the raw metadata of a document read straight from the database.
            return store.DocumentDatabase.Get(id, null).Metadata;
        }
    }
}

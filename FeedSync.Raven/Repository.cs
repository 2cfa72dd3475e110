namespace FeedSync.Raven
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using global::Raven.Client;
    using global::Raven.Client.Document;
    using global::Raven.Client.Linq;
    using Newtonsoft.Json.Linq;

    #endregion
    
    /// <summary>
    /// A RavenDB based feed and sync repository.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class Repository<T> : IRepository<T>
    {
        #region Fields

        /// <summary>
        /// Holds the store, the sync store with its index queries, the configuration and the
        /// compiled accessors for the identity property of T.
        /// </summary>
        readonly RepositoryStrategy<T, Configuration> strategy;

        #endregion

        #region Public Constructor

        /// <summary>
        /// Initializes an instance of the repository
        /// </summary>
        /// <exception cref="ArgumentNullException">If <paramref name="store"/> is <see langword="null" />.</exception>
        public Repository(DocumentStore store, Configuration configuration = null)
        {
            // Throws ArgumentNullException before anything touches the store.
            Guard.NotNull(() => store, store);

            Store = store;
            strategy = new RepositoryStrategy<T, Configuration>(new ServerStoreActions(store), configuration);
            
            // Indexes are created on every construction, so every lookup below can name its index
            // without checking that it exists.
            strategy.CreateIndexes();
        }

        #endregion
        
        #region Public Properties

        /// <summary>
        /// Gets the store.
        /// </summary>
        /// <value>The  store.</value>
        public DocumentStore Store { get; private set; }

        /// <summary>
        /// Gets the configuration used by the repository.
        /// </summary>
        /// <value>The configuration.</value>
        public Configuration Configuration
        {
            get { return strategy.Configuration; }
        }

        #endregion
        
        #region Public Methods and Operators
        
        /// <summary>
        /// Adds the specified value.
        /// </summary>
        public void Add(Sync<T> value)
        {
            // The sync record and the payload document are saved through the same session.
            using (var session = Store.OpenSession())
            {
                session.Store(value);

                if (!value.HasConflicts)
                {
                    // The payload is cloned through JSON so that clearing its id does not change
                    // the object held by the sync record.
                    var payload = strategy.DeepClone(value.Payload);

                    // A null id lets the store assign a new document id, so the payload never
                    // takes the id of the sync record.
                    strategy.SetDocumentId(payload, null);

                    StorePayload(session, payload, value.Id);
                }

                session.SaveChanges();
            }
        }

        /// <summary>
        /// Updates the specified value.
        /// </summary>
        public void Update(Sync<T> value, bool resolveConflicts = false)
        {
            // The sync record is saved first and on its own; the payload lookup below runs after
            // this save.
            using (var session = Store.OpenSession())
            {
                session.Store(value);
                session.SaveChanges();

                if (!value.HasConflicts)
                {
                    var query = strategy.SyncStore.QueryDocumentBySyncId(value.Id);

                    // This query may miss a document whose index entry is stale; the retry in
                    // ProcessPayloadUpdate covers that case.
                    T payload = session.LuceneQuery<T>(query.IndexName)
                        .Where(query.WhereClause)
                        .FirstOrDefault();

                    ProcessPayloadUpdate(session, value, query, payload, retryIfNull: true);
                }
            }
        }

        /// <summary>
        /// Applies a sync update to the linked document: deletes it, overwrites it, or stores a new
        /// one if it cannot be found even after waiting for the index.
        /// </summary>
        void ProcessPayloadUpdate(IDocumentSession session, Sync<T> value, QueryInfo query, T payload, bool retryIfNull)
        {
            if (payload != null)
            {
                if (value.Deleted)
                {
                    // The sync id and the update flag are set before the delete, so the delete is
                    // marked as coming from sync.
                    var syncMetadata = session.GetMetadataFor(payload).AsSyncMetadata();
                    syncMetadata.SyncId = value.Id;
                    syncMetadata.IsSyncUpdate = true;

                    session.Delete(payload);
                    session.SaveChanges();
                }
                else
                {
                    var updatedDocument = strategy.DeepClone(value.Payload);

                    // The clone keeps the id of the existing document, so storing it overwrites
                    // that document instead of adding a new one.
                    strategy.SetDocumentId(updatedDocument, strategy.GetDocumentId(payload));

                    // A second session is used, likely because the first session already tracks
                    // the old instance under the same id.
                    using (var documentSession = Store.OpenSession())
                    {
                        documentSession.Store(updatedDocument);
                        var srcMetadata = session.GetMetadataFor(payload).AsSyncMetadata();
                        var targetMetadata = documentSession.GetMetadataFor(updatedDocument).AsSyncMetadata();
                        // Only the sync id and the update flag are copied; other metadata of the
                        // old document is not carried over.
                        srcMetadata.CopyTo(targetMetadata);
                        targetMetadata.IsSyncUpdate = true;
                        documentSession.SaveChanges();
                    }
                }
            }
            else if (payload == null)
            {
                // The second call passes retryIfNull false, so there is at most one wait-and-retry
                // and the recursion always ends.
                if (retryIfNull)
                {
                    // Likelly that the document can't be found because it was just updated. Retry again without retrying.
                    payload = session.LuceneQuery<T>(query.IndexName)
                        .WaitForNonStaleResultsAsOfNow(this.Configuration.MaxIndexWait)
                        .Where(query.WhereClause)
                        .FirstOrDefault();
                    ProcessPayloadUpdate(session, value, query, payload, retryIfNull: false);
                }
                else if (!value.Deleted)
                {
                    // The document really won't be found, just store it, unless the item was deleted.
                    // It has no SyncId, so subsequent updates will register as a conflict.

                    payload = strategy.DeepClone(value.Payload);
                    strategy.SetDocumentId(payload, null);
                    StorePayload(session, payload, value.Id);
                }
            }
        }

        /// <summary>
        /// Gets the value with specified identifier.
        /// </summary>
        public Sync<T> Get(string id)
        {
            // Returns whatever Load returns for a missing id.
            using (var session = Store.OpenSession())
            {
                return session.Load<Sync<T>>(id);
            }
        }

        /// <summary>
        /// Gets all changes since last processed sequence.
        /// </summary>
        public IEnumerable<Sync<T>> GetChanges()
        {
            // The query is run before the session is disposed, so the caller gets the records as
            // they are now.
            using (var session = Store.OpenSession())
            {
                // Processes RavenDB documents that have no sync metadata so they can be processed.
                ProcessOldDocsWithoutSync();

                // With no LastEtag, QueryChanges produces an empty where clause, so the query
                // covers every sync record.
                var query = strategy.SyncStore.QueryChanges(strategy.Configuration.LastEtag);

                return session.LuceneQuery<Sync<T>>(query.IndexName)
                    .Where(query.WhereClause)
                    .ToList();
            }
        }

        /// <summary>
        /// Gets all items with conflicts.
        /// </summary>
        public IEnumerable<Sync<T>> GetConflicts()
        {
            using (var session = Store.OpenSession())
            {
                var query = strategy.SyncStore.QueryConflicts();

                return session.LuceneQuery<Sync<T>>(query.IndexName)
                    .Where(query.WhereClause)
                    .ToList();
            }
        }

        /// <summary>
        /// Merges changes from a remote node with this instance.
        /// </summary>
        /// <param name="items"></param>
        /// <returns>Returns list of items that failed.</returns>
        public IList<Sync<T>> Merge(IEnumerable<Sync<T>> items)
        {
            // Always throws; callers should check SupportsMerge first.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns <c>true</c> if this repository supports merge.
        /// </summary>
        public bool SupportsMerge
        {
            get { return false; }
        }

        /// <summary>
        /// Returns the Url of the underlying data store.
        /// </summary>
        public override string ToString()
        {
            return Store.Url;
        }

        #endregion

        #region Utility methods

        /// <summary>
        /// Marks documents that have no sync id and come after LastEtag, setting their update flag
        /// to false.
        /// </summary>
        void ProcessOldDocsWithoutSync()
        {
            using (var session = Store.OpenSession())
            {
                var query = strategy.SyncStore.QueryDocumentsWithoutSync(strategy.Configuration.LastEtag);

                // Waits for the index to catch up, up to MaxIndexWait, so that recently written
                // documents are included.
                var docsWithoutSync = session.LuceneQuery<T>(query.IndexName)
                    .WaitForNonStaleResultsAsOfNow(strategy.Configuration.MaxIndexWait)
                    .Where(query.WhereClause);

                foreach (var document in docsWithoutSync)
                {
                    var syncMetadata = session.GetMetadataFor(document)
                        .AsSyncMetadata();
                    syncMetadata.IsSyncUpdate = false;
                }

                session.SaveChanges();
            }
        }

        /// <summary>
        /// Stores the payload tagged with the sync id and marked as a sync update, then saves the
        /// session.
        /// </summary>
        void StorePayload(IDocumentSession session, T payload, string syncId)
        {
            session.Store(payload);

            var syncMetadata = session.GetMetadataFor(payload).AsSyncMetadata();
            syncMetadata.SyncId = syncId;
            syncMetadata.IsSyncUpdate = true;
            
            session.SaveChanges();
        }
        
        #endregion
    }
}

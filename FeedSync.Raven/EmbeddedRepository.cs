/*
 * Keeps Sync<T> records and their payload documents in step inside an embedded RavenDB store. Add
 * and Update write a Sync and, unless it has conflicts, create, replace or delete the linked
 * payload document. The link is a sync id kept in the payload's metadata. GetChanges walks
 * payloads changed since the configured etag, creating or refreshing their Sync records through
 * GetSync, then appends Sync records for deletes. Index names and where clauses come from the
 * strategy's SyncStore, and the strategy's CreateIndexes is called once in the constructor.
 */
namespace FeedSync.Raven
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using global::Raven.Client;
    using global::Raven.Client.Document;
    using global::Raven.Database.Indexing;

    public class EmbeddedRepository<T> : IRepository<T>
    {
        private RepositoryStrategy<T, EmbeddedConfiguration> strategy;

        public EmbeddedRepository(DocumentStore store, EmbeddedConfiguration configuration = null)
        {
            Guard.NotNull(() => store);

            this.Store = store;

            this.strategy = new RepositoryStrategy<T, EmbeddedConfiguration>(new EmbeddedStoreActions(store), configuration);
            // Indexes are registered here, before any method of this repository queries them.
            this.strategy.CreateIndexes();
        }

        public DocumentStore Store { get; private set; }

        public EmbeddedConfiguration Configuration
        {
            get { return this.strategy.Configuration; }
        }

        /// <summary>
        /// Saves the Sync and, when it has no conflicts, also saves a fresh payload copy linked to
        /// it by sync id.
        /// </summary>
        public void Add(Sync<T> value)
        {
            using (var session = this.Store.OpenSession())
            {
                session.Store(value);

                // Do not create a document for the payload if this sync contains conflicts
                // Client logic should attempt to resolve the conflict or not synchronise until
                // the conflict is resolved.
                if (!value.HasConflicts)
                {
                    // A clone is stored so the session does not track the caller's Payload object,
                    // and its id is cleared so the store assigns a new one.
                    var payload = this.strategy.DeepClone(value.Payload);

                    this.strategy.SetDocumentId(payload, null);
                    this.StorePayload(session, payload, value.Id);
                }

                // StorePayload has already saved once; when the Sync has conflicts, this save is
                // the only one.
                session.SaveChanges();
            }
        }

        /// <summary>
        /// The Sync is committed first, apart from the payload step; ProcessPayloadUpdate then
        /// replaces, deletes or creates the payload linked by Sync id.
        /// </summary>
        public void Update(Sync<T> value, bool resolveConflicts = false)
        {
            using (var session = this.Store.OpenSession())
            {
                session.Store(value);
                session.SaveChanges();

                // Do not attempt to merge changes if this sync contains conflicts, also do not
                // create a document - Client logic should attempt to resolve the conflict.
                if (!value.HasConflicts)
                {
                    var payloadQuery = this.strategy.SyncStore.QueryDocumentBySyncId(value.Id);
                    // This first lookup does not wait for the index, so a recently linked payload
                    // may be missed; ProcessPayloadUpdate retries once with a wait.
                    var payload = session.LuceneQuery<T>(payloadQuery.IndexName).Where(payloadQuery.WhereClause).FirstOrDefault();

                    this.ProcessPayloadUpdate(session, value, payloadQuery, payload, retryIfNull: true);
                }
            }
        }

        /// <summary>
        /// Handles four cases: found and deleted, the payload is tagged with the Sync id and
        /// deleted; found and live, it is overwritten; missing on the first try, the query is
        /// repeated, waiting up to MaxIndexWait; missing after the wait, a new payload is created
        /// unless the Sync is deleted.
        /// </summary>
        private void ProcessPayloadUpdate(IDocumentSession session, Sync<T> value, QueryInfo query, T payload, bool retryIfNull)
        {
            if (payload != null)
            {
                // Update the document with the sync information
                if (value.Deleted)
                {
                    var metadata = session.GetMetadataFor(payload).AsSyncMetadata();
                    metadata.SyncId = value.Id;
                    metadata.IsSyncUpdate = true;

                    // The metadata changes and the delete go out in the same SaveChanges.
                    session.Delete(payload);
                    session.SaveChanges();
                }
                else
                {
                    // Create a new instance or RavenDB will update the payload and also the conflict document
                    var newPayload = this.strategy.DeepClone(value.Payload);
                    // The clone takes the existing document's id, so saving it overwrites that
                    // document rather than adding one.
                    this.strategy.SetDocumentId(newPayload, this.strategy.GetDocumentId(payload));
                    // A separate session is used because the first one already tracks the loaded
                    // payload under that id.
                    using (var secondSession = this.Store.OpenSession())
                    {
                        secondSession.Store(newPayload);

                        var originalMetadata = session.GetMetadataFor(payload).AsSyncMetadata();
                        var metadata = secondSession.GetMetadataFor(newPayload).AsSyncMetadata();

                        // This keeps the original document's sync metadata on the overwritten
                        // document before the flag is set.
                        originalMetadata.CopyTo(metadata);
                        metadata.IsSyncUpdate = true;

                        secondSession.SaveChanges();
                    }
                }
            }
            else
            {
                if (retryIfNull)
                {
                    // With MaxIndexWait at its default TimeSpan.MaxValue, this waits with no
                    // practical limit for the index to catch up with writes made up to now.
                    payload = session.LuceneQuery<T>(query.IndexName)
                        .WaitForNonStaleResultsAsOfNow(this.Configuration.MaxIndexWait)
                        .Where(query.WhereClause)
                        .FirstOrDefault();

                    // Passing retryIfNull false stops the recursion after this second attempt.
                    this.ProcessPayloadUpdate(session, value, query, payload, retryIfNull: false);
                }
                else if (!value.Deleted)
                {
                    // Reached only when the payload is still missing and the Sync is not deleted;
                    // a deleted Sync without a payload needs no further write.
                    payload = this.strategy.DeepClone(value.Payload);
                    this.strategy.SetDocumentId(payload, null);
                    this.StorePayload(session, payload, value.Id);
                }
            }
        }

        /// <summary>
        /// Loads a Sync by document id, or returns null when none exists; the session closes before
        /// returning, so the result is no longer tracked.
        /// </summary>
        public Sync<T> Get(string id)
        {
            using (var session = this.Store.OpenSession())
            {
                return session.Load<Sync<T>>(id);
            }
        }

        /// <summary>
        /// Returns Sync records for payloads changed since LastEtag, followed by delete Syncs since
        /// LastEtag; payloads whose Sync fails to load are dropped, and LastEtag is read but not
        /// changed here.
        /// </summary>
        public IEnumerable<Sync<T>> GetChanges()
        {
            using (var session = this.Store.OpenSession())
            {
                var changesQuery = this.strategy.SyncStore.GetChangesQuery(this.strategy.Configuration.LastEtag);
                // The queries run, and payloads get their Sync records, before this session is
                // disposed.
                var changes = session.LuceneQuery<T>(changesQuery.IndexName)
                    .Where(changesQuery.WhereClause)
                    .Select(payload => this.GetSync(session, payload))
                    .Where(sync => sync != null);

                var deletesQuery = this.strategy.SyncStore.GetDeletesQuery(this.strategy.Configuration.LastEtag);
                var deletes = session.LuceneQuery<Sync<T>>(deletesQuery.IndexName)
                    .Where(deletesQuery.WhereClause);

                return changes.Concat(deletes).ToList();
            }
        }

        /// <summary>
        /// Lists the Sync records matched by the conflicts query, materialised before the session
        /// closes.
        /// </summary>
        public IEnumerable<Sync<T>> GetConflicts()
        {
            using (var session = this.Store.OpenSession())
            {
                var conflictsQuery = this.strategy.SyncStore.QueryConflicts();
                return session.LuceneQuery<Sync<T>>(conflictsQuery.IndexName)
                    .Where(conflictsQuery.WhereClause)
                    .ToList();
            }
        }

        public IList<Sync<T>> Merge(IEnumerable<Sync<T>> items)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Merge always throws, and this reports false so callers can check before calling it.
        /// </summary>
        public bool SupportsMerge
        {
            get { return false; }
        }

        /// <summary>
        /// Identifies the repository by the embedded store's data directory.
        /// </summary>
        public override string ToString()
        {
            return this.Store.DataDirectory;
        }

        /// <summary>
        /// Returns the Sync for a changed payload: it creates one if the payload has no sync id
        /// yet, or records a new version if the payload's document version differs from the version
        /// last synced.
        /// </summary>
        private Sync<T> GetSync(IDocumentSession session, T payload)
        {
            var metadata = session.GetMetadataFor(payload).AsSyncMetadata();
            if (!metadata.HasSyncId)
            {
                // New Syncs get a random GUID id, the configured DeviceAuthor and the current UTC
                // time.
                var sync = Sync<T>.Create(Guid.NewGuid().ToString(), this.strategy.Configuration.DeviceAuthor, DateTime.UtcNow, payload);
                session.Store(sync);

                // Once the payload's metadata is linked to the new id, later calls take the other
                // branch.
                metadata.SyncId = sync.Id;
                metadata.IsSyncUpdate = true;
                session.SaveChanges();

                return sync;
            }
            else
            {
                var sync = session.Load<Sync<T>>(metadata.SyncId);
                // Equal versions mean the payload has not changed since its Sync was written, so
                // the stored Sync is returned unchanged.
                if (metadata.SyncVersion != metadata.DocumentVersion)
                {
                    sync = Sync.Update(sync, this.strategy.Configuration.DeviceAuthor, DateTime.UtcNow, false);
                    sync.Payload = payload;

                    metadata.IsSyncUpdate = true;
                    // The updated Sync is written through its own session, while this session's
                    // SaveChanges persists the payload's metadata flag.
                    this.StoreSync(sync);
                    session.SaveChanges();
                }

                return sync;
            }
        }

        /// <summary>
        /// Store the payload in the sync indicating that the changes have been synchronised.
        /// </summary>
        private void StorePayload(IDocumentSession session, T payload, string syncId)
        {
            // GetMetadataFor works only on entities the session tracks, so Store must come first.
            session.Store(payload);

            var metadata = session.GetMetadataFor(payload).AsSyncMetadata();
            metadata.SyncId = syncId;
            metadata.IsSyncUpdate = true;

            // Saves everything pending in the session, including a Sync that Add stored before
            // calling here.
            session.SaveChanges();
        }

        /// <summary>
        /// Writes a Sync in a fresh session, kept apart from the caller's session and its tracked
        /// objects.
        /// </summary>
        private void StoreSync(Sync<T> sync)
        {
            using (var session = this.Store.OpenSession())
            {
                session.Store(sync);
                session.SaveChanges();
            }
        }
    }
}

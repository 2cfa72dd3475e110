/*
 * Checks Repository<Item> against a store with the 002 bundle loaded: how Add and Update of
 * received records create, overwrite or remove the linked payload documents, what GetChanges
 * yields for local writes and for documents written before the bundle was loaded, and how the
 * SyncStore query builders resolve against the store. Each test writes either through the
 * repository or through a plain local session. It then reads back through the Stores helpers:
 * Linked finds payloads by sync id, while Etag and Metadata read raw documents.
 */
namespace FeedSync.Raven.Tests
{
    using System;
    using System.Linq;
    using Newtonsoft.Json.Linq;
    using Xunit;

    /// <summary>
    /// Repository with the 002 bundle loaded.
    /// </summary>
    public class RepositoryTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each fact, so Stores.Open runs once per test.
        /// </summary>
        private readonly global::Raven.Client.Document.DocumentStore store = Stores.Open("002");

        [Fact]
        public void AddAndUpdateKeepThePayloadInStepWithReceivedItems()
        {
            var repository = new Repository<Item>(this.store);
            var received = Stores.Received("s", "a");

            repository.Add(received);
            repository.Add(Stores.Conflicted("c"));
            // The payload key is taken before the update so the later assert can prove Update
            // overwrote that same document instead of adding a second one.
            var key = Stores.Linked(this.store, "s").Single().Id;
            var edited = received.Update("remote", DateTimeOffset.UtcNow);
            edited.Payload = new Item { Title = "b" };
            repository.Update(edited);
            // "n" was never added, so Update must create its payload from scratch.
            repository.Update(Stores.Received("n", "new"));

            Assert.Empty(Stores.Linked(this.store, "c"));
            Assert.Equal("b", Stores.Linked(this.store, "s").Single(i => i.Id == key).Title);
            // Two history entries: one from Sync.Create inside Received and one from the Update
            // call.
            Assert.Equal(2, repository.Get("s").History.Count);
            Assert.Equal("new", Stores.Linked(this.store, "n").Single().Title);

            repository.Update(edited.Delete("remote", DateTimeOffset.UtcNow));
            // "d" was never added and arrives already deleted, so Update leaves no payload behind.
            repository.Update(Stores.Received("d", "gone").Delete("remote", DateTimeOffset.UtcNow));

            Assert.Empty(Stores.Linked(this.store, "s"));
            Assert.Empty(Stores.Linked(this.store, "d"));
            Assert.True(repository.Get("s").Deleted);
        }

        [Fact]
        public void GetChangesGivesRecordsOfLocalWritesAndOlderDocumentsAfterTheLastEtag()
        {
            // The bundle is not loaded yet, so items/old is written with no sync metadata; the
            // plugins load only after that put.
            var old = Stores.Open(null);
            Stores.Put(old, new Item { Id = "items/old", Title = "old" });
            old.DocumentDatabase.LoadPlugins("FeedSync.Raven.Bundle002");
            var repository = new Repository<Item>(old);
            var syncId = Stores.Put(old, new Item { Id = "items/1", Title = "one" }).SyncId;

            var first = repository.GetChanges().ToList();
            // The last change is the record for items/old (its id equals that document's SyncId,
            // see the assert below), so only writes made after this point count as changes.
            repository.Configuration.LastEtag = Stores.Etag(old, first.Last().Id);
            Stores.Edit(old, "items/1", "edited");
            Stores.Delete(old, "items/1");
            var next = repository.GetChanges().Single();

            Assert.Equal(new[] { "one", "old" }, first.Select(s => s.Payload.Title));
            // Yielding items/old as a change wrote a SyncId into its metadata, and that SyncId is
            // the id of the record returned for it.
            Assert.Equal(first[1].Id, Stores.Metadata(old, "items/old").AsSyncMetadata().SyncId);
            Assert.Equal(syncId, next.Id);
            Assert.True(next.Deleted);
            Assert.Equal("edited", next.Payload.Title);
            // Three entries come from the put, the edit and the delete, and they are ordered
            // newest first.
            Assert.Equal(new[] { 3, 2, 1 }, next.History.Select(h => h.Sequence));
        }

        [Fact]
        public void GetConflictsMergeAndToString()
        {
            var repository = new Repository<Item>(this.store);
            repository.Add(Stores.Conflicted("c"));
            repository.Add(Stores.Received("s", "a"));

            Assert.Equal(new[] { "c" }, repository.GetConflicts().Select(s => s.Id));
            Assert.Equal("a", repository.Get("s").Payload.Title);
            // Merge throws even for an empty array.
            Assert.Throws<NotSupportedException>(() => repository.Merge(new Sync<Item>[0]));
            Assert.False(repository.SupportsMerge);
            Assert.Equal("http://localhost:8080", repository.ToString());
        }

        /// <summary>
        /// The session sets SyncId and Sequence itself before any record exists for the item, and
        /// the bundle has to build the record from them.
        /// </summary>
        [Fact]
        public void ALocalPutWithAMissingRecordWritesOneUnderItsSyncIdAndSequence()
        {
            using (var session = this.store.OpenSession())
            {
                var item = new Item { Title = "one" };
                session.Store(item);
                var metadata = session.GetMetadataFor(item).AsSyncMetadata();
                metadata.SyncId = "given";
                metadata.Sequence = 7;
                session.SaveChanges();
            }

            // The record is stored under the SyncId chosen above, "given". Its single history
            // entry keeps the sequence 7, and its Raven-Clr-Type names Sync<Item>.
            var record = this.store.DocumentDatabase.Get("given", null);
            Assert.Equal(7, record.ToSync().History.Single().Sequence);
            Assert.Equal(typeof(Sync<Item>).ToRavenClrType(), record.Metadata.Value<string>("Raven-Clr-Type"));
        }

        [Fact]
        public void SyncStoreQueriesFindWhatTheyName()
        {
            // A repository is constructed on each store before any query runs, and the instance is
            // discarded.
            new Repository<Item>(this.store);
            var syncStore = new SyncStore<Item>();
            var older = Stores.Open(null);
            // older has no bundle loaded, so items/old gets no sync metadata and must match
            // QueryDocumentsWithoutSync.
            new Repository<Item>(older);
            Stores.Put(older, new Item { Id = "items/old" });
            var metadata = Stores.Put(this.store, new Item { Id = "items/1" });
            using (var session = this.store.OpenSession())
            {
                // The conflicted record is stored directly through a session rather than through
                // the repository.
                session.Store(Stores.Conflicted("c"));
                session.SaveChanges();
            }

            // Runs a QueryInfo as a Lucene query on its index and where clause, and projects each
            // hit's "Id" property.
            Func<global::Raven.Client.Document.DocumentStore, QueryInfo, string[]> ids = (store, query) =>
            {
                using (var session = store.OpenSession())
                {
                    return session.LuceneQuery<JObject>(query.IndexName).Where(query.WhereClause).Select(d => d.Value<string>("Id")).ToArray();
                }
            };
            Assert.Equal(new[] { "items/1" }, ids(this.store, syncStore.QueryDocumentById("items/1")));
            Assert.Equal(new[] { "items/1" }, ids(this.store, syncStore.QueryDocumentBySyncId(metadata.SyncId)));
            // Without an etag, the query returns both record documents: the one keyed by items/1's
            // SyncId, then "c".
            Assert.Equal(new[] { metadata.SyncId, "c" }, ids(this.store, syncStore.QueryChanges()));
            // Passing the etag of items/1's record leaves only the later record "c".
            Assert.Equal(new[] { "c" }, ids(this.store, syncStore.QueryChanges(Stores.Etag(this.store, metadata.SyncId))));
            Assert.Equal(new[] { "c" }, ids(this.store, syncStore.QueryConflicts()));
            Assert.Equal(new[] { "items/old" }, ids(older, syncStore.QueryDocumentsWithoutSync()));
            // Nothing in older was written after items/old, so the etag-bounded query is empty.
            Assert.Empty(ids(older, syncStore.QueryDocumentsWithoutSync(Stores.Etag(older, "items/old"))));
        }
    }
}

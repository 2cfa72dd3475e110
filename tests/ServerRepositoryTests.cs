/*
 * Checks ServerRepository<Item> against a store with the 004 bundle loaded. The tests cover
 * constructor argument and Id checks, Add, Update and Get of records and their linked payloads,
 * GetChanges including deletes, and conflict lookup. They also cover how the bundle turns plain
 * local puts, edits and deletes into sync records keyed by SyncId. Keys under Raven/ and stored
 * Sync<Item> documents get no record. All writes and reads go through the Stores helpers or direct
 * session and DocumentDatabase calls.
 */
namespace FeedSync.Raven.Tests
{
    using System;
    using System.Linq;
    using Xunit;

    /// <summary>
    /// ServerRepository with the 004 bundle loaded.
    /// </summary>
    public class ServerRepositoryTests
    {
        private readonly global::Raven.Client.Document.DocumentStore store = Stores.Open("004");

        /// <summary>
        /// Has no Id property, and the constructor rejects it with NotSupportedException.
        /// </summary>
        public class NoId
        {
        }

        /// <summary>
        /// Has an int Id, which is also rejected, while Item's string Id is accepted.
        /// </summary>
        public class NumberId
        {
            public int Id { get; set; }
        }

        [Fact]
        public void ConstructionPutsIndexesAndChecksItsArguments()
        {
            new ServerRepository<Item>(this.store);

            // The query on the conflicts index returns nothing instead of failing, which shows the
            // constructor put that index.
            Assert.Empty(this.store.DatabaseCommands.Query(new SyncStore<Item>().QueryConflicts().IndexName, null));
            Assert.Equal("store", Assert.Throws<ArgumentNullException>(() => new ServerRepository<Item>(null)).ParamName);
            // Both calls throw as soon as the repository is constructed, before any document is
            // written.
            Assert.Throws<NotSupportedException>(() => new ServerRepository<NoId>(this.store));
            Assert.Throws<NotSupportedException>(() => new ServerRepository<NumberId>(this.store));
        }

        [Fact]
        public void AddStoresTheRecordAndALinkedPayloadUnlessItHasConflicts()
        {
            var repository = new ServerRepository<Item>(this.store);

            repository.Add(Stores.Received("s", "a"));
            repository.Add(Stores.Conflicted("c"));

            Assert.Equal("a", Stores.Linked(this.store, "s").Single().Title);
            Assert.Equal("a", repository.Get("s").Payload.Title);
            Assert.Empty(Stores.Linked(this.store, "c"));
            Assert.True(repository.Get("c").HasConflicts);
        }

        [Fact]
        public void UpdateOverwritesCreatesOrDeletesThePayload()
        {
            var repository = new ServerRepository<Item>(this.store);
            var received = Stores.Received("s", "a");
            repository.Add(received);
            var key = Stores.Linked(this.store, "s").Single().Id;

            var edited = received.Update("remote", DateTimeOffset.UtcNow);
            edited.Payload = new Item { Title = "b" };
            repository.Update(edited);
            repository.Update(Stores.Received("n", "new"));

            // Exactly one payload stays linked to "s", and it keeps the original key.
            Assert.Equal(new[] { key }, Stores.Linked(this.store, "s").Select(i => i.Id));
            Assert.Equal("b", Stores.Linked(this.store, "s").Single().Title);
            Assert.Equal(2, repository.Get("s").History.Count);
            Assert.Equal("new", Stores.Linked(this.store, "n").Single().Title);

            repository.Update(edited.Delete("remote", DateTimeOffset.UtcNow));
            repository.Update(Stores.Received("d", "gone").Delete("remote", DateTimeOffset.UtcNow));

            Assert.Empty(Stores.Linked(this.store, "s"));
            Assert.Empty(Stores.Linked(this.store, "d"));
            // Deleting the record also removes the payload document itself, not just its link.
            Assert.Null(this.store.DocumentDatabase.Get(key, null));
            Assert.True(repository.Get("s").Deleted);
        }

        [Fact]
        public void GetFindsARecordById()
        {
            var repository = new ServerRepository<Item>(this.store);
            repository.Add(Stores.Received("s", "a"));

            Assert.Equal("a", repository.Get("s").Payload.Title);
            Assert.Null(repository.Get("missing"));
        }

        [Fact]
        public void GetChangesGivesLocalWritesAndDeletesAfterTheLastEtag()
        {
            var old = Stores.Open(null);
            Stores.Put(old, new Item { Id = "items/old", Title = "old" });
            // items/old is put before the plugins load, so GetChanges has to pick it up as a
            // document with no sync metadata.
            old.DocumentDatabase.LoadPlugins("FeedSync.Raven.Bundle004");
            var repository = new ServerRepository<Item>(old);
            Stores.Put(old, new Item { Id = "items/1", Title = "one" });
            Stores.Put(old, new Item { Id = "items/2", Title = "two" });

            var first = repository.GetChanges().ToList();

            Assert.Equal(new[] { "old", "one", "two" }, first.Select(s => s.Payload.Title));
            // Yielding items/old wrote a SyncId into its metadata equal to the id of the record
            // returned for it.
            Assert.Equal(first[0].Id, Stores.Metadata(old, "items/old").AsSyncMetadata().SyncId);

            // Only the edit and the delete below come after this etag, so next holds exactly those
            // two.
            repository.Configuration.LastEtag = Stores.Etag(old, "items/old");
            Stores.Edit(old, "items/1", "edited");
            Stores.Delete(old, "items/2");

            var next = repository.GetChanges().ToList();

            Assert.Equal(new[] { "edited", "two" }, next.Select(s => s.Payload.Title));
            // Two history entries: the original put and the edit.
            Assert.Equal(2, next[0].History.Count);
            // The deleted record still carries its last payload, "two".
            Assert.True(next[1].Deleted);
        }

        [Fact]
        public void GetConflictsGivesOnlyItemsWithConflicts()
        {
            var repository = new ServerRepository<Item>(this.store);
            repository.Add(Stores.Conflicted("c"));
            repository.Add(Stores.Received("s", "a"));

            Assert.Equal(new[] { "c" }, repository.GetConflicts().Select(s => s.Id));
        }

        [Fact]
        public void MergeIsNotSupportedAndToStringGivesTheUrl()
        {
            var repository = new ServerRepository<Item>(this.store);

            Assert.Throws<NotSupportedException>(() => repository.Merge(new Sync<Item>[0]));
            Assert.False(repository.SupportsMerge);
            Assert.Equal("http://localhost:8080", repository.ToString());
        }

        [Fact]
        public void LocalPutsWriteTheRecordAndLocalDeletesMarkIt()
        {
            // A plain local put returns metadata in which the bundle has already written a SyncId.
            var syncId = Stores.Put(this.store, new Item { Id = "items/1", Title = "one" }).SyncId;
            Stores.Edit(this.store, "items/1", "edited");
            var updated = this.store.DocumentDatabase.Get(syncId, null).ToSync();

            Stores.Delete(this.store, "items/1");
            var deleted = this.store.DocumentDatabase.Get(syncId, null);

            // History is newest first: the edit has sequence 2 and the put has sequence 1.
            Assert.Equal(new[] { 2, 1 }, updated.History.Select(h => h.Sequence));
            // Through ToSync the payload is read as JSON, so Title comes from the JObject rather
            // than from an Item.
            Assert.Equal("edited", updated.Payload.Value<string>("Title"));
            Assert.True(deleted.ToSync().Deleted);
            Assert.Equal("edited", deleted.ToSync().Payload.Value<string>("Title"));
            // The record of a deleted document keeps the payload's CLR type under
            // FeedSync-DocumentClrType.
            Assert.Equal(typeof(Item).ToRavenClrType(), deleted.Metadata.Value<string>("FeedSync-DocumentClrType"));
        }

        [Fact]
        public void RavenKeysAndSyncRecordsGetNoRecord()
        {
            // A key under Raven/ gets no SyncId.
            Assert.False(Stores.Put(this.store, new Item { Id = "Raven/Item" }).HasSyncId);

            using (var session = this.store.OpenSession())
            {
                // Storing a Sync<Item> itself must not create a record for the record.
                var sync = Stores.Received("s", "a");
                session.Store(sync);
                session.SaveChanges();
                Assert.False(session.GetMetadataFor(sync).AsSyncMetadata().HasSyncId);
            }
        }
    }
}

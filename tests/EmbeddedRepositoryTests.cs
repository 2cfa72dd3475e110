namespace FeedSync.Raven.Tests
{
    using System;
    using System.Linq;
    using Xunit;

    /// <summary>
    /// EmbeddedRepository with the 003 bundle loaded.
    /// </summary>
    public class EmbeddedRepositoryTests
    {
        private readonly global::Raven.Client.Document.DocumentStore store = Stores.Open("003");

        [Fact]
        public void AddStoresTheRecordAndALinkedPayloadWithAlignedVersions()
        {
            var repository = new EmbeddedRepository<Item>(this.store);

            repository.Add(Stores.Received("s", "a"));
            // A conflicted item is stored as a record only; no payload is written for it, as the
            // assertion on "c" checks.
            repository.Add(Stores.Conflicted("c"));

            var payload = Stores.Linked(this.store, "s").Single();
            var metadata = Stores.Metadata(this.store, payload.Id).AsSyncMetadata();
            Assert.Equal("a", payload.Title);
            // Both versions are 1 after Add, because a sync write aligns DocumentVersion with
            // SyncVersion.
            Assert.Equal(1, metadata.DocumentVersion);
            Assert.Equal(1, metadata.SyncVersion);
            Assert.Empty(Stores.Linked(this.store, "c"));
            Assert.True(repository.Get("c").HasConflicts);
        }

        [Fact]
        public void UpdateOverwritesCreatesOrDeletesThePayload()
        {
            var repository = new EmbeddedRepository<Item>(this.store);
            var received = Stores.Received("s", "a");
            repository.Add(received);
            var key = Stores.Linked(this.store, "s").Single().Id;

            var edited = received.Update("remote", DateTimeOffset.UtcNow);
            edited.Payload = new Item { Title = "b" };
            repository.Update(edited);
            // Updating an id that has no record yet creates its payload.
            repository.Update(Stores.Received("n", "new"));

            // The existing payload keeps its first key through the update.
            Assert.Equal("b", Stores.Linked(this.store, "s").Single(i => i.Id == key).Title);
            Assert.Equal("new", Stores.Linked(this.store, "n").Single().Title);

            repository.Update(edited.Delete("remote", DateTimeOffset.UtcNow));
            // Deleting an item that was never stored leaves no payload either.
            repository.Update(Stores.Received("d", "gone").Delete("remote", DateTimeOffset.UtcNow));

            Assert.Empty(Stores.Linked(this.store, "s"));
            Assert.Empty(Stores.Linked(this.store, "d"));
        }

        [Fact]
        public void GetFindsARecordById()
        {
            var repository = new EmbeddedRepository<Item>(this.store);
            repository.Add(Stores.Received("s", "a"));

            Assert.Equal("a", repository.Get("s").Payload.Title);
        }

        [Fact]
        public void GetChangesGivesLocalDocumentsRecordsOnceAndDeletes()
        {
            var repository = new EmbeddedRepository<Item>(this.store);
            Stores.Put(this.store, new Item { Id = "items/1", Title = "one" });
            Stores.Put(this.store, new Item { Id = "items/2", Title = "two" });

            var created = repository.GetChanges().ToList();
            // LastEtag moves to the newest document, so the next call returns only changes made
            // after it.
            repository.Configuration.LastEtag = Stores.Etag(this.store, "items/2");
            Stores.Edit(this.store, "items/1", "edited");
            var updated = repository.GetChanges().ToList();
            // A second call with the same LastEtag gives the same record, still with two entries:
            // reading changes adds no history.
            var again = repository.GetChanges().ToList();
            Stores.Delete(this.store, "items/2");
            // items/1's etag now belongs to its edit, which came before the delete of items/2, so
            // only the delete is returned.
            repository.Configuration.LastEtag = Stores.Etag(this.store, "items/1");
            var deleted = repository.GetChanges().Single();

            Assert.Equal(new[] { "one", "two" }, created.Select(s => s.Payload.Title));
            // A local write outside a sync context is recorded under Environment.UserName.
            Assert.Equal(Environment.UserName, created[0].History.Single().By);
            Assert.Equal(new[] { 2, 1 }, updated.Single().History.Select(h => h.Sequence));
            Assert.Equal("edited", updated.Single().Payload.Title);
            Assert.Equal(2, again.Single().History.Count);
            Assert.Equal(created[1].Id, deleted.Id);
            Assert.True(deleted.Deleted);
        }

        [Fact]
        public void GetConflictsGivesOnlyItemsWithConflicts()
        {
            var repository = new EmbeddedRepository<Item>(this.store);
            repository.Add(Stores.Conflicted("c"));
            repository.Add(Stores.Received("s", "a"));

            Assert.Equal(new[] { "c" }, repository.GetConflicts().Select(s => s.Id));
        }

        [Fact]
        public void MergeIsNotSupportedAndToStringGivesTheDataDirectory()
        {
            var repository = new EmbeddedRepository<Item>(this.store);

            Assert.Throws<NotSupportedException>(() => repository.Merge(new Sync<Item>[0]));
            Assert.False(repository.SupportsMerge);
            // Stores.Open sets DataDirectory to "Data", and this repository's ToString returns it.
            Assert.Equal("Data", repository.ToString());
        }

        [Fact]
        public void LocalPutsCountVersionsAndSyncPutsAlignThem()
        {
            var repository = new EmbeddedRepository<Item>(this.store);
            repository.Add(Stores.Received("s", "a"));
            var key = Stores.Linked(this.store, "s").Single().Id;

            // A local edit raises DocumentVersion from 1 to 2 and leaves SyncVersion at 1.
            var local = Stores.Edit(this.store, key, "b");
            var localVersions = new[] { local.DocumentVersion, local.SyncVersion };
            SyncMetadata synced;
            using (var session = this.store.OpenSession())
            {
                var item = session.Load<Item>(key);
                synced = session.GetMetadataFor(item).AsSyncMetadata();
                // Saving with this flag makes the bundle align both versions at 3 and clear the
                // flag, as the metadata read back after the save shows.
                synced.IsSyncUpdate = true;
                session.SaveChanges();
            }

            Assert.Equal(new[] { 2, 1 }, localVersions);
            Assert.Equal(3, synced.DocumentVersion);
            Assert.Equal(3, synced.SyncVersion);
            Assert.False(synced.IsSyncUpdate);
        }

        [Fact]
        public void LocalDeletesMarkTheRecordOutsideASyncContextOnly()
        {
            var repository = new EmbeddedRepository<Item>(this.store);
            repository.Add(Stores.Received("s", "a"));
            repository.Add(Stores.Received("t", "b"));
            var first = Stores.Linked(this.store, "s").Single().Id;
            var second = Stores.Linked(this.store, "t").Single().Id;

            Stores.Delete(this.store, first);
            // Inside a SyncContext writes count as sync writes: the edit leaves DocumentVersion at
            // 1, and the delete does not mark "t" as deleted.
            using (SyncContext.Enter())
            {
                Assert.Equal(1, Stores.Edit(this.store, second, "c").DocumentVersion);
                Stores.Delete(this.store, second);
            }

            var record = this.store.DocumentDatabase.Get("s", null);
            Assert.True(record.ToSync().Deleted);
            // The deleted record keeps the last payload and the document's CLR type in
            // FeedSync-DocumentClrType.
            Assert.Equal("a", record.ToSync().Payload.Value<string>("Title"));
            Assert.Equal(typeof(Item).ToRavenClrType(), record.Metadata.Value<string>("FeedSync-DocumentClrType"));
            Assert.False(repository.Get("t").Deleted);
        }
    }
}

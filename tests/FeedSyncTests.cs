namespace FeedSync.Raven.Tests
{
    using System;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Xunit;

    public class FeedSyncTests
    {
        [Fact]
        public void UpdateAndDeleteAddANewestHistoryEntryToACopy()
        {
            var created = Sync<Item>.Create("1", "a", DateTimeOffset.UtcNow, new Item { Title = "t" });
            // DateTime converts implicitly to DateTimeOffset, so both forms are accepted.
            var updated = created.Update("b", DateTime.UtcNow);
            var deleted = Sync.Delete(updated, "c", DateTimeOffset.UtcNow);

            // Update works on a copy, so the created item keeps its single entry.
            Assert.Equal(new[] { 1 }, created.History.Select(h => h.Sequence));
            Assert.Equal(new[] { 2, 1 }, updated.History.Select(h => h.Sequence));
            Assert.Equal(new[] { "c", "b", "a" }, deleted.History.Select(h => h.By));
            Assert.Equal(3, deleted.History.First().Sequence);
            Assert.False(updated.Deleted);
            Assert.True(deleted.Deleted);
            // The payload is passed by reference through every copy.
            Assert.Same(created.Payload, deleted.Payload);
        }

        [Fact]
        public void OnlyResolvingConflictsDropsThem()
        {
            var sync = Sync<Item>.Create("1", "a", DateTimeOffset.UtcNow, new Item());
            sync.Conflicts.Add(Sync<Item>.Create("1", "b", DateTimeOffset.UtcNow, new Item()));

            // Update and Delete keep conflicts unless resolveConflicts is true, and the original
            // keeps them in every case.
            Assert.True(sync.Update("c", DateTimeOffset.UtcNow).HasConflicts);
            Assert.True(sync.Delete("c", DateTimeOffset.UtcNow).HasConflicts);
            Assert.False(sync.Update("c", DateTimeOffset.UtcNow, true).HasConflicts);
            Assert.True(sync.HasConflicts);
        }

        [Fact]
        public void JsonSyncKeepsItsTypeAndMetadataThroughUpdates()
        {
            var json = new JObject { { "Id", "1" }, { "History", new JArray() }, { "@metadata", new JObject { { "k", "v" } } } };
            // The @metadata object must survive Update by reference and be written back under
            // "@metadata".
            var sync = json.ToSync();

            var updated = (JsonSync)sync.Update("a", DateTimeOffset.UtcNow);

            Assert.Same(sync.Metadata, updated.Metadata);
            Assert.IsType<JsonSync>(sync.Clone());
            Assert.Equal("v", JObject.FromObject(updated)["@metadata"].Value<string>("k"));
        }

        [Fact]
        public void SyncRoundTripsThroughJsonWithItsConflictsFlag()
        {
            var sync = Sync<Item>.Create("1", "a", DateTimeOffset.UtcNow, new Item { Title = "t" }).Update("b", DateTimeOffset.UtcNow);
            sync.Conflicts.Add(Sync<Item>.Create("1", "c", DateTimeOffset.UtcNow, new Item()));

            var json = JObject.FromObject(sync);
            var back = json.ToObject<Sync<Item>>();

            // HasConflicts is written out but has no setter; on the way back it is computed from
            // the deserialized Conflicts list.
            Assert.True(json.Value<bool>("HasConflicts"));
            Assert.True(back.HasConflicts);
            Assert.Equal("t", back.Payload.Title);
            // History order, newest first, survives the round trip.
            Assert.Equal(new[] { 2, 1 }, back.History.Select(h => h.Sequence));
        }
    }
}

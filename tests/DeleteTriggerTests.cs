namespace FeedSync.Raven.Tests
{
    using System;
    using System.Linq;
    using System.Security.Principal;
    using System.Threading;
    using global::Raven.Client.Document;
    using Xunit;

    /// <summary>
    /// The delete triggers of the three bundles.
    /// </summary>
    public class DeleteTriggerTests
    {
        /// <summary>
        /// Stores "items/1" linked to sync id "s" as a sync write does, so that no bundle writes a
        /// record for it; the record itself is stored only when asked for.
        /// </summary>
        private static DocumentStore Linked(string bundle, bool withRecord)
        {
            var store = Stores.Open(bundle);
            using (var session = store.OpenSession())
            {
                if (withRecord)
                {
                    session.Store(Stores.Received("s", "a"));
                }

                var item = new Item { Id = "items/1", Title = "a" };
                session.Store(item);
                var metadata = session.GetMetadataFor(item).AsSyncMetadata();
                metadata.SyncId = "s";
                // Flagging the write as a sync update keeps the bundle from writing its own
                // record, so whether "s" exists depends on withRecord alone.
                metadata.IsSyncUpdate = true;
                session.SaveChanges();
            }

            return store;
        }

        [Theory]
        [InlineData("002")]
        [InlineData("003")]
        [InlineData("004")]
        public void ALocalDeleteWhoseRecordIsGoneStillDeletesTheDocument(string bundle)
        {
            // With no record to mark, the delete must still go through; afterwards neither the
            // document nor a record under "s" exists.
            var store = Linked(bundle, false);

            Stores.Delete(store, "items/1");

            Assert.Null(store.DocumentDatabase.Get("items/1", null));
            Assert.Null(store.DocumentDatabase.Get("s", null));
        }

        [Theory]
        [InlineData("002")]
        [InlineData("003")]
        [InlineData("004")]
        public void AnAnonymousLocalDeleteIsRecordedUnderTheMachineName(string bundle)
        {
            var store = Linked(bundle, true);
            var principal = Thread.CurrentPrincipal;
            // An empty identity name makes the principal anonymous, and the bundle then records
            // the delete under Environment.MachineName.
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(""), new string[0]);
            try
            {
                Stores.Delete(store, "items/1");
            }
            finally
            {
                // Restored in finally, so a failing delete does not leave the thread anonymous for
                // later tests.
                Thread.CurrentPrincipal = principal;
            }

            var record = store.DocumentDatabase.Get("s", null).ToSync();
            Assert.True(record.Deleted);
            // History is newest first, so First() is the delete's entry.
            Assert.Equal(Environment.MachineName, record.History.First().By);
        }
    }
}

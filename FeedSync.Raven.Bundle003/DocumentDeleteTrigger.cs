/*
 * Marks a document's linked sync record as deleted when the document is removed. OnDelete runs
 * before the delete and saves the current document in a per-thread slot, skipping keys that start
 * with "Raven" and sync records themselves. AfterDelete reads that slot, which relies on OnDelete
 * having run first on the same thread. If the saved document's sync metadata has a sync id,
 * AfterDelete loads that record inside a SyncContext. It then stamps a delete with author and UTC
 * time, stores the removed document's data as payload, and writes the record back in the same
 * transaction.
 */
using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using Raven.Database;
using Raven.Database.Plugins;

namespace FeedSync.Raven
{
    public class DocumentDeleteTrigger : AbstractDeleteTrigger
    {
        /// <summary>
        /// Thread-local, so deletes running on different threads each keep their own saved document
        /// between OnDelete and AfterDelete.
        /// </summary>
        private ThreadLocal<JsonDocument> deletedDocument = new ThreadLocal<JsonDocument>();

        public override void AfterDelete(string key, TransactionInformation transaction)
        {
            base.AfterDelete(key, transaction);

            if (key.StartsWith("Raven") || SyncContext.IsActive)
                return;

            var document = deletedDocument.Value;
            if (document != null)
            {
                var metadata = document.Metadata.AsSyncMetadata();

                if (metadata.HasSyncId)
                {
                    // While this SyncContext is active, DocumentPutTrigger returns early, so the
                    // Put below is not handled as a user edit of the sync record.
                    using (SyncContext.Enter())
                    {
                        var syncDocument = Database.Get(metadata.SyncId, transaction);
                        // A record that is gone has nothing left to mark.
                        if (syncDocument == null)
                            return;
                        var sync = syncDocument.ToSync();

                        // When the deleted document carried the sync-update flag, its sync record
                        // is left without a new delete entry.
                        if (!metadata.IsSyncUpdate)
                        {
                            // An anonymous or missing principal gives the machine's name, as the
                            // other bundles' user lookup does.
                            var principal = Thread.CurrentPrincipal;
                            var author = principal != null && !string.IsNullOrEmpty(principal.Identity.Name)
                                ? principal.Identity.Name : Environment.MachineName;
                            sync = (JsonSync)sync.Delete(author, DateTime.UtcNow);
                            sync.Payload = document.DataAsJson;

                            // The removed document's CLR type is copied onto the sync record's
                            // metadata along with the payload.
                            syncDocument.Metadata["FeedSync-DocumentClrType"] = document.Metadata["Raven-Clr-Type"];

                            // Passing the delete's own transaction keeps this write in the same
                            // unit as the delete.
                            Database.Put(syncDocument.Key, null, JObject.FromObject(sync), syncDocument.Metadata, transaction);
                        }
                    }
                }
            }
        }

        public override void OnDelete(string key, TransactionInformation transactionInformation)
        {
            base.OnDelete(key, transactionInformation);

            // Cleared first, so a document saved by an earlier delete on this thread cannot be
            // picked up by AfterDelete for this key.
            deletedDocument.Value = null;

            if (key.StartsWith("Raven"))
                return;

            var curDoc = Database.Get(key, transactionInformation);

            // A missing document or a sync record leaves the slot null, and AfterDelete then does
            // nothing.
            if (curDoc != null && !curDoc.Metadata.IsSync())
            {
                deletedDocument.Value = curDoc;
            }
        }
    }
}

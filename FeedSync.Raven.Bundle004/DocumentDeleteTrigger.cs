/*
 * Turns each deletion of an ordinary document that carries a sync id into a delete operation on
 * its linked sync record. OnDelete runs first and saves the document about to be removed in a
 * per-thread slot. AfterDelete reads that slot, loads the sync record named by the metadata's
 * SyncId, and rewrites it as a deletion holding the last body. Both methods skip keys starting
 * with "Raven".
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
        /// Per-thread, so concurrent deletes on different threads never read each other's pending
        /// document.
        /// </summary>
        private ThreadLocal<JsonDocument> deletedDocument = new ThreadLocal<JsonDocument>();

        public override void AfterDelete(string key, TransactionInformation transaction)
        {
            base.AfterDelete(key, transaction);
            // Inside an active SyncContext the delete comes from synchronization itself and must
            // not be recorded again.
            if (key.StartsWith("Raven") || SyncContext.IsActive)
                return;

            // Null when OnDelete found no stored document or found a sync record.
            var document = deletedDocument.Value;
            if (document != null)
            {
                var documentMetadata = document.Metadata.AsSyncMetadata();
                if (documentMetadata.HasSyncId)
                {
                    // While the context is active, DocumentPutTrigger.OnPut returns early, so the
                    // Put below is not treated as a user edit.
                    using (SyncContext.Enter())
                    {
                        var syncDocument = Database.Get(documentMetadata.SyncId, transaction);
                        // A record that is gone has nothing left to mark.
                        if (syncDocument == null)
                            return;
                        var sync = syncDocument.ToSync();

                        // is not metadata update, we need to make the sync document into delete operation
                        if (documentMetadata.IsSyncUpdate == false)
                        {
                            sync = (JsonSync)sync.Delete(DocumentPutTrigger.GetCurrentUser(), DateTime.UtcNow);
                            sync.Payload = document.DataAsJson;
                            // Keeps the deleted document's CLR type on the sync record once the
                            // document itself is gone.
                            syncDocument.Metadata["FeedSync-DocumentClrType"] = document.Metadata["Raven-Clr-Type"];
                            Database.Put(syncDocument.Key, null, JObject.FromObject(sync), syncDocument.Metadata, transaction);
                        }
                    }
                }
            }
        }

        public override void OnDelete(string key, TransactionInformation transactionInformation)
        {
            base.OnDelete(key, transactionInformation);
            if (key.StartsWith("Raven"))
                return;

            // Cleared first so a document left by an earlier delete on this thread is not reused
            // when this key has nothing stored.
            deletedDocument.Value = null;
            var documentToDelete = Database.Get(key, transactionInformation);
            if (documentToDelete != null && documentToDelete.Metadata.IsSync() == false)
                deletedDocument.Value = documentToDelete;
        }
    }
}

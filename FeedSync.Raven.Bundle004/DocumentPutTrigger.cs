/*
 * Keeps a companion sync record in step with each ordinary document written. OnPut first copies
 * the sync id from the stored version into the incoming metadata when it is missing. It then
 * either clears a sync-update flag and stops, appends an update with the new body to the existing
 * sync record, or creates a new sync record and stamps its id into the document's metadata. Writes
 * with keys starting with "Raven", writes of sync records, and writes made while SyncContext is
 * active are all skipped. GetCurrentUser supplies the author name, which the delete trigger also
 * uses.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;
using Raven.Database;
using Raven.Database.Plugins;

namespace FeedSync.Raven
{
    public class DocumentPutTrigger : AbstractPutTrigger
    {
        public override void AfterPut(string key, JObject document, JObject metadata, Guid etag, TransactionInformation transaction)
        {
            if (key.StartsWith("Raven"))
                return;

            if (SyncContext.IsActive)
                return;

            if (metadata.IsSync())
                return;

            var doc = Database.Get(key, transaction);
        }

        public override void OnPut(string key, JObject document, JObject metadata, TransactionInformation transaction)
        {
            if (key.StartsWith("Raven"))
                return;

            if (SyncContext.IsActive)
                return;

            if (metadata.IsSync())
                return;

            // The stored version is read before it is overwritten. A resave without sync metadata
            // would otherwise have no SyncId and would get a second sync record.
            var doc = Database.Get(key, transaction);
            if (doc != null)
            {
                var newDocumentMetadata = metadata.AsSyncMetadata();
                var oldDocumentMetadata = doc.Metadata.AsSyncMetadata();
                if (oldDocumentMetadata.HasSyncId && !newDocumentMetadata.HasSyncId)
                {
                    oldDocumentMetadata.CopyTo(newDocumentMetadata);
                }
            }

            var documentMetadata = metadata.AsSyncMetadata();
            // an update made by synchronization: clear the flag and return
            if (documentMetadata.IsSyncUpdate)
            {
                // Clearing the flag means the next plain save of this document is handled as a
                // user edit.
                documentMetadata.IsSyncUpdate = false;
                return;
            }

            if (documentMetadata.HasSyncId)
            {
                var syncDocument = Database.Get(documentMetadata.SyncId, transaction);
                var sync = syncDocument.ToSync();
                sync = (JsonSync)sync.Update(GetCurrentUser(), DateTime.UtcNow, false);
                sync.Payload = document;

                Database.Put(syncDocument.Key,
                             null,
                             JObject.FromObject(sync),
                             syncDocument.Metadata,
                             transaction);

            }
            else
            {
                // The fresh GUID serves as both the sync record's id and its database key.
                var syncId = Guid.NewGuid().ToString();
                var sync = Sync<JObject>.Create(
                    syncId,
                    GetCurrentUser(),
                    DateTime.UtcNow,
                    document
                    );
                // The link is written into the incoming metadata before the document is stored, so
                // it is saved with the document.
                documentMetadata.SyncId = sync.Id;

                // The sync record is typed as the generic Sync bound to the document's own CLR
                // type.
                var syncMetadata = new JObject { { "Raven-Clr-Type", CreateSyncClrType(metadata.Value<string>("Raven-Clr-Type")) } };
                Database.Put(sync.Id,
                             null,
                             JObject.FromObject(sync),
                             syncMetadata,
                             transaction);
            }
        }

        /// <summary>
        /// Fallback order: the logical call-context "User" principal, then the HTTP request user,
        /// then a thread principal with a non-empty name, and finally the machine name.
        /// </summary>
        internal static string GetCurrentUser()
        {
            var principal = (IPrincipal)System.Runtime.Remoting.Messaging.CallContext.LogicalGetData("User");
            if (principal != null)
            {
                return principal.Identity.Name;
            }
            if (HttpContext.Current != null && HttpContext.Current.User != null)
            {
                return HttpContext.Current.User.Identity.Name;
            }
            if (Thread.CurrentPrincipal != null && String.IsNullOrEmpty(Thread.CurrentPrincipal.Identity.Name) == false)
            {
                return Thread.CurrentPrincipal.Identity.Name;
            }
            return Environment.MachineName;
        }

        private string CreateSyncClrType(string documentClrType)
        {
            var result = TypeExtensions.ToRavenClrType(typeof(Sync<>));
            // Fills the open generic slot. For example, with documentClrType "Shop.Order, Shop",
            // "[, FeedSync]" becomes "[Shop.Order, Shop]".
            result = result.Replace("[, FeedSync]", "[" + documentClrType + "]");
            return result;
        }
    }
}

/*
 * Keeps sync metadata right when a user document is saved. It skips keys that start with "Raven",
 * writes made inside a SyncContext, and sync records. It carries a sync id over from the stored
 * copy when the incoming metadata lacks one, then advances the version counters.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Raven.Database.Plugins;

namespace FeedSync.Raven
{
    public class DocumentPutTrigger : AbstractPutTrigger
    {
        public override void OnPut(string key, JObject document, JObject metadata, global::Raven.Database.TransactionInformation transaction)
        {
            if (key.StartsWith("Raven") || SyncContext.IsActive || metadata.IsSync())
                return;

            var curDoc = Database.Get(key, transaction);

            if (curDoc != null)
            {
                var newSyncMetadata = metadata.AsSyncMetadata();
                var oldSyncMetadata = curDoc.Metadata.AsSyncMetadata();

                // Incoming metadata that already has a sync id is not overwritten.
                if (oldSyncMetadata.HasSyncId && !newSyncMetadata.HasSyncId)
                {
                    oldSyncMetadata.CopyTo(newSyncMetadata);
                }
            }

            var updatedSyncMetadata = metadata.AsSyncMetadata();

            // Example: DocumentVersion 3 with the flag set becomes 4, SyncVersion becomes 4, and
            // the flag is cleared.
            if (updatedSyncMetadata.IsSyncUpdate)
            {
                updatedSyncMetadata.IsSyncUpdate = false;
                updatedSyncMetadata.DocumentVersion++;
                updatedSyncMetadata.SyncVersion = updatedSyncMetadata.DocumentVersion;
                return;
            }

            // A plain edit advances only DocumentVersion, so 4 becomes 5 while SyncVersion stays
            // 4. Documents without a sync id are not versioned.
            if (updatedSyncMetadata.HasSyncId)
            {
                updatedSyncMetadata.DocumentVersion++;
            }
        }
    }
}

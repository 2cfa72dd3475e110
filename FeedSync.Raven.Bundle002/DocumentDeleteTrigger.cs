/*
 * Records deletions of ordinary documents in their linked sync records. OnDelete runs first and
 * stashes the document about to go in a per-thread slot, unless its key starts with "Raven" or it
 * is itself a sync record. AfterDelete then reads that slot, loads the linked sync record and
 * writes it back marked as deleted.
 */
using System;
using System.Security.Principal;
using System.Threading;
using FeedSync;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using Raven.Database;
using Raven.Database.Plugins;
using Raven.Database.Util;

namespace FeedSync.Raven
{
	public class DocumentDeleteTrigger : AbstractDeleteTrigger
	{
		/// <summary>
		/// Per-thread, so concurrent deletes on different threads do not see each other's document
		/// between OnDelete and AfterDelete.
		/// </summary>
		private ThreadLocal<JsonDocument> deletedDocument = new ThreadLocal<JsonDocument>();
		
		public override void AfterDelete(string key, TransactionInformation transaction)
		{
			base.AfterDelete(key, transaction);

			if (key.StartsWith("Raven"))
				return;

			// Null when OnDelete found no document or skipped a sync record.
			if (deletedDocument.Value != null)
			{
				var metadata = deletedDocument.Value.Metadata.AsSyncMetadata();
				if (metadata.HasSyncId)
				{
					var storedDocument = Database.Get(metadata.SyncId, transaction);
					// A record that is gone has nothing left to mark.
					if (storedDocument == null)
						return;
					var sync = storedDocument.ToSync();

					// Deletes flagged as coming from sync add no history. Local ones record the
					// current user and time, and the deleted content is kept as the payload.
					if (!metadata.IsSyncUpdate)
					{
						sync = (JsonSync)sync.Delete(DocumentPutTrigger.GetCurrentUser(), DateTimeOffset.UtcNow);
						sync.Payload = deletedDocument.Value.DataAsJson;

						Database.Put(storedDocument.Key, null, JObject.FromObject(sync), storedDocument.Metadata, transaction);
					}
				}
			}
		}

		public override void OnDelete(string key, TransactionInformation transactionInformation)
		{
			base.OnDelete(key, transactionInformation);

			if (key.StartsWith("Raven"))
				return;

			deletedDocument.Value = null;
			var doc = Database.Get(key, transactionInformation);
			if (doc != null && ! doc.Metadata.IsSync())
			 	deletedDocument.Value = doc;

		}
	}
}

/*
 * Mirrors every local write of an ordinary document into a separate sync record. The sync record
 * is stored under the document's sync id and holds its history and latest content. Keys starting
 * with "Raven", sync records themselves and writes flagged as coming from sync leave the history
 * alone. A document without a sync id gets a fresh GUID and a new sync record. An edited one has
 * an update entry added to its existing record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using FeedSync;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using Raven.Database;
using Raven.Database.Plugins;
using System.Security;
using System.Web;
using System.Runtime.Remoting.Messaging;

namespace FeedSync.Raven
{
	public class DocumentPutTrigger : AbstractPutTrigger
	{
		public override void OnPut(string key, JObject document, JObject metadata, TransactionInformation transaction)
		{
			if (key.StartsWith("Raven") || metadata.IsSync())
				return;
			var existingDocument = Database.Get(key, transaction);
			SyncMetadata newMetadata;
			SyncMetadata existingMetadata;
			if (existingDocument != null)
			{
				newMetadata = metadata.AsSyncMetadata();
				existingMetadata = existingDocument.Metadata.AsSyncMetadata();
				// An edit whose incoming metadata lacks the sync fields takes them from the stored
				// copy, so it keeps pointing at the same sync record.
				if (existingMetadata.HasSyncId && !newMetadata.HasSyncId)
				{
					// copy if updating
					existingMetadata.CopyTo(newMetadata);
				}
			}
			var syncMetadata = metadata.AsSyncMetadata();

			// A sync-originated write only has its flag reset and adds no history entry.
			if (syncMetadata.IsSyncUpdate)
			{
				syncMetadata.IsSyncUpdate = false;
				return;
			}

			// A local update
			if (syncMetadata.HasSyncId)
			{
				var storedDocument = Database.Get(syncMetadata.SyncId, transaction);
                // A sync id whose record no longer exists starts a new record under that same id.
                if (storedDocument == null)
                {
                    CreateSync(syncMetadata.SyncId, document, metadata, transaction);
                    return;
                }
				var sync = storedDocument.ToSync();
				sync = (JsonSync)sync.Update(GetCurrentUser(), DateTimeOffset.UtcNow);
				sync.Payload = document;

				Database.Put(storedDocument.Key, null, JObject.FromObject(sync), storedDocument.Metadata, transaction);

			}
			else // save as new sync
			{
				// No sync id yet, so a new GUID becomes it.
				CreateSync(Guid.NewGuid().ToString(), document, metadata, transaction);
			}
		}

		void CreateSync(string syncId, JObject document, JObject metadata, TransactionInformation transaction)
		{
			var sync = Sync<JObject>.Create(syncId, GetCurrentUser(), DateTimeOffset.UtcNow, document);
			var documentMetadata = metadata.AsSyncMetadata();
			documentMetadata.SyncId = sync.Id;
			// A sequence given in the document metadata replaces the one on the single creation
			// history entry.
			if (documentMetadata.Sequence != null)
				sync.History.First().Sequence = documentMetadata.Sequence.Value;

			var syncMetadata = new JObject();
			// The sync record's metadata carries only its CLR type, built from the document's
			// type.
			syncMetadata.Add("Raven-Clr-Type", CreateSyncClrType(metadata.Value<string>("Raven-Clr-Type")));
			Database.Put(sync.Id, null, JObject.FromObject(sync), syncMetadata, transaction);
		}

		internal static string GetCurrentUser()
		{
			// The lookup order is: a principal in the logical call context, then the HTTP request
			// user, then a thread principal with a non-empty name, and finally the machine name.
			var principal = (IPrincipal)CallContext.LogicalGetData("User");
			if (principal != null)
				return principal.Identity.Name;
			if (HttpContext.Current != null && HttpContext.Current.User != null)
				return HttpContext.Current.User.Identity.Name;
			if (Thread.CurrentPrincipal != null && !string.IsNullOrEmpty(Thread.CurrentPrincipal.Identity.Name))
				return Thread.CurrentPrincipal.Identity.Name;
			return Environment.MachineName;
		}

		private string CreateSyncClrType(string documentClrType)
		{
			// Type name:
			// System.String => System.String, mscorlib
			// FeedSync.Sync`1[[System.String, mscorlib]] => FeedSync.Sync`1[[System.String, mscorlib]], FeedSync

			var syncType = typeof(Sync<>).ToRavenClrType();
			// Swaps the bracketed placeholder "[, " + Sync assembly name + "]" in the open Sync<>
			// type name for the document type in brackets. If the placeholder is absent, the
			// string is returned unchanged. A null document type leaves "[]".
			syncType = syncType.Replace(string.Format("[, {0}]", typeof(Sync<>).Assembly.GetName().Name), "[" + documentClrType + "]");
			return syncType;
		}
	}
}

/*
 * Extension helpers over Raven metadata and documents. IsSync checks whether the Raven-Clr-Type
 * metadata names a Sync<> type, ToSync re-parses a document's JSON into JsonSync, and
 * AsSyncMetadata wraps metadata to give access to the FeedSync- fields.
 */
namespace FeedSync.Raven
{
    using Newtonsoft.Json.Linq;
    using global::Raven.Database;

    public static class JsonExtensions
    {
        internal static bool IsSync(this JObject metadata)
        {
            string value = metadata.Value<string>("Raven-Clr-Type");

            // FullName of the open generic Sync<> is a prefix of Sync<T>'s name for any T; missing
            // or empty metadata yields false.
            return !string.IsNullOrEmpty(value) && value.StartsWith(typeof(Sync<>).FullName);
        }

        internal static bool IsSync(this JsonDocument document)
        {
            string value = document.Metadata.Value<string>("Raven-Clr-Type");

            return !string.IsNullOrEmpty(value) && value.StartsWith(typeof(Sync<>).FullName);
        }

        internal static JsonSync ToSync(this JsonDocument document)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<JsonSync>(document.ToJson().ToString());
        }

        internal static JsonSync ToSync(this JObject document)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<JsonSync>(document.ToString());
        }

        public static SyncMetadata AsSyncMetadata(this JObject metadata)
        {
            return new SyncMetadata(metadata);
        }
    }
}

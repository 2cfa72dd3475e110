/*
 * A Sync<JObject> that also carries the Raven @metadata object, so a stored sync document is
 * deserialized together with its metadata; JsonExtensions.ToSync produces it.
 */
namespace FeedSync.Raven
{
    #region Using Directives

    using System.ComponentModel;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    #endregion
    
    /// <summary>
    /// Used for serializing a <see cref="JObject"/> instance of a sync document.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class JsonSync : Sync<JObject>, ICloneable<JsonSync>
    {
        [JsonProperty("@metadata")]
        public JObject Metadata { get; set; }

        public new JsonSync Clone()
        {
            return (JsonSync)base.Clone();
        }

        protected override Sync<JObject> DoClone()
        {
            // The clone gets the same Metadata JObject reference, not a copy.
            return new JsonSync { Metadata = Metadata };
        }
    }
}

namespace FeedSync.Raven
{
    #region Using Directives

    using Newtonsoft.Json.Linq;

    #endregion

    /// <summary>
    /// Encapsulates a RavenDB metadata with additional support for managing 
    /// FeedSync.Raven specific metadata.
    /// </summary>
    /// <remarks>
    /// The official Raven convention for storing extended metadata 
    /// information is: http://ravendb.net/docs/client-api/metadata#metadata-names
    /// "Other applications which have their own metadata convention should abide to this 
    /// convention when storing metadata values that are relevant to RavenDB."
    /// currently suggests adding their “Raven-“ prefix before the RavenDB in order 
    /// not to conflict with any metadata name that RavenDB already uses.
    /// In our case, we will add a  “FeedSync-“ prefix before all 
    /// </remarks>
    public class SyncMetadata
    {
        #region Constants and Fields

        /// <summary>
        /// Keeps these metadata names apart from the names the store itself uses.
        /// </summary>
        const string Prefix = "FeedSync-";

        const string DocumentIdProperty = "@id",
                     SyncIdProperty = Prefix + "SyncId",
                     SequenceProperty = Prefix + "Sequence",
                     DocumentTypeProperty = Prefix + "DocumentType",
                     IsSyncUpdateProperty = Prefix + "IsSyncUpdate",
                     DocumentVersionProperty = Prefix + "DocumentVersion",
                     SyncVersionProperty = Prefix + "SyncVersion";

        #endregion
        
        #region Public Constructors

        internal SyncMetadata(JObject metadata)
        {
            Metadata = metadata;
        }

        #endregion
        
        #region Public Properties

        /// <summary>
        /// Gets the metadata instance.
        /// </summary>
        public JObject Metadata { get; private set; }

        public static implicit operator JObject(SyncMetadata metadata)
        {
            return metadata.Metadata;
        }

        internal bool IsSyncUpdate
        {
            // Without a sync id this always reads false, whatever flag is stored.
            get { return string.IsNullOrEmpty(SyncId) ? false : Metadata.Value<bool?>(IsSyncUpdateProperty) ?? false; }
            set { Metadata[IsSyncUpdateProperty] = value; }
        }

        internal bool HasSyncId { get { return !string.IsNullOrEmpty(SyncId); } }

        /// <summary>
        /// The overall, repository-wide sync id of a specific sync object.
        /// </summary>
        public string SyncId
        {
            get { return Metadata.Value<string>(SyncIdProperty); }
            set { Metadata[SyncIdProperty] = value; }
        }

        public int? Sequence
        {
            get { return Metadata.Value<int?>(SequenceProperty); }
            set { Metadata[SequenceProperty] = value; }
        }

        internal string DocumentId
        {
            // The store's own document id; it is read-only here.
            get { return Metadata.Value<string>(DocumentIdProperty); }
        }

        internal string DocumentType
        {
            get { return Metadata.Value<string>(DocumentTypeProperty); }
            set { Metadata[DocumentTypeProperty] = value; }
        }

        internal int DocumentVersion
        {
            get { return Metadata.Value<int?>(DocumentVersionProperty) ?? 0; }
            set { Metadata[DocumentVersionProperty] = value; }
        }

        internal int SyncVersion
        {
            get { return Metadata.Value<int?>(SyncVersionProperty) ?? 0; }
            set { Metadata[SyncVersionProperty] = value; }
        }

        #endregion
        
        #region Public Methods and Operators

        /// <summary>
        /// Because of the getter, copying from a document without a sync id writes false for the
        /// update flag.
        /// </summary>
        internal void CopyTo(SyncMetadata other)
        {
            other.SyncId = SyncId;
            // This must run after the SyncId copy, since the IsSyncUpdate getter depends on
            // SyncId.
            other.IsSyncUpdate = IsSyncUpdate;
        }
        
        #endregion
    }
}

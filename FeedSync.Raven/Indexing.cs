/*
 * Builds the RavenDB index definitions and Lucene where clauses that the sync repository runs its
 * queries with. The non-generic SyncStore holds two indexes shared by all payload types: one over
 * each document's CLR type and id, and one over its FeedSync-SyncId metadata. SyncStore<T> adds
 * five indexes scoped to T or Sync<T>, and their names get a per-type suffix. Each query method
 * pairs an index name, read from a new task instance, with a where clause. The Indexes list is
 * what RepositoryStrategy.CreateIndexes sends to the store.
 */
namespace FeedSync.Raven
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using global::Raven.Client;
    using global::Raven.Client.Client;
    using global::Raven.Client.Indexes;
    using global::Raven.Database.Indexing;
    using global::Raven.Client.Document;

    #endregion

    /// <summary>
    /// Defines indexes used to query various information in a RavenDB document store.
    /// </summary>
    public class SyncStore
    {
        /// <summary>
        /// Creates a <see cref="QueryInfo"/> instance for querying a particular instance document 
        /// identified by an updator id and the corresponding document id.
        /// </summary>
        public QueryInfo QueryDocument(string documentId, string documentType)
        {
            // A null documentId formats as an empty string, giving DocumentId:"". With type X and
            // id abc, both escaped, the clause reads DocumentType:[["X"]] AND DocumentId:"abc".
            return new QueryInfo
            {
                IndexName = new FeedSync_DocById().IndexName,
                WhereClause = string.Format("DocumentType:[[\"{0}\"]] AND DocumentId:\"{1}\"",
                    RavenQuery.Escape(documentType),
                    documentId == null ? null : RavenQuery.Escape(documentId))
            };
        }

        /// <summary>
        /// Finds the payload document linked to a sync entry by matching the FeedSync-SyncId
        /// metadata that Repository.StorePayload writes; a null syncId yields SyncId:"".
        /// </summary>
        public QueryInfo QueryDocumentBySyncId(string syncId)
        {
            return new QueryInfo
            {
                IndexName = new FeedSync_DocBySyncId().IndexName,
                WhereClause = string.Format("SyncId:\"{0}\"", syncId == null ? null : RavenQuery.Escape(syncId))
            };
        }
 
        #region Document Indexes

        public class FeedSync_DocById : AbstractIndexCreationTask
        {
            public override IndexDefinition CreateIndexDefinition()
            {
                return new IndexDefinition
                {
                    Map = @"
						from doc in docs
						select new 
						{ 
							DocumentType = doc[""@metadata""][""Raven-Clr-Type""], 
							DocumentId = doc[""@metadata""][""@id""]
						};",
                    Indexes =
                    {
                        {"DocumentType", FieldIndexing.NotAnalyzedNoNorms},
                        {"DocumentId", FieldIndexing.NotAnalyzedNoNorms},
                    }
                };
            }
        }

        /// <summary>
        /// Indexes every document by its FeedSync-SyncId metadata, the link a payload document
        /// keeps to its Sync&lt;T&gt; entry.
        /// </summary>
        public class FeedSync_DocBySyncId : AbstractIndexCreationTask
        {
            public override IndexDefinition CreateIndexDefinition()
            {
                return new IndexDefinition
                {
                    Map = @"from doc in docs
							select new { SyncId = doc[""@metadata""][""FeedSync-SyncId""] };",
                    Indexes =
                    {
                        {"SyncId", FieldIndexing.NotAnalyzedNoNorms}
                    }
                };
            }
        }

        #endregion
    }

    /// <summary>
    /// Defines indexes used to query various information in a RavenDB document store.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SyncStore<T> : SyncStore
    {
        #region Public Properties

        /// <summary>
        /// Gets the list of indexes used by this storage.
        /// </summary>
        public IEnumerable<AbstractIndexCreationTask> Indexes { get; private set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// Builds the index list once per instance; each query method below creates its own task
        /// only to read its IndexName.
        /// </summary>
        public SyncStore()
        {
            InitializeIndexes();
        }

        #endregion


        #region Public Methods

        public QueryInfo QueryDocumentById(string documentId)
        {
            // Matches a document of type T by id through the shared FeedSync_DocById index.
            return QueryDocument(documentId, typeof (T).ToRavenClrType());
        }

        /// <summary>
        /// Gets a new <see cref="QueryInfo"/> instance with index metadata for querying 
        /// all new changes after a specific timestamp.
        /// </summary>
        public QueryInfo QueryChanges(string sinceEtag = null)
        {
            // Returns Sync<T> entries written after sinceEtag; Repository.GetChanges passes
            // Configuration.LastEtag here.
            return new QueryInfo
            {
                IndexName = new FeedSync_SyncByEtag().IndexName,
                WhereClause = EtagFilter(sinceEtag)
            };
        }

        public QueryInfo QueryDocumentsWithoutSync(string sinceEtag = null)
        {
            // The index map already keeps only T documents lacking FeedSync-SyncId. The type
            // filter is always applied and the etag filter only when an etag is given, so etag E
            // yields DocumentType:[[...]] AND Etag:{E TO NULL}.
            return new QueryInfo
            {
                IndexName = new FeedSync_DocNoSync().IndexName,
                WhereClause = string.IsNullOrEmpty(sinceEtag) ? RavenDocumentTypeFilter
                    : RavenDocumentTypeFilter + " AND " + EtagFilter(sinceEtag)
            };
        }

        public QueryInfo GetChangesQuery(string sinceEtag = null)
        {
            // Payload documents of type T after sinceEtag, rather than their Sync<T> entries.
            return new QueryInfo
            {
                IndexName = new FeedSync_DocByEtag().IndexName,
                WhereClause = EtagFilter(sinceEtag)
            };
        }

        public QueryInfo GetDeletesQuery(string sinceEtag = null)
        {
            // Sync<T> entries whose FeedSync-DocumentClrType metadata names T, after sinceEtag.
            return new QueryInfo
            {
                IndexName = new FeedSync_SyncDeleteByEtag().IndexName,
                WhereClause = EtagFilter(sinceEtag)
            };
        }

        public QueryInfo QueryConflicts()
        {
            // WhereClause stays null; the FeedSync_SyncConflict map alone selects Sync<T>
            // documents with HasConflicts.
            return new QueryInfo
            {
                IndexName = new FeedSync_SyncConflict().IndexName,
            };
        }

        #endregion

        #region Private Methods

        void InitializeIndexes()
        {
            // The two shared tasks from the base class plus five T-specific ones.
            Indexes = new AbstractIndexCreationTask[]
            {
                new FeedSync_DocById(),
                new FeedSync_DocBySyncId(),
                new FeedSync_SyncByEtag(),
                new FeedSync_SyncConflict(),
                new FeedSync_DocNoSync(),
                new FeedSync_DocByEtag(),
                new FeedSync_SyncDeleteByEtag()
            };
        }

        static string PayloadIndexSuffix
        {
            get
            {
                // Keeps T's index names distinct per payload type. For T named Order whose type
                // string hashes to -42, the suffix is Order--42; a negative hash gives a double
                // dash.
                return typeof (T).Name + "-" + typeof(T).ToRavenClrType().GetHashCode();
            }
        }

        static string RavenDocumentTypeFilter
        {
            // Used only with FeedSync_DocNoSync, the one T index whose map emits a DocumentType
            // field.
            get { return "DocumentType:[[" + RavenQuery.Escape(typeof (T).ToRavenClrType()) + "]]"; }
        }

        /// <summary>
        /// Documents written after the etag, or every document when there is none.
        /// </summary>
        static string EtagFilter(string sinceEtag)
        {
            // Lucene exclusive range with an open upper end: E gives Etag:{E TO NULL}, so the
            // entry whose etag is E is itself excluded. The etag is inserted unescaped.
            return string.IsNullOrEmpty(sinceEtag) ? "" : "Etag:{" + sinceEtag + " TO NULL}";
        }

        #endregion

        #region Indexes

        #region Document indexes

        public class FeedSync_DocNoSync : AbstractIndexCreationTask
        {
            public override IndexDefinition CreateIndexDefinition()
            {
                // Doubled braces survive string.Format as the anonymous object's braces. The map
                // emits Etag and DocumentType for T documents without FeedSync-SyncId, that is,
                // those not yet linked to a sync entry.
                return new IndexDefinition
                {
                    Map = string.Format(@"
						from doc in docs 
						where doc[""@metadata""][""Raven-Clr-Type""] == ""{0}"" && doc[""@metadata""][""FeedSync-SyncId""] == null
						select new {{ Etag = doc[""@metadata""][""@etag""], DocumentType = doc[""@metadata""][""Raven-Clr-Type""] }};", typeof(T).ToRavenClrType()),
                };
            }

            public override string IndexName
            {
                // Every T-specific task appends PayloadIndexSuffix to the base name, so
                // SyncStore<A> and SyncStore<B> register separate indexes.
                get { return base.IndexName + PayloadIndexSuffix; }
            }
        }

        public class FeedSync_DocByEtag : AbstractIndexCreationTask
        {
            public override IndexDefinition CreateIndexDefinition()
            {
                // All T documents keyed by etag, whether or not they carry sync metadata.
                return new IndexDefinition
                {
                    Map = string.Format(@"
						from doc in docs 
						where doc[""@metadata""][""Raven-Clr-Type""] == ""{0}"" 
						select new {{ Etag = doc[""@metadata""][""@etag""] }};", typeof(T).ToRavenClrType()),
                };
            }

            public override string IndexName
            {
                get { return base.IndexName + PayloadIndexSuffix; }
            }
        }

        #endregion

        #region Sync indexes

        public class FeedSync_SyncDeleteByEtag : AbstractIndexCreationTask
        {
            public override IndexDefinition CreateIndexDefinition()
            {
                // Matches Sync<T> documents (first format argument) whose FeedSync-DocumentClrType
                // equals T's type (second argument).
                return new IndexDefinition
                {
                    Map = string.Format(@"
						from doc in docs 
						where doc[""@metadata""][""Raven-Clr-Type""] == ""{0}"" && doc[""@metadata""][""FeedSync-DocumentClrType""] == ""{1}"" 
						select new {{ Etag = doc[""@metadata""][""@etag""] }};", typeof(Sync<T>).ToRavenClrType(), typeof(T).ToRavenClrType()),
                };
            }

            public override string IndexName
            {
                get { return base.IndexName + PayloadIndexSuffix; }
            }
        }

        public class FeedSync_SyncByEtag : AbstractIndexCreationTask
        {
            public override IndexDefinition CreateIndexDefinition()
            {
                // All Sync<T> entries keyed by etag; this is the feed that QueryChanges reads.
                return new IndexDefinition
                {
                    Map = string.Format(@"
						from doc in docs 
						where doc[""@metadata""][""Raven-Clr-Type""] == ""{0}"" 
						select new {{ Etag = doc[""@metadata""][""@etag""] }};", typeof(Sync<T>).ToRavenClrType()),
                };
            }

            public override string IndexName
            {
                get { return base.IndexName + PayloadIndexSuffix; }
            }
        }

        public class FeedSync_SyncConflict : AbstractIndexCreationTask
        {
            public override IndexDefinition CreateIndexDefinition()
            {
                // Emits the Id of each Sync<T> document that has HasConflicts set.
                return new IndexDefinition
                {
                    Map = string.Format(@"
							from doc in docs
							where doc[""@metadata""][""Raven-Clr-Type""] == ""{0}"" && doc.HasConflicts
							select new {{ doc.Id }};", typeof(Sync<T>).ToRavenClrType()),
                };
            }

            public override string IndexName
            {
                get { return base.IndexName + PayloadIndexSuffix; }
            }
        }

        #endregion

        #endregion
    }

    /// <summary>
    /// Gathers information about a query to be executed against the RavenDB store, specifically
    /// the name of the index to use and the where clause.
    /// </summary>
    public class QueryInfo
    {
        #region Public Properties

        /// <summary>
        /// Index to query, including the per-type suffix for T-specific indexes.
        /// </summary>
        public string IndexName { get; set; }

        /// <summary>
        /// Empty when no etag is given, and null for QueryConflicts.
        /// </summary>
        public string WhereClause { get; set; }

        #endregion
    }
}

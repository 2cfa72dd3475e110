/*
 * Gathers what a repository needs for one payload type T: store actions, the SyncStore<T> index
 * catalog, a configuration, and compiled delegates that get and set T's identity property. The
 * constructor asks the store for T's identity property and throws NotSupportedException unless it
 * exists and is a string, so a constructed instance always has both delegates. CreateIndexes
 * pushes every index name and map to the store. DeepClone copies payloads so that Repository<T>
 * can change ids on a copy.
 */
namespace FeedSync.Raven
{
    #region Using Directives

    using System;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using global::Raven.Client;
    using global::Raven.Client.Document;
    using global::Raven.Client.Indexes;
    using global::Raven.Client.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using global::Raven.Database.Indexing;

    #endregion

    /// <summary>
    /// A RavenDB based feed and sync repository.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class RepositoryStrategy<T, TConfiguration> where TConfiguration : ConfigurationBase, new()
    {
        #region Public Constructor

        /// <summary>
        /// Initializes an instance of the repository
        /// </summary>
        /// <exception cref="ArgumentNullException">If <paramref name="store"/> is <see langword="null" />.</exception>
        public RepositoryStrategy(IStoreActions store, TConfiguration configuration = null)
        {
            Guard.NotNull(() => store, store);

            Store = store;
            SyncStore = new SyncStore<T>();
            RavenClrType = typeof (T).ToRavenClrType();

            // A null configuration is replaced by a new TConfiguration, which is why the new()
            // constraint is required.
            Configuration = configuration;
            if (configuration == null)
            {
                Configuration = new TConfiguration();
            }

            // Runs last and may throw NotSupportedException, so no instance is built when T lacks
            // a string identity property.
            InitializeDocumentIdHandlers();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the store.
        /// </summary>
        /// <value>The  store.</value>
        public IStoreActions Store { get; private set; }

        /// <summary>
        /// Gets the sync information store associated with type, . This property helps encapsulate all 
        /// the that is saved in the RavenDB document store.
        /// </summary>
        public SyncStore<T> SyncStore { get; private set; }

        /// <summary>
        /// Gets the configuration used by the repository.
        /// </summary>
        /// <value>The configuration.</value>
        public TConfiguration Configuration { get; private set; }

        public string RavenClrType { get; private set; }

        public Action<T, object> SetDocumentId { get; private set; }

        public Func<T, string> GetDocumentId { get; private set; }

        #endregion

        #region Public Methods and Operators

        public void CreateIndexes()
        {
            Store.PutIndexes(SyncStore.Indexes.Select(task => new IndexInfo { Name = task.IndexName, Map = task.CreateIndexDefinition().Map }));
        }

        public T DeepClone(T instance)
        {
            // Round-trips through Json.NET with default settings, so only serialized members are
            // copied; a null instance becomes "null" and deserializes to null.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(instance));
        }

        void InitializeDocumentIdHandlers()
        {
            PropertyInfo identityProperty = Store.GetIdentityProperty(typeof (T));
            if (identityProperty == null)
            {
                throw new NotSupportedException("Identity property not found.");
            }

            if (identityProperty.PropertyType != typeof (string))
            {
                throw new NotSupportedException("Identity property must be of type string.");
            }

            var target = Expression.Parameter(typeof(T), "target");
            var value = Expression.Parameter(typeof(object), "value");

            // Compiled once into target.<identity property> = (string)value. Passing null clears
            // the id, as Repository.Add does on its clone; a non-string value throws
            // InvalidCastException.
            SetDocumentId =
                Expression.Lambda<Action<T, object>>(
                    Expression.Assign(
                        Expression.MakeMemberAccess(
                            target,
                            identityProperty),
                        Expression.Convert(value, identityProperty.PropertyType)
                        ),
                    target, value)
                    .Compile();

            // Reads the identity property directly; a null target throws NullReferenceException.
            GetDocumentId =
                Expression.Lambda<Func<T, string>>(
                    Expression.MakeMemberAccess(
                            target,
                            identityProperty), 
                    target).Compile();
        }
        
        #endregion
    }
}

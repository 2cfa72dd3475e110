// Stand-in for the document database server (not the real one): an in-memory store of JSON
// documents with their metadata, put and delete triggers loaded from plug-in assemblies, and
// indexes read from their Map strings. See README.md beside this file.
namespace Raven.Database
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Newtonsoft.Json.Linq;
    using Raven.Database.Indexing;
    using Raven.Database.Plugins;
    using Raven.Database.Util;

    public class TransactionInformation
    {
    }

    public class JsonDocument
    {
        public string Key { get; set; }

        public JObject DataAsJson { get; set; }

        public JObject Metadata { get; set; }

        /// <summary>
        /// The data with its metadata under "@metadata", as indexes and readers see a document.
        /// </summary>
        public JObject ToJson()
        {
            var json = (JObject)this.DataAsJson.DeepClone();
            json["@metadata"] = this.Metadata.DeepClone();
            return json;
        }
    }

    public class DocumentDatabase
    {
        private readonly Dictionary<string, JsonDocument> documents = new Dictionary<string, JsonDocument>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, MapIndex> indexes = new Dictionary<string, MapIndex>();
        private readonly List<AbstractPutTrigger> putTriggers = new List<AbstractPutTrigger>();
        private readonly List<AbstractDeleteTrigger> deleteTriggers = new List<AbstractDeleteTrigger>();
        private long lastEtag;

        /// <summary>
        /// Loads every put and delete trigger of a plug-in assembly, as the server does with the
        /// assemblies of its plug-ins folder.
        /// </summary>
        public void LoadPlugins(string assemblyName)
        {
            foreach (var type in Assembly.Load(assemblyName).GetTypes().Where(t => !t.IsAbstract))
            {
                if (typeof(AbstractPutTrigger).IsAssignableFrom(type))
                {
                    var trigger = (AbstractPutTrigger)Activator.CreateInstance(type);
                    trigger.Database = this;
                    this.putTriggers.Add(trigger);
                }
                else if (typeof(AbstractDeleteTrigger).IsAssignableFrom(type))
                {
                    var trigger = (AbstractDeleteTrigger)Activator.CreateInstance(type);
                    trigger.Database = this;
                    this.deleteTriggers.Add(trigger);
                }
            }
        }

        public JsonDocument Get(string key, TransactionInformation transaction)
        {
            JsonDocument document;
            if (!this.documents.TryGetValue(key, out document))
            {
                return null;
            }

            return new JsonDocument { Key = document.Key, DataAsJson = (JObject)document.DataAsJson.DeepClone(), Metadata = (JObject)document.Metadata.DeepClone() };
        }

        /// <summary>
        /// Runs the triggers on the given metadata object, so the caller sees what they change,
        /// and stores a copy with its new "@id" and "@etag".
        /// </summary>
        public void Put(string key, Guid? etag, JObject document, JObject metadata, TransactionInformation transaction)
        {
            foreach (var trigger in this.putTriggers)
            {
                trigger.OnPut(key, document, metadata, transaction);
            }

            var newEtag = Etags.FromNumber(++this.lastEtag);
            metadata["@id"] = key;
            metadata["@etag"] = newEtag.ToString();

            var data = (JObject)document.DeepClone();
            data.Remove("@metadata");
            this.documents[key] = new JsonDocument { Key = key, DataAsJson = data, Metadata = (JObject)metadata.DeepClone() };

            foreach (var trigger in this.putTriggers)
            {
                trigger.AfterPut(key, document, metadata, newEtag, transaction);
            }
        }

        public void Delete(string key, Guid? etag, TransactionInformation transaction)
        {
            foreach (var trigger in this.deleteTriggers)
            {
                trigger.OnDelete(key, transaction);
            }

            this.documents.Remove(key);

            foreach (var trigger in this.deleteTriggers)
            {
                trigger.AfterDelete(key, transaction);
            }
        }

        public void PutIndex(string name, IndexDefinition definition, bool overwrite)
        {
            this.indexes[name] = new MapIndex(definition.Map);
        }

        /// <summary>
        /// The documents that the named index maps and the Lucene clause matches, in write order.
        /// </summary>
        public IList<JsonDocument> Query(string index, string whereClause)
        {
            MapIndex mapIndex;
            if (!this.indexes.TryGetValue(index, out mapIndex))
            {
                throw new InvalidOperationException("Could not find index named: " + index);
            }

            var documents = this.documents.Values.OrderBy(d => d.Metadata.Value<string>("@etag"), StringComparer.Ordinal).ToList();
            return mapIndex.Query(documents, whereClause).Select(d => this.Get(d.Key, null)).ToList();
        }
    }
}

namespace Raven.Database.Plugins
{
    using System;
    using Newtonsoft.Json.Linq;

    public abstract class AbstractPutTrigger
    {
        public DocumentDatabase Database { get; set; }

        public virtual void OnPut(string key, JObject document, JObject metadata, TransactionInformation transaction)
        {
        }

        public virtual void AfterPut(string key, JObject document, JObject metadata, Guid etag, TransactionInformation transaction)
        {
        }
    }

    public abstract class AbstractDeleteTrigger
    {
        public DocumentDatabase Database { get; set; }

        public virtual void OnDelete(string key, TransactionInformation transaction)
        {
        }

        public virtual void AfterDelete(string key, TransactionInformation transaction)
        {
        }
    }
}

namespace Raven.Database.Util
{
    using System;
    using System.Linq;

    public static class Etags
    {
        /// <summary>
        /// The number goes big-endian into the last bytes, so etags sort as text in write order.
        /// </summary>
        public static Guid FromNumber(long number)
        {
            return new Guid(0, 0, 0, BitConverter.GetBytes(number).Reverse().ToArray());
        }
    }
}

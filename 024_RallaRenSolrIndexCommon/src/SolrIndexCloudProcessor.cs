/*
 * Creates, checks and deletes a SolrCloud collection through the collections and configs admin
 * endpoints, and forwards item indexing to the base processor. Each admin call goes through
 * GetFromSolrAdminAsync, is waited on synchronously, and its JSON reply is deserialized and judged
 * by SolrUtilities.BuildSolrResponse. GetOrCreateCollection first asks IndexExists, then checks
 * any named config set before sending CREATE, and retries after a pause when another service is
 * creating the same collection. DeleteCollection removes the collection and then a config set
 * carrying the collection's name.
 */
using RallaRen.ContentProcessing;
using RallaRen.SolrIndexCommon.Model;
using RallaRen.SolrIndexCommon.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace RallaRen.SolrIndexCommon
{
    public class SolrIndexCloudProcessor : SolrProcessor, ISolrIndexProcessor
    {
        private readonly ILogger _logger = LogManager.GetLogger(typeof(SolrIndexCloudProcessor));

        /// <summary>
        /// The {{0}} survives interpolation as a literal {0} for the later string.Format with the
        /// collection name. The _= value is the Unix time in seconds when the instance was
        /// constructed, so it stays fixed for that instance's lifetime. Collections are created
        /// with one shard and one replica.
        /// </summary>
        private string _createIndex = $"admin/collections?_={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}&action=CREATE&autoAddReplicas=false&numShards=1&replicationFactor=1&router.name=compositeId&wt=json&name={{0}}";

        /// <summary>
        /// Appended to the CREATE command only when a config name is set and ConfigExists finds it.
        /// </summary>
        private string _configSetNameTemplate = "&collection.configName={0}";
        private string _listCollections = $"admin/collections?_={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}&action=LIST";
        private string _listConfigs = $"admin/configs?_={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}&action=LIST&omitHeader=false";
        private string _deleteConfigFormatter = $"admin/configs?_={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}&action=DELETE&name={{0}}&wt=json";
        private string _deleteCollectionFormatter = $"admin/collections?_={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}&action=DELETE&name={{0}}&wt=json";
       
        public SolrIndexCloudProcessor(ISolrCommunication solrCommunication, string collection, string configName)
           : base(solrCommunication, collection, configName)
        {
        }

        public string Collection
        {
            get { return _collection; }
        }

        public bool UseDynamicSchemaTypes
        {
            get { return _useDynamicSchemaTypes; }
            set { _useDynamicSchemaTypes = value; }
        }

        public void AddItem(Item item) => AddSolrItem(item);

        public PostStatus Post() => PostSolrItems();

        public string GetOrCreateCollection(Dictionary<string, MetadataField> mapping)
        {
            if (IndexExists())
                return _collection;

            string createCollectionCommand = string.Format(_createIndex, _collection);

            if (!string.IsNullOrEmpty(_configName))
            {
                // A named config set that is not listed stops creation before any CREATE is sent.
                if (ConfigExists(_configName))
                    createCollectionCommand += string.Format(_configSetNameTemplate, _configName);
                else
                    throw new System.Exception("Configuration '" + _configName + "' was not found. Make sure you specified the correct configuration set name.");
            }

            // Task.Run keeps the awaited call off the caller's synchronization context while Wait
            // blocks. A failed request surfaces from Wait as an AggregateException.
            var msg = Task.Run(() => _solrCommunication.GetFromSolrAdminAsync(createCollectionCommand));
            msg.Wait();
            var result = serializer.Deserialize<dynamic>(msg.Result);
            SolrResponse createResponse = SolrUtilities.BuildSolrResponse(result);
            if(!createResponse.Success)
            {
                if (result.ContainsKey("error"))
                {
                    Dictionary<string, dynamic> error = result["error"] as Dictionary<string, dynamic>;
                    // When IsConcurrencyException classifies the error as a concurrent create, the
                    // method waits 5 seconds and starts over. The next IndexExists call can then
                    // find the collection the other service made and return its name.
                    if (IsConcurrencyException(error))
                    {
                        _logger.Info(
                            $"[GetOrCreateCollection] " +
                            $"A collection with name '{_collection}' is being created by another Connectivity Hub service. Received error: {msg.Result}");
                        Thread.Sleep(5000);
                        return GetOrCreateCollection(mapping);
                    }
                    else
                        throw new Exception("Cannot create collection using " + _collection + ". Exception: " + msg.Result);
                }
                else
                    throw new Exception("Cannot create collection using " + _collection + ". Exception: " + msg.Result);
                
            }

            // Runs only after a successful CREATE, not when the collection already existed.
            EnsureFullTextFieldConfiguration();
            return _collection;
        }

        public bool IndexExists()
        {
            var msg = Task.Run(() => _solrCommunication.GetFromSolrAdminAsync(_listCollections));
            msg.Wait();
            Dictionary<string, object> result = serializer.Deserialize<Dictionary<string, object>>(msg.Result);
            // A collections array returns whether it contains the name. A collections value that
            // is not an ArrayList, or a reply with neither key, returns false. An error throws,
            // using its msg text when present.
            if (result.ContainsKey("collections"))
            {
                ArrayList collections = result["collections"] as ArrayList;
                if (collections != null)
                    return collections.Contains(_collection);
            }
            else if (result.ContainsKey("error"))
            {
                Dictionary<string, dynamic> error = result["error"] as Dictionary<string, dynamic>;
                if (error.ContainsKey("msg"))
                    throw new Exception(error["msg"].ToString());
                else
                    throw new Exception("Could not get collections from solr. Make sure Solr instance is running in SolrCloud mode.");
            }
            return false;
        }

        private bool ConfigExists(string configName)
        {
            var msg = Task.Run(() => _solrCommunication.GetFromSolrAdminAsync(_listConfigs));
            msg.Wait();
            dynamic result = serializer.Deserialize<object>(msg.Result);
            // A failed LIST throws with the raw reply, which also stops GetOrCreateCollection.
            SolrResponse listConfigsResponse = SolrUtilities.BuildSolrResponse(result);
            if(!listConfigsResponse.Success)
                throw new Exception("Failed to list configs. Response: " +  msg.Result);

            // The serializer turns JSON arrays into object[] here (Mono's into ArrayList), because
            // the target type is object.
            IList configs = (IList)result["configSets"];
            return configs == null ? false : configs.Contains(configName);
        }

        /// <summary>
        /// Both steps run even if the first fails, and a Solr error reply is only logged, never
        /// thrown. A request that fails outright still throws from Wait.
        /// </summary>
        public void DeleteCollection()
        {
            var msg = Task.Run(() => _solrCommunication.GetFromSolrAdminAsync(string.Format(_deleteCollectionFormatter, _collection)));
            msg.Wait();
            var result = serializer.Deserialize<dynamic>(msg.Result);
            SolrResponse deleteCollectionResponse = SolrUtilities.BuildSolrResponse(result);
            if(!deleteCollectionResponse.Success)
                _logger.Error("Failed to delete collection: " + _collection + ". Exception: " + msg.Result);

            // The config set deleted is the one named after the collection, not _configName.
            msg = Task.Run(() => _solrCommunication.GetFromSolrAdminAsync(string.Format(_deleteConfigFormatter, _collection)));
            msg.Wait();
            result = serializer.Deserialize<dynamic>(msg.Result);
            SolrResponse deleteConfigResponse = SolrUtilities.BuildSolrResponse(result);
            if(!deleteConfigResponse.Success)
                _logger.Error("Failed to delete config: " + _collection + ". Exception: " + msg.Result);
        }
    }
}

/*
 * Manages a Solr core on a standalone server through the core admin API: it checks whether a core
 * exists, creates it when missing, and unloads it along with its data. Creation first prepares the
 * core's folder on disk and copies a configuration folder into its conf subfolder, then sends a
 * CREATE request and parses the JSON reply. Items are added and posted through the base class
 * methods. Every admin call goes through the shared communication object and blocks until the
 * reply arrives.
 */
using System;
using System.Collections.Generic;
using System.IO; 
using System.Threading; 
using RallaRen.ContentProcessing; 
using RallaRen.SolrIndexCommon.Model;
using RallaRen.SolrIndexCommon.Utilities;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common; 
using System.Threading.Tasks;

namespace RallaRen.SolrIndexCommon
{
    public class SolrIndexStandAloneProcessor : SolrProcessor, ISolrIndexProcessor
    {
        /// <summary>
        /// When true, GetOrCreateCollection only accepts an existing core and throws instead of
        /// creating one.
        /// </summary>
        private bool _manuallyCreatedIndex;
       
        readonly ILogger _logger = LogManager.GetLogger(typeof(SolrIndexCloudProcessor));
        /// <summary>
        /// The interpolation fixes the timestamp once, when the instance is built, and the doubled
        /// braces leave {0} and {1} for String.Format: {0} is the core name, used both as instance
        /// folder and name, and {1} is the schema name.
        /// </summary>
        string _createIndex = $"admin/cores?_{new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}&action=CREATE&config=solrconfig.xml&dataDir=data&instanceDir={{0}}&name={{0}}&schema={{1}}&wt=json";
        string _listCollections = $"admin/cores?_={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}&indexInfo=false&wt=json";
        /// <summary>
        /// UNLOAD with deleteIndex and deleteInstanceDir removes the core together with its index
        /// and its folder.
        /// </summary>
        string _deleteCollectionFormatter = $"admin/cores?_={new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds()}&action=UNLOAD&core={{0}}&deleteIndex=true&deleteInstanceDir=true&wt=json";
        string _configurationFolder = "";
        string _serverFolder = "";
        string _schemaName = "";
        

        public SolrIndexStandAloneProcessor(ISolrCommunication solrCommunication, string collection, string configName, string schemaName, string serverFolder, string configurationFolder, bool manuallyCreatedIndex = false) : base(solrCommunication, collection, configName)
        {
            _configurationFolder = configurationFolder;
            _serverFolder = serverFolder;
            _schemaName = schemaName;
            _manuallyCreatedIndex = manuallyCreatedIndex;
        }
         
        public string Collection
        {
            get
            {
                return this._collection;
            }
        }
         
        public bool UseDynamicSchemaTypes
        {
            get
            {
                return _useDynamicSchemaTypes;
            }
            set
            {
                _useDynamicSchemaTypes = value;
            }
        }

        public void AddItem(Item item) => AddSolrItem(item);

        public PostStatus Post() => PostSolrItems();
         
        /// <summary>
        /// Returns the collection name once a core with that name exists, creating the core if that
        /// is allowed; the mapping argument is only handed on to the retry call.
        /// </summary>
        public string GetOrCreateCollection(Dictionary<string, MetadataField> mapping)
        {
            if (IndexExists())
                return _collection; 

            if (_manuallyCreatedIndex)
                throw new Exception("Manually created Index:" + _collection + " not found.");
            string createCollectionCommand = String.Format(_createIndex, _collection, _schemaName);

            // The conf folder is copied only when the source configuration folder exists and no
            // conf folder is there yet, so an existing conf is never overwritten.
            string collectionPath = _serverFolder + "\\solr\\" + _collection;
            if(!Directory.Exists(collectionPath))
            {
                Directory.CreateDirectory(collectionPath);
            }
            string conffolder = collectionPath + "\\conf";
            if(Directory.Exists(_configurationFolder) && !Directory.Exists(conffolder))
            { 
                CopyDirectory(_configurationFolder, conffolder, true); 
            }

            // Task.Run followed by Wait turns the async admin call into a blocking one; a failure
            // inside it surfaces from Wait as an AggregateException.
            var task = Task.Run(() => _solrCommunication.GetFromSolrAdminAsync(createCollectionCommand));
            task.Wait();
            
            var resultCollection = serializer.Deserialize<dynamic>(task.Result);
            SolrResponse result = SolrUtilities.BuildSolrResponse(resultCollection);
             
            // If IsConcurrencyException accepts the reply's "error" entry, the method waits 5
            // seconds and starts over, which returns at once if the core now exists; any other
            // failure throws with the raw reply text.
            if (!result.Success)
            {
                if (resultCollection.ContainsKey("error"))
                {
                    var error = resultCollection["error"] as Dictionary<string, object>;
                    if (IsConcurrencyException(error))
                    {
                        _logger.Info($"[GetOrCreateCollection] A collection with name '{_collection}' is being created by another Connectivity Hub service. Received error: {task.Result}");
                        Thread.Sleep(5000);
                        return GetOrCreateCollection(mapping);
                    }
                } 
                throw new Exception("Cannot create collection using " + _collection + ". Exception: " + task.Result);
            }

            // This runs only after a successful create, not when the core already existed.
            EnsureFullTextFieldConfiguration();
            return _collection;
        }

        /// <summary>
        /// Lists the cores and returns true when the "status" object has a key equal to the
        /// collection name. An error reply throws, using its "msg" when present, and a reply with
        /// neither entry yields false.
        /// </summary>
        public bool IndexExists()
        {
            var task = Task.Run(() => _solrCommunication.GetFromSolrAdminAsync(_listCollections));
            task.Wait();

            Dictionary<string, object> jsonResult = serializer.Deserialize<Dictionary<string, object>>(task.Result);
            if (jsonResult.ContainsKey("status"))
            {
                var status = jsonResult["status"] as Dictionary<string, object>;
                if (status.ContainsKey(_collection))
                    return true;
            }
            else if (jsonResult.ContainsKey("error"))
            {
                var error = jsonResult["error"] as Dictionary<string, object>;
                if (error.ContainsKey("msg"))
                    throw new Exception(error["msg"].ToString());

                throw new Exception("Could not get collections from solr.");
            }  

            return false;
        }
         
        /// <summary>
        /// A missing core is only logged at debug level and returns without error; a failed unload
        /// logs the raw reply and throws with the parsed error message.
        /// </summary>
        public void DeleteCollection()
        {
            if (! IndexExists())
            {
                _logger.Debug("[DeleteCollection]Collection " + _collection + " does not exist.");
                return;
            }
            var task = Task.Run(() => _solrCommunication.GetFromSolrAdminAsync(String.Format(_deleteCollectionFormatter, _collection)));
            task.Wait();
            var result = serializer.Deserialize<dynamic>(task.Result);
            SolrResponse resultSolr = SolrUtilities.BuildSolrResponse(result);
 
            if (! resultSolr.Success)
            {
                _logger.Error("Failed to delete collection: " + _collection + ". Exception: " + task.Result);
                throw new Exception(resultSolr.ErrorMessage);
            }
        }

        /// <summary>
        /// Copies the files first and then, when recursive is set, each subdirectory into a folder
        /// of the same name under the destination.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(sourceDir);

            // Check if the source directory exists
            if (!dir.Exists)
                throw new DirectoryNotFoundException($"Source directory not found: {dir.FullName}");

            // Cache directories before we start copying
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Create the destination directory
            Directory.CreateDirectory(destinationDir);

            // Get the files in the source directory and copy to the destination directory
            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                // CopyTo without the overwrite flag throws an IOException if the target file
                // already exists.
                file.CopyTo(targetFilePath);
            }

            // If recursive and copying subdirectories, recursively call this method
            if (recursive)
            {
                foreach (DirectoryInfo subDir in dirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }
    }
}

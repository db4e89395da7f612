/*
 * Manages one Azure AI Search index: it creates the index with a single key field, extends its
 * schema from metadata field descriptions, and pushes or deletes documents in batches. Vector
 * fields also get their own algorithm and profile. Schema edits go into a cached SearchIndex that
 * is loaded lazily from the service. Most edits reach the service in one CreateOrUpdateIndex call
 * at the end of UpdateIndexFields, but vector algorithms and profiles are sent as soon as they are
 * added. Document keys are base64-escaped with a prefix when they contain characters outside
 * letters, digits, '-', '_' and '='. Keys in indexing results are unescaped so they match the
 * caller's ids. Deletion can widen a set of ids with child documents found by paging through
 * search results filtered on escbase_originaldocumentid.
 */
using Azure;
using Azure.Search.Documents;
using Azure.Search.Documents.Indexes;
using Azure.Search.Documents.Indexes.Models;
using Azure.Search.Documents.Models;
using RallaRen.AzureSearch.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RallaRen.AzureSearch.Indexing
{
    public class AzureIndexManager
    {
        /// <summary>
        /// Name of the key field. The same name is used when creating the index, when writing and
        /// deleting documents, and when selecting and ordering search results, so all of these
        /// change together.
        /// </summary>
        private const string ID_FIELD = "id";

        /// <summary>
        /// Client bound to this one index, used for document uploads, deletes and searches.
        /// </summary>
        private SearchClient _searchClient;
        /// <summary>
        /// Service-level client used for schema work: listing, reading, creating, updating and
        /// deleting indexes.
        /// </summary>
        private SearchIndexClient _searchIndexClient;
        /// <summary>
        /// Cached index definition. The Index property fills it lazily and UpdateIndexFields
        /// replaces it after a full schema update. The vector helpers read and edit this field
        /// directly.
        /// </summary>
        private SearchIndex _index;
        private readonly string _indexName;

        /// <summary>
        /// Number handed to the batching manager when splitting documents into IndexDocuments
        /// calls.
        /// </summary>
        private readonly int _batchSize;

        /// <summary>
        /// Static, so CreateIndex calls are serialized across every instance in the process, not
        /// only within one manager.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Only builds the two clients from the service name, DNS suffix and API key; the index
        /// itself is neither checked nor loaded here.
        /// </summary>
        public AzureIndexManager(string searchServiceName, string apiKey, string indexName, string searchDnsSuffix, int batchSize)
        {
            AzureSearchContext.Logger.Debug($"Creating Azure Index Manager (Search Service Name: {searchServiceName}, Index Name: {indexName})");

            var serviceUri = AzureSearchUtil.GetSearchURI(searchServiceName, searchDnsSuffix);
            var credentials = new AzureKeyCredential(apiKey);
            _searchClient = new SearchClient(serviceUri, indexName, credentials);
            _indexName = indexName;            
            _searchIndexClient = new SearchIndexClient(serviceUri, credentials);            
            _batchSize = batchSize;
        }

        public void CreateIndex()
        {
            lock (_lock)
            {
                using (new LoggingScope($"Creating Index '{_indexName}'"))
                {
                    // Creation happens only when no index with this name is listed, so repeated
                    // calls leave an existing index and its fields untouched.
                    if (!_searchIndexClient.GetIndexNames().Contains(_indexName))
                    {
                        // A new index starts with just the retrievable key field, analyzed with
                        // standard Lucene. Every other field is added later through
                        // UpdateIndexFields.
                        SearchIndex index = new SearchIndex(
                           name: _indexName,
                           fields: new List<SearchField>
                            {
                               new SearchField(ID_FIELD, SearchFieldDataType.String)
                               {
                                    AnalyzerName = LexicalAnalyzerName.StandardLucene,
                                    IsKey = true,
                                    IsHidden = false
                               }
                            });
                        try
                        {
                            _searchIndexClient.CreateIndex(index);
                        }
                        catch (Exception ex)
                        {
                            // Any creation failure is rethrown as ApplicationException carrying
                            // the index name and the full original exception text.
                            throw new ApplicationException($"[AzureIndexManager] Failed to create an index with the name: {_indexName}. Original error: {ex}");
                        }
                    }
                }

                // Make sure it's ready for modifications - assuming slow hardware
                var start = DateTime.UtcNow;
                // Polls every 100 ms until the name appears in the listing or
                // AzureSearchUtil.WaitingTimeInSeconds has passed; on timeout it returns without
                // error. When the index already existed, the first check ends the loop at once.
                // The wait stays inside the lock, so other callers block until it ends.
                while (!_searchIndexClient.GetIndexNames().Contains(_indexName) && (DateTime.UtcNow - start < TimeSpan.FromSeconds(AzureSearchUtil.WaitingTimeInSeconds)))
                    System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The first read calls GetIndex on the service and later reads reuse the cached object.
        /// Edits made through it accumulate in memory until CreateOrUpdateIndex sends them.
        /// </summary>
        private SearchIndex Index
        {
            get
            {
                if (_index == null)
                    _index = _searchIndexClient.GetIndex(_indexName);

                return _index;
            }
            set => _index = value;
        }

        public void UpdateIndexFields(List<AzureIndexField> indexFields)
        {
            var fieldCount = indexFields.Count();
            // The limit counts every field passed in, inactive ones included. A list of 1000
            // fields throws even if most are inactive, while 999 passes.
            if (fieldCount >= 1000)
                throw new Exception($"You can't have more than 1000 metadata fields in your Content." +
                     $"Please reduce the number of filterable, retrievable or sortable fields using the Metadata mapping page: " +
                     $"you can either delete or make inactive any field that you don't need to push in Azure." +
                     $"Current number of fields:{indexFields.Count()}");

            foreach (var field in indexFields)
            {
                // Inactive fields are skipped, neither added nor removed, so an inactive field
                // already in the index stays there.
                if (!field.IsActive)
                    continue;

                var dataType = GetFieldDataType(field);
                // Only single-value 'table' fields map to Complex, and such fields are never
                // created, just reported in the log. A multi-value 'table' maps to a collection
                // type and goes on to AddField.
                if (dataType == SearchFieldDataType.Complex)
                {
                    AzureSearchContext.Logger.Info("[UpdateIndexFields] Discover complex field: " + field.Name + ". Azure target cannot create complex fields, so please create it manually with all its subfields if you need to index this metadata.");
                    var complexIndexField = Index.Fields.FirstOrDefault(f => f.Name == field.Name);
                    if (complexIndexField == null)
                        AzureSearchContext.Logger.Info("[UpdateIndexFields] No complex field : " + field.Name + " was found in your schema. Please create it manually.");
                    if (complexIndexField != null && dataType != SearchFieldDataType.Complex)
                        AzureSearchContext.Logger.Info("[UpdateIndexFields] Field: " + field.Name + " must be created as Collection(Edm.ComplexType). Please create it manually.");
                    continue;
                }

                // Adds or edits the field in the cached Index only; vector algorithms and profiles
                // are the exception and are sent at once.
                AddField(field);

                AzureSearchContext.Logger.Debug("[UpdateIndexFields] Adding field: " + field.Name);
            }

            using (new LoggingScope($"Updating Index '{Index.Name}'"))
            {
                // One call sends all accumulated field changes. The returned definition replaces
                // the cache, so later edits start from what the service accepted.
                Index = _searchIndexClient.CreateOrUpdateIndex(Index);
            }
        }

        /// <summary>
        /// Chooses between creating and updating by exact, case-sensitive name match against the
        /// cached fields.
        /// </summary>
        private void AddField(AzureIndexField field)
        {
            if (!Index.Fields.Any(f => f.Name == field.Name))
            {
                if (field.IsVectorField)
                {
                    AddVectorIndexField(field);
                }
                else
                {
                    AddIndexField(field);
                }
            }
            else
            {
                // An existing vector field keeps its dimensions, profile and other settings. Any
                // other existing field is removed and rebuilt from the new description, so it ends
                // up at the end of the field list.
                var indexField = Index.Fields.FirstOrDefault(f => f.Name == field.Name);
                if (indexField != null)
                {
                    if (field.IsVectorField)
                    {
                        //We don't want to create an algorithm,but we want to be able to set retrievable
                        indexField.IsHidden = !field.IsRetrievable;
                        AzureSearchContext.Logger.Warn($"[UpdateIndexFields] Vector metadata that were already created manually or by CH in index will not be changed except for the IsRetreviable");
                        AzureSearchContext.Logger.Debug($"[UpdateIndexFields] Existing vector field in Index: {Newtonsoft.Json.JsonConvert.SerializeObject(indexField)}");
                        AzureSearchContext.Logger.Debug($"[UpdateIndexFields] Changed vector field in CH: {Newtonsoft.Json.JsonConvert.SerializeObject(field)}");
                    }
                    else
                    {
                        //Replace the existing field definition with the new one
                        Index.Fields.Remove(indexField);
                        AddIndexField(field);
                    }
                }
            }
        }

        private void AddIndexField(AzureIndexField field)
        {
            var dataType = GetFieldDataType(field);
            // Sortable is forced off for multi-value fields. Searchable needs both a string type,
            // checked by MarkFieldAsSearchable, and the field's own flag, so a searchable Int32
            // field ends up not searchable. Hidden is the inverse of IsRetrievable.
            var searchField = new SearchField(field.Name, dataType)
            {
                IsFacetable = field.IsFacetable,
                IsSortable = !field.IsMultiValue && field.IsSortable, //IsSortable and IsMultiValue cannot both be true
                IsFilterable = field.IsFilterable,
                IsSearchable = MarkFieldAsSearchable(field) && field.IsSearchable,
                IsHidden = !field.IsRetrievable
            };

            // An analyzer is set only on searchable fields: the field's own analyzer name when
            // given, otherwise the English Microsoft analyzer. Non-searchable fields get none.
            if (searchField.IsSearchable.HasValue && searchField.IsSearchable.Value)
                searchField.AnalyzerName = string.IsNullOrWhiteSpace(field.Analyzer) ? LexicalAnalyzerName.EnMicrosoft : field.Analyzer;

            // Only the cached Index changes here; UpdateIndexFields sends it.
            Index.Fields.Add(searchField);
        }

        private void AddVectorIndexField(AzureIndexField field)
        {
            var dataType = GetFieldDataType(field);
            // Names are built per field from the index and field names. For example, index 'docs'
            // and field 'body.vec' give 'Va-docs-bodyvec' and 'Vp-docs-bodyvec'.
            var algoName = GetValidAzureName("Va-" + _indexName + "-" + field.Name);
            var profileName = GetValidAzureName("Vp-" + _indexName + "-" + field.Name);

            // The algorithm must exist first, because CreateVectorProfile looks it up by name in
            // the cached index and throws if it is missing. Both steps send the index to the
            // service straight away.
            CreateVectorAlgorithm(field, algoName);
            CreateVectorProfile(field, profileName, algoName);

            //Note: A vector field may have no more than one associated vector search configuration. In other words, a vector field cannot have multiple vector search configurations.
            //A vector field can be searchable, but not filterable, facetable, or sortable.
            var searchField = new SearchField(field.Name, dataType)
            {
                IsFacetable = false, // not supported
                IsSortable = field.IsSortable,
                IsFilterable = field.IsFilterable,
                IsSearchable = MarkFieldAsSearchable(field) ? field.IsSearchable : (bool?)false,
                IsHidden = !field.IsRetrievable,

                //Vector specific parameters
                VectorSearchDimensions = field.VectorParameters.Dimensions,
                VectorSearchProfileName = profileName
            };

            //VectorEncodingFormat for byte encoded uses hamming and workaround for bug
            AddVectorEncoding(searchField, algoName, dataType);

            //For Vector field, Searchable flag is mandatory(responsible for creating query_vector), hence thtrowing exception as this is the requirement from Vector perspective
            if (searchField.IsSearchable.HasValue && (!searchField.IsSearchable.Value))
            {
                // MarkFieldAsSearchable returns true for every vector field, so IsSearchable
                // mirrors the field's own flag. This throw comes after the field's algorithm and
                // profile were already sent to the service.
                throw new ApplicationException($"[AzureIndexManager] Failed to add/update an index with the name: {_indexName}. Original error: {"Vector Field should be searchable"}");
            }
            // The field itself reaches the service only with the final update in
            // UpdateIndexFields.
            Index.Fields.Add(searchField);
        }

        /// <summary>
        /// Removes every character other than ASCII letters, digits, space, '_' and '-', then
        /// truncates to AzureConstants.NameLength. Two field names that differ only in removed
        /// characters, such as 'a.b' and 'ab', give the same name, so the second field finds the
        /// existing algorithm and profile and reuses them.
        /// </summary>
        private string GetValidAzureName(string name)
        {
            //Need to make it a valid name For Azure AI Search
            name = Regex.Replace(name, @"[^0-9A-Za-z _-]", "");

            // Azure AI Search names have a max length of 128
            name = name.Length > AzureConstants.NameLength ? name.Substring(0, AzureConstants.NameLength) : name;

            return name;
        }

        private void AddVectorEncoding(SearchField searchField, string algorithmName, SearchFieldDataType fieldType)
        {
            // Only logs: for a byte vector field whose algorithm, HNSW or exhaustive KNN, uses the
            // hamming metric, it writes a warning and leaves the search field unchanged. It reads
            // _index directly, relying on AddField having loaded it through Index.
            var alg = _index.VectorSearch.Algorithms.Where(x => x.Name == algorithmName).FirstOrDefault();

            if (alg != null && fieldType == SearchFieldDataType.Collection(new SearchFieldDataType("Edm.Byte")))
            {
                if (alg is HnswAlgorithmConfiguration)
                {
                    var config = alg as HnswAlgorithmConfiguration;
                    if (config.Parameters.Metric == new VectorSearchAlgorithmMetric("hamming"))
                        AzureSearchContext.Logger.Warn($"[AzureIndexManager] Azure.Search.Documents 11.5.1 cannot set the packedBit encoding of vector field {searchField.Name}; its byte vectors stay unpacked.");
                }
                else if (alg is ExhaustiveKnnAlgorithmConfiguration)
                {
                    var config = alg as ExhaustiveKnnAlgorithmConfiguration;
                    if (config.Parameters.Metric == new VectorSearchAlgorithmMetric("hamming"))
                        AzureSearchContext.Logger.Warn($"[AzureIndexManager] Azure.Search.Documents 11.5.1 cannot set the packedBit encoding of vector field {searchField.Name}; its byte vectors stay unpacked.");
                }
            }
        }

        private void CreateVectorAlgorithm(AzureIndexField field, string algoName)
        {
            // Creates the VectorSearch section when the index has none yet, so the Algorithms
            // lookup below has a list to search.
            if (_index.VectorSearch == null)
            {
                _index.VectorSearch = new VectorSearch();
            }

            var existingAlgo = _index.VectorSearch.Algorithms.Where(x => x.Name == algoName).FirstOrDefault();

            //Create separate algorithm for each vector field based on algoName
            VectorSearchAlgorithmConfiguration algorithm;
            // A new algorithm is added and the index is sent at once. The definition returned by
            // CreateOrUpdateIndex is not assigned back, so the cache keeps the local object.
            if (existingAlgo == null)
            {
                algorithm = GetVectorSearchAlgorithmConfiguration(field, algoName);

                try
                {
                    _index.VectorSearch.Algorithms.Add(algorithm);

                    _searchIndexClient.CreateOrUpdateIndex(_index);
                }
                catch (Exception ex)
                {
                    // Both building the configuration and the service call are covered, so bad
                    // advanced-settings JSON also surfaces as this ApplicationException.
                    throw new ApplicationException($"[AzureIndexManager] Failed to update an index with the name: {_indexName}. Original error: {ex}");
                }
            }
            else
            {
                // A name match means an earlier run or another field already created it; its
                // settings are not compared or updated.
                AzureSearchContext.Logger.Warn($"[AzureIndexManager] Vector algorithm {algoName} for the Index field {field.Name} has already been created.");
            }
        }

        private void CreateVectorProfile(AzureIndexField field, string profileName, string algorithmName)
        {
            if (_index.VectorSearch == null)
            {
                var vectorSearch = new VectorSearch();
                _index.VectorSearch = vectorSearch;
            }

            var existingProfile = _index.VectorSearch.Profiles.Where(x => x.Name == profileName).FirstOrDefault();

            if (existingProfile == null)
            {
                try
                {
                    // The profile points at the algorithm by name. When the algorithm is missing,
                    // the inner ApplicationException is caught just below and wrapped again, so
                    // callers see the outer message with the inner one embedded.
                    var algo = _index.VectorSearch.Algorithms.Where(x => x.Name == algorithmName).FirstOrDefault();

                    if (algo != null)
                    {
                        var profile = new VectorSearchProfile(profileName, algo.Name);

                        _index.VectorSearch.Profiles.Add(profile);

                        _searchIndexClient.CreateOrUpdateIndex(_index);
                    }
                    else
                    {
                        throw new ApplicationException($"[AzureIndexManager] Alogrithm profile {algorithmName} is not available in index - {_indexName}.");
                    }
                }
                catch (Exception ex)
                {
                    throw new ApplicationException($"[AzureIndexManager] Failed to update an index with the name: {_indexName}. Original error: {ex}");
                }
            }
            else
            {
                // Existing profiles are left as they are; the field is still pointed at this
                // profile name.
                AzureSearchContext.Logger.Warn($"[AzureIndexManager] Vector profile {existingProfile} for the Index field {field.Name} has already been created.");
            }
        }

        private VectorSearchAlgorithmConfiguration GetVectorSearchAlgorithmConfiguration(AzureIndexField field, string algoName)
        {
            VectorSearchAlgorithmConfiguration algorithm;
            // Any algorithm text other than 'hnsw', in any letter case and including unknown
            // values, produces an exhaustive KNN configuration.
            if (field.VectorParameters.Algorithm.ToLower() == "hnsw")
            {
                algorithm = GetHnswAlgorithmConfiguration(field, algoName);
            }
            else
            {
                algorithm = GetKnnAlgorithmConfiguration(field, algoName);
            }

            return algorithm;
        }

        private VectorSearchAlgorithmConfiguration GetHnswAlgorithmConfiguration(AzureIndexField field, string algoName)
        {
            var hnswParam = new HnswParameters();
            if (field.VectorParameters.HasAdvancedSettings)
            {
                // AdvancedSettings is parsed as a JSON object and read dynamically. Keys are
                // matched exactly as written (m, efConstuction, efSearch and metric), and each
                // missing key falls back to its AzureConstants default. For {"m":8} the result has
                // M 8, default efConstruction and efSearch, and cosine.
                dynamic jsonObj = JObject.Parse(field.VectorParameters.AdvancedSettings);
                hnswParam.M = jsonObj.m != null ? (int)jsonObj.m.Value : AzureConstants.DefaultHnswMValue;
                hnswParam.EfConstruction = jsonObj.efConstuction != null ? (int)jsonObj.efConstuction.Value : AzureConstants.DefaultHnswEfConstructionValue;
                hnswParam.EfSearch = jsonObj.efSearch != null ? (int)jsonObj.efSearch.Value : AzureConstants.DefaultHnswEfSearchValue;
                hnswParam.Metric = GetVectorSearchAlgorithmMetric(jsonObj.metric != null ? jsonObj.metric.Value : null);
            }
            else
            {
                var dataType = GetFieldDataType(field);
                hnswParam.M = AzureConstants.DefaultHnswMValue;
                hnswParam.EfConstruction = AzureConstants.DefaultHnswEfConstructionValue;
                hnswParam.EfSearch = AzureConstants.DefaultHnswEfSearchValue;
                // Without advanced settings, byte vectors get the hamming metric and all others
                // cosine. With advanced settings, a missing metric gives cosine even for byte
                // vectors.
                hnswParam.Metric = dataType == SearchFieldDataType.Collection(new SearchFieldDataType("Edm.Byte")) ? new VectorSearchAlgorithmMetric("hamming") : VectorSearchAlgorithmMetric.Cosine;
            }

            return new HnswAlgorithmConfiguration(algoName)
            {
                Parameters = hnswParam
            };
        }

        /// <summary>
        /// Null, empty or unrecognized metric text yields cosine. Matching ignores case, so
        /// 'DotProduct' gives dot product.
        /// </summary>
        private VectorSearchAlgorithmMetric GetVectorSearchAlgorithmMetric(string metricValue)
        {
            if (string.IsNullOrEmpty(metricValue))
                return VectorSearchAlgorithmMetric.Cosine;

            metricValue = metricValue.ToLowerInvariant();

            var metric = metricValue switch
            {
                "cosine" => VectorSearchAlgorithmMetric.Cosine,
                "dotproduct" => VectorSearchAlgorithmMetric.DotProduct,
                "euclidean" => VectorSearchAlgorithmMetric.Euclidean,
                "hamming" => new VectorSearchAlgorithmMetric("hamming"),
                _ => VectorSearchAlgorithmMetric.Cosine
            };

            return metric;
        }

        private VectorSearchAlgorithmConfiguration GetKnnAlgorithmConfiguration(AzureIndexField field, string algoName)
        {
            var knnParam = new ExhaustiveKnnParameters();
            // Exhaustive KNN takes only the metric from the advanced settings; any other keys are
            // ignored.
            if (field.VectorParameters.HasAdvancedSettings)
            {
                dynamic jsonObj = JObject.Parse(field.VectorParameters.AdvancedSettings);
                knnParam.Metric = GetVectorSearchAlgorithmMetric(jsonObj.metric != null ? jsonObj.metric.Value : null);
            }
            else
            {
                knnParam.Metric = VectorSearchAlgorithmMetric.Cosine;
            }

            return new ExhaustiveKnnAlgorithmConfiguration(algoName)
            {
                Parameters = knnParam
            };
        }
        /// <summary>
        /// Vector fields always count as searchable, and other fields only when their mapped type
        /// is String or a collection of String. For any other type a warning is logged on each
        /// call.
        /// </summary>
        private bool MarkFieldAsSearchable(AzureIndexField indexField)
        {
            if (indexField.IsVectorField)
            {
                return true;
            }

            var fieldDataType = GetFieldDataType(indexField);
            if (fieldDataType == SearchFieldDataType.String)
                return true;
            else if (fieldDataType == SearchFieldDataType.Collection(SearchFieldDataType.String))
                return true;
            else
            {
                AzureSearchContext.Logger.Warn(string.Format("Index field {0}, of type {1}, does not support Searchable property!", indexField.Name, fieldDataType));
                return false;
            }
        }

        /// <summary>
        /// Maps metadata type names case-insensitively, with unknown names falling back to String.
        /// Multi-value wraps the result in a collection, so 'Integer' with isMultiValue gives
        /// Collection(Edm.Int32).
        /// </summary>
        private SearchFieldDataType GetFieldDataType(string type, bool isMultiValue)
        {
            type = type.ToLowerInvariant();

            var fieldDataType = type switch
            {
                "text" => SearchFieldDataType.String,
                "integer" => SearchFieldDataType.Int32,
                "numeric" => SearchFieldDataType.Double,
                "datetime" => SearchFieldDataType.DateTimeOffset,
                "boolean" => SearchFieldDataType.Boolean,
                "table" => SearchFieldDataType.Complex,
                _ => SearchFieldDataType.String,
            };

            return isMultiValue ? SearchFieldDataType.Collection(fieldDataType) : fieldDataType;
        }
        private SearchFieldDataType GetFieldDataType(AzureIndexField field)
        {
            // Vector fields take their type from VectorParameters.FieldType and ignore Type and
            // IsMultiValue.
            var fieldDataType = field.IsVectorField ? GetFieldDataType(field.VectorParameters.FieldType) : GetFieldDataType(field.Type, field.IsMultiValue);
            return fieldDataType;
        }

        /// <summary>
        /// Maps vector element types case-insensitively, with unknown text falling back to a
        /// collection of Single.
        /// </summary>
        private SearchFieldDataType GetFieldDataType(string type)
        {
            type = type.ToLowerInvariant();

            var fieldDataType = type switch
            {
                "collection(edm.single)" => SearchFieldDataType.Collection(SearchFieldDataType.Single),
                "collection(edm.half)" => SearchFieldDataType.Collection(new SearchFieldDataType("Edm.Half")),
                "collection(edm.int16)" => SearchFieldDataType.Collection(new SearchFieldDataType("Edm.Int16")),
                "collection(edm.sbyte)" => SearchFieldDataType.Collection(new SearchFieldDataType("Edm.SByte")),
                "collection(edm.byte)" => SearchFieldDataType.Collection(new SearchFieldDataType("Edm.Byte")),
                _ => SearchFieldDataType.Collection(SearchFieldDataType.Single),
            };

            return fieldDataType;
        }

        public string EscapeAzureKey(string id)
        {
            // Keys that contain anything other than letters, digits, underscore, dash or equals sign are base64 encoded
            var needsEncoding = false;
            // One character outside the allowed set is enough to encode the whole id, so 'a-b_1'
            // is kept while 'a/b' is encoded. char.IsLetterOrDigit also accepts non-ASCII letters
            // and digits, so ids made only of those stay as they are.
            foreach (var c in id)
            {
                if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '=')
                {
                    needsEncoding = true;
                }
            }

            if (needsEncoding)
                return "base64_" + Convert.ToBase64String(Encoding.UTF8.GetBytes(id));
            else
                return id;
        }
        public string UnescapeAzureKey(string id)
        {
            // Ids without the prefix come back unchanged. Text after the prefix that is not valid
            // base64 makes Convert.FromBase64String throw a FormatException.
            if (!id.StartsWith("base64_"))
                return id;

            return Encoding.UTF8.GetString(Convert.FromBase64String(id.Substring("base64_".Length)));
        }

        /// <summary>
        /// Filters out the StructuredElements ie. StructuredElements are story within Document(main document) detail.
        /// For each main document, condition filter on property to fetch the child document(s).
        /// This method fetches original document ids and then child items using unique
        /// property of StructuredElements(ie. OriginalDocumentID) 
        /// </summary>
        /// <param name="indexItems">List of Indexed Items</param>
        /// <param name="parentIdPropertyName">parentId</param>
        /// <returns></returns>
        public IEnumerable<string> GetExistingChildItemIds(IEnumerable<AzureIndexItem> indexItems, string parentIdPropertyName)
        {
            AzureSearchContext.Logger.Debug("[GetExistingChildItemIds] Extracting document IDs from index items.");

            // Collects the distinct values of the parent-id property across all items, matching
            // the key exactly. The query is deferred, so it runs once for the log line below and
            // again when the child lookup enumerates it.
            var documentIDs = indexItems.SelectMany(item => item.Properties)
                                         .Where(property => property.Key == parentIdPropertyName)
                                         .Select(property => property.Value.ToString())
                                         .Distinct();

            AzureSearchContext.Logger.Debug("[GetExistingChildItemIds] Original document IDs extracted: " + string.Join(", ", documentIDs));

            AzureSearchContext.Logger.Info("[GetExistingChildItemIds] Fetching child items for original document IDs.");

            // Each parent id triggers paged searches. Because the query is deferred, the searches
            // run when the caller enumerates the result, and again on every further enumeration.
            var childItemIds = documentIDs.Select(id => GetSearchResultsByBatch(id))
                                          .SelectMany(x => x)
                                          .Distinct();


            return childItemIds;
        }
        /// <summary>
        /// Builds a list of search document (of type Dictionary&lt;string, object&gt;) using the input IndexItemEntities
        /// then uses "Merge Or Upload" Documents Index API (from Azure's C# SDK library) to store the documents in Azure Search API. 
        /// For every document item in the input collection, the returned list has a Indexing result object.
        /// </summary>
        /// <param name="indexItems"></param>
        /// <returns> List of Indexing results </returns>
        public IEnumerable<AzureIndexingResult> IndexDocumentsAndGetResults(IEnumerable<AzureIndexItem> indexItems)
        {
            return SendIndexItems(indexItems, (document, indexItem, warnings) =>
            {
                // The warnings gathered here are attached to the item's result once its batch
                // returns.
                LogFieldsWithMissingValues(indexItem.Properties, warnings);
                // The key is added before the other properties, so a property named 'id' is
                // skipped by the ContainsKey check and the escaped key wins. For example, Id 'A'
                // with property id 'x/y' is stored under the escaped form of 'x/y'.
                document.Add(ID_FIELD, EscapeAzureKey(GetAzureItemId(indexItem)));
                foreach (var property in indexItem.Properties)
                {
                    if (!document.ContainsKey(property.Key))
                        document.Add(property.Key, property.Value);
                }
            }, batch => IndexDocumentsBatch.MergeOrUpload(batch));
        }

        /// <summary>
        /// Builds a list of IDs containing initial IDs and additional IDs of child documents that are related to the input
        /// IDs of main documents.
        /// </summary>
        /// <param name="initialIDs"></param>
        /// <returns></returns>
        public IEnumerable<string> GetFinalIDsToDelete(IEnumerable<string> initialIDs)
        {
            AzureSearchContext.Logger.Debug("[GetFinalIDsToDelete] Received document IDs for deletion: " + string.Join(", ", initialIDs));
            AzureSearchContext.Logger.Debug("[GetFinalIDsToDelete] Fetching child items for deletion based on main document IDs.");

            // Child ids come from the key field of search results, so they are in stored, escaped
            // form. The list is materialized so the searches run only once, here.
            var childItemsToDelete = initialIDs.Select(id => GetSearchResultsByBatch(id))
                                                .SelectMany(x => x)
                                                .Select(item => item.ToString())
                                                .Distinct()
                                                .ToList();

            AzureSearchContext.Logger.Debug("[GetFinalIDsToDelete] Child document IDs fetched for deletion: " + string.Join(", ", childItemsToDelete));

            // Concat keeps duplicates: an id that is both an initial id and a child id appears
            // twice. initialIDs itself is enumerated several times, for the logs, the searches and
            // this concatenation.
            var finalIDs = initialIDs.Concat(childItemsToDelete);

            AzureSearchContext.Logger.Debug("[GetFinalIDsToDelete] Final IDs marked for deletion: " + string.Join(", ", finalIDs));
            AzureSearchContext.Logger.Debug("[GetFinalIDsToDelete] Initiating deletion of documents by IDs.");

            return finalIDs;
        }

        /// <summary>
        /// Builds a list of search documents (of type Dictionary&lt;string, object&gt;) using the input id collection
        /// then uses "Delete" Documents Index API (from Azure's C# SDK library) to delete the documents from Azure Search API.
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public AzureIndexingResult DeleteDocumentsByIds(IEnumerable<string> ids)
        {
            // The items carry only an Id and no Properties, so GetAzureItemId falls back to Id for
            // both the warnings key and the document key.
            var result = SendIndexItems(ids.Select(id => new AzureIndexItem { Id = UnescapeAzureKey(id) }).ToList(), (document, indexItem, warnings) =>
            {
                // Ids may be passed either as stored (escaped) or as original ids. They are
                // unescaped first and escaped again here, as when indexing, so the stored key is
                // sent and result keys match the warnings.
                document.Add(ID_FIELD, EscapeAzureKey(GetAzureItemId(indexItem)));
            }, batch => IndexDocumentsBatch.Delete(batch));
            // The per-item results from all batches are combined into one by MergeResults.
            return result.MergeResults();
        }

        public void DeleteIndex()
        {
            // Reading Index fetches the definition from the service when nothing is cached yet.
            if (Index != null)
            {
                using (new LoggingScope($"Deleting Index '{Index.Name}'"))
                {
                    // The name is checked against the live listing, so an index already gone from
                    // the service is skipped.
                    if (_searchIndexClient.GetIndexNames().Contains(Index.Name))
                    {
                        var resp = _searchIndexClient.DeleteIndex(Index.Name);
                        // Failures reported in the response are logged as errors instead of
                        // thrown.
                        if (resp.IsError)
                            AzureSearchContext.Logger.Error($"Errors occurred while deleting the Index '{Index.Name}': \r\n {resp.Content}");
                        else
                            AzureSearchContext.Logger.Debug($"The Index '{Index.Name}' was deleted successfully.");
                    }
                }
            }
        }
        private string GetAzureItemId(AzureIndexItem item)
        {
            // An 'id' entry in Properties, matched by exact key, overrides item.Id. The value is
            // unescaped and serves as the warnings key before EscapeAzureKey turns it into the
            // document key.
            if (item.Properties != null && item.Properties.TryGetValue(ID_FIELD, out var idProperty))
            {
                return idProperty.ToString();
            }
            return item.Id;
        }
        private void LogFieldsWithMissingValues(Dictionary<string, object> properties, List<string> warnings)
        {
            // Compares the lower-cased names of the index fields with the item's property keys,
            // ignoring case, so 'Title' in the index and 'title' in the item count as present. The
            // key field is among the index fields, so it is reported when the item has no 'id'
            // property.
            var missingPropertyKeys = Index.Fields.Select(x => x.Name.ToLower())
                                                   .Except(properties.Keys, StringComparer.OrdinalIgnoreCase);

            if (missingPropertyKeys.Any())
            {
                var message = String.Format("Following metadata are defined, but no value received: {0}", string.Join(",", missingPropertyKeys));
                AzureSearchContext.Logger.Debug(message);
                warnings.Add(message);
            }
        }

        /// <summary>
        /// Shared by indexing and deletion: setProperties fills each document, and createIndexBatch
        /// picks the action for a whole batch. Warnings are keyed by the unescaped item id, and a
        /// repeated id replaces the earlier warning list.
        /// </summary>
        private List<AzureIndexingResult> SendIndexItems(IEnumerable<AzureIndexItem> indexItems,
            SetPropertiesDelegate setProperties,
            CreateIndexBatchDelegate createIndexBatch)
        {
            var azureIndexingWarnings = new Dictionary<string, List<string>>();

            // Initialize a new instance of the AzureBatchingManager
            var batchProcessor = new AzureBatchingManager();

            // Process index items in batches to avoid exceeding Azure Search's maximum batch size
            foreach (var indexItem in indexItems)
            {
                var itemId = GetAzureItemId(indexItem);

                azureIndexingWarnings[itemId] = new List<string>();

                var document = new Azure.Search.Documents.Models.SearchDocument();
                setProperties(document, indexItem, azureIndexingWarnings[itemId]);
                batchProcessor.AddDocument(document);
            }

            // Collect results from the batched processing operations
            var indexingResults = new List<AzureIndexingResult>();

            // Each batch from the batching manager is sent in its own IndexDocuments call, one
            // after another.
            var batches = batchProcessor.GetBatches(_batchSize);
            foreach (var batch in batches)
            {
                // The log reads the 'id' entry of every document, which both callers' delegates
                // add.
                AzureSearchContext.Logger.Debug($"Sending batch to Azure Search API (item ids: {string.Join(",", batch.Select(b => b[ID_FIELD]))})");

                try
                {
                    var indexResult = _searchClient.IndexDocuments(createIndexBatch(batch));
                    foreach (var item in indexResult.Value.Results)
                    {
                        // We need to un-escape the keys we got from the results
                        var resultKey = UnescapeAzureKey(item.Key);
                        // Results are appended per item in the order the service returns them,
                        // each carrying the warnings gathered under its unescaped key.
                        indexingResults.Add(new AzureIndexingResult
                        {
                            Key = resultKey,
                            Succeeded = item.Succeeded,
                            ErrorMessage = item.ErrorMessage,
                            WarningMessages = azureIndexingWarnings[resultKey]
                        });

                    }
                }
                catch (Exception ex)
                {
                    // A failure in any batch ends the whole call with an ApplicationException.
                    // Results gathered from earlier batches are not returned, although the service
                    // already received those batches.
                    var errorMessage = "Errors occured while storing document(s) in Azure Search index.";
                    AzureSearchContext.Logger.Error(errorMessage, ex);
                    throw new ApplicationException(String.Format("{0}: {1}", errorMessage, ex));
                }
            }

            return indexingResults;
        }

        /// <summary>
        /// Fills one outgoing document for an item and may add messages to that item's warning
        /// list.
        /// </summary>
        private delegate void SetPropertiesDelegate(Azure.Search.Documents.Models.SearchDocument document,
            AzureIndexItem indexItem, List<string> warnings);

        /// <summary>
        /// Wraps a batch of documents in an IndexDocumentsBatch with the chosen action, such as
        /// merge-or-upload or delete.
        /// </summary>
        private delegate IndexDocumentsBatch<Azure.Search.Documents.Models.SearchDocument> CreateIndexBatchDelegate(IEnumerable<Azure.Search.Documents.Models.SearchDocument> batch);

        /// <summary>
        /// Pages through the children of one parent until a page comes back short. With pageSize
        /// 1000 and 2250 matches, pages return 1000, 1000 and 250, so three searches collect all
        /// ids. With exactly 1000 matches, a second, empty page is fetched to confirm the end.
        /// </summary>
        public IEnumerable<string> GetSearchResultsByBatch(string parentId, int pageSize = 1000)
        {
            var searchResults = new List<string>();
            int page = 0;
            int itemsCount = 0;
            do
            {
                // Skip grows by one page per loop, so with pageSize 1000 the third page skips
                // 2000.
                var skipSize = page * pageSize;
                var search = GetItemsByOriginalDocumentId(parentId, skipSize, pageSize);
                itemsCount = search.ItemIDs.Count;
                AzureSearchContext.Logger.Debug($"[GetSearchResultsByBatch] Returning batch searched by OriginalDocumentID : {parentId} of size : {itemsCount} ");
                searchResults.AddRange(search.ItemIDs);
                page++;
            } while (itemsCount == pageSize);
            return searchResults;
        }

        public SearchResult GetItemsByOriginalDocumentId(string originalDocumentId, int startIndex, int pageSize)
        {
            // Single quotes in the id are doubled as OData string literals require, so a'b becomes
            // a''b, and a null id yields a filter on the empty string. Ordering by id keeps Skip
            // paging consistent between calls.
            var searchOptions = new SearchOptions
            {
                Filter = "escbase_originaldocumentid eq '" + originalDocumentId?.Replace("'", "''") + "'",
                //Select reduces payload size
                Select = { "escbase_originaldocumentid", ID_FIELD },
                Skip = startIndex,
                Size = pageSize,
                OrderBy = { "id asc" },
                //TotalCount will let us know total number of search items(which pass filters)
                IncludeTotalCount = true
            };

            List<string> searchResults = new List<string>();

            var searchResult = _searchClient.Search<Azure.Search.Documents.Models.SearchDocument>("*", searchOptions);
            var results = searchResult.Value.GetResults();
            // TotalCount is passed to the caller, but the paging loop in GetSearchResultsByBatch
            // stops by page size instead.
            var totalCount = searchResult.Value.TotalCount.GetValueOrDefault();
            // Only the key of each hit is kept.
            searchResults = results.Select(result => result.Document[ID_FIELD].ToString()).ToList();
            return new SearchResult { ItemIDs = searchResults, TotalCount = totalCount };
        }

        /// <summary>
        /// One page of child ids plus the total match count reported by the service.
        /// </summary>
        public class SearchResult
        {
            public List<string> ItemIDs { get; set; }
            public long TotalCount { get; set; }
        }
    }
}

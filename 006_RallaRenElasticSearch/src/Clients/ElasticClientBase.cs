using RallaRen.Elasticsearch.Helpers;
using RallaRen.Elasticsearch.Interfaces;
using RallaRen.Elasticsearch.Models;
using RallaRen.Elasticsearch.Models.ElasticResponseModels;
using RallaRen.Elasticsearch.Parsers;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace RallaRen.Elasticsearch.Clients
{
    /// <summary>
    /// Base class for an implementation of a specific ElasticSearch client
    /// </summary>
    public class ElasticClientBase
    {
        /// <summary>
        /// The requests manager is captured once and used for every call; the address is copied
        /// from it at construction, so later changes to ElasticAddress do not reach the manager.
        /// </summary>
        private readonly IElasticRequestsManager _elasticRequestsManager;
        /// <summary>
        /// The type segment inserted into document paths, such as "{index}/{type}/{id}"; each
        /// subclass supplies its own value.
        /// </summary>
        private readonly string _typeName;
        /// <summary>
        /// String representing the address of the ElasticSearch instance.
        /// </summary>
        public string ElasticAddress { get; set; }
        /// <summary>
        /// Event fired when an ElasticSearch connection error occurs later in the app execution.
        /// </summary>
        public event Action ConnectionError;

        /// <summary>
        /// The type name has no default here, so every subclass must pass the path segment its
        /// server version expects.
        /// </summary>
        public ElasticClientBase(IElasticRequestsManager elasticRequestsManager, string typeName)
        {
            _elasticRequestsManager = elasticRequestsManager;
            ElasticAddress = elasticRequestsManager.ElasticAddress;
            _typeName = typeName;
        }

        /// <summary>
        /// Creates a new index.
        /// </summary>
        /// <param name="indexName">Name of the new index.</param>
        /// <param name="settings">Settings for new index.</param>
        /// <returns>An instance of CreateIndexResponse. CreateIndexResponse.IsValid is 'true' if the index was created successfully.</returns>
        public virtual CreateIndexResponse CreateIndex(string indexName, string settings)
        {
            string resultJson = string.Empty;
            try
            {
                resultJson = _elasticRequestsManager.DoWebRequest(ElasticMethod.PUT, indexName, settings);
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                // The exception is rethrown after the event fires, so subscribers get notified and
                // callers still see the original failure.
                throw;
            }

            // A response that parses but reports an error is turned into a plain Exception below,
            // so a server-side rejection never returns normally.
            CreateIndexResponse response = CreateIndexResponse.From(resultJson);

            if (!response.IsValid)
            {
                throw new Exception(response.Error.ToString());
            }

            return response;
        }

        /// <summary>
        /// Checks whether an index exists.
        /// </summary>
        /// <param name="indexName">Name of the index.</param>
        /// <returns>Returns 'true' if the index exists.</returns>
        public virtual bool IndexExists(string indexName)
        {
            try
            {
                // HEAD has no body to parse; reaching the next line without an exception is the
                // only signal that the index exists.
                _elasticRequestsManager.DoWebRequest(ElasticMethod.HEAD, indexName, string.Empty);
                return true;
            }
            catch (SimpleHttpResponseException exception)
            {
                // Only a 404 means "absent"; any other status code is rethrown so that an
                // authorization or server error is not mistaken for a missing index.
                if (exception.StatusCode == HttpStatusCode.NotFound)
                {
                    return false;
                }

                throw;
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the index for the specifed object.
        /// </summary>
        /// <param name="indexName">Name of the index to retrieve.</param>
        /// <param name="idName">Id of the document to retrieve.</param>
        /// <returns>Returns an instance of {GetIndexResponse}. Property GetIndexResponse.IsValid is 'true' if the operation was successful.</returns>
        public virtual GetIndexResponse GetIndex(string indexName, string idName)
        {
            // Despite its name this reads a single document by id, using the type segment chosen
            // by the subclass.
            string path = $@"{indexName}/{_typeName}/{idName}";
            string resultJson = string.Empty;
            try
            {
                resultJson = _elasticRequestsManager.DoWebRequest(ElasticMethod.GET, path, string.Empty);
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                throw;
            }
            GetIndexResponse response = GetIndexResponse.From(resultJson);

            if (!response.IsValid)
            {
                throw new Exception(response.Error.ToString());
            }

            return response;
        }

        /// <summary>
        /// Deletes the specified index.
        /// </summary>
        /// <param name="indexName">Name of the index to delete.</param>
        /// <returns>An instance of BaseElasticResponse. Property BaseElasticResponse.IsValid is 'true' if the index operation was successful.</returns>
        public virtual BaseElasticResponse DeleteIndex(string indexName)
        {
            string resultJson = string.Empty;
            try
            {
                resultJson = _elasticRequestsManager.DoWebRequest(ElasticMethod.DELETE, indexName, string.Empty);
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                throw;
            }

            BaseElasticResponse response = BaseElasticResponse.From(resultJson);

            if (!response.IsValid)
            {
                throw new Exception(response.Error.ToString());
            }

            return response;
        }

        /// <summary>
        /// Deletes the specified document from the specified index
        /// </summary>
        /// <param name="indexName">Name of the index.</param>
        /// <param name="objectId">Id of the document to be deleted.</param>
        public void DeleteDocument(string indexName, string objectId)
        {
            // This method returns nothing, so the only way a failed delete shows up is the
            // exception thrown below.
            string path = $@"{indexName}/{_typeName}/{objectId}";
            string resultJson = string.Empty;
            try
            {
                resultJson = _elasticRequestsManager.DoWebRequest(ElasticMethod.DELETE, path, string.Empty);
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                throw;
            }

            DocumentOperationResponse response = DocumentOperationResponse.From(resultJson);

            if (!response.IsValid)
            {
                throw new Exception(response.Error.ToString());
            }
        }

        /// <summary>
        /// Indexes the specifed object.
        /// </summary>
        /// <param name="indexName">Name of the index to create.</param>
        /// <param name="indexDocumentRequest">Object model containing all the request details for indexing a document.</param>
        /// <returns>Returns an instance of {DocumentOperationResponse}. Property DocumentOperationResponse.IsValid is 'true' if the index operation was successful.</returns>
        public virtual DocumentOperationResponse IndexDocument(string indexName, DocumentOperationRequest indexDocumentRequest)
        {
            // POST is used so that an empty DocumentId produces a path with no id segment and the
            // server assigns one.
            var response = AddOrRecreateDocument(ElasticMethod.POST, indexName, indexDocumentRequest);

            if (!response.IsValid)
            {
                throw new Exception(response.Error.ToString());
            }

            return response;
        }

        /// <summary>
        /// Updates the specifed object.
        /// </summary>
        /// <param name="indexName">Name of the index to update.</param>
        /// <param name="updateDocumentRequest">Object model containing all the request details for updating a document.</param>
        /// <returns>Returns an instance of {DocumentOperationResponse}. Property DocumentOperationResponse.IsValid is 'true' if the update operation was successful.</returns>
        public virtual DocumentOperationResponse UpdateDocument(string indexName, DocumentOperationRequest updateDocumentRequest)
        {
            // An update without an id would post to "{index}/_update" with no target document, so
            // it is rejected before any request is sent.
            if (string.IsNullOrEmpty(updateDocumentRequest.DocumentId))
            {
                throw new Exception($@"[UpdateDocument] Document Id was not specified. Unable to update document in the {indexName} index.");
            }
            var response = UpdateDocumentProperties(ElasticMethod.POST, indexName, updateDocumentRequest);

            // Unlike IndexDocument, an invalid response is returned to the caller here rather than
            // thrown.
            return response;
        }

        private DocumentOperationResponse UpdateDocumentProperties(ElasticMethod method, string indexName, DocumentOperationRequest documentOerationRequest)
        {
            // This path has no type segment and places the id after "_update"; the id segment is
            // left out when DocumentId is empty. QueryString is appended as given, so it must
            // already start with "?" when it is set.
            string path = $@"{indexName}/_update{(string.IsNullOrEmpty(documentOerationRequest.DocumentId) ? string.Empty : $@"/{documentOerationRequest.DocumentId}")}{documentOerationRequest.QueryString}";

            // The object is wrapped as {"doc": ...} so the server applies a partial merge of the
            // given fields instead of replacing the whole document.
            var json = SerializationHelper.Serialize(new { doc = documentOerationRequest.ObjectToIndex });
            var responseJson = string.Empty;
            try
            {
                responseJson = _elasticRequestsManager.DoWebRequest(method, path, json);
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                throw;
            }

            DocumentOperationResponse response = DocumentOperationResponse.From(responseJson);

            return response;
        }

        private DocumentOperationResponse AddOrRecreateDocument(ElasticMethod method, string indexName, DocumentOperationRequest documentOerationRequest)
        {
            // Example: index "books", type "_doc", id "7", query "?refresh=true" gives
            // "books/_doc/7?refresh=true"; with an empty id it gives "books/_doc?refresh=true".
            string path = $@"{indexName}/{_typeName}{(string.IsNullOrEmpty(documentOerationRequest.DocumentId) ? string.Empty : $@"/{documentOerationRequest.DocumentId}")}{documentOerationRequest.QueryString}";

            // The object is sent unwrapped, so its serialized form is the whole stored document.
            var json = SerializationHelper.Serialize(documentOerationRequest.ObjectToIndex);
            var responseJson = string.Empty;
            try
            {
                responseJson = _elasticRequestsManager.DoWebRequest(method, path, json);
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                throw;
            }

            DocumentOperationResponse response = DocumentOperationResponse.From(responseJson);

            return response;
        }

        /// <summary>
        /// Gives the opportunity to child classes to prepare the data for a (possibly version specific) search request.
        /// </summary>
        /// <param name="searchRequest">Base search request object.</param>
        protected virtual void ConvertSearchRequest(ElasticSearchRequest searchRequest)
        {
        }

        /// <summary>
        /// Gives the opportunity to child classes to convert a search response json string to a newer version.
        /// </summary>
        /// <param name="json">Response from search request.</param>
        protected virtual string ConvertSearchResponse(string json)
        {
            return json;
        }

        /// <summary>
        /// Gives the opportunity to child classes to prepare the data for a (possibly version specific) _mapping response request.
        /// </summary>
        /// <param name="json">Json response to response request.</param>
        protected virtual string ConvertMappingResponse(string json)
        {
            return json;
        }

        /// <summary>
        /// Searches the elastic server for documents matching the query within the specified indices.
        /// </summary>
        /// <param name="indicesWhereToSearch">List of string representing the indices where the specified query will be searched</param>
        /// <param name="searchRequest">Instance of ElasticSearchRequest class containing information for the search request</param>
        public virtual SearchResponse Search(List<string> indicesWhereToSearch, ElasticSearchRequest searchRequest)
        {
            return SearchResponse.From(Search<Dictionary<string, object>>(indicesWhereToSearch, searchRequest));
        }

        /// <summary>
        /// Searches the elastic server for documents matching the query within the specified indices.
        /// </summary>
        /// <param name="indicesWhereToSearch">List of string representing the indices where the specified query will be searched</param>
        /// <param name="searchRequest">Instance of ElasticSearchRequest class containing information for the search request</param>
        public virtual SearchResponse<TResultType> Search<TResultType>(List<string> indicesWhereToSearch, ElasticSearchRequest searchRequest)
        {
            // The timing starts before the request is converted, so TotalTimeMilliseconds covers
            // conversion, the HTTP round trip and parsing.
            var stopwatch = Stopwatch.StartNew();
            // This runs before serialization because subclasses change the request object in
            // place, and those changes must be in the JSON that is sent.
            ConvertSearchRequest(searchRequest);
            // Example: ["a","b"] gives "a,b/_search". An empty list gives "/_search".
            string path = string.Join(",", indicesWhereToSearch) + "/_search";
            // When UseRawJson is set, RawRequestJson is sent exactly as given and
            // ConvertSearchRequest has no effect on the body.
            string json = searchRequest.UseRawJson ? searchRequest.RawRequestJson : SerializationHelper.Serialize(searchRequest);
            string resultJson = string.Empty;
            try
            {
                resultJson = _elasticRequestsManager.DoWebRequest(ElasticMethod.POST, path, json, searchRequest.AdditionalUrlQueryParameters);
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                throw;
            }

            // The response is converted before it is deserialized, so SearchResponse only ever
            // sees the newer response shape.
            resultJson = ConvertSearchResponse(resultJson);
            SearchResponse<TResultType> response = SearchResponse<TResultType>.From(resultJson);
            response.TotalTimeMilliseconds = stopwatch.ElapsedMilliseconds;
            return response;
        }

        /// <summary>
        /// Executes a new scroll request based on a scrollId retrieved with a previous search
        /// </summary>
        /// <param name="scrollRequest">Scroll request containing the scrollId retrieved with the previous Search and the scrolling time duration</param>
        public virtual SearchResponse Scroll(ElasticScrollRequest scrollRequest)
        {
            string json = SerializationHelper.Serialize(scrollRequest);
            string resultJson = string.Empty;
            try
            {
                // Scroll responses are not passed through ConvertSearchResponse, unlike Search.
                resultJson = _elasticRequestsManager.DoWebRequest(ElasticMethod.POST, "/_search/scroll", json);
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                throw;
            }
            return SearchResponse.From(resultJson);
        }

        /// <summary>
        /// Clears a list of scrolls or all scrolls based on the sent info
        /// </summary>
        /// <param name="ScrollIds">scrollId retrieved with the previous Search</param>
        public virtual void ClearScroll(List<string> ScrollIds = null)
        {
            // A null list clears every scroll through "_all". An empty list instead produces the
            // path "/_search/scroll/" with no ids.
            string scrollIdsCSV = "_all";
            if (ScrollIds != null)
            {
                scrollIdsCSV = string.Join(",", ScrollIds);
            }
            string path = $@"/_search/scroll/{scrollIdsCSV}";
            // This is the only request here without the HttpRequestException handler, so
            // connection failures in this method never raise ConnectionError.
            BaseElasticResponse response = BaseElasticResponse.From(_elasticRequestsManager.DoWebRequest(ElasticMethod.DELETE, path, ""));

            if (!response.IsValid)
            {
                throw new Exception(response.Error.ToString());
            }
        }

        /// <summary>
        /// Reindexes all the index objects based on the queries and scripts present in the ElasticReindexRequest object
        /// </summary>
        /// <param name="reindexRequest"> An instance of ElasticReindexRequest containing the request data</param>
        public virtual void ReindexDocument(ElasticReindexRequest reindexRequest)
        {
            string path = $@"/_reindex";

            string json = SerializationHelper.Serialize(reindexRequest);
            string resultJson = string.Empty;
            try
            {
                resultJson = _elasticRequestsManager.DoWebRequest(ElasticMethod.POST, path, json);
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                throw;
            }
            BaseElasticResponse response = BaseElasticResponse.From(resultJson);

            if (!response.IsValid)
            {
                throw new Exception(response.Error.ToString());
            }
        }

        /// <summary>
        /// Gets the version of the Elastic client server.
        /// </summary>
        /// <returns>An ElasticVersion instance that represents the version of the server.</returns>
        public virtual ElasticVersion GetVersion()
        {
            string result = string.Empty;
            try
            {
                // An empty path requests the server root, whose response carries the version
                // information.
                result = _elasticRequestsManager.DoWebRequest(ElasticMethod.GET, "", "");
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                throw;
            }

            return ElasticResponseParser.GetElasticVersion(result);
        }

        public void ConfigureIngestPipeline(string pipelineName, string pipelineDescription, string field, string targetField, int indexedCharacters)
        {
            string documentPath = "_ingest/pipeline/" + pipelineName;

            // Existence is probed with GET, and the pipeline is created only when that probe fails
            // with a 404.
            try
            {
                _elasticRequestsManager.DoWebRequest(ElasticMethod.GET, documentPath, string.Empty);
            }
            catch (Exception ex)
            {
                // A 404 is recognised by its status code or by the wording of the exception
                // message; any other failure is rethrown, after raising ConnectionError if needed.
                bool notFound = ex.Message.Contains("404 (Not Found)") || (ex is SimpleHttpResponseException responseException && responseException.StatusCode == HttpStatusCode.NotFound);
                if (!notFound)
                {
                    if (ex is HttpRequestException requestException)
                    {
                        OnConnectionError(requestException);
                    }
                    throw;
                }
                if (notFound)
                {
                    documentPath = $"_ingest/pipeline/{pipelineName}";

                    var body = new
                    {
                        description = pipelineDescription,
                        processors = new object[]
                        {
                            new
                            {
                                // The attachment processor extracts content from the source field
                                // into targetField, limited to indexedCharacters characters.
                                // ignore_missing lets documents that lack the field pass through
                                // without failing.
                                attachment = new
                                {
                                    field = field,
                                    target_field = targetField,
                                    indexed_chars = indexedCharacters,
                                    ignore_missing = true
                                }
                            },
                            new { remove = new { field = field } }
                        }
                    };

                    string bodyData = SerializationHelper.Serialize(body);

                    string resultJson = string.Empty;
                    try
                    {
                        resultJson = _elasticRequestsManager.DoWebRequest(ElasticMethod.PUT, documentPath, bodyData);
                    }
                    catch (HttpRequestException ex2)
                    {
                        OnConnectionError(ex2);
                        throw;
                    }

                    BaseElasticResponse response = BaseElasticResponse.From(resultJson);

                    if (!response.IsValid)
                    {
                        throw new Exception(response.Error.ToString());
                    }
                }
            }
        }

        public void CreateMapping(string indexName, object properties)
        {
        }

        public bool MappingExists(string indexName, string property)
        {
            // Names are collected across every index that matches indexName, so this returns true
            // if any of them has the property.
            List<string> existingMappingNames = GetMappingsNames(new List<string>() { indexName });
            return existingMappingNames.Contains(property);
        }

        public void PutMapping(ElasticPutMappingRequest putMappingRequest, List<string> indicesWhereToMap = null)
        {
            string json = SerializationHelper.Serialize(putMappingRequest);
            PutMappingWithJsonBody(json, indicesWhereToMap);
        }

        public void PutMappingWithJsonBody(string requestBody, List<string> indicesWhereToMap = null)
        {
            // A null list applies the mapping to all indices through "_all"; an empty list yields
            // "//_mapping".
            string indicesCSV = "_all";
            if (indicesWhereToMap != null)
            {
                indicesCSV = string.Join(",", indicesWhereToMap);
            }

            string path = $@"/{indicesCSV}/_mapping";

            string resultJson = string.Empty;
            try
            {
                resultJson = _elasticRequestsManager.DoWebRequest(ElasticMethod.PUT, path, requestBody);
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                throw;
            }
            BaseElasticResponse response = BaseElasticResponse.From(resultJson);

            if (!response.IsValid)
            {
                throw new Exception(response.Error.ToString());
            }
        }

        public TermVectorOption GetTermVectorOption(List<string> indicesWhereToSearch, string field)
        {
            // The result is WithPositionsOffsets only if at least one mapping is found and every
            // mapping found has it. No mappings, or any single mismatch, gives No.
            TermVectorOption termVectorOption = TermVectorOption.WithPositionsOffsets;
            var fieldMappings = GetFieldMappings(indicesWhereToSearch, new List<string> { field });
            if (fieldMappings == null || !fieldMappings.Any())
            {
                termVectorOption = TermVectorOption.No;
                return termVectorOption;
            }

            foreach (var fieldMapping in fieldMappings)
            {
                if (fieldMapping.TermVector != TermVectorOption.WithPositionsOffsets)
                {
                    termVectorOption = TermVectorOption.No;
                    break;
                }
            }
            return termVectorOption;
        }

        /// <summary>
        /// Gets the mappings of the specified fields within the specified indices.
        /// </summary>
        /// <param name="indicesWhereToSearch">List of string representing the indices where the specified query will be searched</param>
        /// <param name="fields">List of the field names whose mappings are retrieved</param>
        public List<ElasticFieldMapping> GetFieldMappings(List<string> indicesWhereToSearch, List<string> fields)
        {
            List<ElasticFieldMapping> resultList = new List<ElasticFieldMapping>();
            var indicesCSV = string.Join(",", indicesWhereToSearch);
            var fieldsCSV = string.Join(",", fields);
            // Example: indices ["a","b"] and field "title" give "a,b/_mapping/field/title".
            string path = $@"{indicesCSV}/_mapping/field/{fieldsCSV}";
            string resultJson = string.Empty;
            try
            {
                resultJson = _elasticRequestsManager.DoWebRequest(ElasticMethod.GET, path, string.Empty);
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                throw;
            }

            // this is used to convert the result to the v7 format if the elastic version is lower
            resultJson = ConvertMappingResponse(resultJson);

            FieldMappingResponse responseObject = FieldMappingResponse.From(resultJson);
            // An invalid response is not thrown here; it silently produces an empty list, which
            // callers such as GetTermVectorOption read as "no mapping".
            if (responseObject.IsValid)
            {
                foreach (var indexMapping in responseObject.IndexMapping)
                {
                    var indexName = indexMapping.Key;
                    foreach (var fieldMapping in indexMapping.Value.Mappings)
                    {
                        var fieldName = fieldMapping.Key;
                        foreach (var mapping in fieldMapping.Value.Mapping)
                        {
                            var mappingName = mapping.Key;
                            var mappingType = mapping.Value.Type;
                            // A mapping with no term vector setting is treated as No.
                            var termVector = mapping.Value.TermVector ?? TermVectorOption.No;
                            resultList.Add(new ElasticFieldMapping
                            {
                                IndexName = indexName,
                                FieldName = fieldName,
                                MappingName = mappingName,
                                MappingType = mappingType,
                                TermVector = termVector
                            });
                        }
                    }
                }
            }

            return resultList;
        }

        public MappingsResponse GetMappings(List<string> indicesWhereToSearch)
        {
            var indicesCSV = string.Join(",", indicesWhereToSearch);

            string path = $@"{indicesCSV}/_mapping";
            string resultJson = string.Empty;
            try
            {
                resultJson = _elasticRequestsManager.DoWebRequest(ElasticMethod.GET, path, string.Empty);
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                throw;
            }

            MappingsResponse response = MappingsResponse.From(resultJson);

            if (!response.IsValid)
            {
                throw new Exception(response.Error.ToString());
            }

            return response;
        }

        public List<string> GetMappingsNames(List<string> indicesWhereToSearch)
        {
            var indexMappings = GetMappings(indicesWhereToSearch).IndexMapping;
            List<string> properties = new List<string>();

            foreach (var indexName in indexMappings)
            {
                // Indices without declared properties are skipped. Names found in several indices
                // are added once for each index, so duplicates are possible.
                if (indexName.Value.Mapping.PropertyNames != null)
                {
                    foreach (var x in indexName.Value.Mapping.PropertyNames)
                    {
                        var y = x.Key;
                        properties.Add(y);
                    }
                }
            }

            return properties;
        }

        /// <summary>
        /// Deletes all the elements from indices where the query matches.
        /// </summary>
        /// <param name="indicesWhereToSearch">List of string representing the indices where the specified query will be searched</param>
        /// <param name="searchRequest">Elastic query object used to delete from elastic</param>
        public void DeleteByQuery(List<string> indicesWhereToSearch, ElasticQuery searchRequest)
        {
            var indicesCSV = string.Join(",", indicesWhereToSearch);
            string path = $@"{indicesCSV}/_delete_by_query";
            string json = SerializationHelper.Serialize(new
            {
                query = searchRequest
            });
            string resultJson = string.Empty;
            try
            {
                resultJson = _elasticRequestsManager.DoWebRequest(ElasticMethod.POST, path, json);
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                throw;
            }

            BaseElasticResponse response = BaseElasticResponse.From(resultJson);

            if (!response.IsValid)
            {
                throw new Exception(response.Error.ToString());
            }
        }

        /// <summary>
        /// Refreshes the index to make sure that the mappings present in the elastic server are updated.
        /// </summary>
        /// <param name="indexName">The name of the index to be refreshed</param>
        public void RefreshIndex(string indexName)
        {
            string path = $@"{indexName}/_refresh";
            string resultJson = string.Empty;
            try
            {
                resultJson = _elasticRequestsManager.DoWebRequest(ElasticMethod.POST, path, string.Empty);
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                throw;
            }
            BaseElasticResponse response = BaseElasticResponse.From(resultJson);

            if (!response.IsValid)
            {
                throw new Exception(response.Error.ToString());
            }
        }

        /// <summary>
        /// Vectorial method used to index multiple elements at once in a given index and for a given type!
        /// </summary>
        public BulkResponse Bulk(BulkRequest bulkRequest, string indexName = "")
        {
            // With the default empty indexName the path is "/_bulk", so each bulk item must name
            // its own index.
            string path = $@"{indexName}/_bulk";
            string json = SerializationHelper.SerializeBulkRequest(bulkRequest);
            string resultJson = string.Empty;
            try
            {
                resultJson = _elasticRequestsManager.DoWebRequest(ElasticMethod.POST, path, json);
            }
            catch (HttpRequestException ex)
            {
                OnConnectionError(ex);
                throw;
            }
            // The bulk response is returned without an IsValid check; per-item failures must be
            // inspected by the caller.
            return BulkResponse.From(resultJson);
        }

        /// <summary>
        /// Triggers the ConnectionError event.
        /// </summary>
        /// <param name="requestException"></param>
        protected void OnConnectionError(HttpRequestException requestException)
        {
            // Only transport-level failures whose inner exception is a WebException can raise the
            // event; other HttpRequestExceptions are ignored here.
            var webException = requestException?.InnerException as WebException;

            switch (webException?.Status)
            {
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.PipelineFailure:
                case WebExceptionStatus.RequestProhibitedByProxy:
                case WebExceptionStatus.TrustFailure:

                    // The event has no arguments; subscribers learn only that one of the
                    // connectivity statuses listed above occurred.
                    ConnectionError?.Invoke();
                    break;
            }
        }
    }

}

/*
 * Declares the operations a client offers against an Elasticsearch server: version lookup, index
 * creation, lookup and deletion, and single-document index, update and delete. It also covers
 * delete by query, reindexing, search with scrolling, ingest pipeline setup, mapping management,
 * bulk requests and index refresh. Calls that yield data return typed response models, and the
 * rest return void. Several methods take a list of index names so one request can span many
 * indices.
 */
using RallaRen.Elasticsearch.Models;
using RallaRen.Elasticsearch.Models.ElasticResponseModels;
using System;
using System.Collections.Generic;

namespace RallaRen.Elasticsearch.Interfaces
{
    public interface IElasticClient
    {
        ElasticVersion GetVersion();

        bool IndexExists(string indexName);
        GetIndexResponse GetIndex(string indexName, string idName);
        CreateIndexResponse CreateIndex(string indexName, string settings);
        BaseElasticResponse DeleteIndex(string indexName);

        DocumentOperationResponse IndexDocument(string indexName, DocumentOperationRequest indexDocumentRequest);        
        DocumentOperationResponse UpdateDocument(string indexName, DocumentOperationRequest indexDocumentRequest);
        void DeleteByQuery(List<string> indicesWhereToSearch, ElasticQuery searchRequest);
        void DeleteDocument(string indexName, string objectId);

        void ReindexDocument(ElasticReindexRequest reindexRequest);

        SearchResponse Search(List<string> indicesWhereToSearch, ElasticSearchRequest searchRequest);        
        /// <summary>
        /// The generic overload differs only in its response type, which is parameterised by the
        /// caller's result type.
        /// </summary>
        SearchResponse<TResultType> Search<TResultType>(List<string> indicesWhereToSearch, ElasticSearchRequest searchRequest);
        SearchResponse Scroll(ElasticScrollRequest scrollRequest);
        void ClearScroll(List<string> ScrollIds = null);

        void ConfigureIngestPipeline(string pipelineName, string pipelineDescription, string field, string targetField, int indexedCharacters);

        void CreateMapping(string indexName, object properties);

        bool MappingExists(string indexName, string property);
        /// <summary>
        /// The index list is optional and defaults to null, as it does for PutMappingWithJsonBody.
        /// </summary>
        void PutMapping(ElasticPutMappingRequest putMappingRequest, List<string> indicesWhereToMap = null);
        void PutMappingWithJsonBody(string requestBody, List<string> indicesWhereToMap = null);

        TermVectorOption GetTermVectorOption(List<string> indicesWhereToSearch, string field);
        List<ElasticFieldMapping> GetFieldMappings(List<string> indicesWhereToSearch, List<string> fields);

        MappingsResponse GetMappings(List<string> indicesWhereToSearch);
        List<string> GetMappingsNames(List<string> indicesWhereToSearch);

        BulkResponse Bulk(BulkRequest bulkRequest, string indexName = "");

        void RefreshIndex(string indexName);


        /// <summary>
        /// A parameterless event that implementations expose so subscribers can react to connection
        /// failures.
        /// </summary>
        event Action ConnectionError;

    }
}

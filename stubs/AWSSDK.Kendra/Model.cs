// Stand-in for AWSSDK.Kendra's request and response model (Amazon.Kendra.Model): only the members
// RallaRen.KendraIndexCommon sets or reads, under the service's own JSON names. The SDK's constant
// classes (data source type, content type, principal type, access, value type) are strings here.
using System;
using System.Collections.Generic;
using System.IO;
using Amazon.Runtime;

namespace Amazon.Kendra.Model
{
    public abstract class AmazonKendraRequest : AmazonWebServiceRequest { }

    public class ListIndicesRequest : AmazonKendraRequest { public string NextToken { get; set; } public int? MaxResults { get; set; } }
    public class ListIndicesResponse : AmazonWebServiceResponse { public List<IndexConfigurationSummary> IndexConfigurationSummaryItems { get; set; } = new List<IndexConfigurationSummary>(); public string NextToken { get; set; } }
    public class IndexConfigurationSummary { public string Id { get; set; } public string Name { get; set; } public string Status { get; set; } }

    public class DescribeIndexRequest : AmazonKendraRequest { public string Id { get; set; } }
    public class DescribeIndexResponse : AmazonWebServiceResponse
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<DocumentMetadataConfiguration> DocumentMetadataConfigurations { get; set; } = new List<DocumentMetadataConfiguration>();
        public IndexStatistics IndexStatistics { get; set; }
    }
    public class IndexStatistics { public FaqStatistics FaqStatistics { get; set; } public TextDocumentStatistics TextDocumentStatistics { get; set; } }
    public class FaqStatistics { public int IndexedQuestionAnswersCount { get; set; } }
    public class TextDocumentStatistics { public int IndexedTextDocumentsCount { get; set; } }
    public class DocumentMetadataConfiguration { public string Name { get; set; } public string Type { get; set; } public Search Search { get; set; } }
    public class Search { public bool Displayable { get; set; } public bool Facetable { get; set; } public bool Searchable { get; set; } public bool Sortable { get; set; } }

    public class UpdateIndexRequest : AmazonKendraRequest { public string Id { get; set; } public List<DocumentMetadataConfiguration> DocumentMetadataConfigurationUpdates { get; set; } = new List<DocumentMetadataConfiguration>(); }
    public class UpdateIndexResponse : AmazonWebServiceResponse { }

    public class ListDataSourcesRequest : AmazonKendraRequest { public string IndexId { get; set; } public string NextToken { get; set; } public int? MaxResults { get; set; } }
    public class ListDataSourcesResponse : AmazonWebServiceResponse { public List<DataSourceSummary> SummaryItems { get; set; } = new List<DataSourceSummary>(); public string NextToken { get; set; } }
    public class DataSourceSummary { public string Id { get; set; } public string Name { get; set; } public string Type { get; set; } }

    public class CreateDataSourceRequest : AmazonKendraRequest { public string IndexId { get; set; } public string Name { get; set; } public string Type { get; set; } public string RoleArn { get; set; } }
    public class CreateDataSourceResponse : AmazonWebServiceResponse { public string Id { get; set; } }
    public class DeleteDataSourceRequest : AmazonKendraRequest { public string Id { get; set; } public string IndexId { get; set; } }
    public class DeleteDataSourceResponse : AmazonWebServiceResponse { }

    public class StartDataSourceSyncJobRequest : AmazonKendraRequest { public string Id { get; set; } public string IndexId { get; set; } }
    public class StartDataSourceSyncJobResponse : AmazonWebServiceResponse { public string ExecutionId { get; set; } }
    public class StopDataSourceSyncJobRequest : AmazonKendraRequest { public string Id { get; set; } public string IndexId { get; set; } }
    public class StopDataSourceSyncJobResponse : AmazonWebServiceResponse { }

    public class BatchPutDocumentRequest : AmazonKendraRequest { public string IndexId { get; set; } public string RoleArn { get; set; } public List<Document> Documents { get; set; } = new List<Document>(); }
    public class BatchPutDocumentResponse : AmazonWebServiceResponse { public List<BatchPutDocumentResponseFailedDocument> FailedDocuments { get; set; } = new List<BatchPutDocumentResponseFailedDocument>(); }
    public class BatchPutDocumentResponseFailedDocument { public string Id { get; set; } public string ErrorCode { get; set; } public string ErrorMessage { get; set; } }
    public class Document
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public MemoryStream Blob { get; set; }
        public string ContentType { get; set; }
        public List<DocumentAttribute> Attributes { get; set; } = new List<DocumentAttribute>();
        public List<Principal> AccessControlList { get; set; } = new List<Principal>();
    }
    public class DocumentAttribute { public string Key { get; set; } public DocumentAttributeValue Value { get; set; } }
    public class DocumentAttributeValue
    {
        public string StringValue { get; set; }
        public List<string> StringListValue { get; set; }
        public long? LongValue { get; set; }
        public DateTime? DateValue { get; set; }
    }
    public class Principal { public string Name { get; set; } public string Type { get; set; } public string Access { get; set; } }

    public class BatchDeleteDocumentRequest : AmazonKendraRequest { public string IndexId { get; set; } public List<string> DocumentIdList { get; set; } = new List<string>(); }
    public class BatchDeleteDocumentResponse : AmazonWebServiceResponse { public List<BatchDeleteDocumentResponseFailedDocument> FailedDocuments { get; set; } = new List<BatchDeleteDocumentResponseFailedDocument>(); }
    public class BatchDeleteDocumentResponseFailedDocument { public string Id { get; set; } public string ErrorCode { get; set; } public string ErrorMessage { get; set; } }
}

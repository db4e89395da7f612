// Stand-in for the Amazon Kendra client of AWSSDK.Kendra (not served; AWSSDK.Core is): the client,
// its configuration and exception, with the calls RallaRen.KendraIndexCommon makes. Each call is a
// real Kendra JSON 1.1 request (POST /, X-Amz-Target AWSKendraFrontendService.<Operation>) signed
// with AWSSDK.Core's AWS4Signer and sent to the configured ServiceURL or regional endpoint.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Amazon.Kendra.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Auth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Amazon.Kendra
{
    public class AmazonKendraConfig : ClientConfig
    {
        public AmazonKendraConfig()
        {
            AuthenticationServiceName = "kendra";
        }

        public override string RegionEndpointServiceName => "kendra";
        public override string ServiceVersion => "2019-02-03";
        public override string UserAgent => "aws-sdk-dotnet-kendra-stand-in";
    }

    public class AmazonKendraException : AmazonServiceException
    {
        public AmazonKendraException(string message, string errorCode, HttpStatusCode statusCode)
            : base(message, null, ErrorType.Sender, errorCode, null, statusCode) { }
    }

    public class AmazonKendraClient : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient();
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new BlobConverter(), new EpochConverter() }
        };
        private readonly string _accessKey, _secretKey;
        private readonly AmazonKendraConfig _config;

        public AmazonKendraClient(string awsAccessKeyId, string awsSecretAccessKey, AmazonKendraConfig clientConfig)
        {
            _accessKey = awsAccessKeyId;
            _secretKey = awsSecretAccessKey;
            _config = clientConfig;
        }

        public ListIndicesResponse ListIndices(ListIndicesRequest request) => Invoke<ListIndicesResponse>("ListIndices", request);
        public DescribeIndexResponse DescribeIndex(DescribeIndexRequest request) => Invoke<DescribeIndexResponse>("DescribeIndex", request);
        public UpdateIndexResponse UpdateIndex(UpdateIndexRequest request) => Invoke<UpdateIndexResponse>("UpdateIndex", request);
        public ListDataSourcesResponse ListDataSources(ListDataSourcesRequest request) => Invoke<ListDataSourcesResponse>("ListDataSources", request);
        public CreateDataSourceResponse CreateDataSource(CreateDataSourceRequest request) => Invoke<CreateDataSourceResponse>("CreateDataSource", request);
        public DeleteDataSourceResponse DeleteDataSource(DeleteDataSourceRequest request) => Invoke<DeleteDataSourceResponse>("DeleteDataSource", request);
        public StartDataSourceSyncJobResponse StartDataSourceSyncJob(StartDataSourceSyncJobRequest request) => Invoke<StartDataSourceSyncJobResponse>("StartDataSourceSyncJob", request);
        public StopDataSourceSyncJobResponse StopDataSourceSyncJob(StopDataSourceSyncJobRequest request) => Invoke<StopDataSourceSyncJobResponse>("StopDataSourceSyncJob", request);
        public BatchPutDocumentResponse BatchPutDocument(BatchPutDocumentRequest request) => Invoke<BatchPutDocumentResponse>("BatchPutDocument", request);
        public BatchDeleteDocumentResponse BatchDeleteDocument(BatchDeleteDocumentRequest request) => Invoke<BatchDeleteDocumentResponse>("BatchDeleteDocument", request);

        private T Invoke<T>(string operation, AmazonKendraRequest body) where T : AmazonWebServiceResponse, new()
        {
            var endpoint = new Uri(_config.DetermineServiceURL());
            IRequest request = new DefaultRequest(body, "Amazon.Kendra")
            {
                Endpoint = endpoint,
                ResourcePath = "/",
                HttpMethod = "POST",
                Content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, Json))
            };
            request.Headers["X-Amz-Target"] = "AWSKendraFrontendService." + operation;
            request.Headers["Content-Type"] = "application/x-amz-json-1.1";
            new AWS4Signer().Sign(request, _config, null, _accessKey, _secretKey);

            var message = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = new ByteArrayContent(request.Content) };
            foreach (var header in request.Headers)
            {
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                else if (!header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase) && !header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            HttpResponseMessage response;
            try { response = Http.SendAsync(message).Result; }
            catch (AggregateException ex) { throw new AmazonServiceException(ex.InnerException?.Message ?? ex.Message, ex.InnerException ?? ex); }
            var text = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode)
            {
                JObject error = null;
                try { error = JObject.Parse(text); } catch (JsonException) { }
                var code = ((string)error?["__type"] ?? response.StatusCode.ToString()).Split('#').Last();
                throw new AmazonKendraException((string)(error?["message"] ?? error?["Message"]) ?? text, code, response.StatusCode);
            }
            var result = string.IsNullOrWhiteSpace(text) ? new T() : JsonConvert.DeserializeObject<T>(text, Json);
            result.HttpStatusCode = response.StatusCode;
            return result;
        }

        public void Dispose() { }

        /// <summary>Blobs travel as base64 text.</summary>
        private class BlobConverter : JsonConverter<MemoryStream>
        {
            public override void WriteJson(JsonWriter writer, MemoryStream value, JsonSerializer serializer) => writer.WriteValue(Convert.ToBase64String(value.ToArray()));
            public override MemoryStream ReadJson(JsonReader reader, Type objectType, MemoryStream existingValue, bool hasExistingValue, JsonSerializer serializer) => new MemoryStream(Convert.FromBase64String((string)reader.Value));
        }

        /// <summary>Timestamps travel as seconds since 1970 (UTC).</summary>
        private class EpochConverter : JsonConverter<DateTime>
        {
            private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            public override void WriteJson(JsonWriter writer, DateTime value, JsonSerializer serializer) => writer.WriteValue((value.ToUniversalTime() - Epoch).TotalSeconds);
            public override DateTime ReadJson(JsonReader reader, Type objectType, DateTime existingValue, bool hasExistingValue, JsonSerializer serializer) => Epoch.AddSeconds(Convert.ToDouble(reader.Value));
        }
    }
}

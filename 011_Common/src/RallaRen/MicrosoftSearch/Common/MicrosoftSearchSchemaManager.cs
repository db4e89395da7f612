using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using RallaRen.MicrosoftSearch.Common.Models;
using Newtonsoft.Json;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;

namespace RallaRen.MicrosoftSearch.Common
{
    /// <summary>
    /// Registers the search schema of a connection and waits until the service has applied it.
    /// </summary>
    public class MicrosoftSearchSchemaManager
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(MicrosoftSearchSchemaManager));
        private readonly MicrosoftSearchRequestUtil _requestUtil = new MicrosoftSearchRequestUtil();
        private readonly Connection _connection;
        private readonly string _accessToken;
        private readonly string _graphExternalEndpoint;

        public MicrosoftSearchSchemaManager(Connection connection, string accessToken, string graphExternalEndpoint)
        {
            _connection = connection;
            _accessToken = accessToken;
            _graphExternalEndpoint = graphExternalEndpoint.TrimEnd('/');
        }

        /// <summary>
        /// Keeps the active fields the schema can hold: those with a known data type that are
        /// refinable, retrievable, searchable or sortable.
        /// </summary>
        public List<MetadataField> FilterMetadata(List<MetadataField> metadataFields)
        {
            return metadataFields.Where(field => field.IsActive
                && (field.IsRefinable || field.IsRetrievable || field.IsSearchable || field.IsSortable)
                && field.Type != null && SchemaTranslator.PropertyTypeMappings.ContainsKey(field.Type)).ToList();
        }

        /// <summary>
        /// Sends the schema unless the connection already has the same properties, then polls the
        /// operation the service returns until it completes; throws when it fails or when
        /// timeoutSeconds pass first.
        /// </summary>
        public void EnsureSearchSchema(Schema schema, int timeoutSeconds)
        {
            var schemaUrl = $"{_graphExternalEndpoint}/connections/{_connection.Id}/schema";
            var response = _requestUtil.MakeHttpRequest(schemaUrl, HttpMethod.Get, null, _accessToken);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var current = MicrosoftSearchConnectionManager.Read<Schema>(response);
                if (JsonConvert.SerializeObject(current.Properties.OrderBy(p => p.Name)) == JsonConvert.SerializeObject(schema.Properties.OrderBy(p => p.Name)))
                {
                    _logger.Debug($"[EnsureSearchSchema] Schema of connection '{_connection.Id}' is up to date.");
                    return;
                }
            }

            response = _requestUtil.MakeHttpRequest(schemaUrl, new HttpMethod("PATCH"), JsonConvert.SerializeObject(schema), _accessToken);
            if (!response.IsSuccessStatusCode)
                throw MicrosoftSearchConnectionManager.Fail("EnsureSearchSchema", response);

            var operationUrl = response.Headers.Location?.ToString();
            var watch = Stopwatch.StartNew();
            while (operationUrl != null)
            {
                var operation = MicrosoftSearchConnectionManager.Read<Dictionary<string, object>>(
                    _requestUtil.MakeHttpRequest(operationUrl, HttpMethod.Get, null, _accessToken));
                var status = operation.TryGetValue("status", out var value) ? value?.ToString() : null;
                if (string.Equals(status, "completed", StringComparison.OrdinalIgnoreCase))
                    break;
                if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase))
                    throw new Exception($"[EnsureSearchSchema] Schema registration of connection '{_connection.Id}' failed: {JsonConvert.SerializeObject(operation)}");
                if (watch.Elapsed.TotalSeconds > timeoutSeconds)
                    throw new TimeoutException($"[EnsureSearchSchema] Schema registration of connection '{_connection.Id}' did not complete in {timeoutSeconds} seconds.");
                Thread.Sleep(1000);
            }
            _logger.Info($"[EnsureSearchSchema] Schema of connection '{_connection.Id}' registered in {watch.ElapsedMilliseconds} ms.");
        }

        /// <summary>
        /// Adds the item id as the itemid query parameter the connection's url pattern reads.
        /// </summary>
        public static string AppendItemIdParameter(string url, string itemId)
        {
            return url + (url.Contains("?") ? "&" : "?") + "itemid=" + Uri.EscapeDataString(itemId);
        }
    }
}

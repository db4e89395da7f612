/*
 * Turns a crawled item into an Azure index item by choosing its document id, renaming security
 * property ids, and, for child items, writing an id into escbase_originaldocumentid. It then
 * converts the metadata into a case-insensitive dictionary that the mapping manager rewrites
 * together with the item content. Ids for items that are not children are a SHA-256 hash of
 * escbase_crawlurl, stored on TargetSpecificId so later calls return the same value. Child items
 * get a fresh GUID as their own id. Any failure after the id is chosen is logged and rethrown as
 * an ApplicationException naming the crawl url and id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RallaRen.AzureSearch.Common;
using RallaRen.AzureSearch.Indexing;
using DorbeRex.Search.Common;
using DorbeRex.Toolkit.Common;

namespace RallaRen.AzureSearch.ConnectorsExtension
{
    public static class AzureCrawlItemTranslator
    {
        public static AzureIndexItem ToAzureIndexItem(this CrawlItemData crawlItemData, AzureMappingManager mappingManager)
        {
            // The id is chosen before the try block so the error message can include it, which
            // also means a failure while choosing it is not wrapped.
            string documentId = GetDocumentId(crawlItemData);
            try
            {
                var normalizedProperties = NormalizeSecurityProperties(crawlItemData.metadata.AsEnumerable());
                AppendOriginalDocumentIdMetadata(crawlItemData, normalizedProperties);

                var indexProperties = TranslatePropertiesToAzureFormat(normalizedProperties);

                // The mapping manager's result is cast to a Dictionary; if it returns any other
                // type, the cast throws and is wrapped by the catch below.
                return new AzureIndexItem
                {
                    Id = documentId,
                    Properties = (Dictionary<string, object>) mappingManager.ApplyMapping(crawlItemData.InternalId.Id, indexProperties, "escbase_fulltextcontent", (string) crawlItemData.Content)
                };
            }
            catch (Exception ex)
            {
                AzureSearchContext.Logger.Error(string.Format("Failed to translate item with crawl url: {0} and item id {1}", crawlItemData.CrawlUrl, documentId), ex);
                throw new ApplicationException(string.Format("Failed to translate item with crawl url: {0} and item id {1}", crawlItemData.CrawlUrl, documentId), ex);
            }
        }

        private static Dictionary<string, object> TranslatePropertiesToAzureFormat(IEnumerable<SPWMetaData> normalizedMetadata)
        {
            var indexerFormatMetadata = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in normalizedMetadata)
            {
                try
                {
                    // Duplicate ids keep their first value. Keys compare case-insensitively, so
                    // "Title" followed by "title" keeps only the first.
                    if (!indexerFormatMetadata.ContainsKey(item.strPropID))
                    {
                        // String arrays are copied into a List<string>, DataTables become
                        // dictionaries, and every other value is stored as is.
                        if (item.dataValue is string[] stringArrayPropValue)
                            indexerFormatMetadata.Add(item.strPropID, new List<string>(stringArrayPropValue));
                        else if (item.dataValue is DataTable)
                            indexerFormatMetadata.Add(item.strPropID, DataTableTranslator.DataTableToDictionary(item.dataValue as DataTable));
                        else
                        {
                            indexerFormatMetadata.Add(item.strPropID, item.dataValue);
                        }
                    }
                }
                catch (Exception ex)
                {
                    AzureSearchContext.Logger.Error($"Failed to translate property '{item.strPropID}' with type '{item.dataType}' and value '{item.dataValue}'", ex);
                    throw;
                }
            }

            return indexerFormatMetadata;
        }

        private static void AppendOriginalDocumentIdMetadata(CrawlItemData crawlItemData, IEnumerable<SPWMetaData> normalizedMetadata)
        {
            if (crawlItemData.IsChildItem)
            {
                var originalIdMetadata = normalizedMetadata.Where(x => x.strPropID == "escbase_originaldocumentid").FirstOrDefault();
                if (originalIdMetadata == null)
                {
                    throw new Exception("[SetOriginalDocumentId] Trying to set the parent id of an item that does not have escbase_originaldocumentid metadata defined.");
                }

                originalIdMetadata.dataValue = EnsureAndGetDocumentId(crawlItemData);
            }
        }

        public static string EnsureAndGetDocumentId(CrawlItemData item)
        {
            if (!string.IsNullOrEmpty(item.TargetSpecificId))
            {
                AzureSearchContext.Logger.Trace("[EnsureAndGetDocumentId] Item already exists and has a remote id assinged to it, returning already existing id: "
                    + item.TargetSpecificId);
                return item.TargetSpecificId;
            }

            foreach (SPWMetaData metadataProperty in item.metadata)
            {
                if (string.Equals(metadataProperty.strPropID, "escbase_crawlurl", StringComparison.CurrentCultureIgnoreCase))
                {
                    var id = GetSha256Hash(metadataProperty.dataValue.ToString());
                    item.TargetSpecificId = id;
                    AzureSearchContext.Logger.Trace("[EnsureAndGetDocumentId] Item is newly crawled and a new id will be generated based on the crawlurl: " + item.TargetSpecificId);
                    return id;
                }
            }

            var message = string.Format("Could not build and ID for the document. escbase_crawlurl does not exist in the crawl item metadata.");
            AzureSearchContext.Logger.Error(message);
            throw new ArgumentException(message);
        }

        private static string GetDocumentId(CrawlItemData item)
        {
            if (item.IsChildItem)
            {
                // A new GUID is made on every call, so translating the same child item twice gives
                // two different ids.
                var tempId = Guid.NewGuid().ToString();
                AzureSearchContext.Logger.Trace("[GetDocumentId] Item is a child item of " + item.OriginalId.Id + ", returning a new GUID as Id: " + tempId);
                return tempId;
            }

            var documentId = EnsureAndGetDocumentId(item);
            AzureSearchContext.Logger.Trace("[GetDocumentId] Returning item id: " + documentId);
            return documentId;
        }

        private static string GetSha256Hash(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            // A 32-byte hash encodes to 44 Base64 characters ending in one '='. Removing '=', '+'
            // and '/' leaves at most 43 letters and digits.
            var sha256 = new SHA256Managed();
            byte[] sha256Bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            var hashId = Convert.ToBase64String(sha256Bytes)
                    .Replace("=", "")
                    .Replace("+", "")
                    .Replace("/", "");
            return hashId;
        }

        private static IEnumerable<SPWMetaData> NormalizeSecurityProperties(IEnumerable<SPWMetaData> metadataList)
        {
            return metadataList.Select(metadata =>
            {
                // The metadata objects are changed in place. For example, escbase_badocacl becomes
                // escbasebadocacl.
                if (string.Equals(metadata.strPropID, "escbase_badocacl", StringComparison.CurrentCultureIgnoreCase))
                {
                    metadata.strPropID = "escbasebadocacl";
                }

                // Any id that starts with escbase_acl loses every underscore. For example,
                // escbase_acl_read becomes escbaseaclread.
                if (metadata.strPropID.StartsWith("escbase_acl", StringComparison.CurrentCultureIgnoreCase))
                {
                    metadata.strPropID = metadata.strPropID.Replace("_", string.Empty);
                }

                return metadata;
            });
        }
    }
}

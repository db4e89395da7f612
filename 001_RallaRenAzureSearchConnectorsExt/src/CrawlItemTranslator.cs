using System;
using System.Collections.Generic;
using System.Text;

using System.Security.Cryptography;

using DorbeRex.Search.Common;

using RallaRen.AzureSearch.Indexing;
using RallaRen.AzureSearch.Common;

using DorbeRex.Toolkit.Common;


namespace RallaRen.AzureSearch.ConnectorsExtension {
    /// <summary>
    /// Helper class to translate a Crawled Item into an Azure Index Item
    /// </summary>
    public static class CrawlItemTranslator {

        /// <summary>
        /// Translates a Crawled Item into an Azure Index Item
        /// </summary>
        public static AzureIndexItem Translate(
            CrawlItemData crawlItemData,
            AzureMappingManager mappingManager) {

            try {

                // Keys ignore case, so names differing only in case count as one property.
                Dictionary<string, object> azureItemProperties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                foreach (SPWMetaData metadata in crawlItemData.metadata) {

                    //ensure no thrown exceptions for individual properties
                    try {

                        // Runs before the duplicate check, so a renamed security property collides
                        // with any property already stored under the new name.
                        NormalizeSecurityProperty(metadata);

                        // When the same name appears twice, the first value is kept and later ones
                        // are dropped.
                        if (!azureItemProperties.ContainsKey(metadata.strPropID)) {

                            // String arrays are copied into a List<string> before they are stored.
                            if (metadata.dataValue is string[]) {
                                azureItemProperties.Add(
                                    metadata.strPropID,
                                    new List<string>((string[])metadata.dataValue));

                            } else if (metadata.dataValue is System.Data.DataTable) {
                                azureItemProperties.Add(
                                    metadata.strPropID,
                                   DataTableTranslator.DataTableToDictionary(metadata.dataValue as System.Data.DataTable));

                            } else {
                                azureItemProperties.Add(
                                    metadata.strPropID,
                                    metadata.dataValue);

                            }

                        }
                    } catch (Exception ex) {

                        // A failing property is logged and skipped, so one bad value does not stop
                        // the rest of the item.
                        AzureSearchContext.Logger.Error(
                            $"Failed to translate property '{metadata.strPropID}' with type '{metadata.dataType}' and value '{metadata.dataValue}'", 
                            ex);

                    }
                }

                // GetDocumentId may write the new ID back into crawlItemData.remoteid as a side
                // effect.
                return new AzureIndexItem { 
                    Id = GetDocumentId(crawlItemData),         
                    Properties = (Dictionary<string,object>)mappingManager.ApplyMapping(
                        crawlItemData.id, 
                        azureItemProperties,
                        "escbase_fulltextcontent",
                        (string)crawlItemData.Content)
                };

            } catch (Exception ex) {

                AzureSearchContext.Logger.Error($"Failed to translate item {crawlItemData.CrawlUrl}", ex);


                // Any failure for the whole item is logged, then rethrown wrapped with the
                // original as the inner exception.
                throw new ApplicationException("Failed to translate item", ex);
            }
        }

        /// <summary>
        /// This method normalizes properties related to security, which are known to cause problems during searches
        /// </summary>
        /// <param name="metadata"></param>
        private static void NormalizeSecurityProperty(SPWMetaData metadata) {

            // The exact name escbase_badocacl becomes escbasebadocacl.
            if (string.Equals(metadata.strPropID, "escbase_badocacl", StringComparison.CurrentCultureIgnoreCase)) {
                metadata.strPropID = "escbasebadocacl";
            }

            // Every name starting with escbase_acl loses all its underscores, so escbase_acl_x
            // becomes escbaseaclx.
            if (metadata.strPropID.StartsWith("escbase_acl", StringComparison.CurrentCultureIgnoreCase)) {
                metadata.strPropID = metadata.strPropID.Replace("_", "");
            }

        }

        /// <summary>
        /// The document in the index needs an ID. The ID should be reproducible (same for each index operation)
        /// </summary>
        private static string GetDocumentId(CrawlItemData item) {

            // if the item aready has an ID of the search index, it means that it has been indexed before. Reuse it.
            if (!string.IsNullOrEmpty(item.remoteid))
                return item.remoteid;

            // When no remote ID is set, the ID comes from the first escbase_crawlurl property
            // found, and the same URL always gives the same ID.
            foreach (SPWMetaData meta in item.metadata) {
                if (String.Equals(meta.strPropID, "escbase_crawlurl", StringComparison.CurrentCultureIgnoreCase)) {
                    string hash = GetSha256Hash(meta.dataValue.ToString());
                    // save ID to crawl item metadata, for future use.
                    item.remoteid = hash;

                    return hash;
                }
            }

            // Without a crawl URL the item cannot be given an ID, so translation fails.
            var msg = string.Format("Could not build and ID for the document. escbase_crawlurl does not exist in the crawl item metadata.");

            throw new ArgumentException(msg);
        }

        /// <summary>
        /// A unique, persisten key is needed to index stuff in Azure Index
        /// </summary>
        private static string GetSha256Hash(string input) {

            // Empty or null input gives an empty string, not a hash.
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            SHA256Managed crypt = new SHA256Managed();
            byte[] hash = crypt.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Padding, plus and slash are removed so only letters and digits remain; at most 43
            // characters stay out of the 44 Base64 gives for 32 bytes.
            string shaResult = Convert.ToBase64String(hash)
                .Replace("=", "")
                .Replace("+", "")
                .Replace("/", "");


            return shaResult;
        }

    }
}

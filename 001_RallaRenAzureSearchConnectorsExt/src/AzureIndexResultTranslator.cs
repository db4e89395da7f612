using System;

using DorbeRex.Search.Common;

using RallaRen.AzureSearch.Indexing;


namespace RallaRen.AzureSearch.ConnectorsExtension {
    /// <summary>
    /// Helper class to translate an Azure Index result into a crawler process result
    /// </summary>
    public static class AzureIndexResultTranslator {

        /// <summary>
        /// Translates an Azure Index result for a crawled item into a process result
        /// </summary>
        public static ProcessResult Translate(
            AzureIndexResult azureIndexResult,
            CrawlItemData crawlItemData) {

            // A null crawlItemData passes a null uid and remoteid on, so the result gets uid 0 and
            // no remote ID.
            return Translate(
                azureIndexResult,
                crawlItemData?.uid,
                crawlItemData?.remoteid);
        }

        /// <summary>
        /// Translates an Azure Index result for a crawled item into a process result
        /// </summary>
        public static ProcessResult Translate(
            AzureIndexResult azureIndexResult,
            CrawlItem crawlItem) {

            // Unlike the CrawlItemData overload, a null crawlItem throws here.
            return Translate(
                azureIndexResult,
                crawlItem.uid,
                crawlItem.remoteid);
        }

        /// <summary>
        /// Translates an Azure Index result for a crawled item into a process result
        /// </summary>
        public static ProcessResult Translate(
            AzureIndexResult azureIndexResult,
            long? uid,
            string remoteId) {

            var result = new ProcessResult();

            // The error flag is the inverse of Succeeded, so a successful result is never flagged
            // as failed.
            result.errorFlag = !azureIndexResult.Succeeded;
            result.errorMSG = azureIndexResult.ErrorMessage;
            // Warnings are joined one per line with CRLF; an empty list gives an empty string.
            result.warningMSG = String.Join("\r\n", azureIndexResult.WarningMessages);
            result.remoteID = remoteId;
            // A missing uid is reported as 0.
            result.uid = uid.HasValue ? uid.Value : 0;

            return result;
        }

        /// <summary>
        /// Helper method to extract the crawl URL from a CrawlItemData object.
        /// </summary>
        private static string GetCrawlUrl(CrawlItemData item) {

            // The property name is matched ignoring case under the current culture, and the first
            // match wins.
            foreach (SPWMetaData meta in item.metadata) {
                if (String.Equals(meta.strPropID, "escbase_crawlurl", StringComparison.CurrentCultureIgnoreCase)) {
                    return (string)meta.dataValue;
                }
            }
            return null;
        }
    }
}

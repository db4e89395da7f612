/*
 * Turns one Azure indexing outcome into the crawler's ProcessResult. Success becomes the inverted
 * error flag and warnings are joined with CRLF. The remote id is supplied by the caller, and the
 * other two overloads only pick that id from a crawl item.
 */
using System;
using RallaRen.AzureSearch.Indexing;
using DorbeRex.Search.Common;

namespace RallaRen.AzureSearch.ConnectorsExtension
{
    public static class AzureIndexingResultTranslator
    {
        public static ProcessResult Translate(AzureIndexingResult azureIndexResult, CrawlItemData crawlItemData)
        {
            // A null crawlItemData gives a null remote id instead of an exception.
            return Translate(azureIndexResult, crawlItemData?.TargetSpecificId);
        }

        public static ProcessResult Translate(AzureIndexingResult azureIndexResult, CrawlItem crawlItem)
        {
            return Translate(azureIndexResult, crawlItem.remoteid);
        }

        public static ProcessResult Translate(AzureIndexingResult azureIndexResult, string remoteId)
        {
            return new ProcessResult
            {
                errorFlag = !azureIndexResult.Succeeded,
                errorMSG = azureIndexResult.ErrorMessage,
                warningMSG = String.Join("\r\n", azureIndexResult.WarningMessages),
                remoteID = remoteId
            };
        }
    }
}

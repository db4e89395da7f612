/*
 * Builds the result wrappers a target returns and turns them into per-item processing results. The
 * two BuildProcessResultWrapper overloads cover a whole batch that failed with one exception,
 * giving every item the same message. ConstructProcessingResult reads a wrapper for a single item
 * and decides between failure and success.
 */
using System;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.EnrichmentPipeline;
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.Common.Targets
{
    public static class DestinationResultsHelper
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(DestinationResultsHelper));

        public static ProcessResultWrapper BuildProcessResultWrapper(CrawlItemData[] crawlItemData, Exception ex)
        {
            ProcessResultWrapper pw = new ProcessResultWrapper();
            ProcessResult[] prs = new ProcessResult[crawlItemData.Length];
            bool flag = true;
            // ex must be non-null; its message is read once and shared by every entry.
            string errMsg = ex.Message.ToString();

            pw.pr = prs;
            // An empty array gives an empty pr array, yet the wrapper is still flagged as failed.
            for (int i = 0; i < crawlItemData.Length; i++)
            {
                pw.pr[i] =  new ProcessResult();               
                pw.pr[i].remoteID = crawlItemData[i].TargetSpecificId;
                pw.pr[i].errorFlag = flag;
                pw.pr[i].errorMSG = errMsg;
                _logger.Debug("Item Status Document Id. Remote Id: {0} ErrorFlag:{1} {2} ", pw.pr[i].remoteID, pw.pr[i].errorFlag, pw.pr[i].errorMSG);
            }
            pw.errorFlag = true;
            return pw;
        }

        public static ProcessResultWrapper BuildProcessResultWrapper(CrawlItem[] crawlItem, Exception ex)
        {
            ProcessResultWrapper pw = new ProcessResultWrapper();
            
            ProcessResult[] prs = new ProcessResult[crawlItem.Length];
            bool flag = true;
            string errMsg = ex.Message.ToString();

            pw.pr = prs;
            for (int i = 0; i < crawlItem.Length; i++)
            {
                pw.pr[i] = new ProcessResult();
                // This overload takes the remote id from CrawlItem.remoteid where the other uses
                // TargetSpecificId.
                pw.pr[i].remoteID = crawlItem[i].remoteid;
                pw.pr[i].errorFlag = flag;
                pw.pr[i].errorMSG = errMsg;
                _logger.Debug("Item Status Document Id. Remote Id: {0} ErrorFlag:{1} {2} ", pw.pr[i].remoteID, pw.pr[i].errorFlag, pw.pr[i].errorMSG);
            }

            pw.errorFlag = true;
            return pw;
        }

        /// <summary>
        /// Turns a target's answer for one item (added, updated, or deleted when crawlItemData is
        /// null) into the item's result: on success the state takes the id the target gave the
        /// item, on failure Error carries the target's message. A warning of the target is added
        /// to the item's processing context.
        /// </summary>
        public static ItemProcessingResult ConstructProcessingResult(CrawlItemData crawlItemData, ProcessResultWrapper result, ItemState state)
        {
            // Only the first entry of pr is read; a null wrapper, null pr or empty pr leaves
            // itemResult null.
            var itemResult = result?.pr != null && result.pr.Length > 0 ? result.pr[0] : null;

            // The warning is recorded before the failure check, so it is kept on failed items too.
            if (!string.IsNullOrEmpty(itemResult?.warningMSG))
                ItemProcessingContext.AddWarning(Source.Target, itemResult.warningMSG);

            // Fails when there is no wrapper, when the wrapper's flag is set, or when the first
            // entry's flag is set.
            if (result == null || result.errorFlag || itemResult?.errorFlag == true)
            {
                // Message order is the wrapper's errorMSG, then the entry's, then a fixed text, so
                // Error is never empty.
                var error = result?.errorMSG;
                if (string.IsNullOrEmpty(error))
                    error = itemResult?.errorMSG;
                if (string.IsNullOrEmpty(error))
                    error = "The target reported an error without a message.";
                _logger.Debug("Item with id '{0}' failed in the target: {1}", state.Id, error);
                return new ItemProcessingResult { NewState = state, Error = error };
            }

            // A null crawlItemData means a delete, so TargetId is left unchanged.
            if (crawlItemData != null)
            {
                // The id the target returned wins over the item's own TargetSpecificId; with both
                // empty, the state keeps its current TargetId.
                if (!string.IsNullOrEmpty(itemResult?.remoteID))
                    state.TargetId = itemResult.remoteID;
                else if (!string.IsNullOrEmpty(crawlItemData.TargetSpecificId))
                    state.TargetId = crawlItemData.TargetSpecificId;
            }

            return new ItemProcessingResult { NewState = state };
        }
    }
}

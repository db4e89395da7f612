using System;
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.Common.Targets
{
    /// <summary>
    /// Builds an all-failed result for a batch when one exception stops the whole batch.
    /// </summary>
    public static class DestinationResultsHelper
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(DestinationResultsHelper));

        /// <summary>
        /// Every item gets errorFlag true and the same message. ex must be non-null. An empty array
        /// gives an empty pr that is still flagged as failed.
        /// </summary>
        public static ProcessResultWrapper BuildProcessResultWrapper(CrawlItemData[] crawlItemData, Exception ex)
        {
            ProcessResultWrapper pw = new ProcessResultWrapper();
            ProcessResult[] prs = new ProcessResult[crawlItemData.Length];
            bool flag = true;
            string errMsg = ex.Message.ToString();

            pw.pr = prs;
            for (int i = 0; i < crawlItemData.Length; i++)
            {
                pw.pr[i] =  new ProcessResult();               
                // The remote id comes from TargetSpecificId so results can be matched back to the
                // items.
                pw.pr[i].remoteID = crawlItemData[i].TargetSpecificId;
                pw.pr[i].errorFlag = flag;
                pw.pr[i].errorMSG = errMsg;
                _logger.Debug("Item Status Document Id. Remote Id: {0} ErrorFlag:{1} {2} ", pw.pr[i].remoteID, pw.pr[i].errorFlag, pw.pr[i].errorMSG);
            }
            pw.errorFlag = true;
            return pw;
        }

        /// <summary>
        /// Same as the overload above, but it reads each item's remoteid.
        /// </summary>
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
                pw.pr[i].remoteID = crawlItem[i].remoteid;
                pw.pr[i].errorFlag = flag;
                pw.pr[i].errorMSG = errMsg;
                _logger.Debug("Item Status Document Id. Remote Id: {0} ErrorFlag:{1} {2} ", pw.pr[i].remoteID, pw.pr[i].errorFlag, pw.pr[i].errorMSG);
            }

            pw.errorFlag = true;
            return pw;
        }

       
    }
}

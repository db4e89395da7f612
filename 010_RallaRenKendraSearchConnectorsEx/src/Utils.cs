/*
 * Converts a batch PostStatus into a ProcessResultWrapper; the two overloads differ only in taking
 * full item data or plain crawl items. Each item's status is found in postStatus.Ids by its
 * remoteid, so remoteid must already match the document id that was posted.
 */
using System;
using System.Text;
using DorbeRex.Search.Common;
using RallaRen.KendraIndexCommon.Model;

namespace RallaRen.KendraSearch.ConnectorsExtension
{
    public class Utils
    {
        private static readonly DorbeRex.Search.Logging.ILogger _logger = DorbeRex.Search.Logging.LogManager.GetLogger(typeof(Utils));
        /// <summary>
        /// Builds one ProcessResult per item, in input order. An item fails when its status is
        /// non-zero, and the wrapper fails when any item does. For example, statuses 0 and 2 give
        /// item flags false and true and a wrapper flag of true.
        /// </summary>
        public static ProcessResultWrapper BuildProcessResultWrapper(CrawlItemData[] crawlItemData, PostStatus postStatus)
        {
            ProcessResultWrapper prw = new ProcessResultWrapper(); // prw will be initialized with null members
            ProcessResult[] pr = new ProcessResult[crawlItemData.Length];
            bool processWrapperErrorFlag = false;
            StringBuilder processWrapperErrorMsgBuilder = new StringBuilder();
            
            prw.pr = pr;
            for(int i = 0; i < crawlItemData.Length; i++)
            {
                prw.pr[i] = new ProcessResult();
                prw.pr[i].uid = crawlItemData[i].uid;
                prw.pr[i].remoteID = crawlItemData[i].remoteid;
                prw.pr[i].errorFlag = (postStatus.Ids[crawlItemData[i].remoteid].Status != 0);
                // errorMSG is filled even for successes; with an empty code and message it is a
                // single space.
                prw.pr[i].errorMSG = postStatus.Ids[crawlItemData[i].remoteid].ErrorCode + " " + postStatus.Ids[crawlItemData[i].remoteid].Message;

                // update the overall result objects
                string errorMsg = postStatus.Ids[crawlItemData[i].remoteid].ErrorCode + " " + postStatus.Ids[crawlItemData[i].remoteid].Message;
                // Trim discards that lone space, so only items that have a code or message add a
                // line.
                if(!string.IsNullOrEmpty(errorMsg.Trim()))
                    processWrapperErrorMsgBuilder.AppendLine(errorMsg);
                processWrapperErrorFlag |= (postStatus.Ids[crawlItemData[i].remoteid].Status != 0);
                _logger.Debug("Item Status Document Id. Uid: {0} Remote Id: {1} ErrorFlag:{2} {3} ", prw.pr[i].uid, prw.pr[i].remoteID, prw.pr[i].errorFlag, prw.pr[i].errorMSG);
            }
            prw.errorFlag = processWrapperErrorFlag;
            // When every item succeeded, errorMSG is left as the wrapper was constructed.
            if (processWrapperErrorFlag)
                prw.errorMSG = processWrapperErrorMsgBuilder.ToString().Trim();
            return prw;
        }

        /// <summary>
        /// Same mapping for delete batches, keyed by each CrawlItem's remoteid.
        /// </summary>
        public static ProcessResultWrapper BuildProcessResultWrapper(CrawlItem[] crawlItem, PostStatus postStatus)
        {
            ProcessResultWrapper prw = new ProcessResultWrapper(); // prw will be initialized with null members
            ProcessResult[] pr = new ProcessResult[crawlItem.Length];
            bool processWrapperErrorFlag = false;
            StringBuilder processWrapperErrorMsgBuilder = new StringBuilder();

            prw.pr = pr;
            for (int i = 0; i < crawlItem.Length; i++)
            {
                prw.pr[i] = new ProcessResult();
                prw.pr[i].uid = crawlItem[i].uid;
                prw.pr[i].remoteID = crawlItem[i].remoteid;
                prw.pr[i].errorFlag = (postStatus.Ids[crawlItem[i].remoteid].Status != 0);
                prw.pr[i].errorMSG = postStatus.Ids[crawlItem[i].remoteid].ErrorCode + " " + postStatus.Ids[crawlItem[i].remoteid].Message;

                // update the overall result objects
                string errorMsg = postStatus.Ids[crawlItem[i].remoteid].ErrorCode + " " + postStatus.Ids[crawlItem[i].remoteid].Message;
                if (!string.IsNullOrEmpty(errorMsg.Trim()))
                    processWrapperErrorMsgBuilder.AppendLine(errorMsg);
                processWrapperErrorFlag |= (postStatus.Ids[crawlItem[i].remoteid].Status != 0);
                _logger.Debug("Item Status Document Id. Uid: {0} Remote Id: {1} ErrorFlag:{2} {3} ", prw.pr[i].uid, prw.pr[i].remoteID, prw.pr[i].errorFlag, prw.pr[i].errorMSG);
            }
            prw.errorFlag = processWrapperErrorFlag;
            if (processWrapperErrorFlag)
                prw.errorMSG = processWrapperErrorMsgBuilder.ToString().Trim();
            return prw;
        }
    }
}

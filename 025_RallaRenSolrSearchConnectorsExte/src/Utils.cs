/*
 * Turns the outcome of posting a batch of crawl items into a ProcessResultWrapper that holds one
 * ProcessResult per input item, in input order. Four overloads cover the two item types,
 * CrawlItemData and CrawlItem, crossed with the two ways an outcome arrives: a PostStatus or a
 * caught Exception. Every result in one batch gets the same error flag and message, while each
 * keeps its own uid and remoteid. The methods share no state and can be called in any order.
 */
namespace RallaRen.SolrSearch.ConnectorsExtension
{
    using System;
    using RallaRen.SolrIndexCommon.Model;
    using DorbeRex.Search.Common;

    /// <summary>
    /// This is the general purpose class that use for common and utility action
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Builds the process result wrapper.
        /// </summary>
        /// <param name="crawlItemData">The crawl item data.</param>
        /// <param name="postStatus">The post status.</param>
        /// <returns>
        /// Process result wrapper.
        /// </returns>
        public static ProcessResultWrapper BuildProcessResultWrapper(CrawlItemData[] crawlItemData, PostStatus postStatus)
        {
            ProcessResultWrapper processResultWrapper = new ProcessResultWrapper();
            // The array is sized to the input, so an empty input gives an empty pr array, and a
            // null input throws on Length before anything is built.
            ProcessResult[] processResultArray = new ProcessResult[crawlItemData.Length];
            bool errorFlag = false;
            string errorMessage = string.Empty;
            // Only a failed status marks the items as failed; on success the flag stays false and
            // the message stays empty, so a success message is never copied.
            if (!postStatus.Success)
            {
                errorFlag = true;
                // A null message becomes empty, so errorMSG is never null on a failed result.
                errorMessage = postStatus.Message ?? string.Empty;
            }

            processResultWrapper.pr = processResultArray;
            for (int iLoop = 0; iLoop < crawlItemData.Length; iLoop = iLoop + 1)
            {
                // Example: three items with a failed status whose message is "timeout" give three
                // results, each with its own uid and remoteid, errorFlag true and errorMSG
                // "timeout".
                processResultWrapper.pr[iLoop] = new ProcessResult
                {
                    uid = crawlItemData[iLoop].uid,
                    remoteID = crawlItemData[iLoop].remoteid,
                    errorFlag = errorFlag,
                    errorMSG = errorMessage
                };
            }

            return processResultWrapper;
        }

        /// <summary>
        /// Builds the process result wrapper.
        /// </summary>
        /// <param name="crawlItem">The crawl item.</param>
        /// <param name="postStatus">The post status.</param>
        /// <returns>
        /// Process result wrapper.
        /// </returns>
        public static ProcessResultWrapper BuildProcessResultWrapper(CrawlItem[] crawlItem, PostStatus postStatus)
        {
            ProcessResultWrapper processResultWrapper = new ProcessResultWrapper();
            ProcessResult[] processResultArray = new ProcessResult[crawlItem.Length];
            bool errorFlag = false;
            string errorMessage = string.Empty;
            // Same rule as the CrawlItemData overload: only a failed status sets the flag and
            // message, and a null message becomes empty.
            if (!postStatus.Success)
            {
                errorFlag = true;
                errorMessage = postStatus.Message ?? string.Empty;
            }

            processResultWrapper.pr = processResultArray;
            // Results keep input order, so pr[i] always matches crawlItem[i].
            for (int iLoop = 0; iLoop < crawlItem.Length; iLoop = iLoop + 1)
            {
                processResultWrapper.pr[iLoop] = new ProcessResult
                {
                    uid = crawlItem[iLoop].uid,
                    remoteID = crawlItem[iLoop].remoteid,
                    errorFlag = errorFlag,
                    errorMSG = errorMessage
                };
            }

            return processResultWrapper;
        }

        /// <summary>
        /// Builds the process result wrapper error.
        /// </summary>
        /// <param name="crawlItemData">The crawl item data.</param>
        /// <param name="ex">The ex.</param>
        /// <returns>
        /// Process result wrapper.
        /// </returns>
        public static ProcessResultWrapper BuildProcessResultWrapper(CrawlItemData[] crawlItemData, Exception ex)
        {
            ProcessResultWrapper processResultWrapper = new ProcessResultWrapper();
            ProcessResult[] processResultArray = new ProcessResult[crawlItemData.Length];
            // An exception means the whole batch failed, so every item is flagged with no status
            // to consult.
            bool errorFlag = true;
            // Only the exception's message is kept; its type and stack trace do not reach the
            // results.
            string errorMessage = ex.Message.ToString();
            processResultWrapper.pr = processResultArray;
            for (int iLoop = 0; iLoop < crawlItemData.Length; iLoop = iLoop + 1)
            {
                processResultWrapper.pr[iLoop] = new ProcessResult
                {
                    uid = crawlItemData[iLoop].uid,
                    remoteID = crawlItemData[iLoop].remoteid,
                    errorFlag = errorFlag,
                    errorMSG = errorMessage
                };
            }

            // Only the exception overloads set the wrapper-level errorFlag; the PostStatus
            // overloads leave it as the constructor made it, even on failure.
            processResultWrapper.errorFlag = true;
            return processResultWrapper;
        }

        /// <summary>
        /// Builds the process result wrapper.
        /// </summary>
        /// <param name="crawlItem">The crawl item.</param>
        /// <param name="ex">The ex.</param>
        /// <returns>
        /// Process result wrapper.
        /// </returns>
        public static ProcessResultWrapper BuildProcessResultWrapper(CrawlItem[] crawlItem, Exception ex)
        {
            ProcessResultWrapper processResultWrapper = new ProcessResultWrapper();
            ProcessResult[] processResultArray = new ProcessResult[crawlItem.Length];
            bool errorFlag = true;
            string errorMessage = ex.Message.ToString();

            processResultWrapper.pr = processResultArray;
            for (int iLoop = 0; iLoop < crawlItem.Length; iLoop = iLoop + 1)
            {
                processResultWrapper.pr[iLoop] = new ProcessResult
                {
                    uid = crawlItem[iLoop].uid,
                    remoteID = crawlItem[iLoop].remoteid,
                    errorFlag = errorFlag,
                    errorMSG = errorMessage
                };
            }

            // As in the CrawlItemData exception overload, the wrapper-level flag is set on top of
            // each item's own flag.
            processResultWrapper.errorFlag = true;
            return processResultWrapper;
        }
    }
}

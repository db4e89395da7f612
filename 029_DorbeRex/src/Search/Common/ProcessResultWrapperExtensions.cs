using DorbeRex.Search.Logging;
using DorbeRex.Search.Common.Targets;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.EnrichmentPipeline;
using System.Linq;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// This class contains reusable code that destination plugins use for processing Document Service 
    /// wrappers of target results.
    /// </summary>
    public static class ProcessResultWrapperExtensions
    {
        /// <summary>
        /// The logger is named after DestinationResultsHelper, not this class.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(DestinationResultsHelper));

        /// <summary>
        /// This method interprets the ProcessResultWrapper object that the Document Service 
        /// API returns to stream consumers like this one.
        /// </summary>
        /// <param name="targetResult">Wrapped target results</param>
        /// <param name="crawlItemData">Crawl data of the item</param>
        /// <param name="state">Item state to update</param>
        /// <returns>
        /// The return status of the item processing attempt.
        /// This in turn is passed to the Document Service System
        /// at the end of the doument streaming.
        /// </returns>
        public static ItemProcessingResult ToItemProcessingResult(this ProcessResultWrapper targetResult, CrawlItemData crawlItemData, ItemState state)
        {
            // NOTE: We should not make ANY assumption that DocumentService will call our 
            //       Destination plugin's implementation of this method ONLY for batches
            //       that we previously streamed to DocumentService. It is possible that 
            //       this method will be invoked for other batches!
            //       This is why we deliberately make NO use of crawlItemData.streamingBatchOrder.
            //       It will be zero for arbitrary batches that were not previously streamed. 
            //       If you need to use crawlItemData.streamingBatchOrder, test carefully.
            _logger.Debug("Trace from the destination plugin: {0}", targetResult.trace);
            // Only the first result supplies the fallback TargetId; null when the result list is
            // empty.
            var pr = targetResult.pr.FirstOrDefault();
            var result = new ItemProcessingResult();
            // True if any result, not just the first, carries errorFlag; an empty list gives
            // false.
            var anyError = targetResult.pr.Any(r => r.errorFlag);
            // Messages of all flagged results are joined with "; ", e.g. "a" and "b" give "a; b".
            result.Error = anyError ? targetResult.pr.MergeErrorMessages() : null; //FYI if no errors, then ErrorText column is cleared
            // The caller's state object itself is returned and changed, not a copy, so the caller
            // sees the new TargetId.
            result.NewState = state;
            // The original document id wins; the first result's remoteID is used only when that id
            // is null.
            result.NewState.TargetId = targetResult.originalDocumentId ?? pr?.remoteID;
            return result;
        }

        /// <summary>
        /// Indicates if any error occurred while deploying an item via the Document Service API
        /// </summary>
        /// <param name="processResults">Processing result</param>
        private static bool AnyError(this System.Collections.Generic.IEnumerable<ProcessResult> processResults)
        {
            return processResults.Any(r => r.errorFlag);
        }


        /// <summary>
        /// Merges into a single errorMSG the errorMSG of any ProcessResult that has errorFlag set to true
        /// </summary>
        /// <param name="processResults">Processing result</param>
        private static string MergeErrorMessages(this System.Collections.Generic.IEnumerable<ProcessResult> processResults)
        {
            // Unflagged results are skipped; a flagged result with a null message still adds an
            // empty slot between separators.
            return string.Join("; ", processResults.Where(r => r.errorFlag).Select(r => r.errorMSG));
        }


    }
}

using RallaRen.ContentProcessing;
using RallaRen.ContentProcessing.V1;

namespace DorbeRex.Search.EnrichmentPipeline
{
    /// <summary>
    /// Holds a ProcessedItem and log entries occurred in Enrichment Pipeline during processing of the item.
    /// Is used only for a Custom Service of the Enrichment Pipeline.
    /// </summary>
    public class ItemProcessingResult
    {
        /// <summary>
        /// The result of sending an item to a target: its new state and the error text, if any.
        /// </summary>
        public ItemProcessingResult()
        {
        }

        /// <summary>
        /// forceRecrawl defaults to false rather than null, so a caller that omits it forces a
        /// false flag onto the item.
        /// </summary>
        public ItemProcessingResult(ProcessedItem item, LogEntry[] log, int errorCode, bool? forceRecrawl = false)
        {
            Item = item;
            Log = log;
            ErrorCode = errorCode;            
            ForceRecrawl = forceRecrawl;
        }
        public ProcessedItem Item { get; private set; }
        public LogEntry[] Log { get; private set; }
        public int ErrorCode { get; private set; }
        /// <summary>
        /// OfflineProcessing is never set in this class, so it stays false.
        /// </summary>
        public bool OfflineProcessing { get; private set; }
        public bool? ForceRecrawl { get; private set; }
        public DorbeRex.Search.DataAccess.DbImpl.ItemState NewState { get; set; }
        public string Error { get; set; }
    }
}

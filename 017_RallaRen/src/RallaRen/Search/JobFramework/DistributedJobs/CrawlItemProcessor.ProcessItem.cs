using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.EnrichmentPipeline;

namespace RallaRen.Search.JobFramework.DistributedJobs
{
    public partial class CrawlItemProcessor
    {
        /// <summary>
        /// Sends one item to the destination. A deleted item is removed there; any other item is
        /// read from the source and added when the destination has no id for it yet, else updated.
        /// An item the source reports as gone is removed from the destination. A failed item counts
        /// one more try; reaching the PermanentChangelogMaxTryCount setting is logged.
        /// </summary>
        private ItemProcessingResult ProcessItem(ItemState state)
        {
            if (state.IsDeleted)
                return DeleteItem(state);

            var crawlItemData = RetrieveSourceItem(state);
            if (crawlItemData.Delete)
            {
                _logger.Debug($"Item with id '{state.Id}' no longer exists in the source. It will be deleted from the destination");
                state.IsDeleted = true;
                return DeleteItem(state);
            }

            var result = string.IsNullOrEmpty(state.TargetId)
                ? ProcessItemData(crawlItemData, state, _destination.AddContent)
                : ProcessItemData(crawlItemData, state, _destination.UpdateContent);

            if (result.Error == null)
            {
                state.RetryCount = 0;
            }
            else if (++state.RetryCount >= _maxTryCount)
            {
                _logger.Warn($"Item with id '{state.Id}' failed {state.RetryCount} times in the destination (limit {_maxTryCount}): {result.Error}");
            }

            return result;
        }
    }
}

/*
 * Crawl queue store per content source: reads changes since a date, saves items, and builds a
 * string-to-string container map for a destination. It also deletes by content and sync id up to a
 * date, and checks whether a job history id has queued items.
 */
using System;
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface ICrawlQueueService
    {
        List<QueuedItem> GetChangesByContent(int contentid, DateTime lastModified);

        void SaveItems(int contentId, IEnumerable<QueuedItem> queuedItems);

        Dictionary<string, string> BuildContainersHierarchy(int destinationId, int contentId);

        void DeleteByContent(int contentid, int syncId, DateTime lastModifiedDate);

        bool IsItemInQueue(int jobHistoryId);
    }
}

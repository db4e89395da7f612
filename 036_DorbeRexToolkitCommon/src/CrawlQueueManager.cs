/*
 * Removes redundant entries from a batch of queued crawl items so nothing already covered by a
 * queued container is crawled twice. RemoveRedundantItems first keeps the newest entry per
 * UniqueHash, then RemoveRedundantChildren drops children whose container is queued, and then it
 * drops folders whose ancestor is queued. Ancestors are found by walking the child-to-parent hash
 * map the caller passes in. A dictionary keyed by UniqueHash carries the queue between these
 * steps.
 */
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorbeRex.Toolkit.Common
{
    public class CrawlQueueManager
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(CrawlQueueManager));

        public IEnumerable<QueuedItem> RemoveRedundantItems(IEnumerable<QueuedItem> queue, Dictionary<string, string> containerHierarchy)
        {
            var finalQueue = BuildUniqueQueue(queue);

            // Remove redundant children of the same container
            RemoveRedundantChildren(finalQueue);

            var folderItems = finalQueue.Where(i => i.Value.IsFolder);
            // Keys are collected here and removed after the loop, because removing from finalQueue
            // while the deferred folderItems query is enumerating it would throw
            // InvalidOperationException.
            var redundantQueueItemsKeys = new List<string>();

            foreach(var folderItem in folderItems)
            {
                var ancestors = GetAllAncestorsForItem(folderItem.Value.FolderHash, containerHierarchy);

                // Any queued key, folder or not, that appears among the ancestors marks this
                // folder as covered; e.g. with hierarchy {C→B, B→A} and A queued, folder C is
                // dropped.
                if (finalQueue.Keys.Any(parent => ancestors.Contains(parent)))
                {
                    _logger.Info("A container and sub-container " + folderItem.Value.FolderSubId + " were marked for recrawling. Skipping sub-container and processing only the container.");
                    redundantQueueItemsKeys.Add(folderItem.Key);
                }
            }

            foreach (var key in redundantQueueItemsKeys)
                finalQueue.Remove(key);

            return finalQueue.Values;
        }

        /// <summary>
        /// Walks containerHierarchy from child hash to parent hash until a hash has no entry or the
        /// current id is null or empty; e.g. {C:B, B:A} from C yields [B, A], and a null or empty
        /// start yields an empty list.
        /// </summary>
        private List<string> GetAllAncestorsForItem(string containerUniqueHash, Dictionary<string, string> containerHierarchy)
        {
            var topLevelParentFound = true;
            var currentCheckingId = containerUniqueHash;
            var ancestors = new List<string>();
            while (topLevelParentFound && !string.IsNullOrEmpty(currentCheckingId))
            {
                if (containerHierarchy.ContainsKey(currentCheckingId))
                {
                    ancestors.Add(containerHierarchy[currentCheckingId]);
                    currentCheckingId = containerHierarchy[currentCheckingId];
                }
                else
                    topLevelParentFound = false;
            }

            return ancestors;
        }

        /// <summary>
        /// Mutates queue in two passes: first it removes every entry under a queued root container
        /// (a folder with no FolderSubId), matched by FolderId; then it removes each non-folder
        /// whose FolderHash equals a queued folder's FolderHash.
        /// </summary>
        private void RemoveRedundantChildren(Dictionary<string, QueuedItem> queue)
        {
            var containers = queue.Where(i => i.Value.IsFolder)
                .Select(v => v.Value.FolderHash)
                .ToHashSet();

            // This is a separate dictionary, so the loop below can remove from queue safely; an
            // entry already removed by the root pass is just removed again, and Dictionary.Remove
            // returns false.
            var itemsWithParent = queue.Where(i => !i.Value.IsFolder)
                .ToDictionary(v => v.Key, v => v.Value);

            var rootContainers = queue.Where(i => IsRootContainer(i.Value))
                .Select(v => v.Value.FolderId)
                .ToHashSet();

            // ToList fixes the matches before queue changes; root containers themselves are
            // excluded so they stay queued.
            var redundantItemsWithRootParent = queue.Where(i => rootContainers.Contains(i.Value.FolderId) && !IsRootContainer(i.Value))
                .ToList();

            foreach (var redundantItem in redundantItemsWithRootParent)
            {
                _logger.Info("Both child and root parent container were marked for recrawling. Redundant item: " + redundantItem.Value.Id + ", parent: " + redundantItem.Value.FolderId);
                queue.Remove(redundantItem.Key);
            }

            foreach (var item in itemsWithParent)
            {
                if (containers.Contains(item.Value.FolderHash))
                {
                    _logger.Info("Both child and parent container were marked for recrawling. Redundant item: " + item.Value.Id + ", parent: " + item.Value.FolderSubId);
                    queue.Remove(item.Key);
                }
            }
        }

        private bool IsRootContainer(QueuedItem value)
        {
            return value.IsFolder && string.IsNullOrEmpty(value.FolderSubId);
        }

        private Dictionary<string, QueuedItem> BuildUniqueQueue(IEnumerable<QueuedItem> queuedItems)
        {
            // Ordering newest first makes grp.First() the latest ModifiedDate for each UniqueHash,
            // since GroupBy keeps source order within a group; a null UniqueHash makes
            // ToDictionary throw.
            var ordered = queuedItems.OrderByDescending(q => q.ModifiedDate);

            return ordered.GroupBy(x => x.UniqueHash).ToDictionary(grp => grp.Key, grp => grp.First());
        }
    }
}

/*
 * Declares one crawl entry point: run a crawler delegate for a folder and sync token, returning
 * the crawled items.
 */
#region Using Directives

using System;
using DorbeRex.Search.Service.Interfaces;

#endregion

namespace DorbeRex.Search.Common.Crawl
{
    public interface IIncrementalCrawlStrategy
    {
        CrawlItemCollection ExecuteCrawl(Func<string, string, SyncToken, bool, bool, CrawlItemCollection> crawler, string folderID, string folderSubId, SyncToken syncToken, bool isFirstPage);
    }
}

/*
 * Converts V2-style CrawlReturn results into V3 result objects, maps V3 log levels to trace
 * levels, and supplies the page sizes the adapter requests. Paging and change-tracking state is
 * encoded here as SyncToken strings, holding either a page number with a last-modified time or a
 * request start timestamp in round-trip format.
 */
using System;
using System.Linq;

namespace DorbeRex.Search.Service.Interfaces.V3
{
    internal static class VersionConverter
    {
        /// <summary>
        /// An extension method in which ErrorDetails stays null unless error is true. Example:
        /// moreExist true with page 3 gives a token with Page 3, while moreExist false gives Page 0
        /// whatever page was passed.
        /// </summary>
        internal static CrawlReturn3 UpgradeVersion(this CrawlReturn crawlReturn, int page = 0)
        {
            return new CrawlReturn3
            {
                ErrorDetails = crawlReturn.error == false ? null : new CrawlErrorDetails
                {
                    ErrorMessage = crawlReturn.errorMsg,
                },
                FolderDeleted = crawlReturn.folderDeleted,
                Items = crawlReturn.items,
                MoreExist = crawlReturn.moreExist,
                TraceInfo = crawlReturn.traceInfo,
                NextSyncToken = new SyncToken(new SyncTokenDataConnector2
                {
                    Page = crawlReturn.moreExist == false ? 0 : page,
                    LastModified = crawlReturn.lastUpdateDate
                }.ToString())
            };
        }

        /// <summary>
        /// Applies the same mapping as UpgradeVersion with page fixed at 1. It adds a second token
        /// holding requestStartTimestamp in round-trip ("o") format.
        /// </summary>
        internal static FullCrawlFirstPageReturn UpgradeVersionForFullCrawlFirstPage(this CrawlReturn crawlReturn, DateTime requestStartTimestamp)
        {
            return new FullCrawlFirstPageReturn
            {
                ErrorDetails = crawlReturn.error == false ? null : new CrawlErrorDetails
                {
                    ErrorMessage = crawlReturn.errorMsg,
                },
                FolderDeleted = crawlReturn.folderDeleted,
                Items = crawlReturn.items,
                MoreExist = crawlReturn.moreExist,
                TraceInfo = crawlReturn.traceInfo,
                NextSyncToken = new SyncToken(new SyncTokenDataConnector2
                {
                    Page = crawlReturn.moreExist == false ? 0 : 1,
                    LastModified = crawlReturn.lastUpdateDate
                }.ToString()),
                AdditionalChangesFirstSyncToken = new SyncToken(requestStartTimestamp.ToString("o"))
            };
        }

        /// <summary>
        /// The next token holds only the request start time, with no page and not the crawl's
        /// lastUpdateDate.
        /// </summary>
        internal static CrawlReturn3 UpgradeVersionForGetAdditionalChanges(this CrawlReturn crawlReturn, DateTime requestStartTimestamp)
        {
            return new CrawlReturn3
            {
                ErrorDetails = crawlReturn.error == false ? null : new CrawlErrorDetails
                {
                    ErrorMessage = crawlReturn.errorMsg,
                },
                FolderDeleted = crawlReturn.folderDeleted,
                Items = crawlReturn.items,
                MoreExist = crawlReturn.moreExist,
                TraceInfo = crawlReturn.traceInfo,
                NextSyncToken = new SyncToken(requestStartTimestamp.ToString("o"))
            };
        }

        /// <summary>
        /// Error and Fatal map to Error, Warn maps to Warning, and Info and Debug map to Trace; any
        /// other value throws NotSupportedException.
        /// </summary>
        internal static TraceLevel DowngradeEnum(DorbeRex.Search.Logging.LogLevel logLevel)
        {
            switch (logLevel)
            {
                case DorbeRex.Search.Logging.LogLevel.Error:
                case DorbeRex.Search.Logging.LogLevel.Fatal:
                    return TraceLevel.Error;

                case DorbeRex.Search.Logging.LogLevel.Warn:
                    return TraceLevel.Warning;

                case DorbeRex.Search.Logging.LogLevel.Info:
                case DorbeRex.Search.Logging.LogLevel.Debug:
                    return TraceLevel.Trace;

                default:
                    throw new NotSupportedException("Unsupported Enum Value");
            }
        }

        /// <summary>
        /// Takes the first CustomParameters entry whose key is exactly "MaxReturns", compared
        /// case-sensitively. A null list, no match, or a null value all give 0. A value such as
        /// "abc" throws FormatException, and a value beyond int range throws OverflowException.
        /// </summary>
        internal static int GetMaxReturnsForFullCrawl(CrawlRequestDetails crawlRequestDetails)
        {
            return int.Parse(crawlRequestDetails.CustomParameters?.Where(p => p.key == "MaxReturns")?.FirstOrDefault()?.value ?? "0");
        }

        /// <summary>
        /// Fixed at int.MaxValue, so incremental crawls and additional-changes requests ask for all
        /// results in one page.
        /// </summary>
        internal static int GetMaxReturnsForIncrementalCrawlAndGetChanges()
        {
            return int.MaxValue;
        }
    }
}

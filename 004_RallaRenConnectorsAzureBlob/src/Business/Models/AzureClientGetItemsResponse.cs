/*
 * One page of crawl items from a container listing, plus the token to pass back for the next page.
 */
using System.Collections.Generic;
using DorbeRex.Search.Service.Interfaces;

namespace RallaRen.Connectors.AzureBlob.Business.Models
{
    public class AzureClientGetItemsResponse
    {
        public IEnumerable<CrawlReturnItem> Items { get; set; }
        public string ContinuationToken { get; set; }
    }
}

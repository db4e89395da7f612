using System;
using DorbeRex.Toolkit.Common;
using Xunit;

namespace DataAccess.Tests
{
    /// <summary>
    /// 036's crawl address parser: the item address the test bench and the crawl hand over.
    /// </summary>
    public class CrawlUrlTests
    {
        static CrawlUrlTests()
        {
            DorbeRex.Search.Logging.LogManager.Reconfigure(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logging.config"), System.IO.Path.GetTempPath());
        }

        [Fact]
        public void ParsedIdsAndSiteKeepTheirCase()
        {
            var url = new CrawlUrl("dorberex://Files/data.txt?contentid=3&id=Report-Q3&subid=Rev2&encoded=False&site=Intranet&csid=0");
            Assert.Equal(("Report-Q3", "Rev2", "Intranet"), (url.Id, url.SubId, url.SiteUrl));
        }
    }
}

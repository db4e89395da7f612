using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using DorbeRex.Search.Service.Interfaces;
using Xunit;
using Xunit.Abstractions;

// The test classes run one at a time, these last: once a test has stood up an ASP.NET request,
// System.Web's configuration replaces the test domain's, and App.config's settings are no longer read.
[assembly: TestCollectionOrderer("ServiceInterfaces.Tests.SiteTestsLast", "ServiceInterfaces.Tests")]

namespace ServiceInterfaces.Tests
{
    public class SiteTestsLast : ITestCollectionOrderer
    {
        public System.Collections.Generic.IEnumerable<ITestCollection> OrderTestCollections(System.Collections.Generic.IEnumerable<ITestCollection> testCollections)
            => testCollections.OrderBy(c => c.DisplayName.EndsWith(nameof(CacheAndPagingTests)));
    }

    /// <summary>The request of a connector site whose root is Dir: ~/x maps to Dir/x.</summary>
    class SiteRequest : SimpleWorkerRequest
    {
        readonly string _dir;
        public SiteRequest(string dir) : base("/", dir, "DataConnector.asmx", "", TextWriter.Null) { _dir = dir; }
        public override string MapPath(string path) => Path.Combine(_dir, path.TrimStart('/'));
    }

    public class CacheAndPagingTests
    {
        static CacheAndPagingTests() => Logging.Configure();

        static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        static DateTime Day(int d) => new DateTime(2024, 1, d, 0, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void CustomPagingServesTheRestOfAFullCrawlWithoutSplittingADate()
        {
            // Inside a connector site's request, as iCustomConnector2 runs the processor.
            var site = NewDir();
            Directory.CreateDirectory(Path.Combine(site, "Data"));
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = new HttpContext(new SiteRequest(site));
            try
            {
                var cpp = new CustomPaginationProcessor(new DorbeRex.Search.Logging.LogSniffer());
                var crawl = new CrawlReturn { lastUpdateDate = Day(9), items = new[] { 4, 1, 2, 3, 2 }.Select(d => new CrawlReturnItem { id = "i" + d, lastUpdate = Day(d) }).ToArray() };
                cpp.SetCustomPaging(crawl, "k", 5, 1, 2);

                // Days 1,2,2 stay on the first page; days 3 and 4 are served from the paging file.
                Assert.Equal(("i1,i2,i2", true, Day(2)), (string.Join(",", crawl.items.Select(i => i.id)), crawl.moreExist, crawl.lastUpdateDate));
                var page = cpp.GetCustomPaging(Day(3), "k", 5, 1, 1);
                Assert.Equal(("i3", true, Day(4)), (page.items.Single().id, page.moreExist, page.lastUpdateDate));
                page = cpp.GetCustomPaging(Day(4), "k", 5, 1, 1);
                Assert.Equal(("i4", false, Day(9)), (page.items.Single().id, page.moreExist, page.lastUpdateDate));
                Assert.Null(cpp.GetCustomPaging(Day(4), "k", 5, 1, 1));
            }
            finally
            {
                HttpContext.Current = null;
                AppDomain.CurrentDomain.SetData(".appVPath", null);
            }
        }

        [Fact]
        public void ConnectorCacheStoresReadsAndRemovesItems()
        {
            // Outside a site the cache lives in ./data, made from the template the build ships.
            var dir = NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "CacheDbTemplate.vdb5"), Path.Combine(dir, "data", "CacheDbTemplate.vdb5"));
            var cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try
            {
                var cache = ConnectorCache.GetCrawlSpecificCache(1, 2);
                var key = new CacheItemKey { id = "a", subid = null, foldersubid = "f" };
                cache.UpsertItem(new CacheItem { id = "a", foldersubid = "f", lastupdate = Day(1), extension = "pdf", data = "x" });
                cache.UpsertItem(new CacheItem { id = "a", foldersubid = "f", lastupdate = Day(2), data = "y" });

                var item = Assert.Single(cache.GetFolderItems("f"));
                Assert.Equal(("y", "pdf", (string)null, Day(2), DateTimeKind.Utc), (item.data, item.extension, item.subid, item.lastupdate.Value, item.lastupdate.Value.Kind));
                Assert.Equal("y", cache.GetItem(key).data);

                cache.RemoveFolderItems("f");
                Assert.Null(cache.GetItem(key));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }
    }
}

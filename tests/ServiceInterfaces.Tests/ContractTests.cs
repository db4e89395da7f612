using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Search.Service.Interfaces.Properties;
using Xunit;
using V4 = DorbeRex.Search.Service.Interfaces.V4;

namespace ServiceInterfaces.Tests
{
    public class ContractTests
    {
        static ContractTests() => Logging.Configure();

        [Fact]
        public void SyncTokensSurviveXmlAndCompareByValue()
        {
            var sent = new V4.FullCrawlFirstPageReturn { NextSyncToken = new V4.SyncToken("3|x"), Items = new[] { new V4.CrawlReturnItem { Id = "1" } } };
            var serializer = new XmlSerializer(typeof(V4.FullCrawlFirstPageReturn));
            var text = new StringWriter();
            serializer.Serialize(text, sent);
            var received = (V4.FullCrawlFirstPageReturn)serializer.Deserialize(new StringReader(text.ToString()));

            Assert.True(received.NextSyncToken == new V4.SyncToken("3|x"));
            Assert.True(received.AdditionalChangesFirstSyncToken == V4.SyncToken.Empty);
            Assert.True(default(V4.SyncToken) == V4.SyncToken.Empty);

            var date = new DateTime(2024, 2, 3, 4, 5, 6, DateTimeKind.Utc);
            var page = SyncTokenUtils.SyncTokenToSyncTokenDataConnector2(SyncTokenUtils.SyncTokenDataConnector2ToSyncToken(new SyncTokenDataConnector2 { Page = 4, LastModified = date }));
            Assert.Equal((4, date), (page.Page, page.LastModified));
            Assert.Equal(date, SyncTokenUtils.SyncTokenToLastUpdateTime(SyncTokenUtils.LastUpdateTimeToSyncToken(date)));
            Assert.Equal(DateTime.MinValue, SyncTokenUtils.SyncTokenToLastUpdateTime(SyncToken.Empty));
            Assert.Equal(7, SyncTokenUtils.SyncTokenToPageNumber(SyncTokenUtils.PageNumberToSyncToken(7)));
        }

        [Fact]
        public void RepeatedCrawlRequestsAreAnsweredFromTheCacheByKey()
        {
            var cache = new CacheProcessor();
            int crawls = 0;
            Func<CrawlReturn> crawl = () => { crawls++; return new CrawlReturn { traceInfo = "page" + crawls }; };
            var conn = new ConnectionInfo { account = "a" + Guid.NewGuid() };
            CrawlReturn Get(string page, int crawlId = 9) => cache.GetFromCache(conn, new DataStoreInfo { id = "d" }, "f", null, "", false, 10, 0, crawlId, 1, "c", page, crawl);

            Assert.Equal("page1", Get("1").traceInfo);
            Assert.Equal("page1", Get("1").traceInfo);
            Assert.Equal("page2", Get("2").traceInfo);
            Get("1", crawlId: 0);
            Assert.Equal(3, crawls);
        }

        [Fact]
        public void CachedResponsesExpireAndErrorsAreNotServed()
        {
            var manager = new RequestManager<CrawlReturn>(TimeSpan.FromMilliseconds(300));
            manager.CacheResponse("k", new CrawlReturn(), RequestState.Done);
            manager.CacheResponse("e", new CrawlReturn { error = true }, RequestState.Errored);

            Assert.NotNull(manager.GetResponse("k"));
            Assert.Null(manager.GetResponse("e"));
            System.Threading.Thread.Sleep(1500);
            Assert.Null(manager.GetResponse("k"));
            Assert.False(new RequestManager<CrawlReturn>(TimeSpan.Zero).IsCacheEnabled);
        }

        [Fact]
        public void ScriptingStageRunsTheConfiguredScriptUnlessProcessingIsSkipped()
        {
            var script = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cs");
            File.WriteAllText(script, "item.title = item.title.ToUpper() + param.Id;");
            Settings.Default.ScriptingFilePath.Add(script);
            try
            {
                var item = new ItemReturn { title = "doc" };
                ProcessingFramework.ProcessItem(item, new ConnectionParams { Id = "7" }, FetchTypeFlags.None);
                Assert.Equal("DOC7", item.title);

                ProcessingFramework.ProcessItem(item, new ConnectionParams(), FetchTypeFlags.SkipSecurityProcessing | FetchTypeFlags.SkipMetadataProcessing);
                Assert.Equal("DOC7", item.title);
            }
            finally
            {
                Settings.Default.ScriptingFilePath.Remove(script);
            }
        }

        [Fact]
        public void ScriptingStageCompilesEachScriptOnceForManyItems()
        {
            var script = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cs");
            File.WriteAllText(script, "item.title = GetType().Assembly.FullName;");
            Settings.Default.ScriptingFilePath.Add(script);
            try
            {
                var first = new ItemReturn();
                var second = new ItemReturn();
                ProcessingFramework.ProcessItem(first, new ConnectionParams(), FetchTypeFlags.None);
                ProcessingFramework.ProcessItem(second, new ConnectionParams(), FetchTypeFlags.None);
                Assert.Equal(first.title, second.title);
            }
            finally
            {
                Settings.Default.ScriptingFilePath.Remove(script);
            }
        }
    }
}

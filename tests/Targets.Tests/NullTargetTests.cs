using System;
using System.IO;
using System.Linq;
using System.Text;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Targets.Tests
{
	/// <summary>
	/// The null target (accepts everything, stores nothing) and the test target (appends a JSON event
	/// per item to "&lt;Title&gt;.output" in the folder of its first setting), created by
	/// DestinationFactory from their handlers as a crawl creates a target, through the manifests
	/// shipped beside their project (laid out in the install's Plugins folder by the build).
	/// </summary>
	public class NullTargetTests
	{
		const string NullHandler = "RallaRen.Search.Targets.NullTarget.Processor, RallaRen.Search.Targets.NullTarget, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
		const string TestHandler = "RallaRen.Search.Targets.NullTarget.TestTarget, RallaRen.Search.Targets.NullTarget, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";

		static NullTargetTests() => Logging.Configure();

		static CrawlItemData Item(string id, string title)
		{
			var item = new CrawlItemData { InternalId = new CrawlItemId(id, "", "", ""), Content = new FileContent("body of " + id) };
			item.metadata.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, title, "escbase_title", false, false));
			item.metadata.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataInt, 42, "escbase_size", false, false));
			item.metadata.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.SPWMDataString, "dorberex://sql/data.txt?id=" + id, "escbase_crawlurl", false, false));
			return item;
		}

		static IDestination Create(string handler, DestinationItem destination, string contentTitle = "Docs")
			=> new DestinationFactory().Create(handler, new ContentItem { Id = 5, Title = contentTitle, TargetIndex = "docs", DestinationId = destination.Id }, Dal.For(destination));

		[Fact]
		public void NullTargetAcceptsEveryCall()
		{
			var target = Create(NullHandler, Dal.Destination(1, NullHandler));
			// The item processor sends one item at a time; the null target answers for the first.
			var added = target.AddContent(new[] { Item("a", "A") }, 1000);
			Assert.False(added.errorFlag);
			Assert.False(added.pr.Single().errorFlag);
			Assert.False(target.DeleteContent(new[] { new CrawlItem { id = "a", remoteid = "a" } }).errorFlag);
			var trace = new StringBuilder();
			Assert.Equal(0, target.FlushRemoteContent(ref trace));
		}

		[Fact]
		public void TestTargetWritesEventsToItsOutputFile()
		{
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "targets-tests", Guid.NewGuid().ToString("N"))).FullName;
			var target = Create(TestHandler, Dal.Destination(2, TestHandler, ("TextParam1", folder)), "Reports");
			var added = target.AddContent(new[] { Item("r1", "Q1 report") }, 1000);
			Assert.Equal("r1", added.pr.Single().remoteID);
			target.DeleteContent(new[] { new CrawlItem { id = "r1", remoteid = "r1" } });

			// The events are JSON objects separated by commas, the inside of a JSON array.
			var events = JArray.Parse("[" + File.ReadAllText(Path.Combine(folder, "Reports.output")) + "]");
			Assert.Equal(2, events.Count);
			Assert.Equal("body of r1", (string)events[0]["Content"]);
			Assert.Equal("Q1 report", (string)events[0]["Properties"].Single(p => (string)p["Name"] == "escbase_title")["Value"]);
			Assert.Equal("r1", (string)events[1]["Id"]["Id"]);
		}

		[Fact]
		public void UnknownHandlerAndContentWithoutIndexAreRefused()
		{
			Assert.Contains("was not found", Assert.Throws<ApplicationException>(() => Create("Nowhere.Target, Nowhere", Dal.Destination(3, "Nowhere.Target, Nowhere"))).Message);
			var error = Assert.ThrowsAny<Exception>(() => new DestinationFactory().Create(NullHandler, new ContentItem { Id = 6 }, Dal.For(Dal.Destination(4, NullHandler))));
			Assert.Contains("No index is present", error.InnerException?.Message ?? error.Message);
		}
	}
}

using System;
using System.Linq;
using System.Text;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.EnrichmentPipeline;
using DorbeRex.Toolkit.Common;
using Xunit;

namespace Crawl.Tests
{
	/// <summary>
	/// The enrichment pipeline (031) as the distributed crawl (017's CrawlItemProcessor) runs it:
	/// EnrichmentPipelineUtils builds it through EnrichmentPipelineFactory from the content the
	/// configuration service hands over (PostProcessingMethod "WebAPI", PipelineServiceUrl, no
	/// sign-in) and sends the item to the Web API stand-in that run/enrichment-server.sh starts
	/// (stubs/EnrichmentService: Title upper-cased, WordCount added, properties sent come back).
	/// </summary>
	public class EnrichmentPipelineTests
	{
		const string Url = "http://127.0.0.1:8447/api/process";
		static EnrichmentPipelineTests() => Logging.Configure();

		static ContentItem Content(string url = Url) => new ContentItem
		{
			PostProcessingMethod = "WebAPI",
			PipelineServiceUrl = url,
			PipelineServiceAuthInfo = new LoginInformation { AuthenticationType = AuthenticationMode.None },
		};

		/// <summary>The content's metadata definitions that take their value from the pipeline.</summary>
		static ContentMetadataItem[] Definitions(params string[] names) => names
			.Select(n => new ContentMetadataItem { Property = n, EnrichmentPipelineColumn = n, ValueCalculationMode = MetadataCalculationMode.EnrichmentPipeline })
			.ToArray();

		/// <summary>An item as the metadata processor leaves it: Title crawled, WordCount empty.</summary>
		static CrawlItemData Item(string url = "http://files/q3.txt", string text = "Sales grew in all three regions")
		{
			var item = new CrawlItemData
			{
				InternalId = new CrawlItemId("q3.txt", "", "", ""),
				CrawlUrl = "files://q3.txt",
				Url = url,
				Extension = "txt",
				LastModifiedDate = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc),
				Content = text == null ? null : new FileContent(Encoding.UTF8.GetBytes(text)),
			};
			item.metadata.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.STRING, "quarterly sales report", "Title", false, false));
			item.metadata.Add(new SPWMetaData(true, SPWMetaData.DataTypeEnum.INTEGER, null, "WordCount", false, false));
			return item;
		}

		static void Process(CrawlItemData item, ContentItem content = null, params string[] enriched) =>
			new EnrichmentPipelineUtils("").ProcessItemViaEnrichmentPipeline(item, content ?? Content(), Definitions(enriched.Length > 0 ? enriched : new[] { "Title", "WordCount" }));

		static SPWMetaData Meta(CrawlItemData item, string name) => item.metadata[item.metadata.FindIndex(name)];

		[Fact]
		public void ItemIsEnrichedByTheService()
		{
			var item = Item();
			Process(item);
			var words = Meta(item, "WordCount");
			Assert.Equal((false, MetadataCalculationMode.EnrichmentPipeline), (words.isEmpty, words.ValueCalculationMode));
			Assert.Null(item.AnnotationForceRecrawl);
		}

		[Fact]
		public void ErrorCodeThrowsAndLeavesTheMetadata()
		{
			var item = Item(url: null);
			var e = Assert.Throws<EnrichmentPipelineException>(() => Process(item));
			Assert.Contains("error code 79 - MissingUrlProperty", e.Message);
			Assert.Equal("quarterly sales report", Meta(item, "Title").dataValue);
		}

		[Fact]
		public void MissingRawDataIsToleratedAndAsksForARecrawl()
		{
			var item = Item(text: null);
			Process(item);
			Assert.True(item.AnnotationForceRecrawl);
		}

		[Fact]
		public void FailureStatusThrowsWithTheStatus()
		{
			var e = Assert.Throws<Exception>(() => Process(Item(), Content("http://127.0.0.1:8447/api/missing")));
			Assert.Equal("Error: NotFound", e.Message);
		}

		[Fact]
		public void AnsweredListBecomesAnArrayOfTheDeclaredType()
		{
			// Sent as [4.0,5.0]; the service answers the JSON numbers [4,5], read back as integers.
			var item = Item();
			item.metadata.Add(new SPWMetaData(false, SPWMetaData.DataTypeEnum.FLOAT, new[] { 4.0, 5.0 }, "Ratings", true, false));
			Process(item, null, "Ratings");
			var ratings = Meta(item, "Ratings");
			Assert.Equal(new[] { 4.0, 5.0 }, Assert.IsType<double[]>(ratings.dataValue));
			Assert.True(ratings.isArrayValue);
		}
	}
}

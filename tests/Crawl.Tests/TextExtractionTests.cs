using System;
using System.IO;
using System.Text;
using RallaRen.TextExtraction;
using Xunit;

namespace Crawl.Tests
{
	/// <summary>
	/// Text extraction (026) as the crawl engine calls it (iCrawlSource: the metadata processor's
	/// definition, the content's bytes and MaxTextSize), against the Tika stand-in that
	/// run/tika-server.sh starts (stubs/Tika) on the TextExtractionPort of App.config.
	/// Data/report.pdf: one page "Quarterly revenue grew by twelve percent.", title "Quarterly Report".
	/// </summary>
	public class TextExtractionTests
	{
		static TextExtractionTests() => Logging.Configure();
		static readonly byte[] Report = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "report.pdf"));
		static TikaTextExtractor Extractor() => new TikaTextExtractor("http://localhost:8446");

		/// <summary>As GetPropertiesByTemplate gives it: a built-in document property and an own column.</summary>
		static ContentMetadataDefinition Definition()
		{
			var definition = new ContentMetadataDefinition();
			definition.PredefinedProperties.Add("title", new ContentMetadataProperty { Name = "DocumentTitle", Value = "title", Type = typeof(string) });
			definition.CustomProperties.Add(new ContentMetadataProperty { Name = "PageCount", Value = "xmpTPg:NPages", Type = typeof(int) });
			return definition;
		}

		[Fact]
		public void PdfTextAndPropertiesAreExtracted()
		{
			var result = Extractor().Extract(Definition(), Report, 1000000);
			Assert.Equal("Quarterly revenue grew by twelve percent.", result.Text.Trim());
			Assert.False(result.Truncated);
			Assert.Equal("Quarterly Report", result.ExtractedProperties["DocumentTitle"]);
			Assert.Equal(1, result.ExtractedProperties["PageCount"]);
			Assert.Equal(new[] { "Ada Lovelace" }, result.AllProperties["creator"]);
			Assert.Equal(new DateTime(2024, 3, 15, 9, 30, 0, DateTimeKind.Utc), ((DateTime)result.AllProperties["created"]).ToUniversalTime());
			Assert.Equal("1.4", result.AllProperties["PDFVersion"]);
		}

		[Fact]
		public void TextCutAtTheWriteLimitIsTruncated()
		{
			var result = Extractor().Extract(Definition(), Report, 10);
			Assert.True(result.Truncated);
		}

		[Fact]
		public void UnreadableDocumentThrows()
		{
			var broken = Encoding.ASCII.GetBytes("%PDF-1.4\nno objects, no trailer");
			Assert.Throws<ApplicationException>(() => Extractor().Extract(Definition(), broken, 1000000));
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using DorbeRex.Search.Service.Interfaces;
using RallaRen.Connectors.AzureBlob;
using RallaRen.Connectors.AzureBlob.Business.Models;
using Xunit;

namespace Connectors.Tests
{
	/// <summary>
	/// The rules the Azure Blob crawl rests on: the crawl state kept per content source and
	/// container (protected on disk), and paging by the continuation token it holds.
	/// </summary>
	public class AzureBlobRulesTests
	{
		static AzureBlobRulesTests() => Logging.Configure();

		/// <summary>Hands out a container's blob names in pages, as the storage service does.</summary>
		class Pages : IBlobServiceClient
		{
			public readonly List<string> Tokens = new List<string>();
			public AzureClientGetItemsResponse GetItems(string containerId, IEnumerable<string> pathPrefix, int maxReturns, string continuationToken)
			{
				Tokens.Add(continuationToken);
				int start = string.IsNullOrEmpty(continuationToken) ? 0 : int.Parse(continuationToken);
				var names = new[] { "a.txt", "b.txt", "c.txt" }.Skip(start).Take(maxReturns).ToList();
				return new AzureClientGetItemsResponse
				{
					Items = names.Select(n => new CrawlReturnItem { id = "B_" + n, subid = n }),
					ContinuationToken = start + maxReturns < 3 ? (start + maxReturns).ToString() : null,
				};
			}
			public IEnumerable<string> GetContainers() => throw new NotImplementedException();
			public BlobResult GetFile(string containerId, string subid) => throw new NotImplementedException();
			public BlobResult GetArchivedFile(string containerId, string subid) => throw new NotImplementedException();
			public IEnumerable<RoleAssignmentsProperties> GetRoleAssignments(string containerName) => throw new NotImplementedException();
			public IEnumerable<string> GetPermissionsForRole(string roleDefinitionId) => throw new NotImplementedException();
		}

		[Fact]
		public void CrawlStateIsStoredProtectedUnderItsKeyAndRemoved()
		{
			var store = new CrawlStateStore();
			var state = new CrawlState { ContentId = 7001, ContainerId = "docs", ContinuationToken = "marker-2" };
			store.SaveCrawlState(state);
			Assert.Equal(state, store.GetCrawlState(7001, "docs"));
			Assert.Throws<ArgumentException>(() => store.GetCrawlState(7002, "docs"));
			byte[] sealedState = CrawlStateProtection.Encrypt("marker-2", "7001docs");
			Assert.Equal("marker-2", CrawlStateProtection.Decrypt(sealedState, "7001docs"));
			Assert.ThrowsAny<CryptographicException>(() => CrawlStateProtection.Decrypt(sealedState, "7001other"));
			store.RemoveCrawlState(7001, "docs");
			Assert.Throws<ArgumentException>(() => store.GetCrawlState(7001, "docs"));
		}

		[Fact]
		public void CrawlStatesOfPairsWithTheSameJoinedTextAreKeptApart()
		{
			var store = new CrawlStateStore();
			store.SaveCrawlState(new CrawlState { ContentId = 7004, ContainerId = "1docs", ContinuationToken = "marker-1" });
			Assert.Throws<ArgumentException>(() => store.GetCrawlState(70041, "docs"));
			store.RemoveCrawlState(7004, "1docs");
		}

		[Fact]
		public void GetItemsResumesFromTheStoredTokenUntilNoMoreExist()
		{
			var pages = new Pages();
			var provider = new AzureBlobProvider(pages);
			int contentId = new Random().Next(1000, 1 << 30);
			var first = provider.GetItems("docs", null, 2, contentId);
			var second = provider.GetItems("docs", null, 2, contentId);
			Assert.Equal((2, true, 1, false), (first.items.Length, first.moreExist, second.items.Length, second.moreExist));
			Assert.Equal(new[] { null, "2" }, pages.Tokens);
			Assert.Equal("", new CrawlStateStore().GetCrawlState(contentId, "docs").ContinuationToken);
			new CrawlStateStore().RemoveCrawlState(contentId, "docs");
		}

		[Fact]
		public void PathFiltersOfOtherContainersSkipTheContainer()
		{
			var pages = new Pages();
			var result = new AzureBlobProvider(pages).GetItems("docs", "media/icons\nother/x", 2, 7003);
			Assert.Null(result.items);
			Assert.Empty(pages.Tokens);
		}
	}
}

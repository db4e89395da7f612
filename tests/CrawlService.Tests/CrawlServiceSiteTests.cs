using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using RallaRen.Search.Security.HMAC;
using Xunit;

namespace CrawlService.Tests
{
	/// <summary>
	/// The crawl service site (005, started by run/crawl-service.sh on http://127.0.0.1:8005/) as the
	/// job engine calls it: Ping, and ProcessItem guarded by HMACAuthenticationAttribute. The client
	/// secret is looked up in the configuration database (SQL Server, none here).
	/// </summary>
	public class CrawlServiceSiteTests
	{
		const string Site = "http://127.0.0.1:8005/api/crawlapi/";

		static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

		static HttpResponseMessage PostItem(HttpClient client, AuthenticationHeaderValue authorization = null)
		{
			var request = new HttpRequestMessage(HttpMethod.Post, Site + "processitem")
			{
				Content = new StringContent("{\"JobHistoryId\":7,\"ContentId\":3,\"DestinationId\":2,\"CrawlJobItem\":{\"ItemId\":1,\"IsFolder\":true}}", Encoding.UTF8, "application/json"),
			};
			request.Headers.Authorization = authorization;
			return client.SendAsync(request).GetAwaiter().GetResult();
		}

		[Fact]
		public void PingAnswersWithTheMachineName()
		{
			var response = Client.GetAsync(Site + "ping").GetAwaiter().GetResult();
			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			Assert.Equal(Environment.MachineName, response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
		}

		[Fact]
		public void ProcessItemWithoutAnHmacSignatureIsRefused()
		{
			Assert.Equal(HttpStatusCode.Unauthorized, PostItem(Client).StatusCode);
			// Another scheme, or an hmacauth value that is not client:signature:nonce:timestamp.
			Assert.Equal(HttpStatusCode.Unauthorized, PostItem(Client, new AuthenticationHeaderValue("Basic", "dXNlcjpwYXNz")).StatusCode);
			Assert.Equal(HttpStatusCode.Unauthorized, PostItem(Client, new AuthenticationHeaderValue("hmacauth", "QuartzServiceClient:c2ln")).StatusCode);
		}

		[Fact]
		public void ASignedProcessItemReachesTheKeyLookupWhichFailsCleanlyWithoutTheDatabase()
		{
			var secret = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
			using (var signing = new HttpClient(new HMACDelegatingHandler(BuiltInClientIds.QuartzServiceClient, secret) { InnerHandler = new HttpClientHandler() }))
			{
				signing.Timeout = TimeSpan.FromSeconds(60);
				var response = PostItem(signing);
				Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
				Assert.Contains("SQL Server", response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
			}
			// The service goes on answering.
			Assert.Equal(HttpStatusCode.OK, Client.GetAsync(Site + "ping").GetAwaiter().GetResult().StatusCode);
		}
	}
}

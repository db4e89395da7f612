using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using DorbeRex.Search.DataAccess;
using Moq;
using RallaRen.Search.Security.HMAC;
using Xunit;

namespace Jobs.Tests
{
	/// <summary>
	/// A crawl-service request signed by HMACDelegatingHandler (the client side RestCrawlServiceClient
	/// uses) and checked by HMACAuthenticationAttribute as Web API runs an authentication filter. The
	/// attribute reads the client secret once from the configuration database (SQL Server, not to be
	/// had here); its lazily built registry is given an IConfigurationService built with Moq instead.
	/// </summary>
	public class HmacAuthenticationTests
	{
		static readonly byte[] Secret = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

		static HmacAuthenticationTests()
		{
			Logging.Configure();
			var configuration = new Mock<IConfigurationService>();
			configuration.Setup(s => s.GetQuartzServiceClientSecret()).Returns(Secret);
			typeof(HMACAuthenticationAttribute).GetField("AuthorizedApplications", BindingFlags.NonPublic | BindingFlags.Static)
				.SetValue(null, new Lazy<AuthorizedApplications>(() => new AuthorizedApplications(configuration.Object)));
		}

		/// <summary>Captures the request the handler passes on, signed, instead of sending it.</summary>
		class Capture : HttpMessageHandler
		{
			public HttpRequestMessage Request;

			protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
			{
				Request = request;
				return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK));
			}
		}

		static HttpRequestMessage Signed(HttpMethod method, string url, string body, byte[] secret = null)
		{
			var capture = new Capture();
			using (var client = new HttpClient(new HMACDelegatingHandler(BuiltInClientIds.QuartzServiceClient, secret ?? Secret) { InnerHandler = capture }, false))
			{
				var request = new HttpRequestMessage(method, url);
				if (body != null)
					request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
				client.SendAsync(request).GetAwaiter().GetResult();
			}
			return capture.Request;
		}

		/// <summary>
		/// Runs the attribute as Web API does for an action it guards, on the request as the server
		/// receives it (the sent headers and body, or another body or address to tamper with; a Web API
		/// host always gives the request a content, empty for a body-less GET); true when it let it through.
		/// </summary>
		static bool Accepted(HttpRequestMessage sent, string body = null, string url = null)
		{
			var received = new HttpRequestMessage(sent.Method, url ?? sent.RequestUri.ToString())
			{
				Content = new ByteArrayContent(body != null ? System.Text.Encoding.UTF8.GetBytes(body)
					: sent.Content?.ReadAsByteArrayAsync().GetAwaiter().GetResult() ?? new byte[0]),
			};
			received.Headers.Authorization = sent.Headers.Authorization;
			var controllerContext = new HttpControllerContext { Request = received, Configuration = new HttpConfiguration() };
			var actionContext = new HttpActionContext(controllerContext, new Mock<HttpActionDescriptor>().Object);
			var context = new HttpAuthenticationContext(actionContext, null);
			new HMACAuthenticationAttribute().AuthenticateAsync(context, CancellationToken.None).GetAwaiter().GetResult();
			return context.ErrorResult == null;
		}

		[Fact]
		public void ARequestSignedByTheHandlerIsAcceptedByTheAttribute()
		{
			var request = Signed(HttpMethod.Post, "http://127.0.0.1:8080/api/CrawlService/StartCrawl?siteId=7", "{\"Name\":\"Site A\"}");
			Assert.Equal("hmacauth", request.Headers.Authorization.Scheme);
			Assert.StartsWith("QuartzServiceClient:", request.Headers.Authorization.Parameter);
			Assert.True(Accepted(request));

			Assert.True(Accepted(Signed(HttpMethod.Get, "http://127.0.0.1:8080/api/CrawlService/Status?ID=7", null)));
			Assert.True(Accepted(Signed(HttpMethod.Post, "http://127.0.0.1:8080/api/CrawlService/StopCrawl?siteId=7", "")));
		}

		[Fact]
		public void ATamperedOrWronglySignedRequestIsRefused()
		{
			// Same signature over another body, path or method.
			var request = Signed(HttpMethod.Post, "http://127.0.0.1:8080/api/CrawlService/StartCrawl?siteId=7", "{\"Name\":\"Site A\"}");
			Assert.False(Accepted(request, "{\"Name\":\"Site B\"}"));
			request = Signed(HttpMethod.Post, "http://127.0.0.1:8080/api/CrawlService/StartCrawl?siteId=7", "{\"Name\":\"Site A\"}");
			Assert.False(Accepted(request, url: "http://127.0.0.1:8080/api/CrawlService/DeleteSite?siteId=7"));
			request = Signed(HttpMethod.Post, "http://127.0.0.1:8080/api/CrawlService/StartCrawl?siteId=7", "{\"Name\":\"Site A\"}");
			Assert.False(Accepted(request, url: "http://127.0.0.1:8080/api/CrawlService/StartCrawl?siteId=8"));

			// Signed with another key, or by an unknown client, or not signed.
			Assert.False(Accepted(Signed(HttpMethod.Post, "http://127.0.0.1:8080/api/CrawlService/StartCrawl", "{}", new byte[] { 1, 2, 3 })));
			var unknown = Signed(HttpMethod.Get, "http://127.0.0.1:8080/api/CrawlService/Status", null);
			unknown.Headers.Authorization = new AuthenticationHeaderValue("hmacauth", "Other" + unknown.Headers.Authorization.Parameter.Substring("QuartzServiceClient".Length));
			Assert.False(Accepted(unknown));
			Assert.False(Accepted(new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:8080/api/CrawlService/Status")));
		}

		[Fact]
		public void AReplayedNonceOrAStaleTimestampIsRefused()
		{
			var request = Signed(HttpMethod.Post, "http://127.0.0.1:8080/api/CrawlService/StartCrawl", "{\"Name\":\"Site A\"}");
			Assert.True(Accepted(request));
			Assert.False(Accepted(request));

			// A header whose timestamp is six minutes old, signed with the right key as the handler signs.
			var stale = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 360).ToString();
			var nonce = Guid.NewGuid().ToString("N");
			string signature;
			using (var hmac = new System.Security.Cryptography.HMACSHA256(Secret))
				signature = Convert.ToBase64String(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
					"QuartzServiceClientGET" + System.Web.HttpUtility.UrlEncode("/api/crawlservice/status") + stale + nonce)));
			var old = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:8080/api/CrawlService/Status");
			old.Headers.Authorization = new AuthenticationHeaderValue("hmacauth", $"QuartzServiceClient:{signature}:{nonce}:{stale}");
			Assert.False(Accepted(old));
			// The same request stamped now passes, so it is the age that refused it.
			var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
			nonce = Guid.NewGuid().ToString("N");
			using (var hmac = new System.Security.Cryptography.HMACSHA256(Secret))
				signature = Convert.ToBase64String(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
					"QuartzServiceClientGET" + System.Web.HttpUtility.UrlEncode("/api/crawlservice/status") + now + nonce)));
			old.Headers.Authorization = new AuthenticationHeaderValue("hmacauth", $"QuartzServiceClient:{signature}:{nonce}:{now}");
			Assert.True(Accepted(old));
		}
	}
}

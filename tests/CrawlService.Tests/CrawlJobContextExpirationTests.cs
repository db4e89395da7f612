using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using DorbeRex.Search.DataAccess;
using Moq;
using RallaRen.CrawlService;
using Xunit;

namespace CrawlService.Tests
{
	/// <summary>
	/// CrawlJobContextExpirationChecker over the modified dates the configuration database would give
	/// (data services built with Moq): a cached job context is stale once its connection, content or
	/// destination was modified after the copy the context was built from.
	/// </summary>
	public class CrawlJobContextExpirationTests
	{
		static readonly DateTime Built = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);

		static CrawlJobContext Context(int contentId, DateTime contentModifiedAt)
		{
			// The context as built for a job: only the three items the checker compares.
			var context = (CrawlJobContext)FormatterServices.GetUninitializedObject(typeof(CrawlJobContext));
			typeof(CrawlJobContext).GetProperty("ConnectionItem").SetValue(context, new ConnectionItem { Id = 1, ModifiedAt = Built });
			typeof(CrawlJobContext).GetProperty("ContentItem").SetValue(context, new ContentItem { Id = contentId, ModifiedAt = contentModifiedAt });
			typeof(CrawlJobContext).GetProperty("DestinationItem").SetValue(context, new DestinationItem { Id = 3, ModifiedAt = Built });
			return context;
		}

		[Fact]
		public void AContextExpiresWhenAnItemOfItWasModifiedAfterItWasBuilt()
		{
			Logging.Configure();
			var contents = new Dictionary<int, DateTime> { { 2, Built } };
			var firstRefresh = new ManualResetEventSlim();
			var factory = new Mock<IDalServiceFactory>();
			factory.Setup(f => f.GetConnectionService().GetModifiedDates()).Returns(() => new Dictionary<int, DateTime> { { 1, Built } });
			factory.Setup(f => f.GetContentService().GetModifiedDates()).Returns(() => contents);
			factory.Setup(f => f.GetDestinationService().GetModifiedDates()).Returns(() => new Dictionary<int, DateTime> { { 3, Built } })
				.Callback(() => firstRefresh.Set());
			var checker = new CrawlJobContextExpirationChecker(factory.Object);
			Assert.True(firstRefresh.Wait(10000));

			Assert.False(checker.IsCrawlJobContextExpired(Context(2, Built)));

			// Content 4 is not in the snapshot of the background refresh: the dates are read again,
			// and its date in the database is later than the context's copy.
			contents = new Dictionary<int, DateTime> { { 2, Built }, { 4, Built.AddMinutes(5) } };
			Assert.True(checker.IsCrawlJobContextExpired(Context(4, Built)));
			Assert.False(checker.IsCrawlJobContextExpired(Context(4, Built.AddMinutes(5))));
		}

		[Fact]
		public void AContextIsCheckedAfterAFailedFirstRefresh()
		{
			Logging.Configure();
			var firstRefresh = new ManualResetEventSlim();
			var factory = new Mock<IDalServiceFactory>();
			factory.Setup(f => f.GetConnectionService().GetModifiedDates()).Returns(() =>
			{
				// The configuration database cannot be reached at the background thread's first refresh.
				if (!firstRefresh.IsSet) { firstRefresh.Set(); throw new TimeoutException("configuration database not reachable"); }
				return new Dictionary<int, DateTime> { { 1, Built } };
			});
			factory.Setup(f => f.GetContentService().GetModifiedDates()).Returns(() => new Dictionary<int, DateTime> { { 2, Built } });
			factory.Setup(f => f.GetDestinationService().GetModifiedDates()).Returns(() => new Dictionary<int, DateTime> { { 3, Built } });
			var checker = new CrawlJobContextExpirationChecker(factory.Object);
			Assert.True(firstRefresh.Wait(10000));

			Assert.False(checker.IsCrawlJobContextExpired(Context(2, Built)));
		}

		[Fact]
		public void AContextExpiresWhenAnItemOfItWasDeleted()
		{
			Logging.Configure();
			var firstRefresh = new ManualResetEventSlim();
			var factory = new Mock<IDalServiceFactory>();
			factory.Setup(f => f.GetConnectionService().GetModifiedDates()).Returns(() => new Dictionary<int, DateTime> { { 1, Built } });
			factory.Setup(f => f.GetContentService().GetModifiedDates()).Returns(() => new Dictionary<int, DateTime> { { 2, Built } });
			factory.Setup(f => f.GetDestinationService().GetModifiedDates()).Returns(() => new Dictionary<int, DateTime> { { 3, Built } })
				.Callback(() => firstRefresh.Set());
			var checker = new CrawlJobContextExpirationChecker(factory.Object);
			Assert.True(firstRefresh.Wait(10000));

			// Content 5 was deleted from the database after its context was built.
			Assert.True(checker.IsCrawlJobContextExpired(Context(5, Built)));
		}
	}
}

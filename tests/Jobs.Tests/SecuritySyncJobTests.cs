using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Security;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.Common.Crawl;
using Moq;
using RallaRen.Search.JobFramework.CommonJobs;
using RallaRen.Search.Jobs;
using Xunit;

namespace Jobs.Tests
{
	/// <summary>
	/// The "Security Sync" and "Target Content Reset" jobs as the job engine runs them (Job.Run),
	/// over the configuration database built with Moq, a Moq crawl source and a Moq target.
	/// </summary>
	public class SecuritySyncJobTests
	{
		readonly Mock<IDalServiceFactory> _dal = new Mock<IDalServiceFactory>();

		public SecuritySyncJobTests()
		{
			Logging.Configure();
			var configuration = new Mock<IConfigurationService>();
			configuration.Setup(s => s.Get()).Returns(new ConfigurationItem());
			_dal.Setup(d => d.GetConfigurationService()).Returns(configuration.Object);
		}

		static JobData Data(int parentItemId)
		{
			var data = new JobData();
			data.StartOptions.Title = "Job";
			data.StartOptions.ParentItemId = parentItemId;
			return data;
		}

		static SystemIdentityInfoPageReturn Page(bool more, string next, params string[] ids)
			=> new SystemIdentityInfoPageReturn { Items = ids.Select(id => new DorbeRex.Search.Service.Interfaces.V4.SystemIdentityInfo { UniqueId = id, Name = id.ToUpper(), ActiveDirectoryId = "DOM\\" + id }).ToList(), MoreExists = more, NextSyncToken = new SyncToken(next) };

		[Fact]
		public void SecuritySyncStoresUsersGroupsAndMembershipsOfTheConnection()
		{
			var connection = new ConnectionItem { Id = 5, Title = "Files" };
			var connections = new Mock<IConnectionService<ConnectionItem>>();
			connections.As<IDalService<ConnectionItem>>().Setup(s => s.Get(5)).Returns(connection);
			_dal.Setup(d => d.GetConnectionService()).Returns(connections.Object);

			// The security map the mapper holds: one user already stored, unchanged.
			var users = new ConcurrentDictionary<string, UserMappingItem>();
			users["u1"] = new UserMappingItem { Id = 11, SourceId = "u1", Title = "U1", AdAccount = "DOM\\u1", IsActive = true };
			var groups = new ConcurrentDictionary<string, GroupMappingItem>();
			var mapper = new Mock<ISecurityMapper>();
			mapper.Setup(m => m.Users(SECURITY_MAP_USAGE.SECURITY_SYNC, 5)).Returns(users);
			mapper.Setup(m => m.Groups(SECURITY_MAP_USAGE.SECURITY_SYNC, 5)).Returns(groups);
			mapper.Setup(m => m.CreateNewUser()).Returns(() => new UserMappingItem());
			mapper.Setup(m => m.CreateNewGroup()).Returns(() => new GroupMappingItem());
			var storedUsers = new List<UserMappingItem>();
			mapper.Setup(m => m.UpdateUsers(It.IsAny<IEnumerable<UserMappingItem>>(), false))
				.Callback<IEnumerable<UserMappingItem>, bool>((items, _) => storedUsers.AddRange(items))
				.Returns(new Dictionary<string, int> { ["u2"] = 12 });
			mapper.Setup(m => m.UpdateGroups(It.IsAny<IEnumerable<GroupMappingItem>>(), true))
				.Returns(new Dictionary<string, int> { ["g1"] = 21 });
			var groupUsers = new List<IGroupMember>();
			mapper.Setup(m => m.UpdateGroupUsers(It.IsAny<IEnumerable<IGroupMember>>(), false))
				.Callback<IEnumerable<IGroupMember>, bool>((items, _) => groupUsers.AddRange(items));
			_dal.Setup(d => d.GetSecurityMapper()).Returns(mapper.Object);

			// Users come in two pages, the second asked for by the first page's token.
			var source = new Mock<iCrawlSource>();
			string reason;
			source.Setup(s => s.ValidateTaskPrerequisites(typeof(UserGroupSyncJob), connection, out reason)).Returns(true);
			source.Setup(s => s.IsUserLoadEnabled).Returns(true);
			source.Setup(s => s.IsGroupLoadEnabled).Returns(true);
			source.Setup(s => s.GetUsers(It.Is<SyncToken>(t => t.Value == ""), It.IsAny<CancellationToken>())).Returns(Page(true, "p2", "u1"));
			source.Setup(s => s.GetUsers(It.Is<SyncToken>(t => t.Value == "p2"), It.IsAny<CancellationToken>())).Returns(Page(false, "", "u2"));
			source.Setup(s => s.GetGroups(It.IsAny<SyncToken>(), It.IsAny<CancellationToken>())).Returns(Page(false, "", "g1"));
			source.Setup(s => s.GetGroupsUsers("g1", It.IsAny<CancellationToken>())).Returns(new[] { "u1", "u2", "gone" });
			source.Setup(s => s.GetGroupsGroups("g1", It.IsAny<CancellationToken>())).Returns(new string[0]);
			var sources = new Mock<ICrawlSourceFactory>();
			sources.Setup(f => f.Create(connection)).Returns(source.Object);

			var job = new UserGroupSyncJob(_dal.Object) { JobData = Data(5), CrawlSourceFactory = sources.Object };
			job.Run();

			Assert.Equal("Users Added:1, Users Modified: 0 Groups Added: 1 Groups Modified: 0.", job.StatusMessage);
			Assert.Equal(new[] { "u2" }, storedUsers.Select(u => u.SourceId));
			Assert.Equal(new[] { (21, 11), (21, 12) }, groupUsers.Select(m => (m.ParentId, m.Id)));
			Assert.Same(_dal.Object, source.Object.DalFactory);
			mapper.Verify(m => m.LoadMapData(SECURITY_MAP_USAGE.SECURITY_SYNC, 5));
			mapper.Verify(m => m.FlushCache(5));
			source.Verify(s => s.PostSecuritySync());
		}

		[Fact]
		public void SecuritySyncAfterALookupInTheMapKnowsTheStoredUsers()
		{
			var connection = new ConnectionItem { Id = 6, Title = "Files" };
			var connections = new Mock<IConnectionService<ConnectionItem>>();
			connections.As<IDalService<ConnectionItem>>().Setup(s => s.Get(6)).Returns(connection);
			_dal.Setup(d => d.GetConnectionService()).Returns(connections.Object);

			// The security map as the database holds it (SecurityMapper over the data services): two users.
			UserMappingItem Stored(int id, string sourceId) => new UserMappingItem { Id = id, SourceId = sourceId, Title = sourceId.ToUpper(), AdAccount = "DOM\\" + sourceId, IsActive = true, IsValid = true, IsUsed = true };
			var users = new Mock<IUserMappingService>();
			users.Setup(s => s.GetByConnectionIdPaged(6, It.IsAny<int>())).Returns(() => new List<UserMappingItem> { Stored(11, "u1"), Stored(12, "u2") });
			users.Setup(s => s.GetUserBySourceId(6, "u1")).Returns(() => new[] { Stored(11, "u1") });
			users.Setup(s => s.Create()).Returns(() => new UserMappingItem());
			users.Setup(s => s.MergeUsers(It.IsAny<IEnumerable<UserMappingItem>>(), It.IsAny<bool>())).Returns(new Dictionary<string, int>());
			var groups = new Mock<IGroupMappingService>();
			groups.Setup(s => s.GetByConnectionIdPaged(6, It.IsAny<int>())).Returns(new List<GroupMappingItem>());
			var memberships = new Mock<IGroupMembershipService>();
			memberships.Setup(s => s.GetGroupUsersByConnectionIdPaged(6, It.IsAny<int>())).Returns(new List<(int, int)>());
			memberships.Setup(s => s.GetGroupGroupsByConnectionIdPaged(6, It.IsAny<int>())).Returns(new List<(int, int)>());
			var levels = new Mock<IGroupLevelService>();
			levels.Setup(s => s.GetGroupLevelsByConnectionIdPaged(6, It.IsAny<int>())).Returns(new List<(int, string)>());
			_dal.Setup(d => d.GetUserMappingService()).Returns(users.Object);
			_dal.Setup(d => d.GetGroupMappingService()).Returns(groups.Object);
			_dal.Setup(d => d.GetGroupMembershipService()).Returns(memberships.Object);
			_dal.Setup(d => d.GetGroupLevelService()).Returns(levels.Object);
			_dal.Setup(d => d.GetSecurityMapper()).Returns(new SecurityMapper());

			var source = new Mock<iCrawlSource>();
			string reason;
			source.Setup(s => s.ValidateTaskPrerequisites(typeof(UserGroupSyncJob), connection, out reason)).Returns(true);
			source.Setup(s => s.IsUserLoadEnabled).Returns(true);
			source.Setup(s => s.GetUsers(It.IsAny<SyncToken>(), It.IsAny<CancellationToken>())).Returns(Page(false, "", "u1", "u2"));
			var sources = new Mock<ICrawlSourceFactory>();
			sources.Setup(f => f.Create(connection)).Returns(source.Object);

			// A lookup of one user in the map (as a crawl of the connection makes) before the sync loads it.
			new SecurityMap(_dal.Object, connection).ResolveUser("u1");
			var job = new UserGroupSyncJob(_dal.Object) { JobData = Data(6), CrawlSourceFactory = sources.Object };
			job.Run();

			Assert.Equal("Users Added:0, Users Modified: 0 Groups Added: 0 Groups Modified: 0.", job.StatusMessage);
			users.Verify(s => s.MergeUsers(It.IsAny<IEnumerable<UserMappingItem>>(), It.IsAny<bool>()), Times.Never());
		}

		[Fact]
		public void SecurityPurgeStoppedWhileLoadingTheMapDeletesNothingAndSaysSo()
		{
			var connection = new ConnectionItem { Id = 5, Title = "Files" };
			var connections = new Mock<IConnectionService<ConnectionItem>>();
			connections.As<IDalService<ConnectionItem>>().Setup(s => s.Get(5)).Returns(connection);
			_dal.Setup(d => d.GetConnectionService()).Returns(connections.Object);
			var contents = new Mock<IContentService<ContentItem>>();
			contents.Setup(s => s.GetByConnection(5)).Returns(new[] { new ContentItem { Id = 7 } });
			_dal.Setup(d => d.GetContentService()).Returns(contents.Object);
			_dal.Setup(d => d.GetGroupMembershipService()).Returns(new Mock<IGroupMembershipService>().Object);
			// The Microsoft Search directory, the one that deletes the groups the sync created.
			var directory = new TargetDirectorySettings { Type = "MicrosoftSearchDirectory", Login = "5c2e9a1d-7b3f-4e6a-9c8d-1e2f3a4b5c6d", Password = PasswordEncryption.Encrypt("directory-reader-secret") };
			directory.AdditionalSettings["AzureActiveDirectoryTenant"] = "contoso.onmicrosoft.com";
			directory.AdditionalSettings["AuthorityEndpoint"] = "https://localhost:8441";
			directory.AdditionalSettings["GraphEndpoint"] = "https://localhost:8443";
			directory.AdditionalSettings["AzureActiveDirectoryPropertiesToLoad"] = "";
			var configuration = new Mock<IConfigurationService>();
			configuration.Setup(s => s.Get()).Returns(new ConfigurationItem { TargetDirectory = directory });
			_dal.Setup(d => d.GetConfigurationService()).Returns(configuration.Object);

			// The map holds one synchronized group; loading it lasts until the job has been stopped.
			var loading = new ManualResetEventSlim();
			var stopped = new ManualResetEventSlim();
			var groups = new ConcurrentDictionary<string, GroupMappingItem>();
			groups["g1"] = new GroupMappingItem { SourceId = "g1", AdAccount = "Files g1", Type = GroupMappingType.SyncGroup };
			var mapper = new Mock<ISecurityMapper>();
			mapper.Setup(m => m.LoadMapData(SECURITY_MAP_USAGE.SECURITY_PURGE, 5)).Callback(() => { loading.Set(); stopped.Wait(10000); });
			mapper.Setup(m => m.Groups(SECURITY_MAP_USAGE.SECURITY_PURGE, 5)).Returns(groups);
			_dal.Setup(d => d.GetSecurityMapper()).Returns(mapper.Object);

			var job = new UserGroupPurgeJob(_dal.Object) { JobData = Data(5) };
			var run = new Thread(job.Execute);
			run.Start();
			Assert.True(loading.Wait(10000));
			job.Stop();
			stopped.Set();
			Assert.True(run.Join(10000));

			Assert.Equal("Execution Stopped", job.StatusMessage);
			mapper.Verify(m => m.PurgeMap(5), Times.Never());
		}

		[Fact]
		public void TargetContentResetFlushesTheContentSourceFromItsTarget()
		{
			var content = new ContentItem { Id = 7, Title = "Docs", DestinationId = 3 };
			var contents = new Mock<IContentService<ContentItem>>();
			contents.Setup(s => s.Get(7)).Returns(content);
			_dal.Setup(d => d.GetContentService()).Returns(contents.Object);
			var destinationItem = new DestinationItem { Id = 3, Title = "Index", Handler = "RallaRen.Search.Targets.NullTarget" };
			var destinations = new Mock<IDestinationService>();
			destinations.Setup(s => s.Get(3)).Returns(destinationItem);
			_dal.Setup(d => d.GetDestinationService()).Returns(destinations.Object);
			var destination = new Mock<IDestination>();
			destination.SetupProperty(d => d.destID);
			destination.Setup(d => d.FlushContent(false, 3, 7, ref It.Ref<StringBuilder>.IsAny)).Returns(42);
			var factory = new Mock<IDestinationFactory>();
			factory.Setup(f => f.Create("RallaRen.Search.Targets.NullTarget", content, _dal.Object)).Returns(destination.Object);

			var job = new TargetContentResetJob(_dal.Object) { JobData = Data(7), DestinationFactory = factory.Object };
			job.Run();

			Assert.Equal("Deleted 42 entries of Docs from target Index.", job.StatusMessage);
			destination.Verify(d => d.Init());
			Assert.Equal(3, destination.Object.destID);
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service;
using DorbeRex.Search.Service.Interfaces.V4;
using Moq;
using Quartz;
using RallaRen.Search.Jobs.Quartz;
using RallaRen.Wizard;
using RallaRen.Search.Jobs;
using Xunit;
using ConnectorFactory = DorbeRex.Search.Service.Interfaces.ConnectorFactory;

namespace Jobs.Tests
{
	/// <summary>
	/// The "Datastores Load" and "Datastore Types Load" jobs (033) as the job engine runs them (Job.Run),
	/// against the script connector site's Sample sub-connector, with the configuration database
	/// (SQL Server, not to be had here) built with Moq. The connection holds what the admin site
	/// stores: the connector's Describe and data stores.
	/// </summary>
	[Collection("Current directory")]
	public class LoadJobsTests
	{
		const string Sample = "http://127.0.0.1:8014/SubConnector.asmx?Name=Sample";

		readonly Mock<IDalServiceFactory> _dal = new Mock<IDalServiceFactory> { DefaultValue = DefaultValue.Mock };
		readonly WsConnectionItem _connection;

		public LoadJobsTests()
		{
			Logging.Configure();
			var connector = ConnectorFactory.CreateConnector<IConnector>(Sample);
			_connection = new WsConnectionItem
			{
				Id = 7, Title = "Script connector", ServicePath = Sample,
				WsDiscoveryXml = SerializationHelpers.Serialize(connector.Describe()),
				WSDataStoreValue = SerializationHelpers.Serialize(connector.GetAvailableDatastores(new ConnectionInfo(), null, null, null, null, null, false, new CommonRequestParameters()))
			};
			var configuration = new ConfigurationItem();
			configuration.TargetDirectory.Type = TargetDirectoryType.NullDirectory.ToString();
			Mock.Get(_dal.Object.GetConfigurationService()).Setup(s => s.Get()).Returns(configuration);
			Mock.Get(_dal.Object.GetWsConnectionService()).Setup(s => s.Get(_connection.Id)).Returns(_connection);
			Mock.Get(_dal.Object.GetContentService()).Setup(s => s.GetByConnection(_connection.Id)).Returns(new ContentItem[0]);
			Mock.Get(_dal.Object.GetDatastoreService()).Setup(s => s.GetMailboxesByConnectionId(_connection.Id)).Returns(new DatastoreItem[0]);
		}

		T Job<T>(T job) where T : RallaRen.Search.JobFramework.Job
		{
			job.JobData = new JobData();
			job.JobData.StartOptions.Title = "Load";
			job.JobData.StartOptions.ParentItemId = _connection.Id;
			return job;
		}

		/// <summary>
		/// Sample's Describe does not claim mailbox support, so the discovery is stored with it on to
		/// reach the load. Sample's one data store has no Owner, and an entry lacking one is skipped,
		/// so nothing is saved.
		/// </summary>
		[Fact]
		public void MailboxLoadListsTheSiteDatastoresAndSkipsThoseWithoutAnOwner()
		{
			var discovery = ConnectorFactory.CreateConnector<IConnector>(Sample).Describe();
			discovery.MailBoxes = true;
			_connection.WsDiscoveryXml = SerializationHelpers.Serialize(discovery);
			var job = Job(new MailboxLoadJob(_dal.Object));

			job.Run();

			Assert.Equal("Added 0 datastores, updated 0 datastores.", job.StatusMessage);
			Mock.Get(_dal.Object.GetDatastoreService()).Verify(s => s.Save(It.IsAny<DatastoreItem>()), Times.Never);
		}

		/// <summary>
		/// With info mails on, the completed load mails DatastoresSyncTemplate.cshtml with its connection,
		/// history row and log link to the SMTP sink (see JobFailureEmailTests).
		/// </summary>
		[Fact]
		public void ACompletedMailboxLoadMailsItsSummary()
		{
			var discovery = ConnectorFactory.CreateConnector<IConnector>(Sample).Describe();
			discovery.MailBoxes = true;
			_connection.WsDiscoveryXml = SerializationHelpers.Serialize(discovery);
			var configuration = JobFailureEmailTests.InfoMails();
			configuration.TargetDirectory.Type = TargetDirectoryType.NullDirectory.ToString();
			Mock.Get(_dal.Object.GetConfigurationService()).Setup(s => s.Get()).Returns(configuration);
			Mock.Get(_dal.Object.GetConnectionService()).Setup(s => s.Get(7)).Returns(_connection);
			var title = "Datastores Load " + Guid.NewGuid().ToString("N");
			Mock.Get(_dal.Object.GetJobHistoryService()).Setup(s => s.Get(42)).Returns(new JobHistoryItem { Id = 42, JobTitle = title });
			var job = Job(new MailboxLoadJob(_dal.Object));
			job.JobData.JobHistoryId = 42;
			job.JobData.StartOptions.EmailAddresses.Add("ops@example.org");
			job.TemplateEmailSender = new RallaRen.Search.JobFramework.TemplateEmailSender(new DorbeRex.Toolkit.Common.Providers.SmtpServerProvider(_dal.Object));

			JobFailureEmailTests.InTemplateFolder(job.Run);

			var message = Assert.Single(JobFailureEmailTests.Received(title, 1));
			Assert.Equal("Job completed: " + title, message.Headers["Subject"]);
			Assert.Contains("the connection <b>Script connector</b>", message.Body);
			Assert.Contains("<a href=\"http://localhost/admin/#logs/Job-42\">", message.Body);
		}

		[Fact]
		public void TypeLoadStoresTheSiteTypesAndMetadataForEachSelectedDatastore()
		{
			var repositories = new List<Repository>();
			var types = new List<TypeDefinition>();
			var metadata = new List<MetadataDefinition>();
			Mock.Get(_dal.Object.GetRepositoryService()).Setup(s => s.Create()).Returns(() => new Repository());
			Mock.Get(_dal.Object.GetRepositoryService()).Setup(s => s.Save(It.IsAny<Repository>())).Callback<Repository>(repositories.Add);
			Mock.Get(_dal.Object.GetTypeDefinitionService()).Setup(s => s.Save(It.IsAny<TypeDefinition>())).Callback<TypeDefinition>(types.Add);
			Mock.Get(_dal.Object.GetMetadataDefinitionService()).Setup(s => s.Save(It.IsAny<IEnumerable<MetadataDefinition>>()))
				.Callback<IEnumerable<MetadataDefinition>>(metadata.AddRange);
			var job = Job(new TypeLoadJob(_dal.Object));

			job.Run();

			Assert.Equal("Completed TypeLoad Sync", job.StatusMessage);
			Assert.Equal(("files", "Sample folder files", 7), repositories.Select(r => (r.SourceId, r.Name, r.ConnectionId)).Single());
			Assert.Equal(("FILE", "File", "files"), types.Select(t => (t.SourceId, t.Name, t.RepositoryId)).Single());
			Assert.Equal(("size", MetaDataTypeEnum.Integer.ToString(), "FILE"), metadata.Select(m => (m.Name, m.DataType.ToString(), m.TypeDefinitionId)).Single());
			Mock.Get(_dal.Object.GetTypeDefinitionService()).Verify(s => s.DeleteByConnectionId(7));
			Mock.Get(_dal.Object.GetWsConnectionService()).Verify(s => s.Save(_connection));
		}

		/// <summary>
		/// The quick mode wizard schedules, on the scheduler it is given (a Moq IScheduler: jobs are run
		/// by Quartz elsewhere), the sync jobs the connector supports and the connection still lacks,
		/// waits for each to complete in the job history, then activates the connection's datastores
		/// and generates the content's metadata properties from the site.
		/// </summary>
		[Fact]
		public void QuickModeSchedulesTheMissingSyncsThenActivatesDatastoresAndGeneratesMetadata()
		{
			_connection.Type = "WebService Connection";
			var content = new WsContentItem { Id = 3, ConnectionId = 7, Title = "Sample files" };
			Mock.Get(_dal.Object.GetConnectionService()).Setup(s => s.Get(7)).Returns(_connection);
			Mock.Get(_dal.Object.GetContentService()).Setup(s => s.Get(3)).Returns(content);
			Mock.Get(_dal.Object.GetContentSourceMetadataPropertyService()).Setup(s => s.GetAllContentMetadataByContent(3)).Returns(new ContentMetadataItem[0]);
			Mock.Get(_dal.Object.GetJobDefinitionService()).Setup(s => s.Get(4)).Returns(new JobDefinitionItem { Title = "Datastores Load" });
			Mock.Get(_dal.Object.GetJobDefinitionService()).Setup(s => s.Get(5)).Returns(new JobDefinitionItem { Title = "Datastore Types Load" });
			Mock.Get(_dal.Object.GetJobHistoryService()).Setup(s => s.GetLatest(It.IsAny<string>())).Returns(new JobHistoryItem { Status = JobStatus.Completed });
			var datastores = new List<DatastoreItem>();
			Mock.Get(_dal.Object.GetDatastoreService()).Setup(s => s.GetMailboxesByConnectionId(7)).Returns(() => datastores.ToList());
			var saved = new List<ContentMetadataItem>();
			Mock.Get(_dal.Object.GetContentSourceMetadataPropertyService()).Setup(s => s.Save(It.IsAny<ContentMetadataItem>())).Callback<ContentMetadataItem>(saved.Add);
			var scheduled = new List<IJobDetail>();
			var scheduler = new Mock<IScheduler>();
			scheduler.Setup(s => s.ScheduleJob(It.IsAny<IJobDetail>(), It.IsAny<ITrigger>(), It.IsAny<CancellationToken>()))
				.Callback<IJobDetail, ITrigger, CancellationToken>((detail, trigger, _) =>
				{
					scheduled.Add(detail);
					datastores.Add(new DatastoreItem { Id = 1, SourceId = "files" }); // as the datastore load leaves it
				})
				.Returns(Task.FromResult(DateTimeOffset.UtcNow));
			var job = Job(new QuickModeJob(_dal.Object));
			job.JobData.Scheduler = scheduler.Object;
			foreach (var (id, value) in new (string, object)[] { ("supportsDatastoresSync", true), ("supportsSecuritySync", false),
				("supportsDatastoreTypes", true), ("connectionId", 7), ("contentId", 3) })
				job.JobData.StartOptions.CustomParameters[id] = value;

			job.Run();

			Assert.Equal(new[] { "Datastores Load for Script connector", "Datastore Types Load for Script connector" }, scheduled.Select(d => d.Description));
			Assert.Equal(new[] { (4, (int?)7), (5, 7) }, scheduled.Select(d => d.JobDataMap.GetJobParameters()).Select(p => (p.JobDefinitionId, p.ParentItemId)));
			Assert.All(scheduled, d => Assert.Equal(typeof(QuartzJob), d.JobType));
			Assert.All(datastores, d => Assert.True(d.IsActive));
			Mock.Get(_dal.Object.GetDatastoreService()).Verify(s => s.Save(It.Is<DatastoreItem>(d => d.IsActive)), Times.Exactly(2));
			Assert.NotEmpty(saved);
			Assert.All(saved, m => Assert.Equal(3, m.ContentSourceId));
		}

		/// <summary>
		/// The job definitions of the default data (029 setdefaultdata.sql, as DorbeRex.Search.Common
		/// embeds it) by id; the configuration database's Get(id) returns these rows.
		/// </summary>
		internal static Dictionary<int, JobDefinitionItem> DefaultJobDefinitions()
		{
			using (var sql = new StreamReader(typeof(DorbeRex.Search.Admin.DatabaseManager).Assembly.GetManifestResourceStream("DorbeRex.Search.Common.setdefaultdata.sql")))
				return Regex.Matches(sql.ReadToEnd(), @"^\((\d+), '([^']*)', '(\w+)', '([^']*)', '[^']*', \d, (\d), \d\)", RegexOptions.Multiline).Cast<System.Text.RegularExpressions.Match>()
					.Select(m => new JobDefinitionItem { Id = int.Parse(m.Groups[1].Value), Title = m.Groups[2].Value, Type = (JobType)Enum.Parse(typeof(JobType), m.Groups[3].Value), Handler = m.Groups[4].Value, Recoverable = m.Groups[5].Value == "1" })
					.ToDictionary(d => d.Id);
		}

		/// <summary>
		/// Quick Mode as 023's QuickModeController starts it (definition 13 of the default data) with
		/// only the security option on schedules the default data's Security Sync for the connection.
		/// </summary>
		[Fact]
		public void QuickModeFromItsDefinitionSchedulesTheDefaultDatasSecuritySync()
		{
			var definitions = DefaultJobDefinitions();
			Mock.Get(_dal.Object.GetJobDefinitionService()).Setup(s => s.Get(It.IsAny<int>())).Returns<int>(id => definitions[id]);
			Mock.Get(_dal.Object.GetConnectionService()).Setup(s => s.Get(7)).Returns(_connection);
			Mock.Get(_dal.Object.GetUserMappingService()).Setup(s => s.GetValidByConnectionId(7, 0, 4000)).Returns(new UserMappingItem[0]);
			Mock.Get(_dal.Object.GetJobHistoryService()).Setup(s => s.GetLatest(It.IsAny<string>())).Returns(new JobHistoryItem { Status = JobStatus.Completed });
			var scheduled = new List<IJobDetail>();
			var scheduler = new Mock<IScheduler>();
			scheduler.Setup(s => s.ScheduleJob(It.IsAny<IJobDetail>(), It.IsAny<ITrigger>(), It.IsAny<CancellationToken>()))
				.Callback<IJobDetail, ITrigger, CancellationToken>((detail, trigger, _) => scheduled.Add(detail)).Returns(Task.FromResult(DateTimeOffset.UtcNow));
			var job = Job((RallaRen.Search.JobFramework.Job)Activator.CreateInstance(Type.GetType(definitions[13].Handler, true), _dal.Object));
			job.JobData.Scheduler = scheduler.Object;
			foreach (var (id, value) in new (string, object)[] { ("supportsDatastoresSync", false), ("supportsSecuritySync", true),
				("supportsDatastoreTypes", false), ("connectionId", 7), ("contentId", null) })
				job.JobData.StartOptions.CustomParameters[id] = value;

			job.Run();

			var sync = definitions[Assert.Single(scheduled).JobDataMap.GetJobParameters().JobDefinitionId];
			Assert.Equal(("Security Sync", typeof(RallaRen.Search.JobFramework.CommonJobs.UserGroupSyncJob)), (sync.Title, Type.GetType(sync.Handler, true)));
			Assert.Equal("Security Sync for Script connector", scheduled[0].Description);
		}
	}
}

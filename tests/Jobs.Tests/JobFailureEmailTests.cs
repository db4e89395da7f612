using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common.Providers;
using Moq;
using RallaRen.Search.JobFramework;
using RallaRen.Search.JobFramework.CommonJobs;
using RallaRen.Search.JobFramework.DistributedJobs;
using RallaRen.Search.Jobs;
using Xunit;

namespace Jobs.Tests
{
	/// <summary>
	/// A failing job's error e-mail end to end: Job.Run with SMTP configured, the real TemplateEmailSender
	/// rendering 017's Resources/EmailTemplates/TaskExceptionTemplate.cshtml and SmtpServerProvider
	/// sending to the SMTP sink run/smtp-sink.sh starts on 127.0.0.1:2525, which stores each message
	/// under site/run/SmtpSink/mail/. The configuration database (SQL Server, not to be had here) is
	/// built with Moq. The info mails of completed jobs (alert level Info) go the same way. Tests that
	/// move the current directory share a collection, so they do not run at once.
	/// </summary>
	[Collection("Current directory")]
	public class JobFailureEmailTests
	{
		internal static readonly string Repo = FindRepo();

		static JobFailureEmailTests() => Logging.Configure();

		static string FindRepo()
		{
			var repo = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(repo, "RallaRen.Search.slnx")))
				repo = Path.GetDirectoryName(repo.TrimEnd(Path.DirectorySeparatorChar));
			return repo;
		}

		[Fact]
		public void AFailingJobMailsTheRenderedErrorTemplateToEachAddress()
		{
			var configuration = new ConfigurationItem
			{
				SmtpServerAddress = "127.0.0.1:2525",
				SmtpEmailAddress = "jobs@example.org",
				AdminSitePublicUrl = "http://localhost/admin/",
			};
			var configurationService = new Mock<IConfigurationService>();
			configurationService.Setup(s => s.Get()).Returns(configuration);
			var dal = new Mock<IDalServiceFactory>();
			dal.Setup(d => d.GetConfigurationService()).Returns(configurationService.Object);

			var title = "Purge " + Guid.NewGuid().ToString("N");
			var job = new LogPurgeJob(dal.Object) { JobData = new JobData(), TemplateEmailSender = new TemplateEmailSender(new SmtpServerProvider(dal.Object)) };
			job.JobData.StartOptions.Title = title;
			job.JobData.StartOptions.CustomParameters["DeleteLogs"] = "yes";
			job.JobData.JobHistoryId = 42;
			job.JobData.StartOptions.EmailAddresses.AddRange(new[] { "ops@example.org", "not-an-address", " admin@example.org " });

			// The sender reads the template from ..\Resources\EmailTemplates\ under the current directory,
			// as a host started from a bin folder beside Resources does; no other test here depends on it.
			var directory = Environment.CurrentDirectory;
			Environment.CurrentDirectory = Path.Combine(Repo, "017_RallaRen", "bin");
			try
			{
				Assert.Throws<InvalidCastException>(() => job.Run());
			}
			finally
			{
				Environment.CurrentDirectory = directory;
			}

			var messages = Received(title, 2);
			Assert.Equal(new[] { "admin@example.org", "ops@example.org" }, messages.Select(m => m.Headers["X-Envelope-To"]).OrderBy(a => a));
			foreach (var message in messages)
			{
				Assert.Equal(message.Headers["X-Envelope-To"], message.Headers["To"]);
				Assert.Equal("jobs@example.org", message.Headers["From"]);
				Assert.Equal("Job failed: " + title, message.Headers["Subject"]);
				Assert.StartsWith("text/html", message.Headers["Content-Type"]);
				Assert.Contains("<p>The job <b>" + title + "</b> failed.</p>", message.Body);
				Assert.Contains("<pre>Job &#39;" + title + "&#39; failed; Error details: System.InvalidCastException", message.Body);
				Assert.Contains("<a href=\"http://localhost/admin/#logs/Job-42\">", message.Body);
				// The job failed before setting a status message, so the template leaves the status out.
				Assert.DoesNotContain("Status:", message.Body);
			}
		}

		/// <summary>
		/// A target update's summary mail: DestinationSyncTemplate.cshtml with the content, the history
		/// row, the crawl statistics and the log summary the update hands it.
		/// </summary>
		[Fact]
		public void ATargetUpdateMailsItsCrawlSummary()
		{
			var dal = new Mock<IDalServiceFactory> { DefaultValue = DefaultValue.Mock };
			Mock.Get(dal.Object.GetConfigurationService()).Setup(s => s.Get()).Returns(InfoMails());
			var title = "Target Incremental Update " + Guid.NewGuid().ToString("N");
			Mock.Get(dal.Object.GetContentService()).Setup(s => s.Get(3)).Returns(new ContentItem { Id = 3, Title = "Sample files", DestinationId = 2 });
			Mock.Get(dal.Object.GetJobHistoryService()).Setup(s => s.Get(90)).Returns(new JobHistoryItem { Id = 90, JobTitle = title, Status = JobStatus.Completed });
			var crawlLog = new Mock<ICrawlLogService>();
			crawlLog.Setup(s => s.GetCrawlStatistics(2, 3, 90)).Returns(new CrawlStatistics { DocumentsWithErrors = 1, DocumentsWithoutMessages = 3 });
			int total;
			crawlLog.Setup(s => s.GetCrawlLogSummaryItems(2, 3, 90, null, 0, 0, out total))
				.Returns(new List<CrawlLogSummaryItem> { new CrawlLogSummaryItem { MessageType = CrawlLogSummaryMessageType.Error, Message = "Access denied", Count = 1 } });
			dal.Setup(d => d.GetCrawlLogService(It.IsAny<string>())).Returns(crawlLog.Object);
			var job = new DistributedDestinationIncrementalUpdateJob { DalFactory = dal.Object, JobData = new JobData { JobHistoryId = 90 }, TemplateEmailSender = new TemplateEmailSender(new SmtpServerProvider(dal.Object)) };
			job.JobData.StartOptions.ParentItemId = 3;
			job.JobData.StartOptions.EmailAddresses.Add("ops@example.org");

			InTemplateFolder(job.InfoEmail);

			var message = Assert.Single(Received(title, 1));
			Assert.Equal("Incremental update Completed: " + title, message.Headers["Subject"]);
			Assert.Contains("<b>Sample files</b> (id 3): Completed.", message.Body);
			Assert.Contains("Access denied (1)", message.Body);
			Assert.Contains("<a href=\"http://localhost/admin/#crawl-log/3/90\">", message.Body);
		}

		/// <summary>The configuration of a site that mails the info of completed jobs too.</summary>
		internal static ConfigurationItem InfoMails() => new ConfigurationItem
		{
			SmtpServerAddress = "127.0.0.1:2525",
			SmtpEmailAddress = "jobs@example.org",
			AdminSitePublicUrl = "http://localhost/admin/",
			AlertLevel = AlertLevel.Info,
		};

		/// <summary>Runs send from 017's bin folder, so the sender finds ..\Resources\EmailTemplates.</summary>
		internal static void InTemplateFolder(Action send)
		{
			var directory = Environment.CurrentDirectory;
			Environment.CurrentDirectory = Path.Combine(Repo, "017_RallaRen", "bin");
			try
			{
				send();
			}
			finally
			{
				Environment.CurrentDirectory = directory;
			}
		}

		internal class Message
		{
			public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			public string Body;
		}

		/// <summary>The messages the sink stored whose subject names the title, once there are as many as expected (10 s at most).</summary>
		internal static List<Message> Received(string title, int expected)
		{
			var folder = Path.Combine(Repo, "site", "run", "SmtpSink", "mail");
			var messages = new List<Message>();
			for (var wait = 0; wait < 100 && messages.Count < expected; wait++)
			{
				if (wait > 0) Thread.Sleep(100);
				messages = (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.eml") : new string[0])
					.Select(f => Parse(File.ReadAllText(f))).Where(m => m.Headers.TryGetValue("Subject", out var s) && s.Contains(title)).ToList();
			}
			Assert.True(messages.Count == expected, $"the SMTP sink on 127.0.0.1:2525 (run/smtp-sink.sh) stored {messages.Count} messages for '{title}', not {expected}");
			return messages;
		}

		/// <summary>Headers (unfolded) and body of a stored message, the body decoded as its transfer encoding says.</summary>
		static Message Parse(string raw)
		{
			var message = new Message();
			var split = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
			foreach (System.Text.RegularExpressions.Match header in Regex.Matches(Regex.Replace(raw.Substring(0, split), @"\r\n[ \t]+", " "), @"^([^:\r\n]+):\s*(.*)$", RegexOptions.Multiline))
				message.Headers[header.Groups[1].Value] = header.Groups[2].Value.Trim();
			var body = raw.Substring(split + 4);
			message.Headers.TryGetValue("Content-Transfer-Encoding", out var encoding);
			if ("base64".Equals(encoding, StringComparison.OrdinalIgnoreCase))
				body = Encoding.UTF8.GetString(Convert.FromBase64String(body));
			else if ("quoted-printable".Equals(encoding, StringComparison.OrdinalIgnoreCase))
				body = Encoding.UTF8.GetString(QuotedPrintable(Regex.Replace(body, "=\r\n", "")));
			message.Body = body;
			return message;
		}

		static byte[] QuotedPrintable(string text)
		{
			var bytes = new List<byte>();
			for (var i = 0; i < text.Length; i++)
			{
				if (text[i] == '=' && i + 2 < text.Length)
				{
					bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
					i += 2;
				}
				else
					bytes.Add((byte)text[i]);
			}
			return bytes.ToArray();
		}
	}
}

using System.Collections.Generic;
using DorbeRex.Search.DataAccess;
using Moq;

namespace Targets.Tests
{
	/// <summary>
	/// The configuration database (SQL Server, not to be had here) as a target's constructor reads
	/// it: the target with its settings, the content's metadata definitions, the cache database and
	/// the configuration. Built with Moq; every other call answers nothing.
	/// </summary>
	static class Dal
	{
		public static IDalServiceFactory For(DestinationItem destination, params ContentMetadataItem[] metadata)
		{
			Logging.Configure();
			var dal = new Mock<IDalServiceFactory>();
			var destinations = new Mock<IDestinationService>();
			destinations.Setup(s => s.Get(destination.Id)).Returns(destination);
			dal.Setup(d => d.GetDestinationService()).Returns(destinations.Object);
			var properties = new Mock<IContentSourceMetadataPropertyService>();
			properties.Setup(s => s.GetAllContentMetadataByContent(It.IsAny<int>())).Returns(metadata);
			dal.Setup(d => d.GetContentSourceMetadataPropertyService()).Returns(properties.Object);
			var databases = new Mock<IDatabaseConnectionService>();
			databases.Setup(s => s.Get(It.IsAny<int>())).Returns(new DatabaseConnectionItem { ServerName = "127.0.0.1", DatabaseName = "ConnectivityHubCache" });
			dal.Setup(d => d.GetDatabaseConnectionService()).Returns(databases.Object);
			var configuration = new Mock<IConfigurationService>();
			configuration.Setup(s => s.Get()).Returns(new ConfigurationItem());
			dal.Setup(d => d.GetConfigurationService()).Returns(configuration.Object);
			return dal.Object;
		}

		/// <summary>A target's settings as the admin site stores them (TextParam1-5, BoolParam1-5).</summary>
		public static DestinationItem Destination(int id, string handler, params (string Name, object Value)[] settings)
		{
			var values = new Dictionary<string, object>();
			foreach (var (name, value) in settings)
				values[name] = value;
			return new DestinationItem { Id = id, Title = "Target " + id, Handler = handler, CustomParameterValues = values };
		}
	}
}

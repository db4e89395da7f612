/*
 * Presents the script connector as a web service: Describe reports that it offers several web
 * services, and GetWebServices lists one SubConnector.asmx endpoint per subdirectory of
 * SubConnectors. Each endpoint passes the directory name as its Name query value and is paired
 * with that bare name.
 */
using DorbeRex.Search.Service.Interfaces.V4;
using System.Web.Services;
using System.Linq;
using System.IO;
using System.Web;

namespace RallaRen.ScriptConnector
{
	[WebService(Namespace = "http://tempuri.org/")]
	public class DataConnector : ConnectorBase
	{
		public override DiscoveryInfo Describe()
		{
			DiscoveryInfo rtn = new DiscoveryInfo();

			rtn.ConnectorTitle = "Script Connector";
			rtn.CurrentVersion = "1.0";

			rtn.MultipleWebServiceOption = true;

			return rtn;
		}

		public override WebServiceInfo GetWebServices()
		{
			string subConnectorsRootPath = HttpContext.Current.Server.MapPath("SubConnectors");
			WebServiceInfo rtn = new WebServiceInfo {
				Services = new DirectoryInfo(subConnectorsRootPath)
				.GetDirectories()
				.Select(di => new CustomPair("SubConnector.asmx?Name=" + di.Name, di.Name))
				.ToArray()
			};

			return rtn;
		}
	}
}

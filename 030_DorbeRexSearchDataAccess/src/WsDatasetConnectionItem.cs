/*
 * Web service dataset connection: server, login, password, discovery XML, datastore, service path,
 * site and custom parameters.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Serialization;
using DorbeRex.Search.DataAccess.BackupAndRestore;

namespace DorbeRex.Search.DataAccess
{
	/// <summary>
	/// NotMapped keeps this whole type out of the Entity Framework model.
	/// </summary>
	[NotMapped]
	public class WsDatasetConnectionItem : DsConnectionItem
	{
		public static string WEBSERVICE_DATASET_CONNECTION = "WebService Dataset Connection";

		public WsDatasetConnectionItem()
			: base()
		{
			// The constructor sets the fixed type label and a non-null empty password holder.
			Type = WEBSERVICE_DATASET_CONNECTION;
			WSPasswordValue = new PasswordInformation();
		}
		public string DSConnectionConfiguration { get; set; }

		[DoNotBackup]
		[DorbeRex.Search.DataAccess.AuditLogging.SensitiveData]
		public PasswordInformation WSPasswordValue { get; set; }
		public string WSLoginValue { get; set; }
		public string WSServerValue { get; set; }
		public bool CustomBool1 { get; set; }
		public string WsDiscoveryXml { get; set; }
		public string WSDataStoreValue { get; set; }
		public string ServicePath { get; set; }
		public string SharePointSite { get; set; }

		/// <summary>
		/// XmlIgnore keeps this dictionary out of XmlSerializer output.
		/// </summary>
		[XmlIgnore]
		public Dictionary<string, object> CustomParameterValues { get; set; }
	}
}

/*
 * A web service connection: service login, source password, discovery XML, service paths and
 * custom parameters. The discovery XML is deserialized lazily into a DiscoveryInfo on first use
 * and then cached, and the incremental-mode answer comes from it. The thread limit comes from
 * MaxConcurrentRequests when it is set, and is 8 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using DorbeRex.Search.DataAccess.BackupAndRestore;
using DorbeRex.Search.DataAccess.ExportAndImport;
using DorbeRex.Search.Service.Interfaces;

namespace DorbeRex.Search.DataAccess
{
	public class WsConnectionItem : ConnectionItem
	{
		public WsConnectionItem()
			: base()
		{
			Type = "WebService Connection";
			// The login and password objects start non-null so callers can fill their fields
			// directly.
			ServiceAuthInfo = new LoginInformation();
			SourceSystemPassword = new PasswordInformation();
			// Deserialization runs only on the first read of DiscoveryInfo, and the result is
			// cached. Changes to WsDiscoveryXml after that first read are not picked up.
			_discoveryInfo = new Lazy<DiscoveryInfo>(() => Deserialize());
		}

		private DiscoveryInfo Deserialize() => SerializationHelpers.Deserialize<DiscoveryInfo>(WsDiscoveryXml);

		private Lazy<DiscoveryInfo> _discoveryInfo;
		public DiscoveryInfo DiscoveryInfo => _discoveryInfo.Value;

		public override bool UseDeltaForIncremental()
		{
			// This reads DiscoveryInfo, so the first call triggers deserialization of whatever
			// WsDiscoveryXml holds at that moment.
			return DiscoveryInfo.UseDeltaForIncremental;
		}

		public LoginInformation ServiceAuthInfo { get; set; }
		public string WsDiscoveryXml { get; set; }

		/// <summary>
		/// XmlIgnore keeps this dictionary out of XmlSerializer output.
		/// </summary>
		[XmlIgnore]
		public Dictionary<string, object> CustomParameterValues { get; set; }
		public string WSDataStoreValue { get; set; }
		public string SourceSystemLogin { get; set; }

		[DoNotBackup]
		[DoNotExport]
		public PasswordInformation SourceSystemPassword { get; set; }
		public string ServicePath { get; set; }
		public string OverriddenServiceRelativePath { get; set; }
		public string OverriddenServiceDisplayName { get; set; }

		public int? MaxConcurrentRequests { get; set; }

		public override int MaxThreads()
		{
			// A configured value is returned as is, with no range check, so 0 or a negative number
			// passes through.
			if (MaxConcurrentRequests.HasValue)
				return MaxConcurrentRequests.Value;
			else return 8;
		}
	}
}

/*
 * Web service content settings: the types XML, the owner-only access flag, and the datastore and
 * content type filters with their values. The content type is set to a fixed label on
 * construction.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DorbeRex.Search.DataAccess
{
	public class WsContentItem : ContentItem
	{
		/// <summary>
		/// This is a mutable static field, read when each instance is constructed. Changing it
		/// affects only items created afterwards.
		/// </summary>
		public static string WEB_SERVICE_CONTENT = "WebService Content";

		public WsContentItem()
			: base()
		{
			ContentType = WEB_SERVICE_CONTENT;
			// The dictionary starts empty so callers can add entries without a null check. It is
			// left out of XML serialization.
			CustomParameterValues = new Dictionary<string, object>();
		}

		public string TypesXml { get; set; }

		public bool PermitOwnerAccessOnly { get; set; }
		public DatastoresFilterType DatastoresFilterType { get; set; }
		public string DatastoresFilterValue { get; set; }
		public ContentTypesFilterType ContentTypesFilterType { get; set; }
		public string ContentTypesFilterValue { get; set; }

		[XmlIgnore]
		public Dictionary<string, object> CustomParameterValues { get; set; }
	}
}

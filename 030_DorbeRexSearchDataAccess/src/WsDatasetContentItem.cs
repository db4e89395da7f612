/*
 * A web service dataset that is excluded from the Entity Framework model. It starts with a fixed
 * type label and an empty custom parameter dictionary, so callers can add entries without a null
 * check.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace DorbeRex.Search.DataAccess
{
	[NotMapped]
	public class WsDatasetContentItem : DsContentItem
	{
		public WsDatasetContentItem()
		{
			Type = "WebService Dataset";
			CustomParameterValues = new Dictionary<string, object>();
		}

		public Dictionary<string, object> CustomParameterValues { get; set; }
	}
}

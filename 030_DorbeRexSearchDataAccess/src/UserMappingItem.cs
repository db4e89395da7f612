/*
 * Holds one user mapping record on ItemBase, pairing a source id with an account, a SID and title,
 * plus status flags and timestamps. No property has logic.
 */
using System;

namespace DorbeRex.Search.DataAccess
{
	public class UserMappingItem : ItemBase
	{
		public UserMappingItem()
			: base()
		{
		}

		public string SourceId { get; set; }
		public bool IsActive { get; set; }
		public bool IsValid { get; set; }
		public string AdSid { get; set; }
		public string Title { get; set; }
		public string AdAccount { get; set; }
		public int ConnectionId { get; set; }
		public string Alerts { get; set; }
		public DateTime CreatedAt { get; set; }
		public DateTime ModifiedAt { get; set; }
		public bool IsManuallyDefined { get; set; }
		public bool IsModified { get; set; }
		public bool SecuritySyncProcessed { get; set; }
		public bool IsUsed { get; set; }
	}
}

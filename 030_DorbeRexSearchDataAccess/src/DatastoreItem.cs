/*
 * Holds one datastore record as plain settable properties on top of ItemBase, covering its
 * identity, sync times, status flags and owner details. No property has logic, so every value is
 * kept exactly as assigned.
 */
using System;

namespace DorbeRex.Search.DataAccess
{
	public class DatastoreItem : ItemBase
	{
		public DatastoreItem()
			: base()
		{
		}

		public bool IsActive { get; set; }
		public string Url { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public string SourceId { get; set; }
		public string Alerts { get; set; }
		public int ConnectionId { get; set; }
		public DateTime LastSynchronized { get; set; }
		public DateTime CreatedAt { get; set; }
		public DateTime ModifiedAt { get; set; }

		public bool IsValid { get; set; }
		public string ContentOwner { get; set; }
		public string ContentOwnerSid { get; set; }
		public string MailboxType { get; set; }
	}
}

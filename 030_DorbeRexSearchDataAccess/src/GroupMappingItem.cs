/*
 * Records how a source group maps to an AD account within a connection, with processing flags,
 * status, type and alerts. StatusString and TypeString expose the two enums as text and parse text
 * back through EnumHelper.
 */
namespace DorbeRex.Search.DataAccess
{
    public class GroupMappingItem : ItemBase
    {
        public GroupMappingItem()
        { }

        public int ConnectionId { get; set; }
        public bool IsActive { get; set; }
        public string ADLocation { get; set; }
        public string AdAccount { get; set; }
        public string SourceId { get; set; }
        public string ADSid { get; set; }
        public string Title { get; set; }
        public bool IsInitialLoad { get; set; }

        public bool IsGroupProcessed { get; set; }
        public bool IsSynchronized { get; set; }

        public GroupMappingStatus Status { get; set; }

        public string StatusString
        {
            get { return Status.ToString(); }
            // Setting the text parses it into Status, so the two properties always agree.
            set { Status = EnumHelper.Parse<GroupMappingStatus>(value); }
        }

        public GroupMappingType Type { get; set; }

        public string TypeString
        {
            get { return Type.ToString(); }
            set { Type = EnumHelper.Parse<GroupMappingType>(value); }
        }

        public string Alerts { get; set; }

        public System.DateTime CreatedAt { get; set; }

        public System.DateTime ModifiedAt { get; set; }

        public bool IsModified { get; set; }

        public bool IsManuallyDefined { get; set; }

        public bool IsUsed { get; set; }

        public bool SecuritySyncProcessed { get; set; }

        public GroupMappingItem Clone()
        {
            // MemberwiseClone makes a shallow copy. The members declared here are value types or
            // strings, so changing the copy leaves the original's values alone.
            return (GroupMappingItem)this.MemberwiseClone();
        }
    }
}

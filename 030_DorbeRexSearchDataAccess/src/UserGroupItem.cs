/*
 * Holds a group id, its group levels text and the owning connection id as plain properties.
 */
namespace DorbeRex.Search.DataAccess
{
	public class UserGroupItem
	{
		public int GroupId { get; set; }
		public string GroupLevels { get; set; }
		public int ConnectionId { get; set; }
	}
}

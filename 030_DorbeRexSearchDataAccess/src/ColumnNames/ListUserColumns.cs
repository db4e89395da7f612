/*
 * Names the user list columns. Each value equals its counterpart in ListGroupColumns, so users and
 * groups are read with the same field names.
 */
namespace DorbeRex.Search.DataAccess.ColumnNames
{
    public class ListUserColumns
    {
        public const string ColumnId = "ID";
        public const string ColumnSystemUserId = "System_x0020_User_x0020_Id";
        public const string ColumnIsActive = "Active";
        public const string ColumnAccountStatus = "Account_x0020_Status";
        public const string ColumnADSid = "AD_x0020_SID";
        public const string ColumnTitle = "Title";
        public const string ColumnADUser = "AD_x0020_User";
    }
}

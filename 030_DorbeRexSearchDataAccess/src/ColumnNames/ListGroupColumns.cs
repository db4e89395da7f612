/*
 * Collects the column names and choice values for security group list items, including the allowed
 * values for the group-type, account-status and content-type choice columns. Several names, such
 * as "Active", "AD_x0020_SID" and "System_x0020_User_x0020_Id", equal the ones in ListUserColumns,
 * so both lists can be read with the same field names.
 */
namespace DorbeRex.Search.DataAccess.ColumnNames
{
    public class ListGroupColumns
    {
        public class ContentTypeOptions
        {
            public const string CHOICE_DORBEREXSECURITYGROUP2 = "DorbeRex Security Group2";
            public const string CHOICE_DORBEREXSECURITYGROUP = "DorbeRex Security Group";
            public const string CHOICE_ITEM = "Item";
            public const string CHOICE_FOLDER = "Folder";
        }

        /// <summary>
        /// These are the allowed values of the column named by ColumnSecurityGroupType. Comparisons
        /// against stored values must use these exact strings.
        /// </summary>
        public class SecurityGroupTypeOptions
        {
            public const string CHOICE_STATIC = "Static";
            public const string CHOICE_DYNAMIC = "Dynamic";
            public const string CHOICE_DYNAMICUSERSONLY = "Dynamic Users Only";
            public const string CHOICE_EXPANDED = "Expanded";
            public const string CHOICE_REMAPPED = "Remapped";
            public const string CHOICE_NATIVE = "Native";
        }

        /// <summary>
        /// These are the allowed values of the column named by ColumnAccountStatus, which
        /// ListUserColumns also uses.
        /// </summary>
        public class AccountStatusOptions
        {
            public const string CHOICE_INVALID = "Invalid";
            public const string CHOICE_VALID = "Valid";
            public const string CHOICE_IGNORE = "Ignore";
            public const string CHOICE_INACTIVE = "Inactive";
            public const string CHOICE_DELAYED = "Delayed";
        }

        public const string ColumnId = "ID";
        public const string ColumnContentType = "ContentType";
        public const string ColumnNoSync = "NoSync";
        public const string ColumnSecurityGroupType = "Security_x0020_Group_x0020_Type";
        public const string ColumnAccountStatus = "Account_x0020_Status";
        /// <summary>
        /// The constant is ColumnIsActive, but the stored column name is "Active".
        /// </summary>
        public const string ColumnIsActive = "Active";
        public const string ColumnADLocation = "AD_x0020_Location";
        public const string ColumnADUser = "AD_x0020_User";
        public const string ColumnUsersCount = "Users_x0020_Count";
        public const string ColumnGroupsCount = "Groups_x0020_Count";
        public const string ColumnLastGroupChange = "Last_x0020_Group_x0020_Change";
        public const string ColumnLastUsersChange = "Last_x0020_Users_x0020_Change";
        public const string ColumnSystemUserId = "System_x0020_User_x0020_Id";
        public const string ColumnADSid = "AD_x0020_SID";
        public const string ColumnCustomText1 = "CustomText1";
        /// <summary>
        /// Has a counterpart group type, CHOICE_REMAPPED, in SecurityGroupTypeOptions.
        /// </summary>
        public const string ColumnRemappedId = "Remapped_x0020_ID";
        public const string ColumnUsers = "Users";
        public const string ColumnGroups = "Groups";
        public const string ColumnTitle = "Title";
    }
}

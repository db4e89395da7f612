/*
 * Names the columns of the settings list, where each row's Setting column holds one of the
 * SettingOptions keys, such as the database server or login type.
 */
namespace DorbeRex.Search.DataAccess.ColumnNames {

	public class ListSettingsColumns {

		public class SettingOptions {
			public const string CHOICE_DBSERVER = "DBServer";
			public const string CHOICE_DBNAME = "DBName";
			public const string CHOICE_DBLOGINTYPE = "DBLoginType";
			public const string CHOICE_DBLOGIN = "DBLogin";
			public const string CHOICE_DBPASSWORD = "DBPassword";
		}

		public const string	ColumnId = "ID";
		public const string	ColumnSetting = "Setting";
		public const string	ColumnTitle = "Title";
		public const string ColumnMultilineValue = "MultilineValue";

	}

}

/*
 * A database connection: provider, server, database, timeout, login and the SQL texts used to load
 * users, groups, group members and hierarchy.
 */
namespace DorbeRex.Search.DataAccess
{
	public class SqlConnectionItem : ConnectionItem
	{
		/// <summary>
		/// The values 0 and 1 are fixed explicitly, which matters wherever the number is stored.
		/// </summary>
		public enum DbAuthenticationType
		{
			ServiceAccount = 0,
			SqlLogin = 1
		}

		/// <summary>
		/// The constructor gives a fixed type label and a non-null empty login, so DBLogin can be
		/// used without a null check.
		/// </summary>
		public SqlConnectionItem()
			: base()
		{
			Type = "Database Connection";
			DBLogin = new LoginInformation();
		}
		public DbProviderType DataProvider { get; set; }
		public string ConnectionString { get; set; }
		public string SqlServerName { get; set; }
		public string SqlDatabaseName { get; set; }
		public string DatabaseTimeout { get; set; }

		public string UserLoadSql { get; set; }
		public string GroupLoadSql { get; set; }

		public string GroupUsersLoadSql { get; set; }
		public string GroupHierarchyLoadSql { get; set; }

		public LoginInformation DBLogin { get; set; }

		public string DbProviderCode { get; set; }

		/// <summary>
		/// This returns 16 whatever the settings are, unlike the web service connection, whose
		/// limit can be configured.
		/// </summary>
		public override int MaxThreads()
		{
			return 16;
		}

	}
}

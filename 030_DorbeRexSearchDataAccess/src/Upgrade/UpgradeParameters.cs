/*
 * Keeps the database connection item passed to its constructor in a private field.
 */
namespace DorbeRex.Search.DataAccess.Upgrade
{
	public class UpgradeParameters
	{
		private DatabaseConnectionItem _databaseConnectionItem;

		public UpgradeParameters(DatabaseConnectionItem databaseConnectionItem)
		{
			_databaseConnectionItem = databaseConnectionItem;
		}
	}
}

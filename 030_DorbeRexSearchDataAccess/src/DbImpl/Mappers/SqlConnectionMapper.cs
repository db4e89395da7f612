/*
 * Converts SQL connection items to and from their type-specific JSON text.
 * DeserializeTypeSpecificData expects the SqlConnectionItem made by CreateEmptyEntity. It parses
 * the text into a second instance and copies twelve settings across, from server and database
 * names to load queries and mapping scripts. Serialization passes the whole item to DbHelper.
 */
using DorbeRex.Search.DataAccess.DbImpl.Mappers;

namespace DorbeRex.Search.DataAccess.DbImpl.Mappers
{
  internal class SqlConnectionMapper : IMapper<ConnectionItem>
  {
    public ConnectionItem CreateEmptyEntity()
    {
      return new SqlConnectionItem();
    }

    public void DeserializeTypeSpecificData(string typeSpecificData, ConnectionItem baseDataObject)
    {
      // The cast throws InvalidCastException for any ConnectionItem that is not a
      // SqlConnectionItem.
      SqlConnectionItem sqlConnectionItem = (SqlConnectionItem) baseDataObject;
      SqlConnectionItem deserializedConnectionItem = DbHelper.DeserializeProperty<SqlConnectionItem>(typeSpecificData);

      // Copying field by field leaves the target's other fields, such as its Id, untouched. A
      // setting added to SqlConnectionItem is only restored if a line for it is added here.
      sqlConnectionItem.SqlServerName = deserializedConnectionItem.SqlServerName;
      sqlConnectionItem.SqlDatabaseName = deserializedConnectionItem.SqlDatabaseName;
      sqlConnectionItem.DatabaseTimeout = deserializedConnectionItem.DatabaseTimeout;
      sqlConnectionItem.ConnectionString = deserializedConnectionItem.ConnectionString;
      sqlConnectionItem.DataProvider = deserializedConnectionItem.DataProvider;
      sqlConnectionItem.DBLogin = deserializedConnectionItem.DBLogin;
      sqlConnectionItem.UserLoadSql = deserializedConnectionItem.UserLoadSql;
      sqlConnectionItem.GroupLoadSql = deserializedConnectionItem.GroupLoadSql;
      sqlConnectionItem.GroupUsersLoadSql = deserializedConnectionItem.GroupUsersLoadSql;
      sqlConnectionItem.GroupHierarchyLoadSql = deserializedConnectionItem.GroupHierarchyLoadSql;
      sqlConnectionItem.UserMappingScript = deserializedConnectionItem.UserMappingScript;
      sqlConnectionItem.GroupMappingScript = deserializedConnectionItem.GroupMappingScript;
    }

    public string SerializeTypeSpecificData(ConnectionItem dataObject)
    {
      return DbHelper.SerializeProperty(dataObject);
    }
  }
}

/*
 * Holds the display strings that name the two connection content types: database connections and
 * web service connections.
 */
namespace DorbeRex.Search.DataAccess.ColumnNames

{
    public class ListConnectionsColumns
    {
        public static class ContentTypeOptions
        {
            public const string CHOICE_SQLSERVERCONNECTION = "Database Connection";
            public const string CHOICE_WEBSERVICECONNECTION = "WebService Connection";
        }
    }
}

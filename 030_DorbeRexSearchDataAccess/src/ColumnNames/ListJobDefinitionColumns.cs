/*
 * Names the four columns of a job definition record as constants, so queries and mappers use one
 * spelling.
 */
namespace DorbeRex.Search.DataAccess.ColumnNames

{
    public class ListJobDefinitionColumns
    {
        public const string ColumnId = "Id";
        public const string ColumnTitle = "Title";
        public const string ColumnHandler = "Handler";
        public const string ColumnDescription = "Description";
    }

}

/*
 * Collects the column names and content-type choice values for dataset content list items. It
 * covers SQL, web-service and SharePoint-list datasets, each of which uses its own subset of these
 * columns.
 */
namespace DorbeRex.Search.DataAccess.ColumnNames
{

    public class ListDsContentColumns
    {

        public class ContentTypeOptions
        {
            public const string CHOICE_DATASETSQL = "Dataset SQL";
            public const string CHOICE_DATASETWEBSERVICE = "Dataset WebService";
            public const string CHOICE_DATASETSHAREPOINTLIST = "Dataset SharePoint List";
            public const string CHOICE_FOLDER = "Folder";
        }

        public const string ColumnCustomText1 = "CustomText1";
        public const string ColumnCustomText2 = "CustomText2";
        public const string ColumnCustomText3 = "CustomText3";
        public const string ColumnCustomText4 = "CustomText4";
        public const string ColumnId = "ID";
        /// <summary>
        /// Spaces inside names are stored encoded as _x0020_, so "SQL_x0020_Query" matches the
        /// column shown as "SQL Query".
        /// </summary>
        public const string ColumnSQLQuery = "SQL_x0020_Query";
        public const string ColumnParameters = "Parameters";
        public const string ColumnRequiredParameters = "Required_x0020_Parameters";
        public const string ColumnAvailableColumns = "Available_x0020_Columns";
        public const string ColumnTitle = "Title";
        public const string ColumnExtraScript = "ExtraScript";
        public const string ColumnEnableCaching = "Enable_x0020_Caching";
        public const string ColumnCacheCapacity = "Cache_x0020_Capacity";
        /// <summary>
        /// The stored string is spelled "Cache_x0020_Timout", unlike the constant's name. It has to
        /// stay byte-for-byte equal to the column's actual name, or lookups on it miss.
        /// </summary>
        public const string ColumnCacheTimeout = "Cache_x0020_Timout";
        /// <summary>
        /// Links a content item to an entry in the dataset connections list described by
        /// ListDsConnectionsColumns.
        /// </summary>
        public const string ColumnDatasetConnection = "Dataset_x0020_Connection";
        public const string ColumnDSContentParamsXML = "DSContentParamsXML";
        public const string ColumnWSCustomFilterValue = "WSCustomFilterValue";
        public const string ColumnSharePointListName = "SharePoint_x0020_List_x0020_Name";
        public const string ColumnSPWhereClause = "SP_x0020_Where_x0020_Clause";
        public const string ColumnContentType = "ContentType";
    }

}

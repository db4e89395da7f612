/*
 * Collects the column names and content-type choice values used to read and write dataset
 * connection list items, so callers match fields by one shared set of strings.
 */
namespace DorbeRex.Search.DataAccess.ColumnNames
{

    public class ListDsConnectionsColumns
    {

        public class ContentTypeOptions
        {
            public const string CHOICE_DATASETSQLSERVERCONNECTION = "Dataset SQL Connection";
            public const string CHOICE_DATASETWEBSERVICECONNECTION = "Dataset WebService Connection";
            public const string CHOICE_DATASETSHAREPOINTCONNECTION = "Dataset SharePoint Connection";
            public const string CHOICE_FOLDER = "Folder";
        }

        /// <summary>
        /// Names containing _x0020_ are the encoded form of a space, as XmlConvert.EncodeName
        /// produces. "Database_x0020_Name" is the name for a column shown as "Database Name", and
        /// lookups must use the encoded string.
        /// </summary>
        public const string ColumnId = "ID";
        public const string ColumnContentType = "ContentType";
        public const string ColumnSQLServer = "SQLServer";
        public const string ColumnDatabaseName = "Database_x0020_Name";
        public const string ColumnDBLogin = "DB_x0020_Login";
        public const string ColumnConnectionString = "Connection_x0020_String";
        public const string ColumnRootKey = "RootKey";
        public const string ColumnCustomText1 = "CustomText1";
        public const string ColumnCustomText2 = "CustomText2";
        /// <summary>
        /// The WS-prefixed columns hold login, server, parameter and flag values for web-service
        /// connections. The numbered variants are separate columns, not slots of one field.
        /// </summary>
        public const string ColumnWSPasswordValue = "WSPasswordValue";
        public const string ColumnWSLoginValue = "WSLoginValue";
        public const string ColumnWSServerValue = "WSServerValue";
        public const string ColumnWSConnParamValue = "WSConnParamValue";
        public const string ColumnWSConnParamValue2 = "WSConnParamValue2";
        public const string ColumnWSConnParamValue3 = "WSConnParamValue3";
        public const string ColumnWSConnParamValue4 = "WSConnParamValue4";
        public const string ColumnWSConnBoolParamValue = "WSConnBoolParamValue";
        public const string ColumnWSConnBoolParamValue2 = "WSConnBoolParamValue2";
        public const string ColumnWSConnBoolParamValue3 = "WSConnBoolParamValue3";
        public const string ColumnWSConnBoolParamValue4 = "WSConnBoolParamValue4";
        public const string ColumnCustomBool1 = "CustomBool1";
        public const string ColumnWSDiscoveryXML = "WSDiscoveryXML";
        public const string ColumnWSDataStoreValue = "WSDataStoreValue";
        public const string ColumnServicePath = "Service_x0020_Path";
        public const string ColumnSharePointSite = "SharePoint_x0020_Site";
        /// <summary>
        /// Holds one configuration value per connection item, alongside the individual columns
        /// above.
        /// </summary>
        public const string ColumnDSConnectionConfiguration = "DSConnectionConfiguration";

    }
}

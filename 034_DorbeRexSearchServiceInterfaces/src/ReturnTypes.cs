using System;
using System.Xml.Serialization;

namespace DorbeRex.Search.Service.Interfaces
{
    /// <summary>
    /// Base of every V1 to V3 return: the error flag, its message and the trace text the connector
    /// collected while serving the call.
    /// </summary>
    public class ReturnInterface
    {
        public bool error = false;
        public string errorMsg = "";
        public string traceInfo = "";
    }

    /// <summary>
    /// Base of the V3 returns: an error is told by ErrorDetails being set.
    /// </summary>
    public class ReturnInterface3
    {
        public ErrorDetails ErrorDetails { get; set; }
        public string TraceInfo { get; set; }
    }

    public class DataSetReturn : ReturnInterface
    {
        public System.Data.DataSet data;
    }

    public class SystemIdentityInfoReturn : ReturnInterface
    {
        public SystemIdentityInfo[] items;
    }

    /// <summary>
    /// A user or group of the source system, with the additional columns asked for in info.
    /// </summary>
    public class SystemIdentityInfo
    {
        public string UniqueId = "";
        public string Name = "";
        public string ActiveDirectoryId = "";
        public bool Active = true;
        public CustomPair[] info;
    }

    /// <summary>
    /// The services a connector site offers: each as a key (address) and value (name) pair, and in
    /// detail.
    /// </summary>
    public class WebServiceInfo : ReturnInterface
    {
        public CustomPair[] services;
        public ConnectorDetails[] detailedServices;
    }

    /// <summary>
    /// One item of a real-time security check; validated tells whether the user may see it.
    /// </summary>
    public class SecurityItem
    {
        public string id = "";
        public string subid = "";
        public string folderid = "";
        public string foldersubid = "";
        /// <summary>
        /// What a crawl URL names besides the ids: the handler (first host label), the site path,
        /// the page name and the URL itself.
        /// </summary>
        public string handlerClass = "";
        public string path = "";
        public string extension = "";
        public string originalURL = "";
        public int contentid;
        public int indexpos;
        public bool validated = false;
        public DataStoreInfo datastore;
    }

    /// <summary>
    /// One item found by a crawl. A new item counts as changed in security, file and metadata.
    /// </summary>
    public class CrawlReturnItem
    {
        public string id = "";
        public string subid = "";
        public string foldersubid = "";
        public string extension = "txt";
        public string datastoretypeid = "";
        public DateTime lastUpdate;
        public bool isFolder;
        public bool deleted;
        public bool encodeid = true;
        public bool securityChanged = true;
        public bool fileChanged = true;
        public bool metadataChanged = true;
        public string dataForDelta;
    }

    /// <summary>
    /// A metadata property a data store type offers; a table or row property has its columns in
    /// SubValues.
    /// </summary>
    public class MetaData
    {
        public string PropertyName = "";
        public string Description = "";
        public MetaDataTypeEnum DataType = MetaDataTypeEnum.String;
        public bool IsMultiValue;
        public MetaData[] SubValues;
    }

    /// <summary>
    /// A metadata property with its value; the constructors set the data type from the value.
    /// </summary>
    public class MetaDataValue
    {
        public string PropertyName = "";
        public string Description = "";
        public MetaDataTypeEnum DataType = MetaDataTypeEnum.String;
        public bool IsMultiValue;
        public MetaDataValue[] SubValues;
        public object Value;
        public object[] Values;
        public string PropertyGUID = "";
        public bool DirectCrawlProp;

        public MetaDataValue() { }
        public MetaDataValue(string propertyName, string value) { PropertyName = propertyName; Value = value; DataType = MetaDataTypeEnum.String; }
        public MetaDataValue(string propertyName, double value) { PropertyName = propertyName; Value = value; DataType = MetaDataTypeEnum.Double; }
        public MetaDataValue(string propertyName, bool value) { PropertyName = propertyName; Value = value; DataType = MetaDataTypeEnum.Bool; }
        public MetaDataValue(string propertyName, DateTime value) { PropertyName = propertyName; Value = value; DataType = MetaDataTypeEnum.Date; }
    }

    /// <summary>
    /// The data of one item: its file, metadata and the users and groups granted or denied.
    /// </summary>
    public partial class ItemReturn : ReturnInterface
    {
        public string title = "";
        public string author = "";
        public string url = "";
        public string container = "";
        public string fileExtension = "";
        public string dataStoreTypeID = "";
        public string dataStoreTypeName = "";
        public string propdescription = "";
        public string propemailCC = "";
        public string propemailfolder = "";
        public string propemailFrom = "";
        public string propemailmailbox = "";
        public string propemailTo = "";
        public string propkeywords = "";
        public string propstatus = "";
        public string propsubject = "";
        public string propversionlabel = "";
        public DateTime lastUpdateDate;
        public byte[] fileData;
        public FileReturnType fileRetType = FileReturnType.BinaryObject;
        public bool isPublic;
        public bool notFound;
        public MetaDataValue[] metadata;
        public string[] grantUsers;
        public string[] denyUser;
        public string[] grantGroups;
        public string[] denyGroups;
    }

    public static class ObjectExtensions
    {
        /// <summary>
        /// Runs the action on the object and hands the same object back, so it can finish an
        /// initializer expression.
        /// </summary>
        public static T Is<T>(this T obj, Action<T> action)
        {
            action(obj);
            return obj;
        }
    }

    /// <summary>
    /// The position a V2 connector's paged crawl has reached: the page and the change date it
    /// started from, carried in a SyncToken as "page|date".
    /// </summary>
    public class SyncTokenDataConnector2
    {
        public int Page { get; set; }
        public DateTime LastModified { get; set; }

        public SyncTokenDataConnector2() { }

        public SyncTokenDataConnector2(string value)
        {
            var parts = (value ?? "").Split('|');
            Page = parts[0].Length == 0 ? 0 : int.Parse(parts[0]);
            LastModified = parts.Length > 1 ? DateTime.Parse(parts[1], null, System.Globalization.DateTimeStyles.RoundtripKind) : DateTime.MinValue;
        }

        public override string ToString()
        {
            return Page + "|" + LastModified.ToString("o");
        }
    }
}

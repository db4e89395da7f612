using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;
using DorbeRex.Search.Common;
using System.Data.SqlClient;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Search.Service.Interfaces.V4;
using metadata = DorbeRex.Search.Common.SPWMetaData;
using SecurityItem = DorbeRex.Search.Service.Interfaces.SecurityItem;
using FetchTypeFlags = DorbeRex.Search.Service.Interfaces.V4.FetchTypeFlags;

namespace RallaRen.Search.WebApp.Services
{
    public class DocumentServiceImpl : IDocumentService
    {
        private readonly IDocumentServiceCrawlSourceFactory _crawlSourceFactory;

        public DocumentServiceImpl(IDocumentServiceCrawlSourceFactory crawlSourceFactory)
        {
            _crawlSourceFactory = crawlSourceFactory;
        }

        private static readonly ILogger Logger = LogManager.GetLogger(typeof(DocumentServiceImpl));
        private const string GET_DOCUMENT_CACHE_NAME = "GetDocument";
        private const string GET_DOCUMENT_DATA_CACHE_NAME = "GetDocumentData";

        const string SecID = "YOUR_SECURITY_ID";

        public DocumentData GetDocument(string secureID, string crawlUrl, string filenamePattern, string currUser, string groups, bool clientPreferDownload, 
            out StringBuilder trace, IDalServiceFactory dalFactory)
        {
            Logger.Trace("GetDocument called.");
            if (secureID != SecID) throw new ApplicationException("Invalid security ID");

            DocumentData data = null;
            RetrieveFileData fileData = null;
            var sb = new StringBuilder();
            try
            {
                SecurityItem si = ParseCrawlUrl(crawlUrl);

                Logger.Trace("Calling GetCrawlSource...");
                var settings = new CrawlSourceSettings
                {
                    CacheName = GET_DOCUMENT_CACHE_NAME,
                    DownloadMode = string.IsNullOrEmpty(filenamePattern) || !filenamePattern.Contains("["),
                    TestBenchIgnoreACLs = true,
                    TestBenchMode = false,
                };

                iCrawlSource crawl = _crawlSourceFactory.GetCrawlSource(si.handlerClass, si.contentid, dalFactory, settings);
                Logger.Trace("GetCrawlSource completed.");

                crawl.ExecutionContext = "DocLoader";

                Logger.Trace("Calling GetDownload...");
                fileData = crawl.GetDownload(si.id, si.subid, si.folderid, si.foldersubid, si.extension, 
                    currUser, groups, clientPreferDownload, filenamePattern);
                Logger.Trace("GetDownload completed.");

                if (!string.IsNullOrEmpty(fileData.errorURL)) throw new ApplicationException(fileData.warningMSG);

                data = new DocumentData
                {
                    extension = fileData.extension,
                    filedata = fileData.filedata,
                    filename = fileData.filename,
                    redirectURL = fileData.redirectURL
                };
            }
            catch (Exception ex)
            {
                Logger.Error("Error in GetDocument for user: {0}{1}", currUser, ex);
                throw new FaultException<ServiceAppFault>(new ServiceAppFault(ex.Message, ex, fileData == null ? null : fileData.errorURL, sb.ToString()));
            }
            finally
            {
                Logger.Debug("Trace from GetDownload: {0}.", sb.ToString());
                trace = sb;
            }

            Logger.Trace("GetDocument completed.");
            return data;
        }

        public DocumentData GetDocumentData(string crawlUrl, bool includeDocumentContent, IDalServiceFactory dalFactory)
        {

            Logger.Trace("GetDocumentData called.");

            FetchTypeFlags fetchOption = FetchTypeFlags.Metadata;  
            fetchOption = fetchOption | FetchTypeFlags.DiagnosticMetadata;  // Requesting diagnostic metadata

            Logger.Trace("GetDocumentData - Any stage that alters the blob will be skiped");
                   
            try
            {
                var result = new DocumentData();
                SecurityItem securityItem = ParseCrawlUrl(crawlUrl);

                //crawl source instance
                Logger.Trace("Calling GetCrawlSource...");

                var settings = new CrawlSourceSettings
                {
                    CacheName = GET_DOCUMENT_DATA_CACHE_NAME,
                    DownloadMode = false,
                    TestBenchIgnoreACLs = true,
                    TestBenchMode = false,
                };
                
                iCrawlSource crawl = _crawlSourceFactory.GetCrawlSource(securityItem.handlerClass, securityItem.contentid, dalFactory, settings);
                Logger.Trace("GetCrawlSource completed.");

                crawl.ExecutionContext = "DocService";

                //call the GetItem method of the matching crawl source
                var sb = new System.Text.StringBuilder();
                CrawlItemData doc;
                int errorCode;
                int extErrorCode;
                try
                {
                    Logger.Trace("Calling GetItem...");
                    doc = crawl.GetItem(securityItem.id, securityItem.subid, securityItem.folderid, securityItem.foldersubid, securityItem.extension, false, false, fetchOption, "", true, false, out errorCode, out extErrorCode);
                    crawl.AddDiagnosticMetadata(doc);
                    Logger.Trace("GetItem completed.");
                }
                finally
                {
                    Logger.Debug("Trace information from GetItem: {0}.", sb.ToString());
                }

                if (includeDocumentContent)
                {
                    if (doc.Content != null && doc.Content.Length > 0) result.filedata = (byte[]) doc.Content;
                    else result.redirectURL = doc.Url;
                    result.extension = doc.Extension;
                    result.filename = doc.FileName;
                }

                result.Metadata = doc.metadata
                    .Cast<DorbeRex.Search.Common.SPWMetaData>()
                    .Where(x => !x.isEmpty)
                    .Select(MetadataItem.CreateMetadataItem)
                    .ToArray();

                Logger.Trace("GetDocumentData completed.");

                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("Unhandled exception in GetDocumentData.", ex);
                throw new FaultException<ServiceAppFault>(new ServiceAppFault("Unhandled exception in GetDocumentData.", ex, null, null));
            }
        }

        public static SecurityItem ParseCrawlUrl(string crawlUrl)
        {
            SecurityItem si;
            try
            {
                si = CommonMethods.GetSecurityItemFromURL(crawlUrl);
                if (si == null) throw new ApplicationException(string.Format("Unable to parse URL: \"{0}\".", crawlUrl));
            }
            catch(Exception ex)
            {
                var msg = string.Format("Cannot parse crawl URL \"{0}\".", crawlUrl);
                Logger.Error(msg, ex);
                throw;
            }
            return si;
        }
    }

    public class CrawlSourceSettings
    {
        public bool DownloadMode { get; set; }
        public bool TestBenchIgnoreACLs { get; set; }
        public bool TestBenchMode { get; set; }
        public string CacheName { get; set; }
    }

    [DataContract]
    [KnownType(typeof(MetadataItem<int>))]
    [KnownType(typeof(MetadataItem<bool>))]
    [KnownType(typeof(MetadataItem<string>))]
    [KnownType(typeof(MetadataItem<double>))]
    [KnownType(typeof(MetadataItem<DateTime>))]
    public class DocumentData
    {
        [DataMember]
        public byte[] filedata;
        [DataMember]
        public string extension = "txt";
        [DataMember]
        public string filename = "";
        [DataMember]
        public string redirectURL = "";
        [DataMember]
        public MetadataItem[] Metadata = new MetadataItem[0];
    }

    [DataContract]
    public class MetadataItem
    {
        internal MetadataItem(string name, MetadataType type)
        {
            Name = name;
            Type = type;
        }

        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public MetadataType Type { get; private set; }

        internal static MetadataItem CreateIntegerMetadata(string name, params int[] value)
        {
            return new MetadataItem<int>(name, MetadataType.Integer, value);
        }

        internal static MetadataItem CreateStringMetadata(string name, params string[] value)
        {
            return new MetadataItem<string>(name, MetadataType.String, value);
        }

        internal static MetadataItem CreateDateTimeMetadata(string name, params DateTime[] value)
        {
            return new MetadataItem<DateTime>(name, MetadataType.DateTime, value);
        }

        internal static MetadataItem CreateNumericMetadata(string name, params double[] value)
        {
            return new MetadataItem<double>(name, MetadataType.Numeric, value);
        }

        internal static MetadataItem CreateBooleanMetadata(string name, params bool[] value)
        {
            return new MetadataItem<bool>(name, MetadataType.Boolean, value);
        }

        internal static MetadataItem CreateMetadataItem(DorbeRex.Search.Common.SPWMetaData metadata)
        {
            if (metadata.isEmpty) throw new ArgumentException("Underlying metadata item is empty.", nameof(metadata));
            if (metadata.dataValue == null) throw new ArgumentException("Underlying metadata data value is null.", nameof(metadata));

            MetadataItem item;
            switch (metadata.dataType)
            {
                case DorbeRex.Search.Common.SPWMetaData.DataTypeEnum.Boolean:
                    item = CreateBooleanMetadata(metadata.strPropID, metadata.dataValue is Array ? (bool[])metadata.dataValue : new[] { (bool)metadata.dataValue });
                    break;
                case DorbeRex.Search.Common.SPWMetaData.DataTypeEnum.DateTime:
                    item = CreateDateTimeMetadata(metadata.strPropID, metadata.dataValue is Array ? (DateTime[])metadata.dataValue : new[] { (DateTime)metadata.dataValue });
                    break;
                case DorbeRex.Search.Common.SPWMetaData.DataTypeEnum.Integer:
                    item = CreateIntegerMetadata(metadata.strPropID, metadata.dataValue is Array ? (int[])metadata.dataValue : new[] { (int)metadata.dataValue });
                    break;
                case DorbeRex.Search.Common.SPWMetaData.DataTypeEnum.Numeric:
                    item = CreateNumericMetadata(metadata.strPropID, metadata.dataValue is Array ? (double[])metadata.dataValue : new[] { (double)metadata.dataValue });
                    break;
                case DorbeRex.Search.Common.SPWMetaData.DataTypeEnum.String:
                    item = CreateStringMetadata(metadata.strPropID, metadata.dataValue is Array ? (string[])metadata.dataValue : new[] { (string)metadata.dataValue });
                    break;
                default:
                    throw new ArgumentException(string.Format("Unsupported metadata type: {0}.", metadata.dataType), nameof(metadata));
            }
            return item;
        }
    }

    [DataContract]
    [KnownType(typeof(int[]))]
    [KnownType(typeof(string[]))]
    [KnownType(typeof(bool[]))]
    [KnownType(typeof(double[]))]
    [KnownType(typeof(DateTime[]))]
    public class MetadataItem<T> : MetadataItem
    {
        internal MetadataItem(string name, MetadataType type, T[] value) : base(name, type)
        {
            Value = value;
        }

        [DataMember]
        public T[] Value { get; private set; }
    }

    [DataContract]
    public class ServiceAppFault
    {
        [DataMember]
        public string ErrorMessage;
        [DataMember]
        public string InnerException;
        [DataMember]
        public string TraceLog;
        [DataMember]
        public string ErrorUrl;

        public ServiceAppFault()
        {
        }

        public ServiceAppFault(string errorMessage, string errorUrl, string traceLog)
        {
            ErrorMessage = errorMessage;
            ErrorUrl = errorUrl;
            TraceLog = traceLog;
        }

        public ServiceAppFault(string errorMessage, Exception innerException, string errorUrl, string traceLog) : this(errorMessage, errorUrl, traceLog)
        {
            InnerException = innerException.ToString();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DorbeRex.Search.Service.Interfaces.V4
{
    /// <summary>
    /// Base of the V4 returns that report an error by flag and message.
    /// </summary>
    public class ReturnInterface
    {
        public bool Error { get; set; }
        public string ErrorMsg { get; set; }
        public string TraceInfo { get; set; }
    }

    /// <summary>
    /// What went wrong in a V4 call; a crawl sends the CrawlErrorDetails kind.
    /// </summary>
    [XmlInclude(typeof(CrawlErrorDetails))]
    public class ErrorDetails
    {
        public ErrorDetails()
        {
            ErrorMessage = "";
        }

        public ErrorDetails(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// A page of crawled items; an error is told by ErrorDetails being set.
    /// </summary>
    public class CrawlReturn
    {
        public CrawlReturn()
        {
            NextSyncToken = SyncToken.Empty;
        }

        public CrawlErrorDetails ErrorDetails { get; set; }
        public string TraceInfo { get; set; }
        public bool HasError => ErrorDetails != null;
        public bool MoreExist { get; set; }
        public CrawlReturnItem[] Items { get; set; }
        public bool FolderDeleted { get; set; }
        public bool ReCrawl { get; set; }
        public SyncToken NextSyncToken { get; set; }
    }

    /// <summary>
    /// The first page of a full crawl, with the token the later additional-changes calls start from.
    /// </summary>
    public class FullCrawlFirstPageReturn : CrawlReturn
    {
        public FullCrawlFirstPageReturn()
        {
            AdditionalChangesFirstSyncToken = SyncToken.Empty;
        }

        public SyncToken AdditionalChangesFirstSyncToken { get; set; }
    }

    public class AdditionalChangesRequestFilters
    {
        public DataStoreTypeFilter DataStoreTypeFilter { get; set; }
        public DateTime LastUpdateFilter { get; set; }
        public string CustomFilter { get; set; }
    }

    public class DataStoreTypeFilter
    {
        public DataStoreTypeFilterEnum FilterAction { get; set; }
        public string[] DataStoreTypes { get; set; }
    }

    public class DataStoreInfo
    {
        public string Name { get; set; }
        public string Desc { get; set; }
        public string Owner { get; set; }
        public string Id { get; set; }
        public string Server { get; set; }
        public string TemplateId { get; set; }
        public string TemplateDesc { get; set; }
        public string DefaultViewName { get; set; }
        public string DefaultViewId { get; set; }
        public string Alert { get; set; }
        public bool MBFlagValue { get; set; } = true;
    }

    public class DataStoreInfoReturn : ReturnInterface
    {
        public DataStoreInfo[] DataStores { get; set; }
    }

    public class DataStoreType
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string Name { get; set; }
        public bool System { get; set; }
        public MetaData[] TypeData { get; set; }
    }

    public class DataStoreTypeReturn : ReturnInterface
    {
        public DataStoreType[] DataStoreTypes { get; set; }
    }

    public class DataSetReturn : ReturnInterface
    {
        public System.Data.DataSet Data { get; set; }
    }

    public class StringArrayReturn : ReturnInterface
    {
        public string[] Values { get; set; }
    }

    /// <summary>
    /// The services a connector site offers, as address and name pairs and in detail.
    /// </summary>
    public class WebServiceInfo : ReturnInterface
    {
        public CustomPair[] Services { get; set; }
        public ConnectorDetails[] DetailedServices { get; set; }
    }

    public class SecurityItem
    {
        public string Id { get; set; }
        public string SubId { get; set; }
        public string FolderSubid { get; set; }
        public int ContentId { get; set; }
        public int IndexPos { get; set; }
        public bool Validated { get; set; }
        public DataStoreInfo DataStore { get; set; }
    }

    public class SecurityItemReturn : ReturnInterface
    {
        public SecurityItem[] Items { get; set; }
        public bool Failed { get; set; }
        public bool NotEnabled { get; set; }
        public bool WritetoLog { get; set; }
        public string Msg { get; set; } = "";
    }

    public class MetaData
    {
        public string PropertyName { get; set; }
        public string Description { get; set; }
        public MetaDataTypeEnum DataType { get; set; }
        public bool IsMultiValue { get; set; }
        public MetaData[] SubValues { get; set; }
    }

    public class MetaDataValue
    {
        public string PropertyName { get; set; }
        public string Description { get; set; }
        public MetaDataTypeEnum DataType { get; set; }
        public bool IsMultiValue { get; set; }
        public MetaDataValue[] SubValues { get; set; }
        public object Value { get; set; }
        public object[] Values { get; set; }
        public string PropertyGUID { get; set; }
        public bool DirectCrawlProp { get; set; }
    }

    /// <summary>
    /// One entry of an item's access list: who (user or group), what (grant or deny) and how far.
    /// </summary>
    public class Permission
    {
        public string IdentityId { get; set; }
        public IdentityType IdentityType { get; set; }
        public AccessType AccessType { get; set; }
        public AccessLevel AccessLevel { get; set; }
    }

    /// <summary>
    /// The data of one item: its file, metadata and access list.
    /// </summary>
    public class ItemReturn : IBaseItemReturn
    {
        public ErrorDetails ErrorDetails { get; set; }
        public string TraceInfo { get; set; }
        public bool HasError => ErrorDetails != null;
        public string Title { get; set; }
        public string Author { get; set; }
        public string Url { get; set; }
        public string Container { get; set; }
        public string FileExtension { get; set; }
        public string DataStoreTypeID { get; set; }
        public string DataStoreTypeName { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public byte[] FileData { get; set; }
        public FileReturnType FileRetType { get; set; }
        public bool IsPublic { get; set; }
        public bool NotFound { get; set; }
        public MetaDataValue[] Metadata { get; set; }
        public List<Permission> Permissions { get; set; }
    }

    public class SystemIdentityInfo
    {
        public string UniqueId { get; set; }
        public string Name { get; set; }
        public string ActiveDirectoryId { get; set; }
        public bool Active { get; set; } = true;
        public CustomPair[] Info { get; set; }
    }

    /// <summary>
    /// One page of users or groups; NextSyncToken asks for the next page while MoreExists is set.
    /// </summary>
    public class SystemIdentityInfoPageReturn
    {
        public SystemIdentityInfoPageReturn()
        {
            NextSyncToken = SyncToken.Empty;
        }

        public ErrorDetails ErrorDetails { get; set; }
        public string TraceInfo { get; set; }
        public bool HasError => ErrorDetails != null;
        public List<SystemIdentityInfo> Items { get; set; }
        public bool MoreExists { get; set; }
        public SyncToken NextSyncToken { get; set; }
    }

    public class StringPair : CustomPair<string, string>
    {
        public StringPair() { }

        public StringPair(string key, string value)
            : base(key, value) { }
    }

    /// <summary>
    /// Typed key and value over the untyped pair, as in the older contract.
    /// </summary>
    public class CustomPair<TKey, TValue> : CustomPair
    {
        public TKey Key { get { return (TKey)_key; } set { _key = value; } }
        public TValue Value { get { return (TValue)_value; } set { _value = value; } }

        protected CustomPair() { }

        protected CustomPair(TKey key, TValue value)
        {
            _key = key;
            _value = value;
        }

        public override object GetValue()
        {
            return Value;
        }

        public override object GetKey()
        {
            return Key;
        }
    }

    /// <summary>
    /// What a V4 connector offers; the shared prompts and parameters are in DInfo.
    /// </summary>
    public class DiscoveryInfo : DInfo
    {
        public bool ServersMultiSelect;
        public bool MailBoxes;
        public bool MailboxOwnersIgnore;
        public bool DataStoresMultiSelect;
        public bool Types;
        public bool UseDeltaForIncremental;
        public bool TypesFilter;
        public bool MetaDataByType;
        public bool AuthorByDataStore;
        public bool TitleByDataStore;
        public bool FileEditable;
        public bool MBFilter1;
        public bool MBFilter1Required;
        public bool MBFilter2;
        public bool MBFilter2Required;
        public bool MBFilter3;
        public bool MBFilter3Required;
        public bool MBSegmentation;
        public bool UserLoad;
        public bool UserLoadAdditionalColumns;
        public bool GroupLoad;
        public bool GroupLoadAdditionalColumns;
        public bool GroupUsersLoad;
        public bool GroupGroupsLoad;
        public bool AllUsersGroup;
        public bool RealTimeSecurity;
        public bool RealTimeSecurityMultiUser;
        public bool MultipleWebServiceOption;
        public bool SupportsNativeACL;
        public bool CheckForChangeBasedOnIDOnly;
        public bool SupportsSecurityOnlyUpdate;
        public bool SupportsChangeOnlyUpdate;
        public bool UseFullFolderCrawlModel;
        public List<SecurityScriptMapping> DefaultSecurityScripts;
        public CustomParameterPair[] ConnectionParams;
        public CustomParameterPair[] ContentParams;
        public string DefaultValueForOverridableFields = "[ValueCalculatedByConnector]";
        public string TypesPrompt = "Types";
        public string TypesDesc = "Choose which types to include in the crawl";
        public string DefaultAuthorField = "[SPW_AUTHOR]";
        public string DefaultTitleField = "[SPW_TITLE]";
        public string DefaultURLField = "[SPW_URL]";
        public string DefaultExtensionField = "[SPW_EXTENSION]";
        public string DefaultFileField = "[SPW_FILEPATH]";
        public string DefaultContainerURLField = "[SPW_CONTAINER]";
        public bool AuthorEditable;
        public bool TitleEditable;
        public bool URLEditable;
        public bool ExtensionEditable;
        public bool ContainerURLEditable;
        public string MBFilter1Prompt = "Filter1";
        public string MBFilter1Desc = "Enter a filter";
        public string MBFilter2Prompt = "Filter2";
        public string MBFilter2Desc = "Enter a filter";
        public string MBFilter3Prompt = "Fitler3";
        public string MBFilter3Desc = "Enter a filter";
        public string UserLoadAdditionalPrompt = "Additional User Columns";
        public string UserLoadAdditionalDesc = "Specify any additional custom columns to be returned";
        public string GroupLoadAdditionalPrompt = "Additional Group Columns";
        public string GroupLoadAdditionalDesc = "Specify any additional custom columns to be returned";
        public string RealTimeSecurityDesc = "Enable real time trimming";
        public bool SupportsIncrementalCrawling = true;
        public bool SupportsTokenBasedEnumeration;
        public bool SupportsMaxPageSizeParameter;
    }

    /// <summary>
    /// What a V4 dataset connector offers.
    /// </summary>
    public class DSDiscoveryInfo : DInfo
    {
        public bool ServersReadOnly;
        public CustomParameterPair[] ConnectionParams;
        public CustomParameterPair[] ContentParams;
    }
}

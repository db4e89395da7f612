using System.Collections.Generic;
namespace DorbeRex.Search.Service.Interfaces
{
    /// <summary>
    /// Discovery data that is returned to the box so that it can be configured correctly
    /// </summary>
    public class DiscoveryInfo : DInfo
    {
        #region Source System (sometimes references SS, SS stands for Source System)

        /// <summary>
        /// Like every flag in this class without an initializer, this starts false. The DInfo
        /// summary asks connectors to set each one explicitly.
        /// </summary>
        public bool ServersMultiSelect;
        #endregion

        #region MailBox
        public bool MailBoxes;
        public bool MailboxOwnersIgnore;
        #endregion

        #region DataStore
        public bool DataStoresMultiSelect;
        #endregion

        #region File Types
        /// <summary>
        /// Does the connector support Types
        /// </summary>
        public bool Types;

        /// <summary>
        /// Delta update is used for incremental crawl when mode is set to "Incremental" instead of Change
        /// </summary>
        public bool UseDeltaForIncremental;

        /// <summary>
        /// Does the connector support Filter types
        /// </summary>
        public bool TypesFilter;
        #endregion

        #region Missing Meta Data
        /// <summary>
        /// Set to TRUE if you want the connector plugin to take care of "By Type Meta Data" concept. 
        /// This was implemented initially for SharePoint connector.
        /// </summary>
        public bool MetaDataByType;

        /// <summary>
        /// If it's TRUE, then Author field will be merged with Datastore fields. To override the column 
        /// please use "Override Default Author Field” discovery settings.
        /// </summary>
        public bool AuthorByDataStore;

        /// <summary>
        /// If it's TRUE, then Title field will be merged with Datastore fields. To override the column 
        /// please use “Override Default Title Field” discovery settings.
        /// </summary>
        public bool TitleByDataStore;

        /// <summary>
        /// FileEditable allows end user to change the file system column name on the discovery panel for source connectors
        /// </summary>
        public bool FileEditable;
        #endregion

        #region Mailbox Filters
        /// <summary>
        /// Each of the three mailbox filters has a support flag and a Required flag. Their prompts
        /// and descriptions are the MBFilterNPrompt and MBFilterNDesc strings further down.
        /// </summary>
        public bool MBFilter1;
        public bool MBFilter1Required;
        public bool MBFilter2;
        public bool MBFilter2Required;
        public bool MBFilter3;
        public bool MBFilter3Required;
        public bool MBSegmentation;
        #endregion

        #region User Load
        /// <summary>
        /// does the connector support user loading calls
        /// </summary>
        public bool UserLoad;

        /// <summary>
        /// does the connector support additional columns for user loading
        /// </summary>
        public bool UserLoadAdditionalColumns;
        #endregion

        #region GroupLoad
        /// <summary>
        /// does the connector support Group loading calls
        /// </summary>
        public bool GroupLoad;

        /// <summary>
        /// does the connector support additional columns for Group loading
        /// </summary>
        public bool GroupLoadAdditionalColumns;

        /// <summary>
        /// does the connector support loading of users from the Group loading calls
        /// </summary>
        public bool GroupUsersLoad;

        /// <summary>
        /// does the connector support loading of groups from the Group loading calls
        /// </summary>
        public bool GroupGroupsLoad;
        #endregion
        #region AllUsersGroup

        /// <summary>
        /// does the connector support AllUsersGroup
        /// </summary>
        public bool AllUsersGroup;
        #endregion

        #region Security

        /// <summary>
        /// This will set the connector to use realtime security trimming
        /// </summary>
        public bool RealTimeSecurity;

        /// <summary>
        /// This will set the connector to support realtime security trimming
        /// with multiple users and multiple credentials.
        /// </summary>
        public bool RealTimeSecurityMultiUser;

        /// <summary>
        /// This will set the connector to use SPW full crawl paging fix, which is necessary and needed by some connectors.
        /// When this is set to true, the connector will provide updates kv pairs with "SPAW_FULL_*" for paging purpose.
        /// </summary>
        public bool UseCustomPagingFix;

        public bool MultipleWebServiceOption;

        /// <summary>
        /// Needed for new security code latest 12/12 connector
        /// when this is set true, ACL include 4 pieces of information including ADDomain, PolicyID, AllowDeny and the usual SID/GroupID
        /// When it's false, then it's just 2 pieces of information including AllowDeny and SID/GroupID
        /// </summary>
        public bool SupportsNativeACL;

        /// <summary>
        /// A connector can have one of the following 3 mechanisms/methods to check for document changes.
        /// set MODIFICATIONDATE_CHANGED_ON_SECURITY_CHANGES true for method #1
        /// set MODIFICATIONDATE_SET_TO_MAXDATE true for method #2 
        /// set CHECK_FOR_CHANGE_BASED_ON_ID_ONLY true for methods #3
        /// set all 3 to false and document changed will be determined by checking both ID and ModificationDate
        /// </summary>
        public bool CheckForChangeBasedOnIDOnly;

        /// <summary>
        /// This is a new architecture within SPW which enables the the ability for it to be possible to send security only updates directly to the target
        /// through a stream.
        /// </summary>
        public bool SupportsSecurityOnlyUpdate;

        /// <summary>
        /// This indicates the connector has a change based crawl function
        /// </summary>
        public bool SupportsChangeOnlyUpdate;

        /// <summary>
        /// This will set the connector to use the new full folder crawl model where upates are sent directly to the target
        /// </summary>
        public bool UseFullFolderCrawlModel;

        /// <summary>
        /// Overrides the default scripts located in the security directories
        /// After upgrading add scripts to a crawler for the connector in security.cfg like the one below
        /// 
        /// [SDTestCrawler.SFD]
        /// ClassName=FileDirectoryScriptV2.FileDirectoryScriptV2
        /// 
        /// [SDTestCrawler.SFD]
        /// ClassName=FileDirectoryScript.FileDirectoryScript
        /// </summary>
        public List<SecurityScriptMapping> DefaultSecurityScripts;

        #endregion

        /// <summary>
        /// Both arrays are null until a connector assigns them. DSDiscoveryInfo declares its own
        /// fields with the same names, so code holding a DInfo reaches neither pair without a cast.
        /// </summary>
        public CustomParameterPair[] ConnectionParams;

        public CustomParameterPair[] ContentParams;

        /// <summary>
        /// This and the bracketed defaults below are plain initializers, so a connector may
        /// reassign any of them.
        /// </summary>
        public string DefaultValueForOverridableFields = "[ValueCalculatedByConnector]";

        public string TypesPrompt = "Types";
        public string TypesDesc = "Choose which types to include in the crawl";

        /// <summary>
        /// These are the default author, title, URL, extension, file path and container columns.
        /// The matching Editable members decide whether the discovery panel lets the user rename
        /// them.
        /// </summary>
        public string DefaultAuthorField = "[SPW_AUTHOR]";
        public string DefaultTitleField = "[SPW_TITLE]";
        public string DefaultURLField = "[SPW_URL]";
        public string DefaultExtensionField = "[SPW_EXTENSION]";
        public string DefaultFileField = "[SPW_FILEPATH]";
        public string DefaultContainerURLField = "[SPW_CONTAINER]";

        #region Editability Settings
        /// <summary>
        /// The backing fields start false, so each column below stays fixed on the discovery panel
        /// until its property is assigned.
        /// </summary>
        private bool _isTitleEditable;
        private bool _isAuthorEditable;
        private bool _isUrlEditable;
        private bool _isContainerEditable;
        private bool _isExtensionEditable;

        /// <summary>
        /// Allows end user to change the author column name on the discovery panel
        /// </summary>
        public bool AuthorEditable
        {
            get { return _isAuthorEditable; }
            set { _isAuthorEditable = value; }
        }

        /// <summary>
        /// Allows end user to change the title column name on the discovery panel
        /// </summary>
        public bool TitleEditable
        {
            get { return _isTitleEditable; }
            set { _isTitleEditable = value; }
        }

        /// <summary>
        /// Allows end user to change the URL column name on the discovery panel
        /// </summary>
        public bool URLEditable
        {
            get { return _isUrlEditable; }
            set { _isUrlEditable = value; }
        }

        /// <summary>
        /// Allows end user to change the extension column name on the discovery panel
        /// </summary>
        public bool ExtensionEditable
        {
            get { return _isExtensionEditable; }
            set { _isExtensionEditable = value; }
        }

        /// <summary>
        /// Allows end user to change the container column name on the discovery panel
        /// </summary>
        public bool ContainerURLEditable
        {
            get { return _isContainerEditable; }
            set { _isContainerEditable = value; }
        }
        #endregion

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

        /// <summary>
        /// This is the one flag in this class that starts true; a connector without incremental
        /// crawls has to set it to false.
        /// </summary>
        public bool SupportsIncrementalCrawling = true;

        /// <summary>
        /// Type.Name gives the bare name with no namespace, so InterfaceName must hold exactly
        /// "iCustomConnector3" for this to be true. With the default empty InterfaceName it is
        /// false.
        /// </summary>
        public bool SupportsTokenBasedEnumeration => (this.InterfaceName == typeof(iCustomConnector3).Name);

        /// <summary>
        /// This covers iCustomConnector2 and iCustomConnector only, so it and
        /// SupportsTokenBasedEnumeration are never both true.
        /// </summary>
        public bool SupportsMaxPageSizeParameter => (this.InterfaceName == typeof(iCustomConnector2).Name ||
                                                     this.InterfaceName == typeof(iCustomConnector).Name);
    }
}

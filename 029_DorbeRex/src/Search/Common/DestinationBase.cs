/*
 * Provides the shared base for crawl destinations. The main constructor rejects content without a
 * target index, loads the cache database connection, and assembles the metadata schema from the
 * content and its dataset mappings. It then loads the destination record, whose custom parameter
 * values become CustomFields. Subclasses supply the add, update, delete and remote-flush
 * operations; the overloads without a trace builder call those with a fresh StringBuilder and log
 * what it collects. FlushContent always clears the local item cache before any remote flush, and
 * legacy UI discovery data is translated into the extensible parameter model.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Common.DynamicUi;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;

namespace DorbeRex.Search.Common
{
    public abstract class DestinationBase : DorbeRex.Toolkit.Common.Crawl.IDestination 
	{
		/// <summary>
		/// One static logger is shared by every destination instance.
		/// </summary>
		private static readonly ILogger m_Logger = LogManager.GetLogger(typeof (DestinationBase));

	    /// <summary>
	    /// Backing field for DestItem; it stays null until Init(int) loads the destination or a
	    /// caller assigns DestItem.
	    /// </summary>
	    private DestinationItem dest;

		/// <summary>
		/// The steps run in a fixed order: defaults, index check, connection lookup, schema, then
		/// Init. The index check comes first, so content without a TargetIndex fails before any
		/// data service is called.
		/// </summary>
		public DestinationBase(ContentItem contentItem, IDalServiceFactory dalServiceFactory)
        {
            this._contentItem = contentItem;
            this._dalServiceFactory = dalServiceFactory;
            // These defaults hold until Init replaces destID; traceLevel stays Warning unless a
            // caller changes it.
            this.traceLevel = TraceLevelEnum.Warning;
            this.destID = -1;
            if (string.IsNullOrEmpty(contentItem.TargetIndex))
            {
                m_Logger.Error("No index is present on the content. Please go and Re-Save the content source. This will ensure the target index is created");
                throw new Exception("No index is present on the content source");
            }
            var databaseConnectionService = _dalServiceFactory.GetDatabaseConnectionService();
            // The cache database connection is kept for FlushContent, which opens the item service
            // on it.
            DatabaseConnectionItem dbConnectionItem = databaseConnectionService.Get(contentItem.CacheDatabaseConnectionId);
            _dbConnectionItem = dbConnectionItem;

            // Metadata comes from the master content when MasterContentId is set, otherwise from
            // this content's own Id. The LINQ chain is deferred, so the properties are read when
            // _metadataSchema is first enumerated, not here.
            _metadataSchema = dalServiceFactory.GetContentSourceMetadataPropertyService().
                GetAllContentMetadataByContent(contentItem.MasterContentId ?? contentItem.Id).
                Select(x => (MetadataItem)x);

            // Each dataset mapping adds its dataset's metadata with Union, which drops items that
            // compare equal. With no mappings, the schema is just the content metadata.
            if (contentItem.DatasetMappings != null && contentItem.DatasetMappings.Any())
            {
                var datasetMetadataPropertyService = dalServiceFactory.GetDatasetMetadataPropertyService();
                foreach (var datasetMapping in contentItem.DatasetMappings)
                {
                    var datasetMetadatas = datasetMetadataPropertyService.GetAllMetadataByDatasetId(datasetMapping.DatasetId);
                    _metadataSchema = _metadataSchema.Union(datasetMetadatas);
                }
            }
            
            // This runs last, so a missing destination record throws only after the schema has
            // been assembled.
            Init(contentItem.DestinationId);
        }
        /// <summary>
        /// Leaves the factory, connection, schema and DestItem unset and destID at 0; members that
        /// read them need those assigned first.
        /// </summary>
        public DestinationBase()
        {}

        /// <summary>
        /// Legacy discovery information.  By default returns empty settings.
        /// </summary>
        /// <returns></returns>
        public virtual iDestinationUIDiscoveryInfo GetUIDiscoveryInfo()
        {
            return new iDestinationUIDiscoveryInfo();
        }

        /// <summary>
        /// Overwrite this method instead of GetUIDiscoveryInfo.  By default, translates the old method into the new one automatically!
        /// </summary>
        /// <returns></returns>
        public virtual iDestinationExtensibleUI GetDiscoveryInfo()
        {
            // Subclasses that only override GetUIDiscoveryInfo still get the extensible form
            // through this translation.
            iDestinationUIDiscoveryInfo discovery = GetUIDiscoveryInfo();
            return TranslateIntoiDestinationExtensibleUI(discovery);
        }

        #region Additional Settings

        #region Fields

        /// <summary>
        /// Holds -1 from the main constructor until Init assigns the destination id that
        /// IncrementSyncId looks up.
        /// </summary>
        public int destID { get; set; }
        public Hashtable CacheHT { get; set; }
        public object CacheHTLock { get; set; }
       

        public TraceLevelEnum traceLevel { get; set; }


        protected ContentItem _contentItem;
        /// <summary>
        /// Set from the stored SyncId by Init and advanced by IncrementSyncId; only this class can
        /// set it.
        /// </summary>
        public int currentSyncID { get; private set; }
        protected IDalServiceFactory _dalServiceFactory;

		/// <summary>
		/// Union of content and dataset metadata built in the main constructor; it is null when the
		/// parameterless constructor is used.
		/// </summary>
		protected IEnumerable<MetadataItem> _metadataSchema;

        /// <summary>
        /// Maps the recognised keys onto the five text and five boolean custom fields, and ignores
        /// other keys. For example, {TextParam1: 42, BoolParam2: true} gives customText1 "42" and
        /// customBool2 true. Text values go through ToString and boolean values are cast, so a
        /// non-bool under a BoolParam key or a null text value throws. The catch then returns a
        /// fresh empty object, discarding every value already set. A null dictionary also yields an
        /// empty object.
        /// </summary>
        public static iDestinationUserCustomFields BuildDestinationUserCustomFields(Dictionary<string, object> customParameterValues)
        {
            try
            {
                if (customParameterValues == null)
                    return new iDestinationUserCustomFields();

                var uf = new iDestinationUserCustomFields();
                foreach (var kvp in customParameterValues)
                {
                    switch (kvp.Key)
                    {
                        case "TextParam1":
                            uf.customText1 = kvp.Value.ToString();
                            break;
                        case "TextParam2":
                            uf.customText2 = kvp.Value.ToString();
                            break;
                        case "TextParam3":
                            uf.customText3 = kvp.Value.ToString();
                            break;
                        case "TextParam4":
                            uf.customText4 = kvp.Value.ToString();
                            break;
                        case "TextParam5":
                            uf.customText5 = kvp.Value.ToString();
                            break;
                        case "BoolParam1":
                            uf.customBool1 = (bool)kvp.Value;
                            break;
                        case "BoolParam2":
                            uf.customBool2 = (bool)kvp.Value;
                            break;
                        case "BoolParam3":
                            uf.customBool3 = (bool)kvp.Value;
                            break;
                        case "BoolParam4":
                            uf.customBool4 = (bool)kvp.Value;
                            break;
                        case "BoolParam5":
                            uf.customBool5 = (bool)kvp.Value;
                            break;
                    }
                }
                return uf;
            }
            catch {}
            return new iDestinationUserCustomFields();
        }
       

        public string Login
        {
            get
            {
                // Reads DestItem, so it needs a loaded destination; with no auth data, the login
                // is an empty string.
                var login = DestItem.TargetSystemAuthData;
                if (login == null) return "";
                return CommonMethods.MyToString(login.UserAccount);
            }
        }

        public string Password
        {
            get
            {
                // The stored password is decrypted on every read. Missing auth data or an empty
                // stored value yields an empty string without calling the decryptor.
                var login = DestItem.TargetSystemAuthData;
				if(login == null || String.IsNullOrEmpty(login.Password))
                    return "";
                else
                {
                    string password = PasswordEncryption.Decrypt(login.Password);
                    return password;
                }
            }
        }

        
        /// <summary>
        /// Starts empty so the property never returns null before Init; Init replaces it with the
        /// fields built from the destination's custom parameters.
        /// </summary>
        private iDestinationUserCustomFields mCustomFields = new iDestinationUserCustomFields();
        public iDestinationUserCustomFields CustomFields
        {
            get { return mCustomFields; }
        }       

        public DestinationItem DestItem { get => dest; set => dest = value; }

        #endregion

        #region Abstract
        /// <summary>
        /// Deletes the locally cached synchronization records of the content and, unless
        /// only the cache is requested, flushes the remote content as well.
        /// </summary>
        /// <param name="cacheOnly">Should the flush be directed only to the internal cache</param>
        public int FlushContent(bool cacheOnly, int targetId, int contentId, ref StringBuilder trace)
        {
            // The local item cache for the given target and content ids is always cleared first.
            // When cacheOnly is false, the returned count is the remote flush's result, replacing
            // the local deleted-row count; when it is true, the local count is returned.
            IItemService itemService = _dalServiceFactory.GetItemService(_dbConnectionItem);
            int deletedRows = itemService.DeleteByContentId(targetId, contentId);

            if (!cacheOnly)
            {
                deletedRows = FlushRemoteContent(ref trace);
            }

            return deletedRows;
        }

        /// <summary>
        /// Subclasses remove the content from the remote system, return a count and append details
        /// to trace.
        /// </summary>
        public abstract int FlushRemoteContent(ref StringBuilder trace);

        #endregion

        /// <summary>
        /// Rereads the destination record by destID, so it starts from the stored value rather than
        /// the current currentSyncID, and returns that value plus one. For example, a stored SyncId
        /// of 7 sets currentSyncID to 8 and returns 8. This method writes nothing back, so two
        /// calls before the stored value changes both return 8. It throws when no record exists for
        /// destID.
        /// </summary>
        public int IncrementSyncId()
        {
            IDestinationService destinationService = _dalServiceFactory.GetDestinationService();
            DestinationItem item = destinationService.Get(destID);
            if (item == null)
            {
                throw new ApplicationException($"No destination content item found for:{destID}");
            }
            currentSyncID = Convert.ToInt32(item.SyncId);
            currentSyncID += 1;
            return currentSyncID;
        }

		/// <summary>
		/// Parameterless hook for subclasses; the constructors here do not call it.
		/// </summary>
		public virtual void Init()
		{ }

        /// <summary>
        /// Sets destID before the lookup, because the service call reads it. A missing record
        /// throws ApplicationException. The custom parameter values are cast to a dictionary, and a
        /// null value builds empty custom fields. currentSyncID starts at the stored SyncId.
        /// </summary>
        private void Init(int id)
        {
            this.destID = id;
            IDestinationService destService = _dalServiceFactory.GetDestinationService();
            DestItem = destService.Get(destID);
            if (DestItem == null)
            {
                throw new ApplicationException($"No destination content item found for:{id}");
            }
            mCustomFields = BuildDestinationUserCustomFields((Dictionary<string, object>)DestItem.CustomParameterValues);
            currentSyncID = DestItem.SyncId;
        }

		/// <summary>
		/// Does nothing by default.
		/// </summary>
		public virtual void SyncMetadata(MetadataField[] metadataFields)
		{
		}
		
		/// <summary>
		/// Returns advice strings for two named metadata fields, and an empty array returns an
		/// empty list at once. An absent field produces no issue. Only an inactive escbase_crawlurl
		/// or an escbasebadocacl with ExactMatch false is reported, and names are compared exactly,
		/// including case.
		/// </summary>
		public virtual List<string> MetadataDiagnostics(MetadataField[] metadataFields)
		{
			List<string> issues = new List<string>();
			if (metadataFields.Length == 0)
				return issues;

			var metadataCrawlURL =
				metadataFields.Where(metadata => metadata.Name == "escbase_crawlurl").FirstOrDefault();

			if (metadataCrawlURL != null && (metadataCrawlURL.IsActive == false))
			{
				issues.Add("The escbase_crawlurl is disabled; please enable it.");
			}

			var metadataACL =
				metadataFields.Where(metadata => metadata.Name == "escbasebadocacl").FirstOrDefault();

			if(metadataACL != null && !metadataACL.ExactMatch)
			{
				issues.Add("escbadocacl has exact match false; it must be true. If you have multi-level security, enable the same setting on the other escbaseacl properties.");
			}

			return issues;
		}
        #endregion

       #region Legacy Logging
        /// <summary>
        /// Legacy method that only exists due to the compatibility layer.
        /// </summary>
        /// <param name="ci"></param>
        /// <returns></returns>
        public ProcessResultWrapper DeleteContent(CrawlItem[] ci)
        {
            // Each call gets its own trace builder. Whatever the subclass writes is logged at
            // Trace level and then dropped, while the result is returned unchanged.
            StringBuilder trace = new StringBuilder();
            var ret = DeleteContent(ci, ref trace);
            m_Logger.Trace("Trace from the plugin's DeleteContent method (received via obsolete API): {0}", trace);
            return ret;
        }


        /// <summary>
        /// Generic UpdateContent method to update a document in a destination.
        /// </summary>
        /// <param name="ci"></param>
        /// <param name="maxTextSize"></param>
        /// <returns></returns>
        public ProcessResultWrapper UpdateContent(CrawlItemData[] ci, int maxTextSize)
        {
            // Same pattern as the delete wrapper, with maxTextSize passed through unchanged.
            StringBuilder trace = new StringBuilder();
            var ret = UpdateContent(ci, maxTextSize, ref trace);
            m_Logger.Trace("Trace from the plugin's UpdateContent method (received via obsolete API): {0}", trace);
            return ret;
        }

        /// <summary>
        /// Generic AddDocument method to put a document into a destination.
        /// </summary>
        /// <param name="ci"></param>
        /// <param name="maxTextSize"></param>
        /// <returns></returns>
        public ProcessResultWrapper AddContent(CrawlItemData[] ci, int maxTextSize)
        {

            StringBuilder trace = new StringBuilder();
            var ret = AddContent(ci, maxTextSize, ref trace);
            //If the caller overwrote the old method, the trace will be empty
            m_Logger.Trace("Trace from the plugin's AddContent method (received via obsolete API): {0}", trace);
            return ret;
        }

       #endregion



        #region Utilities

        /// <summary>
        /// Subclasses implement these three operations; the overloads without a trace builder above
        /// delegate here.
        /// </summary>
        public abstract ProcessResultWrapper AddContent(CrawlItemData[] ci, int maxTextSize, ref StringBuilder trace);

        public abstract ProcessResultWrapper UpdateContent(CrawlItemData[] ci, int maxTextSize, ref StringBuilder trace);

        public abstract ProcessResultWrapper DeleteContent(CrawlItem[] ci, ref StringBuilder trace);

        /// <summary>
        /// By default, the content name is used unchanged as the index name.
        /// </summary>
        public virtual string GetIndexName(string contentName)
        {
            return contentName;
        }

        #endregion

        /// <summary>
        /// Copies the login and permission options, then turns each enabled text and boolean slot
        /// into a parameter. Each parameter's Id is the same key BuildDestinationUserCustomFields
        /// reads, so saved values map back onto the customText and customBool fields. Slots are
        /// added in order 1 to 5, disabled ones are skipped, and the choice list stays empty.
        /// </summary>
        private iDestinationExtensibleUI TranslateIntoiDestinationExtensibleUI(iDestinationUIDiscoveryInfo discovery)
        {
            var dUI = new iDestinationExtensibleUI();
            dUI.allowADOption = discovery.allowADOption;
            dUI.allowEveryoneOption = discovery.allowEveryoneOption;
            dUI.allowNativeOption = discovery.allowNativeOption;
            dUI.Login = discovery.Login;
            dUI.LoginDesc = discovery.LoginDesc;
            dUI.LoginPrompt = discovery.LoginPrompt;
            dUI.PasswordPrompt = discovery.PasswordPrompt;
            dUI.StringParameters = new List<StringParameter>();
            dUI.BooleanParameters = new List<BooleanParameter>();
            dUI.ChoiceParameters = new List<ChoiceParameter>();
            if (discovery.TextParam1)
            {
                dUI.StringParameters.Add(new StringParameter()
                {
                    Id = "TextParam1",
                    NumberOfLines = discovery.TextParam1NumberOfLines,
                    IsMultiLine = discovery.TextParam1IsMultiline,
                    Description = discovery.TextParam1Desc,
                    Prompt = discovery.TextParam1Prompt,
                    Required = discovery.TextParam1Required,
                });
            }
            if (discovery.TextParam2)
            {
                dUI.StringParameters.Add(new StringParameter()
                {
                    Id = "TextParam2",
                    NumberOfLines = discovery.TextParam2NumberOfLines,
                    IsMultiLine = discovery.TextParam2IsMultiline,
                    Description = discovery.TextParam2Desc,
                    Prompt = discovery.TextParam2Prompt,
                    Required = discovery.TextParam2Required,
                });
            }
            if (discovery.TextParam3)
            {
                dUI.StringParameters.Add(new StringParameter()
                {
                    Id = "TextParam3",
                    NumberOfLines = discovery.TextParam3NumberOfLines,
                    IsMultiLine = discovery.TextParam3IsMultiline,
                    Description = discovery.TextParam3Desc,
                    Prompt = discovery.TextParam3Prompt,
                    Required = discovery.TextParam3Required,
                });
            }
            if (discovery.TextParam4)
            {
                dUI.StringParameters.Add(new StringParameter()
                {
                    Id = "TextParam4",
                    NumberOfLines = discovery.TextParam4NumberOfLines,
                    IsMultiLine = discovery.TextParam4IsMultiline,
                    Description = discovery.TextParam4Desc,
                    Prompt = discovery.TextParam4Prompt,
                    Required = discovery.TextParam4Required,
                });
            }
            if (discovery.TextParam5)
            {
                dUI.StringParameters.Add(new StringParameter()
                {
                    Id = "TextParam5",
                    NumberOfLines = discovery.TextParam5NumberOfLines,
                    IsMultiLine = discovery.TextParam5IsMultiline,
                    Description = discovery.TextParam5Desc,
                    Prompt = discovery.TextParam5Prompt,
                    Required = discovery.TextParam5Required,
                });
            }

            // Every boolean slot is marked Required regardless of the discovery data, whereas text
            // slots copy their own Required flag.
            if (discovery.BoolParam1)
            {
                dUI.BooleanParameters.Add(new BooleanParameter()
                {
                    Id = "BoolParam1",
                    Description = discovery.BoolParam1Desc,
                    Prompt = discovery.BoolParam1Prompt,
                    Required = true,
                });
            }
            if (discovery.BoolParam2)
            {
                dUI.BooleanParameters.Add(new BooleanParameter()
                {
                    Id = "BoolParam2",
                    Description = discovery.BoolParam2Desc,
                    Prompt = discovery.BoolParam2Prompt,
                    Required = true,
                });
            }
            if (discovery.BoolParam3)
            {
                dUI.BooleanParameters.Add(new BooleanParameter()
                {
                    Id = "BoolParam3",
                    Description = discovery.BoolParam3Desc,
                    Prompt = discovery.BoolParam3Prompt,
                    Required = true,
                });
            }
            if (discovery.BoolParam4)
            {
                dUI.BooleanParameters.Add(new BooleanParameter()
                {
                    Id = "BoolParam4",
                    Description = discovery.BoolParam4Desc,
                    Prompt = discovery.BoolParam4Prompt,
                    Required = true,
                });
            }
            if (discovery.BoolParam5)
            {
                dUI.BooleanParameters.Add(new BooleanParameter()
                {
                    Id = "BoolParam5",
                    Description = discovery.BoolParam5Desc,
                    Prompt = discovery.BoolParam5Prompt,
                    Required = true,
                });
            }
            return dUI;
        }

        /// <summary>
        /// By default, no diagnostic text is reported.
        /// </summary>
        public virtual string GetDiagnosticInformation(IEnumerable<ContentMetadataItem> contentMetadataItems)
        {
            return string.Empty;
        }

	    /// <summary>
	    /// Set only by the main constructor; FlushContent passes it to GetItemService.
	    /// </summary>
	    private DatabaseConnectionItem _dbConnectionItem;

        /// <summary>
        /// By default, exactly the given items are deleted; overrides can widen the list with
        /// related items.
        /// </summary>
        public virtual CrawlItem[] GetRelatedItemsToDelete(CrawlItem[] ci)
        {
            return ci;
        }

        /// <summary>
        /// By default, no existing children are reported; each call returns a new empty list.
        /// </summary>
        public virtual IEnumerable<string> GetExistingChildItemIds(CrawlItemData[] ci, string parentIdPropertyName)
        {
            return new List<string>();
        }
    }
}

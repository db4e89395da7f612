/*
 * Keeps a SQL cache of crawl items for one destination and moves each row of its items table
 * through short status codes, while subclasses send the content to the target store. The
 * constructor loads the metadata schema, the cache connection and the destination record, and Init
 * builds every SqlCommand once. Each database method then opens a new connection, attaches it to
 * the shared command, fills in parameters and runs it. A crawl writes rows through ProcessItems
 * and ProcessUpdateItems stamped with currentSyncID, GetWorkingSet hands pending rows to
 * AddContent, UpdateContent or DeleteContent, and UpdateItem or UpdateFailedItem records the
 * outcome. Folder rows, sync ids and itemgroups rows decide which items are flagged for deletion
 * or for a security update.
 */
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;
using DorbeRex.Toolkit.Common.Crawl;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.Common
{
    using Logging;
    using Newtonsoft.Json;

    /// <summary>
    /// Subclasses supply FlushRemoteContent, AddContent, UpdateContent and DeleteContent against
    /// the target store. The code in this class works only on the items and itemgroups tables of
    /// the cache database named by the content source's connection id.
    /// </summary>
    public abstract class iDestinationBase : IDestination
    {

        #region members

        /// <summary>
        /// One logger is shared by every instance and subclass, because it is static.
        /// </summary>
        private static readonly ILogger m_Logger = LogManager.GetLogger(typeof(iDestination));

        /// <summary>
        /// Destination record loaded by Init, or assigned through DestItem. GetFailCode reads its
        /// RetryCount, and Login and Password read its auth data, so those members need it to be
        /// set first.
        /// </summary>
        private DestinationItem dest;

        /// <summary>
        /// Configuration record fetched in Init; no other member shown here reads it.
        /// </summary>
        private ConfigurationItem _configuration;

        /// <summary>
        /// Each SqlCommand field is created once in Init with its parameters declared. Every method
        /// that uses one first attaches a freshly opened connection and then sets the values, so
        /// the parameter names and types declared in Init must match what those methods assign.
        /// </summary>
        private SqlCommand flagdeleteSyncSQL;

        private SqlCommand deleteItemSQL;

        private SqlCommand folderFlagDeleteSQL;

        private SqlCommand groupInsertSQL;

        private SqlCommand groupDeleteSQL;

        /// <summary>
        /// Finds an existing row for an item through the same MD5 uniqueHash that insertSQL stores.
        /// </summary>
        private SqlCommand checkSQL;

        /// <summary>
        /// Adds a new row; ProcessItems uses it when checkSQL finds no match.
        /// </summary>
        private SqlCommand insertSQL;

        /// <summary>
        /// Rewrites the status, sync id, batch and error fields of an existing row during
        /// ProcessItems.
        /// </summary>
        private SqlCommand updateSQL;

        /// <summary>
        /// Moves items whose stored groups contain a changed group to a pending security update.
        /// </summary>
        private SqlCommand updateGroupChangeSQL;

        /// <summary>
        /// Queues live items for update when a sibling row with the same item id but a different
        /// subid is pending.
        /// </summary>
        private SqlCommand updateSubidChangeSQL;

        private SqlCommand updateFailedSQL;

        private SqlCommand itemupdateSQL;

        /// <summary>
        /// Selects the next pending or retryable non-folder rows that no batch has claimed yet.
        /// </summary>
        private SqlCommand batchSQL;

        /// <summary>
        /// Claims one row for a batch by writing the batch number into customint1.
        /// </summary>
        private SqlCommand updateBatchSQL;

        /// <summary>
        /// Releases every claim for this destination by resetting customint1 to 0.
        /// </summary>
        private SqlCommand clearBatchSQL;

        private SqlCommand folderItemsSQL;

        private SqlCommand folderIncrementalSQL;

        private SqlCommand folderPurgeSQL;

        private SqlCommand folderFlagSQL;

        private SqlCommand folderUpdateSQL;

        private SqlCommand folderStatusUpdateSQL;

        /// <summary>
        /// Deletes rows in status D from earlier syncs; CleanUpDatabase runs it.
        /// </summary>
        private SqlCommand cleanUpDatabaseSQL = null;

        private object lockObj = new object();

        /// <summary>
        /// Row codes kept in items.status_c. P codes wait to be sent, A and U mean the target holds
        /// the item, D means it is gone, E codes are errors that are still retried and F codes are
        /// failures past RetryCount. The same literals also appear inside the SQL text in Init, so
        /// changing a value here means changing it there as well.
        /// </summary>
        public const string STATUS_PENDING_ADD = "PA"; // pending add operation
        public const string STATUS_PENDING_UPDATE = "PU"; // pending update operation
        public const string STATUS_PENDING_FOLDER_UPDATE = "PFU"; // pending folder update operation
        public const string STATUS_PENDING_SEC_UPDATE = "PSU";// pending security update operation
        public const string STATUS_ADDED = "A";
        public const string STATUS_UPDATED = "U";
        public const string STATUS_DELETED = "D";
        public const string STATUS_PENDINGDELETE = "PD";
        public const string STATUS_PENDINGDELETE2 = "PD2"; // status used when manual deletion results in parent deletion but child not
        /// <summary>
        /// GetFailCode returns an error code while the failure count is at or below RetryCount.
        /// GetWorkingSet's batch query picks these codes up again, so the item is retried.
        /// </summary>
        public const string STATUS_ERROR_ADD = "EA";
        public const string STATUS_ERROR_UPDATE = "EU";
        public const string STATUS_ERROR_SECURITYUPDATE = "ESU";
        public const string STATUS_ERROR_DELETE = "ED";
        /// <summary>
        /// Failure codes mark items past the retry limit. The batch query leaves these rows out,
        /// while ProcessItems can move them back to a pending code on a later crawl.
        /// </summary>
        public const string STATUS_FAIL_DELETE = "FD";
        public const string STATUS_FAIL_ADD = "FA";
        public const string STATUS_FAIL_UPDATE = "FU";
        public const string STATUS_FAIL_SECURITYUPDATE = "FSU";

        public const string ERROR_ACTION_READ = "R";
        public const string ERROR_ACTION_WRITE = "W";

        #endregion

        /// <summary>
        /// Content source passed to the constructor; its TargetIndex, ids and dataset mappings
        /// drive the setup.
        /// </summary>
        protected ContentItem _contentItem;

        /// <summary>
        /// Factory for the data services that load the destination, configuration, metadata and
        /// item records.
        /// </summary>
        protected IDalServiceFactory _dalServiceFactory;

        /// <summary>
        /// Combined metadata schema: the content source's own properties plus those of each mapped
        /// dataset.
        /// </summary>
        protected IEnumerable<MetadataItem> _metadataSchema;

        /// <summary>
        /// Starts as an empty set of custom fields, which Init replaces with values parsed from the
        /// destination record.
        /// </summary>
        private iDestinationUserCustomFields mCustomFields = new iDestinationUserCustomFields();

        /// <summary>
        /// Cache database connection record; OpenDbConnection and FlushContent both depend on it.
        /// </summary>
        private DatabaseConnectionItem _dbConnectionItem;

        /// <summary>
        /// Setup runs in a fixed order: the index check, then the cache connection, then the
        /// metadata schema, and last the destination record and SQL commands through Init. If any
        /// step throws, the object is never built.
        /// </summary>
        public iDestinationBase(ContentItem contentItem, IDalServiceFactory dalServiceFactory)
        {
            _contentItem = contentItem;
            _dalServiceFactory = dalServiceFactory;

            // Subclasses may raise or lower this default trace level after construction.
            traceLevel = TraceLevelEnum.Warning;

            // The value -1 marks "no destination yet" until Init assigns the real id at the end of
            // the constructor.
            destID = -1;
            // A missing or empty TargetIndex stops construction before any database or service
            // call is made.
            if (string.IsNullOrEmpty(contentItem.TargetIndex))
            {
                // abort 
                m_Logger.Error("No index is present on the content. Please go and Re-Save the content source. This will ensure the target index is created");
                throw new Exception("No index is present on the content source");
            }
            // The cache database is chosen per content source, so every later OpenDbConnection
            // call goes to this record.
            var dbConnect = dalServiceFactory.GetDatabaseConnectionService().Get(contentItem.CacheDatabaseConnectionId);
            _dbConnectionItem = dbConnect;

            //default schema
            _metadataSchema = dalServiceFactory.GetContentSourceMetadataPropertyService().GetAllContentMetadataByContent(contentItem.MasterContentId ?? contentItem.Id).Select(x => x);

            //union with the datasets schema
            if (contentItem.DatasetMappings != null && contentItem.DatasetMappings.Any())
            {
                // The dataset metadata service is fetched once and reused for every mapping.
                var ds = dalServiceFactory.GetDatasetMetadataPropertyService();
                foreach (var dataset in contentItem.DatasetMappings)
                {
                    // Union drops duplicates using MetadataItem's equality. The combined sequence
                    // is built lazily and evaluated each time it is enumerated.
                    _metadataSchema = _metadataSchema.Union(ds.GetAllMetadataByDatasetId(dataset.DatasetId));
                }
            }

            // get the initial dest item.
            Init(contentItem.DestinationId);
        }

        /// <summary>
        /// Used by Clone through Activator.CreateInstance. An instance made this way has no
        /// destination, commands or connection, so the database methods cannot be used on it.
        /// </summary>
        public iDestinationBase()
        {
        }

        /// <summary>
        /// Subclasses override this to declare their login prompts and custom parameters; the
        /// default enables none.
        /// </summary>
        public virtual iDestinationUIDiscoveryInfo GetUIDiscoveryInfo()
        {
            return new iDestinationUIDiscoveryInfo();
        }

        /// <summary>
        /// Turns the subclass's discovery flags into the parameter lists of the extensible UI
        /// model.
        /// </summary>
        public virtual iDestinationExtensibleUI GetDiscoveryInfo()
        {
            var uiDiscoveryInfo = GetUIDiscoveryInfo();
            return TranslateIntoiDestinationExtensibleUI(uiDiscoveryInfo);
        }

        /// <summary>
        /// As in DestinationBase: no diagnostics, only the given items deleted, no child items.
        /// </summary>
        public virtual string GetDiagnosticInformation(IEnumerable<ContentMetadataItem> contentMetadataItems) => string.Empty;

        /// <summary>
        /// By default only the given items are deleted: the same array is returned, with nothing
        /// added.
        /// </summary>
        public virtual CrawlItem[] GetRelatedItemsToDelete(CrawlItem[] ci) => ci;

        /// <summary>
        /// Returns a new empty list on each call, so no existing child ids are reported by default.
        /// </summary>
        public virtual IEnumerable<string> GetExistingChildItemIds(CrawlItemData[] ci, string parentIdPropertyName) => new List<string>();

        /// <summary>
        /// Destination id used in every per-destination SQL filter and in GenEncodedURL.
        /// </summary>
        public int destID { get; set; }

        public Hashtable CacheHT { get; set; }

        public object CacheHTLock { get; set; }

        /// <summary>
        /// Trace level is Warning unless set otherwise after construction.
        /// </summary>
        public TraceLevelEnum traceLevel { get; set; }

        /// <summary>
        /// Sync number stamped on rows by ProcessItems. FlagDeleteBySync and CleanUpDatabase
        /// compare stored lastsync_id values against it.
        /// </summary>
        public int currentSyncID { get; private set; }

        #region target methods, asbtract.


        /// <summary>
        /// remove all content
        /// </summary>
        public abstract int FlushRemoteContent(ref StringBuilder trace);

        /// <summary>
        /// Add item arrays into target store.  ProcessResultWrapper is the results of the operation.
        /// </summary>
        /// <param name="ci"></param>
        /// <param name="trace"></param>
        /// <returns></returns>
        public abstract ProcessResultWrapper AddContent(CrawlItemData[] ci, int maxTextSize, ref StringBuilder trace );

        /// <summary>
        /// Update item array into target store.  
        /// </summary>
        /// <param name="ci"></param>
        /// <param name="trace"></param>
        /// <returns></returns>
        public abstract ProcessResultWrapper UpdateContent(CrawlItemData[] ci, int maxTextSize, ref StringBuilder trace);


        /// <summary>
        /// Removes the given items from the target store and reports a result for each one.
        /// </summary>
        public abstract ProcessResultWrapper DeleteContent(CrawlItem[] ci, ref StringBuilder trace);

        /// <summary>
        /// backward cpmpatibility remove in version 4
        /// </summary>
        [Obsolete("Legacy v3 API Method",true)]
        public ProcessResultWrapper DeleteContent(CrawlItem[] ci)
        {
            // Each obsolete overload collects the plugin's trace into a local builder and logs it
            // at trace level, because the old signature has no way to return it. The attribute's
            // error flag makes new code calling this overload fail to compile.
            var builder = new System.Text.StringBuilder();
            var result = DeleteContent(ci, ref builder);
            m_Logger.Trace("Trace from the plugin's DeleteContent method (received via obsolete API): {0}",builder);
            return result;
        }

        /// <summary>
        /// Same wrapper as for DeleteContent, routing to the UpdateContent overload that takes a
        /// trace.
        /// </summary>
        [Obsolete("Legacy v3 API Method", true)]
        public ProcessResultWrapper UpdateContent(CrawlItemData[] ci, int maxTextSize)
        {
            var builder = new System.Text.StringBuilder();
            var result = UpdateContent(ci, maxTextSize,ref builder);
            m_Logger.Trace("Trace from the plugin's UpdateContent method (received via obsolete API): {0}", builder);
            return result;
        }

        /// <summary>
        /// Same wrapper, routing to the AddContent overload that takes a trace.
        /// </summary>
        [Obsolete("Legacy v3 API Method", true)]
        public ProcessResultWrapper AddContent(CrawlItemData[] ci, int maxTextSize)
        {
            var builder = new System.Text.StringBuilder();
            var result = AddContent(ci, maxTextSize,ref builder);
            m_Logger.Trace("Trace from the plugin's AddContent method (received via obsolete API): {0}", builder);
            return result;
        }
        #endregion

        #region update group


        /// <summary>
        /// By default reports success without doing anything; subclasses that keep native groups
        /// override it.
        /// </summary>
        public virtual bool UpdateNativeGroups(int conId)
        {
            return true;
        }

        #endregion

        #region internal methods

        /// <summary>
        /// Builds one ProcessResult per input item, in the same order, carrying the item's uid and
        /// remote id. The subclass can then fill in outcomes by index. An empty input gives an
        /// empty array.
        /// </summary>
        public ProcessResultWrapper InitProcessResultArray(CrawlItemData[] ci)
        {
            ProcessResult[] prArray = new ProcessResult[ci.Length];
            for (int i = 0; i <= prArray.Length - 1; i++)
            {
                prArray[i] = new ProcessResult();
                prArray[i].uid = ci[i].uid;
                prArray[i].remoteID = ci[i].remoteid;
            }
            ProcessResultWrapper prWrap = new ProcessResultWrapper();
            prWrap.pr = prArray;

            return prWrap;
        }

        /// <summary>
        /// Same as the CrawlItemData overload, but for the delete path's CrawlItem array.
        /// </summary>
        public ProcessResultWrapper InitProcessResultArray(CrawlItem[] ci)
        {
            ProcessResult[] prArray = new ProcessResult[ci.Length];
            for (int i = 0; i <= prArray.Length - 1; i++)
            {
                prArray[i] = new ProcessResult();
                prArray[i].uid = ci[i].uid;
                prArray[i].remoteID = ci[i].remoteid;
            }
            ProcessResultWrapper prWrap = new ProcessResultWrapper();
            prWrap.pr = prArray;

            return prWrap;
        }

        /// <summary>
        /// if reached max failures codes change to new code.
        /// </summary>
        public string GetFailCode(string currentCode, int currentFailCount)
        {
            // if error and faisl is greater than max Failures.
            if ((currentCode == STATUS_PENDINGDELETE) | (currentCode == STATUS_PENDINGDELETE2) | (currentCode == STATUS_ERROR_DELETE))
            {
                // With RetryCount 3, a PA item at failure count 3 becomes EA and is retried, while
                // count 4 gives FA. The delete, security-update and update families below follow
                // the same rule.
                if (currentFailCount > dest.RetryCount)
                {
                    return STATUS_FAIL_DELETE;
                }
                else
                    return STATUS_ERROR_DELETE;
            }

            if ((currentCode == STATUS_PENDING_ADD) | (currentCode == STATUS_ERROR_ADD))
            {
                if (currentFailCount > dest.RetryCount)
                {
                    return STATUS_FAIL_ADD;
                }
                else
                    return STATUS_ERROR_ADD;
            }
            if ((currentCode == STATUS_PENDING_SEC_UPDATE) | (currentCode == STATUS_ERROR_SECURITYUPDATE))
            {
                if (currentFailCount > dest.RetryCount)
                {
                    return STATUS_FAIL_SECURITYUPDATE;
                }
                else
                    return STATUS_ERROR_SECURITYUPDATE;
            }
            if ((currentCode == STATUS_PENDING_UPDATE) | (currentCode == STATUS_ERROR_UPDATE))
            {
                if (currentFailCount > dest.RetryCount)
                {
                    return STATUS_FAIL_UPDATE;
                }
                else
                    return STATUS_ERROR_UPDATE;
            }
            // Codes outside the four families, such as A, U, D or an F code, make this throw.
            throw new ApplicationException("Bad code combination in GetFailCode");
        }

        /// <summary>
        /// Number of items a subclass sends per call; the default of 1 sends them one at a time.
        /// </summary>
        public virtual int GetBatchSize()
        {
            return 1;
        }

        #endregion

        /// <summary>
        /// Serialises the fields with the toolkit's CommonFunctions.Serialize.
        /// </summary>
        public static string SerializeCustom(iDestinationUserCustomFields cust)
        {
            return CommonFunctions.Serialize(cust);
        }

        /// <summary>
        /// Maps the stored parameter dictionary onto the fixed custom field slots by key name. The
        /// keys match the Ids that TranslateIntoiDestinationExtensibleUI gives the UI parameters.
        /// </summary>
        public static iDestinationUserCustomFields BuildDestinationUserCustomFields(Dictionary<string, object> customParameterValues)
        {
            try
            {
                // A destination without stored parameters gets empty defaults instead of an
                // exception.
                if (customParameterValues == null)
                {
                    // no parameters in content object.
                    return new iDestinationUserCustomFields();
                }

                iDestinationUserCustomFields cf = new iDestinationUserCustomFields();
                // Keys outside the ten known names are ignored.
                foreach (KeyValuePair<string, object> item in customParameterValues)
                {
                    switch (item.Key)
                    {
                        case "TextParam1":
                            // A null value under a text key throws on ToString, which sends
                            // control to the catch below.
                            cf.customText1 = item.Value.ToString();
                            break;
                        case "TextParam2":
                            cf.customText2 = item.Value.ToString();
                            break;
                        case "TextParam3":
                            cf.customText3 = item.Value.ToString();
                            break;
                        case "TextParam4":
                            cf.customText4 = item.Value.ToString();
                            break;
                        case "TextParam5":
                            cf.customText5 = item.Value.ToString();
                            break;
                        case "BoolParam1":
                            // The value must already be a boxed bool; a string such as "true"
                            // fails the cast and sends control to the catch.
                            cf.customBool1 = (bool)item.Value;
                            break;
                        case "BoolParam2":
                            cf.customBool2 = (bool)item.Value;
                            break;
                        case "BoolParam3":
                            cf.customBool3 = (bool)item.Value;
                            break;
                        case "BoolParam4":
                            cf.customBool4 = (bool)item.Value;
                            break;
                        case "BoolParam5":
                            cf.customBool5 = (bool)item.Value;
                            break;
                        default:
                            break;
                    }
                }

                return cf;
            }
            catch (Exception)
            {

            }
            // Any exception inside the loop discards the values parsed so far, and a fresh empty
            // set is returned.
            return new iDestinationUserCustomFields();
        }

        /// <summary>
        /// Gets the login user account.
        /// </summary>
        public string Login
        {
            // Returns an empty string when the destination has no auth data; otherwise it returns
            // the account converted with MyToString.
            get
            {
                var data = DestItem.TargetSystemAuthData;
                if (data == null) return "";
                return CommonMethods.MyToString(data.UserAccount);
            }
        }
        /// <summary>
        /// Gets unencrypted password.
        /// </summary>
        public string Password
        {
            // Returns an empty string when there is no auth data or no stored password; otherwise
            // it returns PasswordEncryption.Decrypt of the stored value.
            get
            {
                var data = DestItem.TargetSystemAuthData;
                if (data == null || string.IsNullOrEmpty(data.Password)) return "";
                return PasswordEncryption.Decrypt(data.Password);
            }
        }

        protected string GenEncodedURL(CrawlItemData cid)
        {
            return "esc://" + destID.ToString() + "/data." + cid.extension + "?id=" + HttpUtility.UrlEncode(cid.id) + "&subid=" + HttpUtility.UrlEncode(cid.subid) + "&fid=" + HttpUtility.UrlEncode(cid.folderid) + "&fsubid=" + HttpUtility.UrlEncode(cid.foldersubid);
        }

        #region extension methods



        /// <summary>
        /// user facing; 
        /// </summary>
        public iDestinationUserCustomFields CustomFields
        {
            // Holds the values parsed in Init; before Init, or on a clone, this is an empty set.
            get
            {
                return mCustomFields;
            }
        }

        #endregion

        /// <summary>
        /// Settable so that code outside the constructor can supply or replace the destination
        /// record.
        /// </summary>
        public DestinationItem DestItem
        {
            get
            {
                return dest;
            }
            set
            {
                dest = value;
            }
        }

     

        /// <summary>
        /// Reads the stored sync id and returns it plus one, for example 41 becomes 42, and keeps
        /// the result in currentSyncID. Nothing here writes the new value back to the destination
        /// record.
        /// </summary>
        public int IncrementSyncId()
        {
            var service = _dalServiceFactory.GetDestinationService();
            var destCon = service.Get(destID);
            if (destCon == null)
            {
                throw new ApplicationException("No destination content item found for:" + destID);
            }
            // Convert.ToInt32 accepts the stored SyncId whatever numeric type the service returns.
            currentSyncID = Convert.ToInt32(destCon.SyncId);

            currentSyncID++;
            return currentSyncID;
        }


        #region worker functions

        /// <summary>
        /// Creates a bare instance of the concrete subclass, which therefore needs a public
        /// parameterless constructor. No state is copied into it.
        /// </summary>
        public IDestination Clone()
        {
            return (IDestination)Activator.CreateInstance(this.GetType());
        }

        /// <summary>
        /// Hook for subclasses that takes no arguments; the base version does nothing.
        /// </summary>
        public virtual void Init() { }

        /// <summary>
        /// Loads the destination record and prepares every SQL command. A missing destination
        /// throws before any command is created.
        /// </summary>
        private void Init(int id)
        {
            destID = id;
            var service = _dalServiceFactory.GetDestinationService();
            DestItem = service.Get(destID);
            if (DestItem == null)
            {
                throw new ApplicationException("No destination content item found for:" + id);
            }
            // Custom fields come from the destination record, not from the content source.
            mCustomFields = BuildDestinationUserCustomFields(DestItem.CustomParameterValues);

            // Starts from the stored sync id; IncrementSyncId later moves it forward by one.
            currentSyncID = DestItem.SyncId;

            _configuration = _dalServiceFactory.GetConfigurationService().Get();
            // destination used cached database?

            using (SqlConnection oConn = OpenDbConnection())
            {
                // Picks non-folder rows that no batch has claimed (customint1 = 0) and that are
                // pending or in an error state, oldest insert first. F and final codes are left
                // out, so failed items stop being retried. NOLOCK reads may include rows that
                // other sessions have not committed.
                batchSQL = new SqlCommand("select * from items WITH (NOLOCK) where isFolder=0 and dest_id = @DESTID and customint1 = 0 and status_c in ('PA','PU','PSU','PD','PD2','ED','EU','EA','ESU') order by insert_d", oConn);
                batchSQL.Parameters.Add("@DESTID", SqlDbType.Int);

                // Assigning lastupdate_d to itself keeps that timestamp while only the batch
                // marker changes.
                updateBatchSQL = new SqlCommand("update items set customint1 = @PROCESSBATCH,lastupdate_d=lastupdate_d where isFolder=0 and dest_id = @DESTID and id = @ID", oConn);
                updateBatchSQL.Parameters.Add("@ID", SqlDbType.BigInt);
                updateBatchSQL.Parameters.Add("@DESTID", SqlDbType.Int);
                updateBatchSQL.Parameters.Add("@PROCESSBATCH", SqlDbType.Int);


                // Releases every claimed row of this destination; GetWorkingSet runs it when the
                // first batch starts.
                clearBatchSQL = new SqlCommand("update items set customint1 = 0 ,lastupdate_d=lastupdate_d where isFolder=0 and dest_id = @DESTID", oConn);
                clearBatchSQL.Parameters.Add("@DESTID", SqlDbType.Int);

                // Removes the item row only; DeleteItem clears its itemgroups rows first.
                deleteItemSQL = new SqlCommand("delete from items where id = @ID", oConn);
                deleteItemSQL.Parameters.Add("@ID", SqlDbType.BigInt);

                // Folders still marked PFU, meaning FlagFolders flagged them and no crawl has
                // cleared the mark since.
                folderItemsSQL = new SqlCommand("select * from items WITH (NOLOCK) where isFolder=1 and dest_id = @DESTID and status_c IN ('PFU')", oConn);
                folderItemsSQL.Parameters.Add("@DESTID", SqlDbType.Int);

                // Folder rows not touched since the given date, with the cutoff date included.
                folderIncrementalSQL = new SqlCommand("select * from items WITH (NOLOCK) where isFolder=1 and dest_id = @DESTID and lastupdate_d <= @SYNCDATE", oConn);
                folderIncrementalSQL.Parameters.Add("@DESTID", SqlDbType.Int);
                folderIncrementalSQL.Parameters.Add("@SYNCDATE", SqlDbType.DateTime);

                // Two statements run in order. The first flags the folder's items that the target
                // may hold as PD, leaving out D rows and items whose add never succeeded (PA, EA,
                // FA). The second deletes the folder's other non-folder rows, which are D, PA, EA
                // and FA, since there is nothing to remove at the target for them.
                folderFlagDeleteSQL = new SqlCommand("update items set lastupdate_d = getutcdate(), status_c = 'PD' where isFolder=0 and dest_id = @DESTID and status_c not in ('D','PA','EA','FA') and folderid = @FOLDERID and foldersubid = @FOLDERSUBID;delete from items where isFolder=0 and dest_id = @DESTID and status_c not in ('PD','PD2')  and folderid = @FOLDERID and foldersubid = @FOLDERSUBID", oConn);
                folderFlagDeleteSQL.Parameters.Add("@DESTID", SqlDbType.Int);
                folderFlagDeleteSQL.Parameters.Add("@FOLDERID", SqlDbType.NVarChar, 200);
                folderFlagDeleteSQL.Parameters.Add("@FOLDERSUBID", SqlDbType.NVarChar, 200);

                // Deletes folder rows still marked PFU. It must run after FlushFolderItems, which
                // reads those same rows to find each folder's items.
                folderPurgeSQL = new SqlCommand("delete from items where isFolder=1 and dest_id = @DESTID and status_c IN ('PFU')", oConn);
                folderPurgeSQL.Parameters.Add("@DESTID", SqlDbType.Int);

                // Marks every folder of this destination PFU. A crawl that reaches a folder
                // rewrites it to PU in ProcessItems, so only folders the crawl did not see stay
                // PFU.
                folderFlagSQL = new SqlCommand("update items set status_c = 'PFU' where isFolder=1 and dest_id = @DESTID", oConn);
                folderFlagSQL.Parameters.Add("@DESTID", SqlDbType.Int);

                // Three statements run in order. Every row with an older lastsync_id is flagged
                // PD, rows already in D are deleted, and folder rows from older syncs are then
                // deleted outright. For example, with currentSyncID 42, a row last seen in sync 41
                // becomes PD.
                flagdeleteSyncSQL = new SqlCommand("update items set lastupdate_d = getutcdate(), status_c = 'PD' where dest_id = @DESTID and lastsync_id < @CURSYNC;delete from items where dest_id = @DESTID and status_c = 'D';delete from items where dest_id = @DESTID and isFolder=1 and lastsync_id < @CURSYNC", oConn);
                flagdeleteSyncSQL.Parameters.Add("@DESTID", SqlDbType.Int);
                flagdeleteSyncSQL.Parameters.Add("@CURSYNC", SqlDbType.Int);
                
                // Removes every group link of one item.
                groupDeleteSQL = new SqlCommand("delete from itemgroups where id = @ID", oConn);
                groupDeleteSQL.Parameters.Add("@ID", SqlDbType.BigInt);

                // Adds one group link for an item; UpdateItem runs it once per distinct group.
                groupInsertSQL = new SqlCommand("INSERT INTO itemgroups (id,group_id) VALUES (@ID,@GROUPID)", oConn);
                groupInsertSQL.Parameters.Add("@GROUPID", SqlDbType.NVarChar, 200);
                groupInsertSQL.Parameters.Add("@ID", SqlDbType.BigInt);

                // Matches on an MD5 hex of itemid, subid, folderid and foldersubid joined by "!!".
                // The expression must stay identical to the one in insertSQL, or existing rows
                // will never be found.
                checkSQL = new SqlCommand("select id,remoteid, erroraction,itemid, status_c,  errorCount, error, itemlastupdate_d from items WITH (NOLOCK) where dest_id = @DESTID and  uniqueHash = CONVERT(VARCHAR(32), HashBytes('md5', @ITEMID + N'!!' + @ITEMSUBID + N'!!' + @FOLDERID + N'!!' + @FOLDERSUBID), 2) ", oConn);
                checkSQL.Parameters.Add("@ITEMID", SqlDbType.NVarChar, 200);
                checkSQL.Parameters.Add("@ITEMSUBID", SqlDbType.NVarChar, 200);
                checkSQL.Parameters.Add("@FOLDERID", SqlDbType.NVarChar, 200);
                checkSQL.Parameters.Add("@FOLDERSUBID", SqlDbType.NVarChar, 200);
                checkSQL.Parameters.Add("@DESTID", SqlDbType.Int);
                
                // New rows start with insert and update times set to the UTC now and store the
                // same uniqueHash that checkSQL searches on.
                insertSQL = new SqlCommand("INSERT INTO items (dest_id,itemid,itemsubid,folderid,foldersubid ,status_c,insert_d,lastupdate_d,lastsync_id, batch, extension,itemlastupdate_d,isFolder,uniqueHash, NextEnumerationSyncToken, NextAdditionalChangesSyncToken) VALUES (@DESTID,@ITEMID,@ITEMSUBID,@FOLDERID,@FOLDERSUBID,@STATUS,getutcdate(),getutcdate(),@LASTSYNCID,@BATCHID,@EXTENSION,@ITEMLASTUPDATE,@ISFOLDER,CONVERT(VARCHAR(32), HashBytes('md5', @ITEMID + N'!!' + @ITEMSUBID + N'!!' + @FOLDERID + N'!!' + @FOLDERSUBID), 2), @NextEnumerationSyncToken, @NextAdditionalChangesSyncToken)", oConn);
                insertSQL.Parameters.Add("@ITEMID", SqlDbType.NVarChar, 200);
                insertSQL.Parameters.Add("@ITEMSUBID", SqlDbType.NVarChar, 200);
                insertSQL.Parameters.Add("@FOLDERID", SqlDbType.NVarChar, 200);
                insertSQL.Parameters.Add("@FOLDERSUBID", SqlDbType.NVarChar, 200);
                insertSQL.Parameters.Add("@DESTID", SqlDbType.Int);
                insertSQL.Parameters.Add("@STATUS", SqlDbType.NVarChar, 5);
                insertSQL.Parameters.Add("@LASTSYNCID", SqlDbType.Int);
                insertSQL.Parameters.Add("@BATCHID", SqlDbType.Int);
                insertSQL.Parameters.Add("@ITEMLASTUPDATE", SqlDbType.DateTime);
                insertSQL.Parameters.Add("@EXTENSION", SqlDbType.NVarChar, 50);
                insertSQL.Parameters.Add("@ISFOLDER", SqlDbType.Bit);
                insertSQL.Parameters.Add("@NextEnumerationSyncToken", SqlDbType.NVarChar, 1000);
                insertSQL.Parameters.Add("@NextAdditionalChangesSyncToken", SqlDbType.NVarChar, 1000);

                // Rewrites status, sync id, batch, extension and error fields for an existing row;
                // ProcessItems fills in every parameter.
                updateSQL = new SqlCommand("update items set lastupdate_d = getutcdate(), itemlastupdate_d = @ITEMLASTUPDATE, status_c = @STATUS, error = @ERROR,lastsync_id = @LASTSYNCID, batch = @BATCHID,extension=@EXTENSION, errorCount = @ERRORCOUNT  where id = @ID", oConn);
                updateSQL.Parameters.Add("@ID", SqlDbType.BigInt);
                updateSQL.Parameters.Add("@STATUS", SqlDbType.NVarChar, 5);
                updateSQL.Parameters.Add("@LASTSYNCID", SqlDbType.Int);
                updateSQL.Parameters.Add("@ITEMLASTUPDATE", SqlDbType.DateTime);
                updateSQL.Parameters.Add("@ERRORCOUNT", SqlDbType.Int);
                updateSQL.Parameters.Add("@BATCHID", SqlDbType.Int);
                updateSQL.Parameters.Add("@ERROR", SqlDbType.NVarChar, -1);
                updateSQL.Parameters.Add("@EXTENSION", SqlDbType.NVarChar, 50);
                
                // Only items already live at the target (A or U) that carry the group are moved to
                // PSU.
                updateGroupChangeSQL = new SqlCommand("update items set lastupdate_d = getutcdate(), status_c = 'PSU' where dest_id = @DESTID and status_c in ('A','U') and id in (select id from itemgroups where group_id = @GROUPID) ", oConn);
                updateGroupChangeSQL.Parameters.Add("@GROUPID", SqlDbType.NVarChar, 200);
                updateGroupChangeSQL.Parameters.Add("@DESTID", SqlDbType.Int);

                // Self join: a live row becomes PU when another row with the same item id and
                // folder but a different subid is in PA, PU or PD.
                updateSubidChangeSQL = new SqlCommand("update ii set ii.lastupdate_d = getutcdate(), ii.status_c = 'PU' FROM items ii INNER JOIN items iii ON ii.dest_id = iii.dest_id and iii.status_c in ('PA','PU','PD') and ii.itemid=iii.itemid and ii.itemsubid <> iii.itemsubid and ii.folderid = iii.folderid and ii.foldersubid = iii.foldersubid and ii.dest_id = @DESTID and ii.status_c in ('A','U')", oConn);
                updateSubidChangeSQL.Parameters.Add("@DESTID", SqlDbType.Int);

                // Records a new status and error text for one row by id; the count comes from
                // UpdateFailedItem.
                updateFailedSQL = new SqlCommand("update items set lastupdate_d = getutcdate(), status_c = @STATUS, error = @ERROR, errorCount = @ERRORCOUNT  where  id = @ID ", oConn);
                updateFailedSQL.Parameters.Add("@ID", SqlDbType.BigInt);
                updateFailedSQL.Parameters.Add("@STATUS", SqlDbType.NVarChar, 5);
                updateFailedSQL.Parameters.Add("@ERRORCOUNT", SqlDbType.Int);
                updateFailedSQL.Parameters.Add("@ERROR", SqlDbType.NVarChar, -1);

                // Records the result of sending an item: its remote id, the time taken, the status
                // and the error fields.
                itemupdateSQL = new SqlCommand("update items set remoteid = @REMOTEID,lastactiontimespan=@LASTACTION, lastupdate_d = getutcdate(), itemlastupdate_d = @ITEMLASTUPDATE, status_c = @STATUS, error = @ERROR,errorCount = @ERRORCOUNT  where  id = @ID ", oConn);
                itemupdateSQL.Parameters.Add("@ID", SqlDbType.BigInt);
                itemupdateSQL.Parameters.Add("@STATUS", SqlDbType.NVarChar, 5);
                itemupdateSQL.Parameters.Add("@ERRORCOUNT", SqlDbType.Int);
                itemupdateSQL.Parameters.Add("@ERROR", SqlDbType.NVarChar, -1);
                itemupdateSQL.Parameters.Add("@REMOTEID", SqlDbType.NVarChar, 500);
                itemupdateSQL.Parameters.Add("@LASTACTION", SqlDbType.Int);
                itemupdateSQL.Parameters.Add("@ITEMLASTUPDATE", SqlDbType.DateTime);

                // Marks a folder as updated, stores its last update time and resets its error
                // count to 0.
                folderUpdateSQL = new SqlCommand("update items set status_c='U',lastactiontimespan=@LASTACTION, lastupdate_d = getutcdate(), itemlastupdate_d = @ITEMLASTUPDATE, errorCount = 0 where isfolder=1 and dest_id = @DESTID and folderid = @FOLDERID and foldersubid = @FOLDERSUBID", oConn);
                folderUpdateSQL.Parameters.Add("@DESTID", SqlDbType.Int);
                folderUpdateSQL.Parameters.Add("@FOLDERID", SqlDbType.NVarChar, 200);
                folderUpdateSQL.Parameters.Add("@FOLDERSUBID", SqlDbType.NVarChar, 200);
                folderUpdateSQL.Parameters.Add("@LASTACTION", SqlDbType.Int);
                folderUpdateSQL.Parameters.Add("@ITEMLASTUPDATE", SqlDbType.DateTime);

                // Like folderUpdateSQL, but changes only the status and the action time, leaving
                // dates and error count alone.
                folderStatusUpdateSQL = new SqlCommand("update items set status_c='U',lastactiontimespan=@LASTACTION where isfolder=1 and dest_id = @DESTID and folderid = @FOLDERID and foldersubid = @FOLDERSUBID", oConn);
                folderStatusUpdateSQL.Parameters.Add("@DESTID", SqlDbType.Int);
                folderStatusUpdateSQL.Parameters.Add("@FOLDERID", SqlDbType.NVarChar, 200);
                folderStatusUpdateSQL.Parameters.Add("@FOLDERSUBID", SqlDbType.NVarChar, 200);
                folderStatusUpdateSQL.Parameters.Add("@LASTACTION", SqlDbType.Int);

                // Has no dest_id filter, so it removes D rows from older syncs for every
                // destination in the cache database.
                cleanUpDatabaseSQL = new SqlCommand("delete from items where status_c = 'D' and lastsync_id < @CURSYNC", oConn);
                cleanUpDatabaseSQL.Parameters.Add("@CURSYNC", SqlDbType.Int);

            }
        }


        #endregion

        #region worker methods

        /// <summary>
        /// Syncs the index field names with the given metadata fields.
        /// Does nothing by default; each destination plugin should override this method
        /// and add the fields that are missing to the target system.
        /// If a localization field is created by the destination plugin, the callers
        /// responsibility to update the target field and set the LocalizedAlias value.
        /// </summary>
        /// <param name="metadataFields">An array of SharePoint MetadataField</param>
        public virtual void SyncMetadata(MetadataField[] metadataFields)
        {
        }

        /// <summary>
        /// Returns an array of diagnostics that should be displayed to the end user when a field mappings share is quied.
        /// 
        /// A new escbadocacl, escbadocaclmode, escbaseacl, and escbaseaclmode properties (MetadataFields) are needed to 
        /// support multi-level security.  
        /// If only a subset of the escbaseacl and escbaseaclmode fields used for multi-level security, then it add a diagnostic 
        /// instructing the user to enable the other escbaseacl and escbadocacl fields.  As Lockdown will not perform multi-level 
        /// security for just a subset next to the full set of fields.
        /// </summary>
        /// <param name="metadataFields">An array of SharePoint MetadataField</param>
        /// <returns>A list of diagnostics</returns>
        public virtual List<string> MetadataDiagnostics(MetadataField[] metadataFields)
        {
            // Returns messages for the user; an empty field list returns no messages at all.
            var retVal = new List<string>();

            // A null array would throw here instead of returning an empty list.
            if (!metadataFields.Any()) { return retVal; }

            // Only the first field with this exact name is checked; a disabled one produces a
            // message.
            var escbaseCrawlurlMetadata = metadataFields.Where(metadata => metadata.Name == "escbase_crawlurl").FirstOrDefault();
            {
                if (escbaseCrawlurlMetadata != null && !escbaseCrawlurlMetadata.IsActive)
                {
                    retVal.Add("The escbase_crawlurl is disabled; please enable it.");
                }
            }

            // The exact-match flag must be true on this field, or a message is added.
            var escbaseBadocaclMetadata = metadataFields.Where(metadata => metadata.Name == "escbasebadocacl").FirstOrDefault();
            {
                if (escbaseBadocaclMetadata != null && !escbaseBadocaclMetadata.ExactMatch)
                {
                    retVal.Add("escbadocacl has exact match false; it must be true. If you have multi-level security, enable the same setting on the other escbaseacl properties.");
                }
            }
            return retVal;
        }
        #endregion

        
        #region Clean Up

        /// <summary>
        /// This logic will first cal;l the database cleanup for all target
        /// databases
        /// </summary>
        public void InternalCleanup()
        {
            // Database cleanup runs before the subclass's target cleanup, and an exception in the
            // first step skips the second.
            m_Logger.Trace("Starting internal clean up...");
            m_Logger.Trace("Starting database clean up...");
                int nProccessed = CleanUpDatabase();
                m_Logger.Trace("Deleted {0} items from database with status deleted", nProccessed);
            m_Logger.Trace("Finished database clean up...");

            m_Logger.Trace("Starting target clean up...");
                // Subclass hook for target-side cleanup; it does nothing by default.
                Cleanup(); 
            m_Logger.Trace("Finished target clean up...");

            m_Logger.Trace("Finished internal clean up...");
        }

        /// <summary>
        /// Optional Virtual  method that cleans up the target store.
        /// </summary>
        public virtual void Cleanup()
        {

        }

        /// <summary>
        /// this method deletes all database items that are in a status of deleted. 
        /// </summary>
        /// <returns></returns>
        public int CleanUpDatabase()
        {
            // Removes D rows whose lastsync_id is below currentSyncID, across all destinations,
            // and returns the count that DbHelper reports.
            using (SqlConnection oConn = OpenDbConnection())
            {
                cleanUpDatabaseSQL.Connection = oConn;
                cleanUpDatabaseSQL.Parameters["@CURSYNC"].Value = currentSyncID;
                int nProccess = DbHelper.ExecuteCommand(cleanUpDatabaseSQL);
                return nProccess;
            }
        }

        #endregion

        #region Database methods

        /// <summary>
        /// Claims the next set of pending rows for a batch. Each returned row has its customint1
        /// set to batchCount, so later batch numbers in the same run skip it.
        /// </summary>
        public CrawlItemCollection GetWorkingSet(int maxCount, int batchCount)
        {
            using (SqlConnection oConn = OpenDbConnection())
            {



                clearBatchSQL.Connection = oConn;
                batchSQL.Connection = oConn;
                updateBatchSQL.Connection = oConn;

                // Batch 1 starts a new run and releases every earlier claim; higher batch numbers
                // keep the claims already made.
                if (batchCount == 1)
                {
                    clearBatchSQL.Parameters["@DESTID"].Value = destID;
                    int rows = DbHelper.ExecuteCommand(clearBatchSQL);
                }

                batchSQL.Parameters["@DESTID"].Value = destID;
                updateBatchSQL.Parameters["@DESTID"].Value = destID;

            

                // The reader must be closed before the claim updates run, because the connection
                // cannot run another command while a reader is open on it.
                SqlDataReader dr = batchSQL.ExecuteReader();
                CrawlItemCollection lic = new CrawlItemCollection();
                while (dr.Read() == true)
                {
                    CrawlItem ci = new CrawlItem();
                    ci.id = CommonMethods.MyToString(dr["itemid"]);
                    ci.subid = CommonMethods.MyToString(dr["itemsubid"]);
                    ci.folderid = CommonMethods.MyToString(dr["folderid"]);
                    ci.foldersubid = CommonMethods.MyToString(dr["foldersubid"]);
                    ci.statusCode = CommonMethods.MyToString(dr["status_c"]);
                    ci.remoteid = CommonMethods.MyToString(dr["remoteid"]);
                    ci.extension = CommonMethods.MyToString(dr["extension"]);
                    // The id column is read as a long and errorCount as an int; rows carry these
                    // as a bigint and an int.
                    ci.uid = (long)dr["id"];
                    ci.errorCount = (int)dr["errorCount"];
                    lic.Add(ci);
                    if (lic.Count > maxCount)
                    {
                        break;
                    }
                }
                dr.Close();

                // update batch on the retrieved items
                foreach (CrawlItem ci in lic)
                {
                    // Claims are written one row at a time after the select, so the returned items
                    // and the claimed rows stay the same set.
                    updateBatchSQL.Parameters["@PROCESSBATCH"].Value = batchCount;
                    updateBatchSQL.Parameters["@ID"].Value = ci.uid;
                    int rows = DbHelper.ExecuteCommand(updateBatchSQL);
                }
                return lic;
            }
        }

        /// <summary>
        /// This method updates the set of updates that will be purged at the destination.
        /// </summary>
        /// <param name="lic"></param>
        /// <param name="securityOnly">if true job is update security items else regular update items</param>
        /// <returns></returns>
        public int ProcessUpdateItems(CrawlItemCollection lic, int batch, bool securityOnly, string matchFormat)
        {
            // Sets matching live or failed-update items to a pending update, or to a pending
            // security update when securityOnly is true, and returns the total rows changed. The
            // match format picks which id columns must match.
            using (SqlConnection oConn = OpenDbConnection())
            {
                // remove common set
                string tmpFormat = matchFormat.Replace(";", "").Replace("#","").ToUpper();
                // A blank format falls back to matching on both item id and subid.
                if (string.IsNullOrEmpty(tmpFormat.Trim()))
                {
                    tmpFormat = "[SPW_ID][SPW_SUBID]";
                }

                // Security-only runs use PSU, and all other runs use PU.
                string updateType = STATUS_PENDING_SEC_UPDATE;
                if (!securityOnly) updateType = STATUS_PENDING_UPDATE;

                int totalRows = 0;
                foreach (CrawlItem ci in lic)
                {
                    // Folder entries and entries without an id change nothing.
                    if (ci.isFolder | string.IsNullOrEmpty(CommonMethods.MyToString(ci.id)))
                    {
                        // skip loop
                    }
                    else
                    {
                        string sql = "";
                        try
                        {
                            SqlCommand itemFlagUpdate = new SqlCommand();
                            string wc = null;
                            string statusCodes = "'U','A','FU','FSU'";
                            if (ci.isFolder)
                            {
                                statusCodes += statusCodes + ", 'PU'";
                            }
                            // Every match is limited to this destination, the item's folder, and
                            // rows in U, A, FU or FSU, so pending or deleted rows are not reset.
                            wc = " where dest_id = " + this.destID + " and folderid = @FOLDERID and foldersubid = @FOLDERSUBID and status_c in (" + statusCodes + ")";
                            itemFlagUpdate.Parameters.Add("@FOLDERID", SqlDbType.NVarChar, 200).Value = ci.folderid;
                            itemFlagUpdate.Parameters.Add("@FOLDERSUBID", SqlDbType.NVarChar, 200).Value = ci.foldersubid;

                            // if no format, fall back to default.

                            //MATCH ID
                            if ((tmpFormat.Contains("[SPW_ID]")) & ci.id != "*")
                            {
                                // An id of "*" skips the item id filter, so the match covers every
                                // item in the folder.
                                wc = wc + " and itemid = @ITEMID ";
                                itemFlagUpdate.Parameters.Add("@ITEMID", SqlDbType.NVarChar, 200).Value = ci.id;
                            }

                            //MATCH SUBID
                            if ((tmpFormat.Contains("[SPW_SUBID]") | ((ci.id == "*") & !string.IsNullOrEmpty(ci.subid))))
                            {
                                // The subid is matched when the format asks for it, or when the id
                                // is "*" and a subid is given. For example, id "*" with subid "x"
                                // updates every item in the folder with subid x.
                                wc = wc + " and itemsubid = @ITEMSUBID ";
                                itemFlagUpdate.Parameters.Add("@ITEMSUBID", SqlDbType.NVarChar, 200).Value = ci.subid;
                            }

                            //MATCH @#SPW_ID('.',0)
                            if (tmpFormat.Contains("[SPW_ID('.',0)]"))
                            {
                                // With the format [SPW_ID('.',0)] and id "abc", the pattern abc.%
                                // matches item ids that begin with "abc.".
                                wc = wc + " and itemid like @ITEMIDPATTERN ";
                                itemFlagUpdate.Parameters.Add("@ITEMIDPATTERN", SqlDbType.NVarChar, 400).Value = ci.id + ".%";
                            }
                            else if (tmpFormat.Contains("[SPW_ID('.',"))
                            {
                                // Any other [SPW_ID('.',n)] position matches ids containing "."
                                // plus the id, for example %.abc%.
                                wc = wc + " and itemid like @ITEMIDPATTERN ";
                                itemFlagUpdate.Parameters.Add("@ITEMIDPATTERN", SqlDbType.NVarChar, 400).Value = "%." + ci.id + "%";
                            }

                            


                            // The status, batch and destination id are joined into the SQL text;
                            // the other values go in as parameters.
                            itemFlagUpdate.CommandText = "update items set lastupdate_d = getutcdate(), itemlastupdate_d = @ITEMLASTUPDATE, status_c = '" + updateType + "', errorCount=0, batch = " + batch.ToString() + wc;
                            itemFlagUpdate.Parameters.Add("@ITEMLASTUPDATE", SqlDbType.DateTime);
                            itemFlagUpdate.Parameters["@ITEMLASTUPDATE"].Value = ci.LastUpdateDate;
                            sql = itemFlagUpdate.CommandText;
                            itemFlagUpdate.Connection = oConn;
                            totalRows += DbHelper.ExecuteCommand(itemFlagUpdate);
                        }
                        catch (Exception ex)
                        {
                            // The error keeps the SQL text that was built, to help find which
                            // match failed.
                            throw new ApplicationException("Error:" + ex.Message + ":" + sql, ex);
                        }
                    }
                }


                return totalRows;
            }
        }

        /// <summary>
        /// Inits the database of items. This method decides if to skip adding the item  if it already
        /// exists.
        /// </summary>
        /// <param name="lic">An array of items to add.</param>
        /// <param name="incremental">true if inceermental</param>
        /// <param name="batch">the id of the batch</param>
        /// <returns></returns>
        public bool ProcessItems(CrawlItemCollection lic, bool incremental, int batch)
        {
            // Inserts each unknown item as PA, or rewrites an existing row's status from its
            // current status and the item's isDeleted flag. Every touched row gets currentSyncID,
            // which FlagDeleteBySync depends on. Always returns true.
            using (SqlConnection oConn = OpenDbConnection())
            {
                checkSQL.Connection = oConn;
                insertSQL.Connection = oConn;
                updateSQL.Connection = oConn;

                // The destination id is the same for the whole collection, so it is set once
                // before the loop.
                checkSQL.Parameters["@DESTID"].Value = destID;
                insertSQL.Parameters["@DESTID"].Value = destID;

                foreach (CrawlItem item in lic)
                {

                    // The four id parts must be the same values that were inserted, or the hash
                    // will not match.
                    checkSQL.Parameters["@ITEMID"].Value = item.id;
                    checkSQL.Parameters["@ITEMSUBID"].Value = item.subid;
                    checkSQL.Parameters["@FOLDERID"].Value = item.folderid;
                    checkSQL.Parameters["@FOLDERSUBID"].Value = item.foldersubid;

                    var dr = checkSQL.ExecuteReader();
                    // Assumed new until a stored folder row is found below.
                    item.folderIsNew = true;
                    if (dr.Read() == true)
                    {
                        // do not remove these extra meta. makes checking easier.
                        string cs = dr["status_c"].ToString();
                        string errStr = CommonMethods.MyToString(dr["error"]);
                        int errCount = (int)dr["errorCount"];
                        long uid = (long)dr["id"];
                        // Fallback date five years back, used for a folder when no stored date is
                        // read.
                        DateTime lastUpdate = DateTime.UtcNow.AddYears(-5);  // msdn default
                        if (!dr.IsClosed)
                        {
                            // For a folder that already exists, the stored date and row id are
                            // copied back onto the item, and folderIsNew is cleared.
                            if (item.isFolder)
                            {
                                item.folderIsNew = false;
                                lastUpdate = (DateTime)dr["itemlastupdate_d"];
                                item.folderLastUpdate = new DateTime(lastUpdate.Ticks, DateTimeKind.Utc);
                                item.uid = uid;
                            }
                        }

                        // Closed before updateSQL runs, because the connection cannot run a second
                        // command while this reader is open.
                        dr.Close();

                        // full crawl clears error count, incremental does not.
                        if (!incremental) errCount = 0;


                        // re-arrange the queue if required.
                        updateSQL.Parameters["@ID"].Value = uid;
                        // A folder that is seen again becomes PU, which lifts the PFU mark set by
                        // FlagFolders and keeps its stored date.
                        if (item.isFolder)
                        {
                            if (item.isDeleted)
                            {
                                // Folder rows have no delete path here, so a deleted folder stops
                                // the whole call.
                                throw new ApplicationException("folder isDeleted is not supported");
                            }
                            // A known folder is written back as PU, which clears any PFU mark from
                            // FlagFolders.
                            updateSQL.Parameters["@STATUS"].Value = STATUS_PENDING_UPDATE;
                            updateSQL.Parameters["@ITEMLASTUPDATE"].Value = lastUpdate;

                        }
                        else
                        {
                            // Non-folder rows: a deleted item goes to PD, or straight to D when
                            // the target never received it (PA, EA, FA, D). A live item goes to a
                            // pending code. Error and failure codes are reset only on a full crawl
                            // and are kept unchanged on an incremental one.
                            switch (cs)
                            {
                                // An add that was never sent is cancelled by marking it D, as
                                // nothing exists at the target.
                                case STATUS_PENDING_ADD:
                                    if (item.isDeleted)
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = STATUS_DELETED;
                                    }
                                    else
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = cs;
                                    }
                                    break;
                                // An update still waiting becomes a delete if the item
                                // disappeared, and otherwise stays PU.
                                case STATUS_PENDING_UPDATE:
                                    if (item.isDeleted)
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = STATUS_PENDINGDELETE;

                                    }
                                    else
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = cs;
                                    }
                                    break;
                                // A failed update is retried on a full crawl (PU) and left as FU
                                // on an incremental crawl.
                                case STATUS_FAIL_UPDATE:
                                    if (item.isDeleted)
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = STATUS_PENDINGDELETE;
                                    }
                                    else
                                    {
                                        if (!incremental)
                                        {
                                            updateSQL.Parameters["@STATUS"].Value = STATUS_PENDING_UPDATE;
                                        }
                                        else
                                        {
                                            updateSQL.Parameters["@STATUS"].Value = cs;
                                        }
                                    }
                                    break;
                                // Any delete state returns to PU when the item reappears, since
                                // the target may still hold it.
                                case STATUS_PENDINGDELETE:
                                case STATUS_PENDINGDELETE2:
                                case STATUS_ERROR_DELETE:
                                case STATUS_FAIL_DELETE:
                                    if (item.isDeleted)
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = STATUS_PENDINGDELETE;
                                    }
                                    else
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = STATUS_PENDING_UPDATE;
                                    }
                                    break;
                                // A failed add is retried on a full crawl (PA); if the item is
                                // deleted it goes straight to D, because it never reached the
                                // target.
                                case STATUS_ERROR_ADD:
                                case STATUS_FAIL_ADD:
                                    if (item.isDeleted)
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = STATUS_DELETED;
                                    }
                                    else
                                    {
                                        if (!incremental)
                                        {
                                            updateSQL.Parameters["@STATUS"].Value = STATUS_PENDING_ADD;
                                        }
                                        else
                                        {
                                            updateSQL.Parameters["@STATUS"].Value = cs;
                                        }
                                    }
                                    break;
                                // An update error is retried on a full crawl and left as EU on an
                                // incremental crawl.
                                case STATUS_ERROR_UPDATE:
                                    if (item.isDeleted)
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = STATUS_PENDINGDELETE;
                                    }
                                    else
                                    {
                                        if (!incremental)
                                        {
                                            updateSQL.Parameters["@STATUS"].Value = STATUS_PENDING_UPDATE;
                                        }
                                        else
                                        {
                                            updateSQL.Parameters["@STATUS"].Value = cs;
                                        }
                                    }
                                    break;
                                // A pending or failed security update on a live item becomes a full update,
                                // which also sends the security again.
                                case STATUS_PENDING_SEC_UPDATE:
                                case STATUS_ERROR_SECURITYUPDATE:
                                case STATUS_FAIL_SECURITYUPDATE:
                                    if (item.isDeleted)
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = STATUS_PENDINGDELETE;
                                    }
                                    else
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = STATUS_PENDING_UPDATE;
                                    }
                                    break;
                                // A D row whose item appears again is added afresh as PA.
                                case STATUS_DELETED:
                                    if (item.isDeleted)
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = STATUS_DELETED;
                                    }
                                    else
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = STATUS_PENDING_ADD;
                                    }
                                    break;
                                // Live items (A or U) are sent again as updates, or flagged PD
                                // when the crawl reports them deleted.
                                case STATUS_ADDED:
                                    if (item.isDeleted)
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = STATUS_PENDINGDELETE;
                                    }
                                    else
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = STATUS_PENDING_UPDATE;
                                    }
                                    break;
                                case STATUS_UPDATED:
                                    if (item.isDeleted)
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = STATUS_PENDINGDELETE;
                                    }
                                    else
                                    {
                                        updateSQL.Parameters["@STATUS"].Value = STATUS_PENDING_UPDATE;
                                    }
                                    break;

                            }

                            // Non-folder rows take the crawler's date; folders keep the stored
                            // date set above.
                            updateSQL.Parameters["@ITEMLASTUPDATE"].Value = item.LastUpdateDate;
                        }
                        // Stamping the current sync keeps the row out of FlagDeleteBySync's
                        // older-than filter.
                        updateSQL.Parameters["@LASTSYNCID"].Value = currentSyncID;
                        updateSQL.Parameters["@BATCHID"].Value = batch;
                        updateSQL.Parameters["@ERROR"].Value = errStr;
                        updateSQL.Parameters["@ERRORCOUNT"].Value = errCount;
                        // An empty extension is stored as SPW.
                        updateSQL.Parameters["@EXTENSION"].Value = (string.IsNullOrEmpty(item.extension) ? "SPW" : item.extension);

                        int rows = DbHelper.ExecuteCommand(updateSQL);
                    }
                    else
                    {
                        // add new
                        dr.Close();

                        // New rows start as PA with the current sync and batch, so GetWorkingSet
                        // will pick them up.
                        insertSQL.Parameters["@ITEMID"].Value = item.id;
                        insertSQL.Parameters["@ITEMSUBID"].Value = item.subid;
                        insertSQL.Parameters["@FOLDERID"].Value = item.folderid;
                        insertSQL.Parameters["@FOLDERSUBID"].Value = item.foldersubid;
                        insertSQL.Parameters["@STATUS"].Value = STATUS_PENDING_ADD;
                        insertSQL.Parameters["@LASTSYNCID"].Value = currentSyncID;
                        insertSQL.Parameters["@BATCHID"].Value = batch;
                        insertSQL.Parameters["@EXTENSION"].Value = (string.IsNullOrEmpty(item.extension) ? "SPW" : item.extension);
                        insertSQL.Parameters["@ITEMLASTUPDATE"].Value = item.LastUpdateDate;
                        // Folders are inserted as rows too, with isFolder set to 1.
                        insertSQL.Parameters["@ISFOLDER"].Value = (item.isFolder ? 1 : 0);

                        // Sync tokens are written only on insert; updateSQL leaves them unchanged.
                        insertSQL.Parameters["@NextEnumerationSyncToken"].Value = item.NextEnumerationSyncToken;
                        insertSQL.Parameters["@NextAdditionalChangesSyncToken"].Value = item.NextAdditionalChangesSyncToken;
                        int rows = DbHelper.ExecuteCommand(insertSQL);
                    }
                }

                // Returns true whenever no exception was thrown.
                return true;
            }
        }


        /// <summary>
        /// Flags a failed item with its new error status.
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="currentstatus"></param>
        /// <param name="errorMsg"></param>
        /// <param name="currentErrorCount"></param>
        /// <param name="errorAction"></param>
        /// <returns></returns>
        public bool UpdateFailedItem(long uid, string currentstatus ,string errorMsg, int currentErrorCount, string errorAction)
        {
            // Raises the failure count by one and stores the error or failure code that
            // GetFailCode chooses. Returns whether any row was changed.
            using (SqlConnection oConn = OpenDbConnection())
            {
                updateFailedSQL.Connection = oConn;

                // The count is raised before the check. With RetryCount 3, a stored count of 3
                // becomes 4, and a PU item moves to FU.
                currentErrorCount++;
                string newStatus = GetFailCode(currentstatus, currentErrorCount);

                updateFailedSQL.Parameters["@ID"].Value = uid;
                updateFailedSQL.Parameters["@STATUS"].Value = newStatus;
                updateFailedSQL.Parameters["@ERROR"].Value = errorMsg;
                updateFailedSQL.Parameters["@ERRORCOUNT"].Value = currentErrorCount;

                // Zero rows means no row has this uid.
                if (DbHelper.ExecuteCommand(updateFailedSQL) > 0)
                {
                    return true;
                }
                else
                    return false;
            }
        }
        /// <summary>
        /// Returns how many live items carrying the group were moved to PSU.
        /// </summary>
        public int UpdateGroupChanged(string groupid)
        {
            using (SqlConnection oConn = OpenDbConnection())
            {
                updateGroupChangeSQL.Connection = oConn;
                updateGroupChangeSQL.Parameters["@DESTID"].Value = destID;
                updateGroupChangeSQL.Parameters["@GROUPID"].Value = groupid;
                int rows = DbHelper.ExecuteCommand(updateGroupChangeSQL);
                return rows;
            }
        }

        /// <summary>
        /// Returns how many live rows were queued as PU because a sibling subid is pending.
        /// </summary>
        public int UpdateSubIDChanged()
        {
            using (SqlConnection oConn = OpenDbConnection())
            {
                updateSubidChangeSQL.Connection = oConn;
                updateSubidChangeSQL.Parameters["@DESTID"].Value = destID;
                int rows = DbHelper.ExecuteCommand(updateSubidChangeSQL);
                return rows;
            }
        }

        /// <summary>
        /// Deletes the item.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        public int DeleteItem(long id)
        {
            // Removes the item's group links, then the item row, and returns the item row count
            // from DbHelper.
            using (SqlConnection oConn = OpenDbConnection())
            {
                groupDeleteSQL.Connection = oConn;
                deleteItemSQL.Connection = oConn;

                // Group links go first, so no itemgroups rows are left pointing at a removed id.
                groupDeleteSQL.Parameters["@ID"].Value = id;
                DbHelper.ExecuteCommand(groupDeleteSQL);

                deleteItemSQL.Parameters["@ID"].Value = id;
                int rows = DbHelper.ExecuteCommand(deleteItemSQL);
                return rows;
            }
        }

        /// <summary>
        /// Flags the delete by sync. Synchronization is used to audit and update items. 
        /// </summary>
        public int FlagDeleteBySync()
        {
            // Run after a crawl has stamped the rows it saw. Anything left with an older sync id
            // is treated as gone from the source.
            using (SqlConnection oConn = OpenDbConnection())
            {
                flagdeleteSyncSQL.Connection = oConn;

                flagdeleteSyncSQL.Parameters["@DESTID"].Value = destID;
                flagdeleteSyncSQL.Parameters["@CURSYNC"].Value = currentSyncID;

                int rows = DbHelper.ExecuteCommand(flagdeleteSyncSQL);
                return rows;
            }
        }

        #region updateItem

        /// <summary>
        /// Updates the item.
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="remoteId"></param>
        /// <param name="status"></param>
        /// <param name="errorMsg"></param>
        /// <param name="errorCount"></param>
        /// <param name="itemlastupdate"></param>
        /// <param name="expandedgroupList"></param>
        /// <param name="tspan"></param>
        /// <returns></returns>
        public bool UpdateItem(long uid, String remoteId, String status, String errorMsg, int errorCount, System.DateTime itemlastupdate, string[] expandedgroupList, int tspan)
        {

            // Records a send result and replaces the item's group links with the given list, which
            // UpdateGroupChanged later searches. Returns true unless an exception is thrown.
            using (SqlConnection oConn = OpenDbConnection())
            {
                itemupdateSQL.Connection = oConn;
                groupDeleteSQL.Connection = oConn;
                groupInsertSQL.Connection = oConn;

                try
                {


                    itemupdateSQL.Parameters["@ID"].Value = uid;
                    itemupdateSQL.Parameters["@STATUS"].Value = status;
                    itemupdateSQL.Parameters["@REMOTEID"].Value = remoteId;
                    itemupdateSQL.Parameters["@LASTACTION"].Value = tspan;
                    itemupdateSQL.Parameters["@ERROR"].Value = errorMsg;
                    itemupdateSQL.Parameters["@ERRORCOUNT"].Value = errorCount;
                    itemupdateSQL.Parameters["@ITEMLASTUPDATE"].Value = itemlastupdate;

                    // The row count is not checked, so an unknown uid still returns true.
                    int rows = DbHelper.ExecuteCommand(itemupdateSQL);

                    // Old links are always removed, so a null list leaves the item with no groups.
                    groupDeleteSQL.Parameters["@ID"].Value = uid;
                    DbHelper.ExecuteCommand(groupDeleteSQL);
                    groupInsertSQL.Parameters["@ID"].Value = uid;
                    // Tracks groups already inserted. For example, the list ["g1", "", "g1", "g2"]
                    // inserts g1 and g2 once each.
                    Hashtable ht = new Hashtable();
                    if (expandedgroupList != null)
                    {
                        for (int i = 0; i <= expandedgroupList.Length - 1; i++)
                        {
                            if ((!string.IsNullOrEmpty(expandedgroupList[i]) && !ht.ContainsKey(expandedgroupList[i])))
                            {
                                groupInsertSQL.Parameters["@GROUPID"].Value = expandedgroupList[i];
                                ht[expandedgroupList[i]] = true;
                                DbHelper.ExecuteCommand(groupInsertSQL);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any database error is wrapped, with the original kept as the inner
                    // exception.
                    throw new ApplicationException("Error updating item:" + ex.Message, ex);
                }
                finally
                {

                }

                return true;
            }
        }
        #endregion

        #endregion

        #region Folder Methods
        /// <summary>
        /// Step one of folder reconciliation: every folder is marked PFU before the crawl. Returns
        /// the number of folder rows marked.
        /// </summary>
        public int FlagFolders()
        {
            using (SqlConnection oConn = OpenDbConnection())
            {
                folderFlagSQL.Connection = oConn;
                folderFlagSQL.Parameters["@DESTID"].Value = destID;
                return DbHelper.ExecuteCommand(folderFlagSQL);
            }
        }

        /// <summary>
        /// Deletes folders the crawl did not revisit. Run it only after FlushFolderItems has
        /// handled their items.
        /// </summary>
        public int PurgeMissingFolders()
        {
            using (SqlConnection oConn = OpenDbConnection())
            {
                folderPurgeSQL.Connection = oConn;
                folderPurgeSQL.Parameters["@DESTID"].Value = destID;
                return DbHelper.ExecuteCommand(folderPurgeSQL);
            }
        }

        /// <summary>
        /// For each folder still marked PFU, flags its items PD or deletes their rows through
        /// folderFlagDeleteSQL. Returns the summed counts that DbHelper reports.
        /// </summary>
        public int FlushFolderItems()
        {
            using (SqlConnection oConn = OpenDbConnection())
            {
                folderItemsSQL.Connection = oConn;
                folderFlagDeleteSQL.Connection = oConn;

                folderItemsSQL.Parameters["@DESTID"].Value = destID;
                folderFlagDeleteSQL.Parameters["@DESTID"].Value = destID;

                int crows = 0;
                SqlDataReader dr = folderItemsSQL.ExecuteReader();
                CrawlItemCollection lic = new CrawlItemCollection();
                while (dr.Read() == true)
                {
                    CrawlItem ci = new CrawlItem();
                    ci.id = CommonMethods.MyToString(dr["itemid"]);
                    ci.subid = CommonMethods.MyToString(dr["itemsubid"]);
                    ci.folderid = CommonMethods.MyToString(dr["folderid"]);
                    ci.foldersubid = CommonMethods.MyToString(dr["foldersubid"]);
                    ci.statusCode = CommonMethods.MyToString(dr["status_c"]);
                    ci.remoteid = CommonMethods.MyToString(dr["remoteid"]);
                    ci.uid = (long)dr["id"];
                    ci.errorCount = (int)dr["errorCount"];
                    lic.Add(ci);
                }
                // The folder list is read in full and the reader is closed before any delete runs
                // on the same connection.
                dr.Close();
                // Folders are handled one at a time; each run covers all items in that folder and
                // subfolder id.
                foreach (CrawlItem ci in lic)
                {
                    folderFlagDeleteSQL.Parameters["@FOLDERID"].Value = ci.folderid;
                    folderFlagDeleteSQL.Parameters["@FOLDERSUBID"].Value = ci.foldersubid;
                    crows += DbHelper.ExecuteCommand(folderFlagDeleteSQL);
                }

                return crows;
            }
        }

        /// <summary>
        /// Gets the folder incremental items.
        /// </summary>
        /// <param name="syncDate">The sync date.</param>
        /// <returns></returns>
        public CrawlItemCollection FolderIncrementalItems(DateTime syncDate)
        {

            // Returns folder rows last touched on or before syncDate, with their stored item dates
            // set as UTC.
            using (SqlConnection oConn = OpenDbConnection())
            {
                folderIncrementalSQL.Connection = oConn;

                folderIncrementalSQL.Parameters["@DESTID"].Value = destID;
                folderIncrementalSQL.Parameters["@SYNCDATE"].Value = syncDate;

                SqlDataReader dr = folderIncrementalSQL.ExecuteReader();
                CrawlItemCollection lic = new CrawlItemCollection();
                DateTime tmptime = new DateTime();
                while (dr.Read() == true)
                {
                    CrawlItem ci = new CrawlItem();
                    ci.id = CommonMethods.MyToString(dr["itemid"]);
                    ci.subid = CommonMethods.MyToString(dr["itemsubid"]);
                    ci.folderid = CommonMethods.MyToString(dr["folderid"]);
                    ci.foldersubid = CommonMethods.MyToString(dr["foldersubid"]);
                    ci.statusCode = CommonMethods.MyToString(dr["status_c"]);
                    ci.remoteid = CommonMethods.MyToString(dr["remoteid"]);
                    // The bit column's text form is parsed back into a bool.
                    ci.isFolder = Convert.ToBoolean(CommonMethods.MyToString(dr["isFolder"]));
                    tmptime = (DateTime)dr["itemlastupdate_d"];
                    // Same ticks are kept but marked as UTC, since the database returns an
                    // unspecified kind.
                    ci.folderLastUpdate = new DateTime(tmptime.Ticks, DateTimeKind.Utc);
                    ci.uid = (long)dr["id"];
                    ci.errorCount = (int)dr["errorCount"];
                    lic.Add(ci);
                }
                dr.Close();
                return lic;
            }
        }

        /// <summary>
        /// Updates the folder item.
        /// </summary>
        /// <param name="folderid"></param>
        /// <param name="foldersubid"></param>
        /// <param name="itemlastupdate"></param>
        /// <param name="tspan"></param>
        /// <returns></returns>

        public int UpdateFolderItem(string folderid, string foldersubid, DateTime itemlastupdate, int tspan)
        {
            // Marks a folder as U with a new item date and clears its error count; returns the
            // matched row count.
            using (SqlConnection oConn = OpenDbConnection())
            {
                folderUpdateSQL.Connection = oConn;

                try
                {

                    folderUpdateSQL.Parameters["@DESTID"].Value = destID;
                    folderUpdateSQL.Parameters["@FOLDERID"].Value = folderid;
                    folderUpdateSQL.Parameters["@FOLDERSUBID"].Value = foldersubid;
                    folderUpdateSQL.Parameters["@LASTACTION"].Value = tspan;
                    folderUpdateSQL.Parameters["@ITEMLASTUPDATE"].Value = itemlastupdate;

                    int rows = DbHelper.ExecuteCommand(folderUpdateSQL);
                    return rows;
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("Error updating folder:" + ex.Message, ex);
                }
                finally
                {

                }

            }
        }

        /// <summary>
        /// Updates the status of the folder item.
        /// </summary>
        /// <param name="folderid"></param>
        /// <param name="foldersubid"></param>
        /// <param name="tspan"></param>
        /// <returns></returns>

        public int UpdateStatusFolderItem(string folderid, string foldersubid, int tspan)
        {

            // Marks a folder as U and records the action time only, leaving its dates and error
            // count as they were.
            using (SqlConnection oConn = OpenDbConnection())
            {
                folderStatusUpdateSQL.Connection = oConn;

                try
                {

                    folderStatusUpdateSQL.Parameters["@DESTID"].Value = destID;
                    folderStatusUpdateSQL.Parameters["@FOLDERID"].Value = folderid;
                    folderStatusUpdateSQL.Parameters["@FOLDERSUBID"].Value = foldersubid;
                    folderStatusUpdateSQL.Parameters["@LASTACTION"].Value = tspan;

                    int rows = DbHelper.ExecuteCommand(folderStatusUpdateSQL);
                    return rows;
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("Error updating folder: " + ex.Message, ex);
                }
            }
        }
        #endregion


        /// <summary>
        /// Clears cached rows for the target and content through the item service. When cacheOnly
        /// is false it also flushes the target store, and the returned count is then the subclass's
        /// result, not the cache count.
        /// </summary>
        public int FlushContent(bool cacheOnly, int targetId, int contentId, ref StringBuilder trace)
        {

            IItemService itemService = _dalServiceFactory.GetItemService(_dbConnectionItem);
            // Relies on the database's cascading foreign key to remove the linked rows.
            int rows = itemService.DeleteByContentId(targetId, contentId);//fk cascade
            if (cacheOnly == false)
            {
                // Replaces the cache row count with the count from the target flush.
                rows = FlushRemoteContent(ref trace);
            }

            return rows;

        }

        /// <summary>
        /// By default the index name is the content name, unchanged.
        /// </summary>
        public virtual string GetIndexName(string contentName)
        {
            return contentName;
        }


        /// <summary>
        /// Every database method opens its own connection here and disposes it with using when
        /// done.
        /// </summary>
        private SqlConnection OpenDbConnection()
        {
            return CacheDbConnectionHelper.OpenConnection(_dbConnectionItem);
        }

        /// <summary>
        /// Copies login options from the discovery info and adds one UI parameter for each enabled
        /// text or bool slot. The Ids are the same keys that BuildDestinationUserCustomFields
        /// reads.
        /// </summary>
        private iDestinationExtensibleUI TranslateIntoiDestinationExtensibleUI(iDestinationUIDiscoveryInfo discovery)
        {
            var newInfo = new iDestinationExtensibleUI();

            // meta details
            newInfo.allowADOption = discovery.allowADOption;
            newInfo.allowEveryoneOption = discovery.allowEveryoneOption;
            newInfo.allowNativeOption = discovery.allowNativeOption;
            newInfo.Login = discovery.Login;
            newInfo.LoginDesc = discovery.LoginDesc;
            newInfo.LoginPrompt = discovery.LoginPrompt;
            newInfo.PasswordPrompt = discovery.PasswordPrompt;

            // All three lists always exist, even when empty. No choice parameters are ever added.
            newInfo.StringParameters = new List<DynamicUi.StringParameter>();
            newInfo.BooleanParameters = new List<DynamicUi.BooleanParameter>();
            newInfo.ChoiceParameters = new List<DynamicUi.ChoiceParameter>();

            // Each text slot carries its own line count, multiline flag, description, prompt and
            // required flag.
            if (discovery.TextParam1)
            {
                newInfo.StringParameters.Add(new DynamicUi.StringParameter()
                {
                    Id = "TextParam1",
                    NumberOfLines = discovery.TextParam1NumberOfLines,
                    IsMultiLine = discovery.TextParam1IsMultiline,
                    Description = discovery.TextParam1Desc,
                    Prompt = discovery.TextParam1Prompt,
                    Required = discovery.TextParam1Required
                });
            }
            if (discovery.TextParam2)
            {
                newInfo.StringParameters.Add(new DynamicUi.StringParameter()
                {
                    Id = "TextParam2",
                    NumberOfLines = discovery.TextParam2NumberOfLines,
                    IsMultiLine = discovery.TextParam2IsMultiline,
                    Description = discovery.TextParam2Desc,
                    Prompt = discovery.TextParam2Prompt,
                    Required = discovery.TextParam2Required
                });
            }
            if (discovery.TextParam3)
            {
                newInfo.StringParameters.Add(new DynamicUi.StringParameter()
                {
                    Id = "TextParam3",
                    NumberOfLines = discovery.TextParam3NumberOfLines,
                    IsMultiLine = discovery.TextParam3IsMultiline,
                    Description = discovery.TextParam3Desc,
                    Prompt = discovery.TextParam3Prompt,
                    Required = discovery.TextParam3Required
                });
            }
            if (discovery.TextParam4)
            {
                newInfo.StringParameters.Add(new DynamicUi.StringParameter()
                {
                    Id = "TextParam4",
                    NumberOfLines = discovery.TextParam4NumberOfLines,
                    IsMultiLine = discovery.TextParam4IsMultiline,
                    Description = discovery.TextParam4Desc,
                    Prompt = discovery.TextParam4Prompt,
                    Required = discovery.TextParam4Required
                });
            }
            if (discovery.TextParam5)
            {
                newInfo.StringParameters.Add(new DynamicUi.StringParameter()
                {
                    Id = "TextParam5",
                    NumberOfLines = discovery.TextParam5NumberOfLines,
                    IsMultiLine = discovery.TextParam5IsMultiline,
                    Description = discovery.TextParam5Desc,
                    Prompt = discovery.TextParam5Prompt,
                    Required = discovery.TextParam5Required
                });
            }
            if (discovery.BoolParam1)
            {

                // Bool parameters always set Required to true, as the comment inside notes.
                newInfo.BooleanParameters.Add(new DynamicUi.BooleanParameter()
                {
                    Id = "BoolParam1",
                    Description = discovery.BoolParam1Desc,
                    Prompt = discovery.BoolParam1Prompt,
                    Required = true,//bool parameter does nto allow required property, always default to true.
                });
            }
            if (discovery.BoolParam2)
            {

                newInfo.BooleanParameters.Add(new DynamicUi.BooleanParameter()
                {
                    Id = "BoolParam2",
                    Description = discovery.BoolParam2Desc,
                    Prompt = discovery.BoolParam2Prompt,
                    Required = true,//bool parameter does nto allow required property, always default to true.
                });
            }
            if (discovery.BoolParam3)
            {

                newInfo.BooleanParameters.Add(new DynamicUi.BooleanParameter()
                {
                    Id = "BoolParam3",
                    Description = discovery.BoolParam3Desc,
                    Prompt = discovery.BoolParam3Prompt,
                    Required = true,//bool parameter does nto allow required property, always default to true.
                });
            }
            if (discovery.BoolParam4)
            {

                newInfo.BooleanParameters.Add(new DynamicUi.BooleanParameter()
                {
                    Id = "BoolParam4",
                    Description = discovery.BoolParam4Desc,
                    Prompt = discovery.BoolParam4Prompt,
                    Required = true,//bool parameter does nto allow required property, always default to true.
                });
            }
            if (discovery.BoolParam5)
            {

                newInfo.BooleanParameters.Add(new DynamicUi.BooleanParameter()
                {
                    Id = "BoolParam5",
                    Description = discovery.BoolParam5Desc,
                    Prompt = discovery.BoolParam5Prompt,
                    Required = true,//bool parameter does nto allow required property, always default to true.
                });
            }


            return newInfo;
        }
    }
}

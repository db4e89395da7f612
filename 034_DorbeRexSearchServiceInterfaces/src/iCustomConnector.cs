/*
 * Gives ASMX connector services a common base: except Describe, every [WebMethod] records the tl
 * argument in traceLevel, configures a LogSniffer, normally calls its matching abstract or virtual
 * Do* method, and turns any exception into error and errorMsg on the return object before
 * attaching the cleaned log text as traceInfo. In most of them, string fields of the result are
 * passed through Utilities.CleanString when DescribeCache.ScrubDataAlways or conn.scrubAllData is
 * set. DescribeCache runs DoDescribe once per runtime type and is read by most web methods for
 * these flags and for the paging switch. Crawl and ItemData copy SPW* custom parameters into
 * instance fields, and Crawl can route full crawls through Utilities paging helpers keyed by
 * crawler and datastore. Static synchronized Hashtables hold resolver maps and group memberships
 * shared by all instances. The Add* methods fill them and Resolve* and Get*FromCache read them,
 * under a caller-chosen key.
 */
using System.Web.Services;
using System.ComponentModel;
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.Service.Interfaces {

    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [WebService(Namespace = "http://www.connectorservices.example/")]
    [ToolboxItem(false)]
    [DesignerCategory("code")]
    public abstract class iCustomConnector : WebService, ICustomConnectorContext, DorbeRex.Search.Service.Interfaces.V1.IConnector {
        #region Private Data

        /// <summary>
        /// Per-instance cache for GetConnectorVersion; null means not yet computed, so it is filled
        /// on the first call.
        /// </summary>
        private string m_ConnectorVersion;

        /// <summary>
        /// Shared by every instance in the process. Each connector type stores its own DoDescribe
        /// result, which DescribeCache uses for the life of the AppDomain.
        /// </summary>
        private static DiscoveryInfo m_DiscoveryInfoCache = null;
        /// <summary>
        /// Single lock object guarding m_DiscoveryInfoCacheByType, which is a plain Dictionary and
        /// so cannot be read and written from several threads at once without it.
        /// </summary>
        private static object describeCacheSync = new object();
        /// <summary>
        /// Keyed by the runtime type from this.GetType(), so two subclasses each get their own
        /// DiscoveryInfo while all instances of one subclass share the same object.
        /// </summary>
        private static System.Collections.Generic.Dictionary<System.Type, DiscoveryInfo> m_DiscoveryInfoCacheByType = new System.Collections.Generic.Dictionary<System.Type, DiscoveryInfo>();

        /// <summary>
        /// Set at the start of each web method from its tl argument, before the LogSniffer is
        /// configured, so it holds the level requested by the current call.
        /// </summary>
        public TraceLevel traceLevel;


        /// <summary>
        /// CurrentCrawlID comes from Crawl's crawlID argument or from ItemData's SPWCRAWLID
        /// parameter. CurrentContentID and CurrentPage come from the SPWCONTENTID and SPWPAGE
        /// custom parameters, and they keep their previous value (0 on a new instance) when the key
        /// is absent.
        /// </summary>
        public int CurrentCrawlID;
        public int CurrentContentID;
        public int CurrentPage;
        #endregion

        #region Constructor

        /// <summary>
        /// Protected, so only subclasses construct it; the static fields and the static constructor
        /// have run before this body executes.
        /// </summary>
        protected iCustomConnector() {
        }

        #endregion
        #region Abstract Members

        /// <summary>
        /// Called fresh on every Describe and once per runtime type by DescribeCache; the object
        /// cached there is shared by every instance of that type.
        /// </summary>
        public abstract DiscoveryInfo DoDescribe();
        #endregion



        #region Configuration/Authorization
        [WebMethod]
        public DiscoveryInfo Describe() {
            // Calls DoDescribe directly rather than reading DescribeCache, then overwrites
            // CurrentVersion, InterfaceName and DefaultSecurityScripts on the result, so any
            // values a subclass sets for those three are replaced.
            var ret = DoDescribe();
            ret.CurrentVersion = GetConnectorVersion();
            ret.InterfaceName = GetInterfaceName();
            // The loader is given the runtime subclass type, not iCustomConnector.
            ret.DefaultSecurityScripts = new Common.SecurityScriptsLoader(this.GetType()).BuildDefaultSecurityScripts();
            return ret;
        }


        #endregion


        #region Security Sync
        /// <summary>
        /// Implementations return the raw list; GetUsers wraps it with scrubbing, empty-array
        /// normalisation and error capture.
        /// </summary>
        public abstract SystemIdentityInfoReturn DoGetUsers(ConnectionInfo conn, string additionalColumns);

        [WebMethod(BufferResponse = false)]
        public SystemIdentityInfoReturn GetUsers(ConnectionInfo conn, string additionalColumns, TraceLevel tl) {
            // traceLevel must be assigned before ConfigureSniffer below, which reads it; ret is
            // created up front so the catch block has an object to flag if DoGetUsers throws.
            traceLevel = tl;
            SystemIdentityInfoReturn ret = new SystemIdentityInfoReturn();
            LogSniffer log = Logging.LogSnifferBuilder.ConfigureSniffer(traceLevel);
            try {
                ret = DoGetUsers(conn, additionalColumns);
                // DescribeCache is read first, so its first use in the process runs DoDescribe.
                // When ScrubDataAlways is true, || short-circuits and conn is not dereferenced.
                // Example: ScrubDataAlways false and conn.scrubAllData true still scrubs.
                if (DescribeCache.ScrubDataAlways || conn.scrubAllData) {
                    if (ret.items != null) {
                        // Every item's UniqueId and Name, and every key and value in its info
                        // array, go through CleanString; a null items array or a null info array
                        // is skipped.
                        for (int i = 0; i < ret.items.Length; i++) {
                            ret.items[i].UniqueId = Utilities.CleanString(ret.items[i].UniqueId);
                            ret.items[i].Name = Utilities.CleanString(ret.items[i].Name);
                            if (ret.items[i].info != null) {
                                for (int j = 0; j < ret.items[i].info.Length; j++) {
                                    ret.items[i].info[j].key = Utilities.CleanString(ret.items[i].info[j].key);
                                    ret.items[i].info[j].value = Utilities.CleanString(ret.items[i].info[j].value);
                                }
                            }
                        }
                    }
                }
                // Runs whether or not scrubbing happened, so a successful call sends an empty
                // array instead of a null items array. An exception from DoGetUsers or the scrub
                // loop skips this step and goes to the catch.
                if (ret.items == null)
                    ret.items = new System.Collections.Generic.List<SystemIdentityInfo>().ToArray();
            }
            catch (System.Exception e) {
                // The exception is reported inside the return object rather than as a SOAP fault,
                // and its message passes through CleanString before it is sent.
                ret.error = true;
                ret.errorMsg = Utilities.CleanString(e.Message, true, " ");
            }

            // Done after the try/catch, so both successful and error responses carry the text
            // gathered by the sniffer.
            ret.traceInfo = Utilities.CleanString(log.ToString(), true, " ");
            return ret;
        }


        /// <summary>
        /// Same contract as DoGetUsers; GetGroups wraps it the same way, except that its response
        /// is buffered.
        /// </summary>
        public abstract SystemIdentityInfoReturn DoGetGroups(ConnectionInfo conn, string additionalColumns);

        [WebMethod]
        public SystemIdentityInfoReturn GetGroups(ConnectionInfo conn, string additionalColumns, TraceLevel tl) {
            traceLevel = tl;
            SystemIdentityInfoReturn ret = new SystemIdentityInfoReturn();
            LogSniffer log = Logging.LogSnifferBuilder.ConfigureSniffer(traceLevel);
            try {
                // Post-processing mirrors GetUsers: it scrubs on the same condition, then replaces
                // a null items array with an empty one.
                ret = DoGetGroups(conn, additionalColumns);
                if (DescribeCache.ScrubDataAlways || conn.scrubAllData) {

                    if (ret.items != null) {
                        for (int i = 0; i < ret.items.Length; i++) {
                            ret.items[i].UniqueId = Utilities.CleanString(ret.items[i].UniqueId);
                            ret.items[i].Name = Utilities.CleanString(ret.items[i].Name);
                            if (ret.items[i].info != null) {
                                for (int j = 0; j < ret.items[i].info.Length; j++) {
                                    ret.items[i].info[j].key = Utilities.CleanString(ret.items[i].info[j].key);
                                    ret.items[i].info[j].value = Utilities.CleanString(ret.items[i].info[j].value);
                                }
                            }

                        }
                    }
                }
                if (ret.items == null)
                    ret.items = new System.Collections.Generic.List<SystemIdentityInfo>().ToArray();
            }
            catch (System.Exception e) {
                ret.error = true;
                ret.errorMsg = Utilities.CleanString(e.Message, true, " ");
            }
            ret.traceInfo = Utilities.CleanString(log.ToString(), true, " ");
            return ret;
        }


        /// <summary>
        /// Returns the member ids of groupId; GetGroupsUsers cleans the whole values array in a
        /// single CleanString call.
        /// </summary>
        public abstract StringArrayReturn DoGetGroupsUsers(ConnectionInfo conn, string groupId);

        [WebMethod]
        public StringArrayReturn GetGroupsUsers(ConnectionInfo conn, string groupId, TraceLevel tl) {
            traceLevel = tl;
            StringArrayReturn ret = new StringArrayReturn();
            LogSniffer log = Logging.LogSnifferBuilder.ConfigureSniffer(traceLevel);
            try {
                ret = DoGetGroupsUsers(conn, groupId);
                if (DescribeCache.ScrubDataAlways || conn.scrubAllData) {
                    // Uses the string[] overload of CleanString on the whole array; afterwards a
                    // null array is replaced by an empty one.
                    ret.values = Utilities.CleanString(ret.values);
                }
                if (ret.values == null)
                    ret.values = new System.Collections.Generic.List<string>().ToArray();
            }
            catch (System.Exception e) {
                ret.error = true;
                ret.errorMsg = Utilities.CleanString(e.Message, true, " ");
            }
            ret.traceInfo = Utilities.CleanString(log.ToString(), true, " ");

            return ret;
        }


        /// <summary>
        /// Wrapped the same way as DoGetGroupsUsers: array-level scrubbing, then a null values
        /// array becomes an empty one.
        /// </summary>
        public abstract StringArrayReturn DoGetGroupsGroups(ConnectionInfo conn, string groupId);
        [WebMethod]
        public StringArrayReturn GetGroupsGroups(ConnectionInfo conn, string groupId, TraceLevel tl) {
            traceLevel = tl;
            StringArrayReturn ret = new StringArrayReturn();
            LogSniffer log = Logging.LogSnifferBuilder.ConfigureSniffer(traceLevel);
            try {
                ret = DoGetGroupsGroups(conn, groupId);
                if (DescribeCache.ScrubDataAlways || conn.scrubAllData) {
                    ret.values = Utilities.CleanString(ret.values);
                }
                if (ret.values == null)
                    ret.values = new System.Collections.Generic.List<string>().ToArray();
            }
            catch (System.Exception e) {
                ret.error = true;
                ret.errorMsg = Utilities.CleanString(e.Message, true, " ");
            }
            ret.traceInfo = Utilities.CleanString(log.ToString(), true, " ");

            return ret;
        }


        /// <summary>
        /// Virtual with a default that reports no error, so a subclass only overrides it when it
        /// has work to do at this point.
        /// </summary>
        public virtual ReturnInterface DoSecuritySyncComplete(ConnectionInfo conn) {
            return new ReturnInterface();
        }
        [WebMethod]
        public ReturnInterface SecuritySyncComplete(ConnectionInfo conn, TraceLevel tl) {
            traceLevel = tl;
            ReturnInterface ret = new ReturnInterface();
            LogSniffer log = Logging.LogSnifferBuilder.ConfigureSniffer(traceLevel);
            try {
                // No scrubbing here; the result is returned as it is, apart from the error and
                // trace fields.
                ret = DoSecuritySyncComplete(conn);

            }
            catch (System.Exception e) {
                ret.error = true;
                ret.errorMsg = Utilities.CleanString(e.Message, true, " ");
            }
            ret.traceInfo = Utilities.CleanString(log.ToString(), true, " ");

            return ret;
        }
        #endregion
        #region Real Time Security Checking

        /// <summary>
        /// CheckSecurity passes the items, username and userid through unchanged and does not scrub
        /// the result.
        /// </summary>
        public abstract SecurityItemReturn DoRealtimeSecurityCheck(ConnectionInfo conn, SecurityItem[] items, string username, string userid);

        [WebMethod]
        public SecurityItemReturn CheckSecurity(ConnectionInfo conn, SecurityItem[] items, string username, string userid, TraceLevel tl) {
            traceLevel = tl;
            SecurityItemReturn ret = new SecurityItemReturn();
            LogSniffer log = Logging.LogSnifferBuilder.ConfigureSniffer(traceLevel);
            try {
                ret = DoRealtimeSecurityCheck(conn, items, username, userid);
            }
            catch (System.Exception e) {
                ret.error = true;
                ret.errorMsg = Utilities.CleanString(e.Message, true, " ");

            }
            ret.traceInfo = Utilities.CleanString(log.ToString(), true, " ");
            return ret;
        }

        #endregion

        #region Datastore browsing

        public abstract StringArrayReturn DoGetServers(ConnectionInfo conn);

        [WebMethod]
        public StringArrayReturn GetServers(ConnectionInfo conn, TraceLevel tl) {
            traceLevel = tl;
            StringArrayReturn ret = new StringArrayReturn();
            LogSniffer log = Logging.LogSnifferBuilder.ConfigureSniffer(traceLevel);
            try {
                ret = DoGetServers(conn);
                // Unlike GetGroupsUsers, only scrubbing is applied here, and a null values array
                // is returned as null.
                if (DescribeCache.ScrubDataAlways || conn.scrubAllData) {
                    ret.values = Utilities.CleanString(ret.values);
                }
            }
            catch (System.Exception e) {
                ret.error = true;
                ret.errorMsg = Utilities.CleanString(e.Message, true, " ");
            }
            ret.traceInfo = Utilities.CleanString(log.ToString(), true, " ");
            return ret;
        }

        /// <summary>
        /// The three filters reach the subclass untouched; GetAvailableDatastores then scrubs nine
        /// string fields of each returned datastore.
        /// </summary>
        public abstract DataStoreInfoReturn DoGetAvailableDatastores(ConnectionInfo conn, string filter1, string filter2, string filter3);

        [WebMethod]
        public DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo conn, string filter1, string filter2, string filter3, TraceLevel tl) {
            traceLevel = tl;
            DataStoreInfoReturn ret = new DataStoreInfoReturn();
            LogSniffer log = Logging.LogSnifferBuilder.ConfigureSniffer(traceLevel);
            try {
                ret = DoGetAvailableDatastores(conn, filter1, filter2, filter3);
                if (DescribeCache.ScrubDataAlways || conn.scrubAllData) {
                    if (ret.datastores != null) {
                        for (int i = 0; i < ret.datastores.Length; i++) {
                            ret.datastores[i].defaultviewid = Utilities.CleanString(ret.datastores[i].defaultviewid);
                            ret.datastores[i].defaultviewname = Utilities.CleanString(ret.datastores[i].defaultviewname);
                            ret.datastores[i].desc = Utilities.CleanString(ret.datastores[i].desc);
                            ret.datastores[i].id = Utilities.CleanString(ret.datastores[i].id);
                            ret.datastores[i].name = Utilities.CleanString(ret.datastores[i].name);
                            ret.datastores[i].owner = Utilities.CleanString(ret.datastores[i].owner);
                            ret.datastores[i].server = Utilities.CleanString(ret.datastores[i].server);
                            ret.datastores[i].templatedesc = Utilities.CleanString(ret.datastores[i].templatedesc);
                            ret.datastores[i].templateid = Utilities.CleanString(ret.datastores[i].templateid);
                        }
                    }
                }
            }
            catch (System.Exception e) {
                ret.error = true;
                ret.errorMsg = Utilities.CleanString(e.Message, true, " ");
            }
            ret.traceInfo = Utilities.CleanString(log.ToString(), true, " ");

            return ret;
        }

        public abstract DataStoreTypeReturn DoGetDatastoreTypes(ConnectionInfo conn, DataStoreInfo datastore);

        [WebMethod]
        public DataStoreTypeReturn GetDatastoreTypes(ConnectionInfo conn, DataStoreInfo datastore, TraceLevel tl) {
            traceLevel = tl;
            DataStoreTypeReturn ret = new DataStoreTypeReturn();
            LogSniffer log = Logging.LogSnifferBuilder.ConfigureSniffer(traceLevel);
            try {
                ret = DoGetDatastoreTypes(conn, datastore);
                if (DescribeCache.ScrubDataAlways || conn.scrubAllData) {
                    // Scrubbing, including nested type metadata, is delegated to
                    // CleanDataStoreType.
                    ret = CleanDataStoreType(ret);
                }
            }
            catch (System.Exception e) {
                ret.error = true;
                ret.errorMsg = Utilities.CleanString(e.Message, true, " ");
            }
            ret.traceInfo = Utilities.CleanString(log.ToString(), true, " ");

            return ret;
        }



        /// <summary>
        /// Cleans id, name and parentid of each datastore type in place and recurses into typedata;
        /// it returns the same object, and a null datastoretypes array is left null.
        /// </summary>
        public DataStoreTypeReturn CleanDataStoreType(DataStoreTypeReturn dr) {
            if (dr.datastoretypes != null) {
                for (int i = 0; i < dr.datastoretypes.Length; i++) {
                    dr.datastoretypes[i].id = Utilities.CleanString(dr.datastoretypes[i].id);
                    dr.datastoretypes[i].name = Utilities.CleanString(dr.datastoretypes[i].name);
                    dr.datastoretypes[i].parentid = Utilities.CleanString(dr.datastoretypes[i].parentid);
                    if (dr.datastoretypes[i].typedata != null) {
                        dr.datastoretypes[i].typedata = CleanDataStoreTypeMetaData(dr.datastoretypes[i].typedata);
                    }
                }
            }
            return dr;
        }


        /// <summary>
        /// Recursive: each entry's Description and PropertyName are cleaned and its SubValues array
        /// is processed the same way to any depth. Example: an entry whose SubValues hold two
        /// entries, one of them with SubValues of its own, is cleaned at all three levels. dr
        /// itself must not be null, and both callers check for this first.
        /// </summary>
        public MetaData[] CleanDataStoreTypeMetaData(MetaData[] dr) {
            for (int i = 0; i < dr.Length; i++) {
                dr[i].Description = Utilities.CleanString(dr[i].Description);
                dr[i].PropertyName = Utilities.CleanString(dr[i].PropertyName);
                if (dr[i].SubValues != null) {
                    dr[i].SubValues = CleanDataStoreTypeMetaData(dr[i].SubValues);
                }
            }
            return dr;
        }
        #endregion


        /// <summary>
        /// Receives the custom parameters and allowed extensions already converted to Hashtables by
        /// Crawl; isIncremental and maxReturns are forwarded unchanged.
        /// </summary>
        public abstract CrawlReturn DoCrawl(ConnectionInfo conn, System.Collections.Hashtable customParams, DataStoreInfo datastore, DataStoreTypeFilter typeFilters, string customFilter, System.Collections.Hashtable allowedExtensions, System.DateTime lastUpdate, bool isIncremental, int maxReturns);



        [WebMethod]
        public CrawlReturn Crawl(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, DataStoreTypeFilter typefilters, string customFilter, string[] allowedExtensions, System.DateTime lastUpdate, bool isIncremental, int maxReturns, TraceLevel tl, int crawlID) {
            traceLevel = tl;
            // Set from the argument before anything else, so CustomPaging and CustomFullCrawlFix
            // below see this call's id.
            CurrentCrawlID = crawlID;
            CrawlReturn ret = new CrawlReturn();
            LogSniffer log = Logging.LogSnifferBuilder.ConfigureSniffer(traceLevel);
            try {
                // The custom name/value pairs become a Hashtable; the SPW* keys are copied into
                // instance fields and the whole table is then passed to DoCrawl.
                System.Collections.Hashtable ht = Utilities.HTFromParams(customparams);

                if (ht.ContainsKey("SPWCONTENTID")) {
                    // Int32.Parse throws on a non-numeric value; the exception is caught below and
                    // returned as an error without crawling.
                    CurrentContentID = System.Int32.Parse(ht["SPWCONTENTID"].ToString());
                }
                if (ht.ContainsKey("SPWCRAWLER")) {
                    // CurrentCrawler keeps its default when SPWCRAWLER is absent; it forms part of
                    // the paging key below.
                    CurrentCrawler = ht["SPWCRAWLER"].ToString();
                }
                if (ht.ContainsKey("SPWPAGE")) {
                    CurrentPage = System.Int32.Parse(ht["SPWPAGE"].ToString());
                }

                WriteTrace("custom paging fix:" + DescribeCache.UseCustomPagingFix.ToString(), TraceLevel.Trace);
                // ds stays empty when no datastore is given, so the paging key is then just the
                // crawler hash followed by an underscore.
                string ds = "";
                if (datastore != null) {
                    ds = datastore.id;
                }

                // Only full crawls with UseCustomPagingFix enabled try CustomPaging first. The key
                // is the crawler string's hash code, an underscore and the datastore id; for
                // example, hash 12345 and id ds1 give 12345_ds1. A non-null result is returned at
                // once, skipping DoCrawl, scrubbing and CustomFullCrawlFix; a null result falls
                // through to a normal crawl.
                if (!isIncremental && DescribeCache.UseCustomPagingFix) {
                    WriteTrace("Before Utilities.CustomPaging:" + System.DateTime.Now.ToLongTimeString(), TraceLevel.Trace);
                    ret = Utilities.CustomPaging(lastUpdate, CurrentCrawler.GetHashCode().ToString() + "_" + ds, CurrentCrawlID, maxReturns);
                    WriteTrace("After Utilities.CustomPaging:" + System.DateTime.Now.ToLongTimeString(), TraceLevel.Trace);
                    if (ret != null) {
                        ret.traceInfo = Utilities.CleanString(log.ToString(), true, " ");
                        return ret;
                    }
                }



                // allowedExtensions is converted with HTFromStrings immediately before the call.
                ret = DoCrawl(conn, ht, datastore, typefilters, customFilter, Utilities.HTFromStrings(allowedExtensions), lastUpdate, isIncremental, maxReturns);

                // Only the id, subid and foldersubid of each crawled item are scrubbed.
                if (DescribeCache.ScrubDataAlways || conn.scrubAllData) {
                    if (ret.items != null) {
                        for (int i = 0; i < ret.items.Length; i++) {
                            ret.items[i].id = Utilities.CleanString(ret.items[i].id);
                            ret.items[i].subid = Utilities.CleanString(ret.items[i].subid);
                            ret.items[i].foldersubid = Utilities.CleanString(ret.items[i].foldersubid);
                        }
                    }
                }

                // Runs after scrubbing with the same key that was built for CustomPaging, and its
                // return value replaces ret.
                if (!isIncremental && DescribeCache.UseCustomPagingFix) {
                    WriteTrace("Before Utilities.CustomFullCrawlFix:" + System.DateTime.Now.ToLongTimeString(), TraceLevel.Trace);
                    ret = Utilities.CustomFullCrawlFix(ret, CurrentCrawler.GetHashCode().ToString() + "_" + ds, CurrentCrawlID, maxReturns);
                    WriteTrace("After Utilities.CustomFullCrawlFix:" + System.DateTime.Now.ToLongTimeString(), TraceLevel.Trace);
                }
            }
            catch (System.Exception e) {
                // ret is null here if DoCrawl returned null and the scrub step then dereferenced
                // it; a fresh CrawlReturn carries the error instead.
                if (ret == null)
                    ret = new CrawlReturn();
                ret.error = true;
                ret.errorMsg = Utilities.CleanString(e.Message, true, " ");

            }
            ret.traceInfo = Utilities.CleanString(log.ToString(), true, " ");
            return ret;
        }


        /// <summary>
        /// Like DoCrawl, it receives Hashtables built by the caller; ItemData enforces maxFileSize
        /// again after this returns.
        /// </summary>
        public abstract ItemReturn DoItemData(ConnectionInfo conn, System.Collections.Hashtable customParams, string id, string subid, DataStoreInfo datastore, DataStoreTypeFilter typeFilters, string datastoreTypeId, string sharePath, int maxFileSize, System.Collections.Hashtable allowedExtensions, System.DateTime lastUpdate, bool isIncremental);


        [WebMethod(BufferResponse = false)]
        public ItemReturn ItemData(ConnectionInfo conn, CustomPair[] customparams, string id, string subid, DataStoreInfo datastore, DataStoreTypeFilter typefilters, string datastoretypeid, string sharePath, int maxFileSize, string[] allowedExtensions, System.DateTime lastUpdate, bool isIncremental, TraceLevel tl) {
            traceLevel = tl;
            ItemReturn ret = new ItemReturn();
            LogSniffer log = Logging.LogSnifferBuilder.ConfigureSniffer(traceLevel);
            try {
                System.Collections.Hashtable ht = Utilities.HTFromParams(customparams);

                if (ht.ContainsKey("SPWCONTENTID")) {
                    CurrentContentID = System.Int32.Parse(ht["SPWCONTENTID"].ToString());
                }
                // Unlike Crawl, the crawl id comes from the SPWCRAWLID custom parameter, so
                // CurrentCrawlID keeps its previous value when that key is absent; SPWPAGE is not
                // read here.
                if (ht.ContainsKey("SPWCRAWLID")) {
                    CurrentCrawlID = System.Int32.Parse(ht["SPWCRAWLID"].ToString());
                }
                if (ht.ContainsKey("SPWCRAWLER")) {
                    CurrentCrawler = ht["SPWCRAWLER"].ToString();
                }

                ret = DoItemData(conn, ht, id, subid, datastore, typefilters, datastoretypeid, sharePath, maxFileSize, Utilities.HTFromStrings(allowedExtensions), lastUpdate, isIncremental);


                // The limit applies only to BinaryObject returns that have data. Example: with
                // maxFileSize 1000, 1001 bytes throws and 1000 bytes passes. The check comes
                // before scrubbing, and the exception becomes an error response below.
                if (ret.fileRetType == FileReturnType.BinaryObject && ret.fileData != null && ret.fileData.Length > maxFileSize) {
                    throw new System.ApplicationException("File size of " + ret.fileData.Length + " bytes exceeds max file setting of " + maxFileSize + "  Bytes");
                }


                if (DescribeCache.ScrubDataAlways || conn.scrubAllData) {
                    WriteTrace("About to scrub data", TraceLevel.Trace);
                    ret = CleanItemReturn(ret);
                }

            }
            catch (System.Exception e) {
                if (ret == null)
                    ret = new ItemReturn();
                ret.error = true;
                ret.errorMsg = Utilities.CleanString(e.Message, true, " ");
                // fileData is cleared on every error, so a failed or oversize item carries no
                // bytes back to the caller.
                ret.fileData = null;
            }
            ret.traceInfo = Utilities.CleanString(log.ToString(), true, " ");
            return ret;
        }



        /// <summary>
        /// Cleans each listed text property of the item in place and hands metadata to
        /// CleanMetaDataValue; fileData is not touched and the same object is returned.
        /// </summary>
        public ItemReturn CleanItemReturn(ItemReturn ir) {
            ir.propdescription = Utilities.CleanString(ir.propdescription);
            ir.propemailCC = Utilities.CleanString(ir.propemailCC);
            ir.propemailfolder = Utilities.CleanString(ir.propemailfolder);
            ir.propemailFrom = Utilities.CleanString(ir.propemailFrom);
            ir.propemailmailbox = Utilities.CleanString(ir.propemailmailbox);
            ir.propemailTo = Utilities.CleanString(ir.propemailTo);
            ir.propkeywords = Utilities.CleanString(ir.propkeywords);
            ir.propstatus = Utilities.CleanString(ir.propstatus);
            ir.propsubject = Utilities.CleanString(ir.propsubject);
            ir.propversionlabel = Utilities.CleanString(ir.propversionlabel);
            ir.title = Utilities.CleanString(ir.title);
            ir.url = Utilities.CleanString(ir.url);
            ir.container = Utilities.CleanString(ir.container);
            ir.author = Utilities.CleanString(ir.author);
            if (ir.metadata != null) {
                ir.metadata = Utilities.CleanMetaDataValue(ir.metadata);
            }
            return ir;
        }






        #region User Resolver Caching
        /// <summary>
        /// Static and wrapped by Hashtable.Synchronized, so these maps are shared by every instance
        /// and every subclass in the AppDomain. Each maps a caller-chosen key to an inner
        /// Hashtable. For the two resolver maps, that inner table maps ids to resolved values; for
        /// HTGroups, it maps group ids to GroupMemClass records.
        /// </summary>
        public static System.Collections.Hashtable HTUserResolvers = System.Collections.Hashtable.Synchronized(new System.Collections.Hashtable());
        public static System.Collections.Hashtable HTGroupResolvers = System.Collections.Hashtable.Synchronized(new System.Collections.Hashtable());
        public static System.Collections.Hashtable HTGroups = System.Collections.Hashtable.Synchronized(new System.Collections.Hashtable());


        /// <summary>
        /// Removes whatever is cached under key in all three maps, skipping absent entries.
        /// Afterwards, the Resolve* and Get*FromCache methods throw for that key until it is filled
        /// again.
        /// </summary>
        public void ClearMembershipCache(string key) {
            if (HTUserResolvers.ContainsKey(key)) {
                HTUserResolvers.Remove(key);
            }
            if (HTGroupResolvers.ContainsKey(key)) {
                HTGroupResolvers.Remove(key);
            }
            if (HTGroups.ContainsKey(key)) {
                HTGroups.Remove(key);
            }
        }
        /// <summary>
        /// Trims both strings, then truncates each to maxSize; for example, userkey " abcdef " with
        /// maxSize 4 is stored as "abcd". A later call with the same key and user key overwrites
        /// the value. Null strings throw at Trim.
        /// </summary>
        public void AddUserResolver(string key, string userkey, string uservalue, int maxSize) {
            string uk = userkey.Trim();
            string uv = uservalue.Trim();
            if (uk.Length > maxSize)
                uk = uk.Substring(0, maxSize);
            if (uv.Length > maxSize)
                uv = uv.Substring(0, maxSize);

            // Locking SyncRoot makes the check-and-create of the inner table atomic; the
            // Synchronized wrapper only protects single operations, so two threads could otherwise
            // each create a table and one set of entries would be lost.
            lock (HTUserResolvers.SyncRoot) {
                if (HTUserResolvers.ContainsKey(key) == false) {
                    HTUserResolvers[key] = new System.Collections.Hashtable();
                }
                System.Collections.Hashtable thisHT = (System.Collections.Hashtable)HTUserResolvers[key];
                thisHT[uk] = uv;
            }
        }

        /// <summary>
        /// Same trimming, truncation and locking as AddUserResolver, applied to the group map.
        /// </summary>
        public void AddGroupResolver(string key, string groupkey, string groupvalue, int maxSize) {
            string gk = groupkey.Trim();
            string gv = groupvalue.Trim();
            if (gk.Length > maxSize)
                gk = gk.Substring(0, maxSize);
            if (gv.Length > maxSize)
                gv = gv.Substring(0, maxSize);

            lock (HTGroupResolvers.SyncRoot) {
                if (HTGroupResolvers.ContainsKey(key) == false) {
                    HTGroupResolvers[key] = new System.Collections.Hashtable();
                }
                System.Collections.Hashtable thisHT = (System.Collections.Hashtable)HTGroupResolvers[key];
                thisHT[gk] = gv;
            }
        }

        /// <summary>
        /// Truncates the user key to maxSize first, trims it afterwards, then looks it up. A key
        /// that is missing, never filled or cleared throws. An unknown user key returns an empty
        /// string, which GetGroupsUsersFromCache treats as unresolved.
        /// </summary>
        public string ResolveUser(string key, string userkey, int maxSize) {
            if (userkey.Length > maxSize)
                userkey = userkey.Substring(0, maxSize);
            if (HTUserResolvers.ContainsKey(key) == false) {
                throw new System.ApplicationException("User Cache Missing");
            }
            System.Collections.Hashtable thisHT = (System.Collections.Hashtable)HTUserResolvers[key];
            if (thisHT.ContainsKey(userkey.Trim()) == false) {
                return "";
            }
            return thisHT[userkey.Trim()].ToString();
        }

        /// <summary>
        /// Group counterpart of ResolveUser, with the same truncation, exception and empty-string
        /// rules.
        /// </summary>
        public string ResolveGroup(string key, string groupkey, int maxSize) {
            if (groupkey.Length > maxSize)
                groupkey = groupkey.Substring(0, maxSize);

            if (HTGroupResolvers.ContainsKey(key) == false) {
                throw new System.ApplicationException("Group Cache Missing");
            }
            System.Collections.Hashtable thisHT = (System.Collections.Hashtable)HTGroupResolvers[key];
            if (thisHT.ContainsKey(groupkey.Trim()) == false) {
                return "";
            }
            return thisHT[groupkey.Trim()].ToString();
        }

        #region Group Caching
        /// <summary>
        /// Truncates each non-null entry longer than maxSize in place and returns the same array;
        /// null entries and a null array pass through. Example: ["abcdef", null] with maxSize 3
        /// becomes ["abc", null]. The caller's array is modified and then stored in the cache by
        /// reference.
        /// </summary>
        private string[] trimArray(string[] inArr, int maxSize) {
            if (inArr == null)
                return inArr;
            for (int i = 0; i < inArr.Length; i++) {
                if (inArr[i] != null && inArr[i].Length > maxSize) {
                    inArr[i] = inArr[i].Substring(0, maxSize);
                }
            }
            return inArr;
        }

        /// <summary>
        /// Gets or creates the record for groupid under the lock and replaces only its unkMembers,
        /// leaving users and groups as they were. A second call for the same group overwrites the
        /// earlier list rather than appending to it. Returns true.
        /// </summary>
        public bool AddGroupMembersToCache(string key, string groupid, string[] memberids, int maxSize) {
            lock (HTGroups.SyncRoot) {
                if (HTGroups.ContainsKey(key) == false) {
                    HTGroups[key] = new System.Collections.Hashtable();
                }
                System.Collections.Hashtable thisHT = (System.Collections.Hashtable)HTGroups[key];

                GroupMemClass m = new GroupMemClass();
                if (thisHT.ContainsKey(groupid) == false) {
                    thisHT[groupid] = m;
                }
                else {
                    m = (GroupMemClass)thisHT[groupid];
                }
                m.unkMembers = trimArray(memberids, maxSize);
            }
            return true;
        }

        /// <summary>
        /// Same as AddGroupMembersToCache, but replaces the users array.
        /// </summary>
        public bool AddGroupUsersToCache(string key, string groupid, string[] userids, int maxSize) {
            lock (HTGroups.SyncRoot) {
                if (HTGroups.ContainsKey(key) == false) {
                    HTGroups[key] = new System.Collections.Hashtable();
                }
                System.Collections.Hashtable thisHT = (System.Collections.Hashtable)HTGroups[key];

                GroupMemClass m = new GroupMemClass();
                if (thisHT.ContainsKey(groupid) == false) {
                    thisHT[groupid] = m;
                }
                else {
                    m = (GroupMemClass)thisHT[groupid];
                }
                m.users = trimArray(userids, maxSize);
            }
            return true;
        }
        /// <summary>
        /// Same as AddGroupMembersToCache, but replaces the groups array.
        /// </summary>
        public bool AddGroupGroupsToCache(string key, string groupid, string[] groupids, int maxSize) {
            lock (HTGroups.SyncRoot) {
                if (HTGroups.ContainsKey(key) == false) {
                    HTGroups[key] = new System.Collections.Hashtable();
                }
                System.Collections.Hashtable thisHT = (System.Collections.Hashtable)HTGroups[key];

                GroupMemClass m = new GroupMemClass();
                if (thisHT.ContainsKey(groupid) == false) {
                    thisHT[groupid] = m;
                }
                else {
                    m = (GroupMemClass)thisHT[groupid];
                }
                m.groups = trimArray(groupids, maxSize);
            }
            return true;
        }


        /// <summary>
        /// A missing key throws; an unknown group, or one with neither users nor unkMembers, yields
        /// an empty array. Without the resolver, the cached users array itself is returned,
        /// ignoring unkMembers, and it is null when only unkMembers were stored. With the resolver,
        /// both lists go through ResolveUser and unresolved ids are dropped. Example: users [u1,u2]
        /// and unkMembers [x], with u1 and x mapped, give two values.
        /// </summary>
        public string[] GetGroupsUsersFromCache(string key, string groupid, bool useResolver, int maxSize) {
            if (HTGroups.ContainsKey(key) == false) {
                throw new System.ApplicationException("Group Cache Missing");
            }
            System.Collections.Hashtable thisHT = (System.Collections.Hashtable)HTGroups[key];

            GroupMemClass g = new GroupMemClass();
            System.Collections.Generic.List<string> users = new System.Collections.Generic.List<string>();
            if (thisHT.ContainsKey(groupid) == false) {
                return users.ToArray();
            }
            g = (GroupMemClass)thisHT[groupid];


            if ((g.users == null) && (g.unkMembers == null))
                return users.ToArray();

            if (useResolver == false)
                return g.users;
            if (g.users != null) {
                for (int i = 0; i < g.users.Length; i++) {
                    // ResolveUser throws if no user resolver map exists for key, even when the
                    // group cache does; the exception reaches the caller.
                    string u = this.ResolveUser(key, g.users[i], maxSize);
                    if (u != "")
                        users.Add(u);
                }
            }
            if (g.unkMembers != null) {
                for (int x = 0; x < g.unkMembers.Length; x++) {
                    string m = this.ResolveUser(key, g.unkMembers[x], maxSize);
                    if (m != "")
                        users.Add(m);
                }
            }
            return users.ToArray();
        }
        /// <summary>
        /// Mirrors GetGroupsUsersFromCache over the groups array using ResolveGroup, so here
        /// unkMembers are looked up in the group resolver rather than the user resolver.
        /// </summary>
        public string[] GetGroupsGroupsFromCache(string key, string groupid, bool useResolver, int maxSize) {
            if (HTGroups.ContainsKey(key) == false) {
                throw new System.ApplicationException("Group Cache Missing");
            }
            System.Collections.Hashtable thisHT = (System.Collections.Hashtable)HTGroups[key];

            GroupMemClass g = new GroupMemClass();
            System.Collections.Generic.List<string> groups = new System.Collections.Generic.List<string>();
            if (thisHT.ContainsKey(groupid) == false) {
                return groups.ToArray();
            }
            g = (GroupMemClass)thisHT[groupid];


            if ((g.groups == null) && (g.unkMembers == null))
                return groups.ToArray();

            if (useResolver == false)
                return g.groups;
            if (g.groups != null) {
                for (int i = 0; i < g.groups.Length; i++) {
                    string u = this.ResolveGroup(key, g.groups[i], maxSize);
                    if (u != "")
                        groups.Add(u);
                }
            }
            if (g.unkMembers != null) {
                for (int x = 0; x < g.unkMembers.Length; x++) {
                    string m = this.ResolveGroup(key, g.unkMembers[x], maxSize);
                    if (m != "")
                        groups.Add(m);
                }
            }
            return groups.ToArray();
        }
        #endregion
        #endregion

        #region Connection String handling

        /// <summary>
        /// Passes DescribeCache to Utilities, so the first call in the process may trigger
        /// DoDescribe.
        /// </summary>
        public string SecureConnectionString(ConnectionInfo conn, string connString) {
            return Utilities.SecureConnectionString(conn, connString, DescribeCache);
        }
        /// <summary>
        /// Passes the WebService Server property, the request's HttpServerUtility, to Utilities; it
        /// is protected, so only subclasses open connections this way.
        /// </summary>
        protected System.Data.IDbConnection OpenDBConnection(string connString, OpenDBTypes dbtype) {
            return Utilities.OpenDBConnection(connString, dbtype, Server);
        }
        #endregion

        /// <summary>
        /// Maps Trace to Debug, Warning to Warn and Error to Error; any other TraceLevel writes
        /// nothing. It does not consult the traceLevel field, and a subclass may override it.
        /// </summary>
        public virtual void WriteTrace(string msg, TraceLevel tl) {
            switch (tl) {
                case TraceLevel.Trace:
                    _logger.Debug(msg);
                    break;
                case TraceLevel.Warning:
                    _logger.Warn(msg);
                    break;
                case TraceLevel.Error:
                    _logger.Error(msg);
                    break;
            }
        }
        /// <summary>
        /// Static and created from typeof(iCustomConnector), so every subclass logs through the
        /// same logger for the base type rather than its own.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(iCustomConnector));

        /// <summary>
        /// Internal virtual, so only types in the same assembly can override it; subclasses
        /// elsewhere return the base type's name.
        /// </summary>
        internal virtual string GetInterfaceName() {
            //Almost everything will ovverride this, but in case it doesn't, we'll just use the connectorinterface name
            return typeof(iCustomConnector).Name;
        }

        /// <summary>
        /// Computed once per instance from the runtime type; if Utilities.GetConnectorVersion
        /// returns null, it is computed again on the next call.
        /// </summary>
        public string GetConnectorVersion() {
            if (m_ConnectorVersion == null) {
                m_ConnectorVersion = Utilities.GetConnectorVersion(this.GetType());
            }
            return m_ConnectorVersion;
        }

        /// <summary>
        /// Runs once per AppDomain, before the first instance is created or any static member is
        /// used, so HttpMethodsPatches.Patch has been applied before any web method executes.
        /// </summary>
        static iCustomConnector() {
            HttpMethodsPatches.Patch();
        }

        /// <summary>
        /// Locked, so DoDescribe runs at most once per connector type per process under concurrent
        /// requests.
        /// </summary>
        public DiscoveryInfo DescribeCache {
            // Reads and fills under one lock, so DoDescribe runs while holding it and every other
            // DescribeCache access in the process waits. If DoDescribe throws, nothing is stored
            // and the next access tries again. The returned object is shared, so changing it
            // affects every instance of the type. Describe neither reads nor fills this cache.
            get {
                System.Type t = this.GetType();
                DiscoveryInfo info;
                lock (describeCacheSync) {
                    if (!m_DiscoveryInfoCacheByType.TryGetValue(t, out info)) {
                        info = DoDescribe();
                        m_DiscoveryInfoCacheByType[t] = info;
                    }
                }
                return info;
            }
        }
        /// <summary>
        /// Per-instance crawler name used when SPWCRAWLER is not supplied.
        /// </summary>
        public string CurrentCrawler = "indexer";

        public string CurrentContentFilter = "";
        /// <summary>
        /// Holds DateTime.Now, local time, captured when the instance is constructed.
        /// </summary>
        public System.DateTime conSTime = System.DateTime.Now;
    }
}

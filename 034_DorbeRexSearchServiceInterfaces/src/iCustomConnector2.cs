/*
 * Publishes a connector's operations as ASP.NET web methods and forwards each call to an abstract,
 * Hashtable-based method that a concrete subclass implements. Most web methods run the same
 * sequence: set traceLevel, start a LogSniffer, impersonate the connection account if configured,
 * call the abstract method, and optionally scrub the returned strings. Exceptions are turned into
 * the result's error fields, impersonation is undone in a finally block, and the captured trace
 * text is attached. Crawl calls also pass through a response cache and an optional custom-paging
 * store keyed by crawler and folder. Item fetches pass through a per-connection request limiter,
 * the processing framework and file-size rules. Impersonation state and the Current* crawl
 * properties live on the instance and are overwritten by every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Services;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

using System.DirectoryServices;
using DorbeRex.Search.Logging;
using System.Linq;
using System.Runtime.Caching;
using DorbeRex.Search.Service.Interfaces.Common;
using DorbeRex.Search.Service.Interfaces.Logging;

namespace DorbeRex.Search.Service.Interfaces
{
    /// <summary>
    /// Subclasses implement only the abstract overloads below, which take the custom parameters as
    /// a Hashtable plus crawl identifiers. The older overloads inherited from iCustomConnector are
    /// sealed here so they cannot be brought back.
    /// </summary>
    public abstract class iCustomConnector2 : iCustomConnector, V2.IConnector
    {
        /// <summary>
        /// Created by DoImpersonateUser only when impersonation actually starts. Every web method's
        /// finally block calls UndoImpersonation whenever this field is non-null.
        /// </summary>
        ImpersonateUser _userImpersonation;

        #region Dont Use Overrides
        /// <summary>
        /// Sealed and throwing, so callers of the older DoCrawl signature get an exception, and
        /// subclasses must implement the overload that takes foldersubId, crawl IDs and page.
        /// </summary>
        public override sealed CrawlReturn DoCrawl(ConnectionInfo conn, System.Collections.Hashtable customparams, DataStoreInfo datastore, DataStoreTypeFilter typefilters, string customFilter, System.Collections.Hashtable allowedExtensions, DateTime lastUpdate, bool isIncremental, int maxReturns)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override sealed ItemReturn DoItemData(ConnectionInfo conn, System.Collections.Hashtable customparams, string id, string subid, DataStoreInfo datastore, DataStoreTypeFilter typefilters, string datastoretypeid, string sharePath, int maxFileSize, System.Collections.Hashtable allowedExtensions, DateTime lastUpdate, bool isIncremental)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion

        /// <summary>
        /// typeof names this abstract class, not the runtime subclass, so every connector built on
        /// it reports the same interface name.
        /// </summary>
        internal override string GetInterfaceName()
        {
            return typeof(iCustomConnector2).Name;
        }
        /// <summary>
        /// The older security-check signature is closed off the same way. The Hashtable overload
        /// below is the one CheckSecurity2 calls.
        /// </summary>
        public override sealed SecurityItemReturn DoRealtimeSecurityCheck(ConnectionInfo conn, SecurityItem[] items, string username, string userid) { throw new Exception("The method or operation is not implemented."); }

        /// <summary>
        /// Sets the logging context when each connector instance is built, before any web method
        /// writes traces.
        /// </summary>
        public iCustomConnector2()
        {
            LogManager.SetLocalContextProperties();
        }

        /// <summary>
        /// Returns without doing anything unless DescribeCache enables impersonation. Impersonation
        /// also needs full login (account plus password), so the login-off and password-only
        /// configurations are rejected with an exception, which the calling web method turns into
        /// an error result. When impersonation is enabled, conn.account and conn.password must be
        /// non-null, because they are split and trimmed below.
        /// </summary>
        public virtual void DoImpersonateUser(ConnectionInfo conn, string funcName)
        {
            if (!DescribeCache.ImpersonateUser)
                return;

            if (!DescribeCache.Login || DescribeCache.LoginPasswordOnly)
            {
                throw new ApplicationException("Invalid options for impersonate user");
            }

            string acct = conn.account;
            string pwd = conn.password; 

            if (DescribeCache.MultiLoginEnabled)
            {
                WriteTrace("Multi part login enabled", TraceLevel.Trace);

                // With multi-part login, only the first segment of each value is used. For
                // example, with delimiter ";" the account "DOM\\svc;other" becomes "DOM\\svc", and
                // the password is cut the same way.
                acct = acct.Split(DescribeCache.MultiLoginDelimiter.ToCharArray())[0];
                pwd = pwd.Split(DescribeCache.MultiLoginDelimiter.ToCharArray())[0];
            }

            if (!acct.Contains("\\"))
            {
                WriteTrace("Impersonation Account not valid for AD, skipping impersonation", TraceLevel.Trace);
                return;
            }

            // A blank or whitespace-only password is traced as an error but does not throw, so the
            // call goes on without impersonation.
            if (pwd.Trim() == "")
            {
                WriteTrace("Impersonation password not valid", TraceLevel.Error);
                return;
            }

            // The field is assigned before ImpersonateValidUser runs, so even if that call throws,
            // the caller's finally block still calls UndoImpersonation on this object.
            _userImpersonation = new ImpersonateUser();

            WriteTrace("before impersonate user:" +acct, TraceLevel.Trace);

            _userImpersonation.ImpersonateValidUser(acct, pwd);

            WriteTrace("after impersonate user:" +acct, TraceLevel.Trace);

        }

        /// <summary>
        /// Returns the complete set of users
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        public abstract SystemIdentityInfoReturn DoGetUsers(ConnectionInfo conn, System.Collections.Hashtable customparams, string additionalColumns);

        /// <summary>
        /// Returns the complete set of groups
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        public abstract SystemIdentityInfoReturn DoGetGroups(ConnectionInfo conn, System.Collections.Hashtable customparams, string additionalColumns);
        /// <summary>
        /// Called by GetGroupsUsers2. Returned values are scrubbed only when configured, and a null
        /// array is replaced with an empty one.
        /// </summary>
        public abstract StringArrayReturn DoGetGroupsUsers(ConnectionInfo conn, System.Collections.Hashtable customparams, string groupId);
        /// <summary>
        /// Called by GetGroupsGroups2, which post-processes the result the same way as the
        /// group-members call.
        /// </summary>
        public abstract StringArrayReturn DoGetGroupsGroups(ConnectionInfo conn, System.Collections.Hashtable customparams, string groupId);
        /// <summary>
        /// Called by GetServers2. Unlike the group calls, a null values array is passed back to the
        /// client as is.
        /// </summary>
        public abstract StringArrayReturn DoGetServers(ConnectionInfo conn, System.Collections.Hashtable customparams);
        /// <summary>
        /// Called by GetDatastoreTypes2, which runs the result through CleanDataStoreType when
        /// scrubbing is on.
        /// </summary>
        public abstract DataStoreTypeReturn DoGetDatastoreTypes(ConnectionInfo conn, System.Collections.Hashtable customparams, DataStoreInfo datastore);

        /// <summary>
        /// Reached only through the delegate built in Crawl2. It gets customparams and
        /// allowedExtensions already converted to Hashtables, and the same page number that Crawl2
        /// stores in CurrentPage.
        /// </summary>
        public abstract CrawlReturn DoCrawl(ConnectionInfo conn, System.Collections.Hashtable customparams, DataStoreInfo datastore, string foldersubId, DataStoreTypeFilter typefilters, string customFilter, System.Collections.Hashtable allowedExtensions, DateTime lastUpdate, bool isIncremental, int maxReturns, int maxFileSize, int crawlID, int contentID, string crawler, int page);
        /// <summary>
        /// Reached only through GetSecurityChanges. Its result skips caching, paging and scrubbing.
        /// </summary>
        public abstract CrawlReturn DoGetChanges(ConnectionInfo conn, System.Collections.Hashtable customparams, string foldersubid, DataStoreInfo datastore, DataStoreTypeFilter typefilters, string customFilter, DateTime lastUpdate, int maxReturns, int crawlID, int contentID, string crawler);
        /// <summary>
        /// Called by ItemData2 inside the request-limiter section. Its result then goes through
        /// ProcessingFramework, the getfile and maxFileSize rules and optional scrubbing.
        /// </summary>
        public abstract ItemReturn DoItemData(ConnectionInfo conn, System.Collections.Hashtable customparams, string id, string subid, string foldersubid, DataStoreInfo datastore, DataStoreTypeFilter typefilters, int maxFileSize, System.Collections.Hashtable allowedExtensions, DateTime lastUpdate, bool isIncremental, int crawlID, int contentID, string crawler, bool getmetadata, bool getsecurity, bool getfile);
        /// <summary>
        /// Called by CheckSecurity2 under impersonation. Its result is passed back without
        /// scrubbing.
        /// </summary>
        public abstract SecurityItemReturn DoRealtimeSecurityCheck(ConnectionInfo conn, System.Collections.Hashtable customparams, SecurityItem[] items, string adusername, string[] userids);
        /// <summary>
        /// Called by GetWebServices, which is the one service call here that does not invoke
        /// DoImpersonateUser first.
        /// </summary>
        public abstract WebServiceInfo DoGetWebServices();
        /// <summary>
        /// Called by GetAvailableDatastores2, which scrubs nine string fields of each datastore
        /// when scrubbing is on.
        /// </summary>
        public abstract DataStoreInfoReturn DoGetAvailableDatastores(ConnectionInfo conn, System.Collections.Hashtable customparams, string filter1, string filter2, string filter3, string templateService, bool loadTemplates);

        #region Dont Use Overrides
        /// <summary>
        /// Each older, Hashtable-free overload is sealed and throws, so the
        /// parameterless-customparams path cannot be reached from a subclass.
        /// </summary>
        public override sealed StringArrayReturn DoGetGroupsGroups(ConnectionInfo conn, string groupId) { throw new Exception("The method or operation is not implemented."); }
        public override sealed StringArrayReturn DoGetServers(ConnectionInfo conn) { throw new Exception("The method or operation is not implemented."); }
        public override sealed DataStoreTypeReturn DoGetDatastoreTypes(ConnectionInfo conn, DataStoreInfo datastore) { throw new Exception("The method or operation is not implemented."); }
        public override sealed DataStoreInfoReturn DoGetAvailableDatastores(ConnectionInfo conn, string filter1, string filter2, string filter3) { throw new Exception("The method or operation is not implemented."); }
        public override sealed SystemIdentityInfoReturn DoGetGroups(ConnectionInfo conn, string additionalColumns) { throw new Exception("The method or operation is not implemented."); }
        public override sealed StringArrayReturn DoGetGroupsUsers(ConnectionInfo conn, string groupId) { throw new Exception("The method or operation is not implemented."); }
        public override sealed SystemIdentityInfoReturn DoGetUsers(ConnectionInfo conn, string additionalColumns) { throw new Exception("The method or operation is not implemented."); }
        #endregion
        #region Setup/Introspective Methods

        /// <summary>
        /// BufferResponse = false makes ASP.NET stream the response instead of buffering all of it
        /// first, which matters for large user lists.
        /// </summary>
        [WebMethod(BufferResponse = false)]
        public SystemIdentityInfoReturn GetUsers2(ConnectionInfo conn, CustomPair[] customparams, string additionalColumns, TraceLevel tl)
        {

            // traceLevel is set before the sniffer is configured, so both the sniffer and later
            // WriteTrace calls use the level the caller asked for.
            traceLevel = tl;
            LogSniffer sniffer = LogSnifferBuilder.ConfigureSniffer(traceLevel);

            // Created up front so the catch block has an object to mark with error fields even
            // when the exception comes before DoGetUsers returns.
            SystemIdentityInfoReturn retval = new SystemIdentityInfoReturn();

            try
            {
                DoImpersonateUser(conn, "DoGetUsers");

                retval = DoGetUsers(conn, Utilities.HTFromParams(customparams), additionalColumns);

                // Scrubbing runs when the global DescribeCache setting or this connection's
                // scrubAllData flag is on. It cleans UniqueId, Name and every key/value pair in
                // info, skipping a null info array.
                if (DescribeCache.ScrubDataAlways || conn.scrubAllData)
                {
                    if (retval.items != null)
                        for (int i = 0; i < retval.items.Length; i++)
                        {
                            retval.items[i].UniqueId = Utilities.CleanString(retval.items[i].UniqueId);
                            retval.items[i].Name = Utilities.CleanString(retval.items[i].Name);
                            if (retval.items[i].info != null)
                            {
                                for (int j = 0; j < retval.items[i].info.Length; j++)
                                {
                                    retval.items[i].info[j].key = Utilities.CleanString(retval.items[i].info[j].key);

                                    retval.items[i].info[j].value = Utilities.CleanString(retval.items[i].info[j].value);
                                }
                            }
                        }

                }
                // A null items array becomes an empty array, so clients get an empty list rather
                // than a missing one. This check comes after scrubbing, which already skips null
                // items.
                if (retval.items == null)
                    retval.items = new List<SystemIdentityInfo>().ToArray();

            }

            catch (Exception ex)
            {
                // The full exception text, including the stack, goes only to the trace. The
                // client's errorMsg gets just the cleaned message.
                WriteTrace(string.Format("Unhandled exception in GetUsers2: {0}.", ex.ToString()), TraceLevel.Error);
                retval.error = true;

                retval.errorMsg = Utilities.CleanString(ex.Message, true, " ");
            }
            finally
            {
                // Reverts the impersonated identity whether DoGetUsers succeeded or threw.
                if (_userImpersonation != null)
                {
                    _userImpersonation.UndoImpersonation();
                }
            }

            // Set after the finally block, so successful and failed calls both return the trace
            // captured during the call.
            retval.traceInfo = Utilities.CleanString(sniffer.ToString(), true, " ");

            return retval;
        }

        /// <summary>
        /// Same sequence as GetUsers2, applied to groups, including scrubbing of each identity's
        /// info pairs and the empty-array fallback.
        /// </summary>
        [WebMethod()]
        public SystemIdentityInfoReturn GetGroups2(ConnectionInfo conn, CustomPair[] customparams, string additionalColumns, TraceLevel tl)
        {

            traceLevel = tl;
            LogSniffer sniffer = LogSnifferBuilder.ConfigureSniffer(traceLevel);
            SystemIdentityInfoReturn retval = new SystemIdentityInfoReturn();

            try
            {
                DoImpersonateUser(conn, "DoGetGroups");

                retval = DoGetGroups(conn, Utilities.HTFromParams(customparams), additionalColumns);
                if (DescribeCache.ScrubDataAlways || conn.scrubAllData)
                {
                    if (retval.items != null)
                        for (int i = 0; i < retval.items.Length; i++)
                        {
                            retval.items[i].UniqueId = Utilities.CleanString(retval.items[i].UniqueId);
                            retval.items[i].Name = Utilities.CleanString(retval.items[i].Name);
                            if (retval.items[i].info != null)
                            {
                                for (int j = 0; j < retval.items[i].info.Length; j++)
                                {
                                    retval.items[i].info[j].key = Utilities.CleanString(retval.items[i].info[j].key);
                                    retval.items[i].info[j].value = Utilities.CleanString(retval.items[i].info[j].value);
                                }
                            }
                        }
                }
                if (retval.items == null)
                    retval.items = new List<SystemIdentityInfo>().ToArray();

            }

            catch (Exception ex)
            {
                WriteTrace(string.Format("Unhandled exception in GetGroups2: {0}.", ex.ToString()), TraceLevel.Error);

                retval.error = true;

                retval.errorMsg = Utilities.CleanString(ex.Message, true, " ");
            }
            finally
            {
                if (_userImpersonation != null)
                {
                    _userImpersonation.UndoImpersonation();
                }
            }

            retval.traceInfo = Utilities.CleanString(sniffer.ToString(), true, " ");

            return retval;
        }
        
        /// <summary>
        /// Returns the member ids of one group as a string array. The whole array is cleaned with
        /// the array overload of CleanString when scrubbing is on.
        /// </summary>
        [WebMethod()]
        public StringArrayReturn GetGroupsUsers2(ConnectionInfo conn, CustomPair[] customparams, string groupId, TraceLevel tl)
        {

         
            traceLevel = tl;
            LogSniffer sniffer = LogSnifferBuilder.ConfigureSniffer(traceLevel);
            StringArrayReturn retval = new StringArrayReturn();

            try
            {
                DoImpersonateUser(conn, "DoGetGroupsUsers");

                retval = DoGetGroupsUsers(conn, Utilities.HTFromParams(customparams), groupId);

                if (DescribeCache.ScrubDataAlways || conn.scrubAllData)
                {
                    // The array overload returns a new value that replaces values, so the scrubbed
                    // array is what the client receives.
                    retval.values = Utilities.CleanString(retval.values);
                }

                if (retval.values == null)
                    retval.values = new List<string>().ToArray();

            }

            catch (Exception ex)
            {
                WriteTrace(string.Format("Unhandled exception in GetGroupsUsers2: {0}.", ex.ToString()), TraceLevel.Error);

                retval.error = true;

                retval.errorMsg = Utilities.CleanString(ex.Message, true, " ");
            }
            finally
            {
                if (_userImpersonation != null)
                {
                    _userImpersonation.UndoImpersonation();
                }
            }

            retval.traceInfo = Utilities.CleanString(sniffer.ToString(), true, " ");

            return retval;
        }
        /// <summary>
        /// Same flow as GetGroupsUsers2, for the groups nested in groupId.
        /// </summary>
        [WebMethod()]
        public StringArrayReturn GetGroupsGroups2(ConnectionInfo conn, CustomPair[] customparams, string groupId, TraceLevel tl)
        {
          

            traceLevel = tl;
            LogSniffer sniffer = LogSnifferBuilder.ConfigureSniffer(traceLevel);
            StringArrayReturn retval = new StringArrayReturn();

            try
            {
                DoImpersonateUser(conn, "DoGetGroupsGroups");

                retval = DoGetGroupsGroups(conn, Utilities.HTFromParams(customparams), groupId);
                if (DescribeCache.ScrubDataAlways || conn.scrubAllData)
                {
                    retval.values = Utilities.CleanString(retval.values);
                }
                if (retval.values == null)
                    retval.values = new List<string>().ToArray();
            }

            catch (Exception ex)
            {
                WriteTrace(string.Format("Unhandled exception in GetGroupsGroups2: {0}.", ex.ToString()), TraceLevel.Error);

                retval.error = true;

                retval.errorMsg = Utilities.CleanString(ex.Message, true, " ");
            }
            finally
            {
                if (_userImpersonation != null)
                {
                    _userImpersonation.UndoImpersonation();
                }
            }

            retval.traceInfo = Utilities.CleanString(sniffer.ToString(), true, " ");

            return retval;
        }

        /// <summary>
        /// Lists servers, scrubbing the array when configured. A null values array from
        /// DoGetServers is returned unchanged.
        /// </summary>
        [WebMethod()]
        public StringArrayReturn GetServers2(ConnectionInfo conn, CustomPair[] customparams, TraceLevel tl)
        {
            traceLevel = tl;
            LogSniffer sniffer = LogSnifferBuilder.ConfigureSniffer(traceLevel);
            StringArrayReturn retval = new StringArrayReturn();

            try
            {
                DoImpersonateUser(conn, "DoGetServers");

                retval = DoGetServers(conn, Utilities.HTFromParams(customparams));
                if (DescribeCache.ScrubDataAlways || conn.scrubAllData)
                {
                    retval.values = Utilities.CleanString(retval.values);
                }
            }

            catch (Exception ex)
            {
                WriteTrace(string.Format("Unhandled exception in GetServers2: {0}.", ex.ToString()), TraceLevel.Error);

                retval.error = true;

                retval.errorMsg = Utilities.CleanString(ex.Message, true, " ");
            }
            finally
            {
                if (_userImpersonation != null)
                {
                    _userImpersonation.UndoImpersonation();
                }
            }

            retval.traceInfo = Utilities.CleanString(sniffer.ToString(), true, " ");

            return retval;
        }

        /// <summary>
        /// Returns the item types of a datastore. When scrubbing is on, CleanDataStoreType produces
        /// the object that replaces retval.
        /// </summary>
        [WebMethod()]
        public DataStoreTypeReturn GetDatastoreTypes2(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, TraceLevel tl)
        {

            traceLevel = tl;
            LogSniffer sniffer = LogSnifferBuilder.ConfigureSniffer(traceLevel);
            DataStoreTypeReturn retval = new DataStoreTypeReturn();

            try
            {
                DoImpersonateUser(conn, "DoGetDatastoreTypes");

                retval = DoGetDatastoreTypes(conn, Utilities.HTFromParams(customparams), datastore);
                if (DescribeCache.ScrubDataAlways || conn.scrubAllData)
                {

                    retval = CleanDataStoreType(retval);
                }

            }

            catch (Exception ex)
            {
                WriteTrace(string.Format("Unhandled exception in GetDatastoreTypes2: {0}.", ex.ToString()), TraceLevel.Error);

                retval.error = true;

                retval.errorMsg = Utilities.CleanString(ex.Message, true, " ");
            }
            finally
            {
                if (_userImpersonation != null)
                {
                    _userImpersonation.UndoImpersonation();
                }
            }

            retval.traceInfo = Utilities.CleanString(sniffer.ToString(), true, " ");

            return retval;
        }

        /// <summary>
        /// CurrentPage is recorded before delegating. lastUpdate is passed twice: as a short-date
        /// string for the cache key, which drops the time of day, and as a DateTime for the custom
        /// paging fix. The page number also becomes a string cache-key part.
        /// </summary>
        [WebMethod()]
        public CrawlReturn Crawl2(ConnectionInfo conn, CustomPair[] customparams, DataStoreInfo datastore, string foldersubId, DataStoreTypeFilter typefilters, string customFilter, string[] allowedExtensions, DateTime lastUpdate, bool isIncremental, int maxReturns, int maxFileSize, int crawlID, int contentID, string crawler, int page, TraceLevel tl)
        {
            this.CurrentPage = page;
            // Parameter conversion and DoCrawl are deferred inside the lambda, so a cached or
            // paged result avoids both.
            return HandleCrawlCall(conn, datastore, foldersubId, customFilter, lastUpdate.ToShortDateString(), page.ToString(), lastUpdate, isIncremental, maxReturns, maxFileSize, crawlID, contentID, crawler, tl,
                // This code will be invoked if the call is not cached. Using a Func instead of delegate to keep the code readable.
                () => DoCrawl(conn,
                              Utilities.HTFromParams(customparams),
                              datastore,
                              foldersubId,
                              typefilters,
                              customFilter,
                              Utilities.HTFromStrings(allowedExtensions),
                              lastUpdate, isIncremental,
                              maxReturns,
                              maxFileSize,
                              crawlID,
                              contentID,
                              crawler,
                              page)
                );
        }

        /// <summary>
        /// Shared crawl pipeline. It sets crawl context, impersonates, optionally serves a stored
        /// page from the custom paging store, otherwise goes through the cache (which calls
        /// crawlDelegate), fixes lastUpdateDate, cleans item ids and stores the page for later
        /// paging lookups.
        /// </summary>
        private CrawlReturn HandleCrawlCall(ConnectionInfo conn, DataStoreInfo datastore, string foldersubId, string customFilter, string lastUpdateForRequestCacheKey, string pageForRequestCacheKey, DateTime? lastUpdateForCustomPagingFix, bool isIncremental, int maxReturns, int maxFileSize, int crawlID, int contentID, string crawler, TraceLevel tl, Func<CrawlReturn> crawlDelegate)
        {
            // The Current* properties are set before DoCrawl runs, so the subclass can read the
            // crawl, content, crawler and filter for this request while it works.
            traceLevel = tl;
            this.CurrentCrawlID = crawlID;
            this.CurrentContentID = contentID;
            this.CurrentCrawler = crawler;
            this.CurrentContentFilter = customFilter;

            CrawlReturn retval = new CrawlReturn();

            LogManager.SetLogicalThreadContextProperty("CrawlID", crawlID);
            LogManager.SetLogicalThreadContextProperty("ContentID", contentID);
            // A null datastore gives an item id of "Folder::" followed by foldersubId.
            LogManager.SetLogicalThreadContextProperty("CurrentItemID", "Folder:" + (datastore == null ? string.Empty : datastore.id) + ":" + foldersubId);

            LogSniffer sniffer = LogSnifferBuilder.ConfigureSniffer(traceLevel);

            try
            {
                DoImpersonateUser(conn, "DoCrawl");

                // Datastore id and folder sub-id are joined without a separator. For example,
                // "ds1" and "f2" give "ds1f2", which becomes part of the paging key.
                string folderIdentifier = string.Empty;

                if (datastore != null)
                {
                    folderIdentifier = datastore.id;
                }

                if (!string.IsNullOrEmpty(foldersubId))
                {
                    folderIdentifier += foldersubId;
                }

                // True only for a non-incremental crawl that carries a nonzero crawlID. The paging
                // fix is used only in this case.
                var isSecondRun = isIncremental == false && crawlID != 0;

                if (isSecondRun && DescribeCache.UseCustomPagingFix)
                {
                    var cpp = new CustomPaginationProcessor(sniffer);
                    // The paging key is the crawler string's hash code, "_" and the folder
                    // identifier. A non-null stored result is returned at once, skipping the date
                    // fix, id cleaning, traceInfo and sniffer clearing below. The finally block
                    // still undoes impersonation.
                    retval = cpp.GetCustomPaging(lastUpdateForCustomPagingFix.Value, crawler.GetHashCode().ToString() + "_" + folderIdentifier, crawlID, contentID, maxReturns);

                    // if we have already discover this URL, return the crawl return object.
                    if (retval != null)
                        return retval;
                }

                // Taken before the fetch, so SanitizeFolderCrawlDate can record when the
                // enumeration began, not when it ended.
                var requestStartDate = DateTime.UtcNow;

                var cacheProcessor = new CacheProcessor();
                // The cache key combines the connection, datastore, folder, filter, date and page
                // strings, limits and crawl identifiers. crawlDelegate runs only when the cache
                // cannot answer.
                retval = cacheProcessor.GetFromCache(conn, datastore, foldersubId, customFilter, lastUpdateForRequestCacheKey, isIncremental, maxReturns, maxFileSize, crawlID, contentID, crawler, pageForRequestCacheKey, crawlDelegate);

                // Runs before the null check on items. A null retval would throw here, and the
                // catch block then creates a fresh CrawlReturn.
                SanitizeFolderCrawlDate(retval, requestStartDate, isIncremental);
                
                // The id, subid and foldersubid of each item are always cleaned, whatever the
                // ScrubDataAlways and scrubAllData settings.
                if (retval.items != null)
                    for (int i = 0; i < retval.items.Length; i++)
                    {
                        retval.items[i].id = Utilities.CleanString(retval.items[i].id);
                        retval.items[i].subid = Utilities.CleanString(retval.items[i].subid);
                        retval.items[i].foldersubid = Utilities.CleanString(retval.items[i].foldersubid);
                    }
                
                if (isSecondRun && DescribeCache.UseCustomPagingFix)
                {
                    var cpp = new CustomPaginationProcessor(sniffer);
                    // Stores the result under the same key used by GetCustomPaging above, so a
                    // later request for this folder in the same crawl can be answered from the
                    // store.
                    cpp.SetCustomPaging(retval, crawler.GetHashCode().ToString() + "_" + folderIdentifier, crawlID, contentID, maxReturns);
                }

                
            }

            catch (Exception ex)
            {
                WriteTrace(string.Format("Unhandled exception in Crawl2: {0}.", ex.ToString()), TraceLevel.Error);

                // Unlike the other web methods, retval can be null here, because cache or paging
                // results are assigned to it. A new object is created so the error fields can be
                // set.
                if (retval == null)
                {
                    retval = new CrawlReturn();
                }

                retval.error = true;

                retval.errorMsg = Utilities.CleanString(ex.Message, true, " ");
            }
            finally
            {
                if (_userImpersonation != null)
                {
                    _userImpersonation.UndoImpersonation();
                }
            }

            // This is intended to prevent downstream failures but should not actually happen
            if (retval == null)
            {
                throw new Exception("Connector returned a null crawl return item.");
            }

            retval.traceInfo = Utilities.CleanString(sniffer.ToString(), true, " ");

            // Empties the sniffer after its text has been copied into traceInfo.
            sniffer.Clear();

            return retval;
        }

        /// <summary>
        /// The | operator evaluates both sides, but the result equals ||. For example, a full crawl
        /// page with moreExist true keeps the connector's date, while the last page, or any
        /// incremental page, gets crawlStartTime.
        /// </summary>
        private void SanitizeFolderCrawlDate(CrawlReturn rt, DateTime crawlStartTime, bool isIncremental)
        {
            // can only override the lastupdate date in the case of incremental crawl (a.k.a., DiscoverNew) or if we are at the last page of a crawl.
            if ((!rt.moreExist) | isIncremental)
            {
                WriteTrace(string.Format("Overriding lastModifiedDate provided by the connector with {0}. This represents the date recorded as being the beginning of the enumeration.", crawlStartTime), TraceLevel.Trace);
                rt.lastUpdateDate = crawlStartTime;
            }
        }

        /// <summary>
        /// Security-change crawl. lastUpdate, maxReturns and typefilters go only to DoGetChanges
        /// through the lambda. Nothing is cached, paged or date-adjusted.
        /// </summary>
        [WebMethod()]
        public CrawlReturn GetSecurityChanges(ConnectionInfo conn, CustomPair[] customparams, string foldersubid, DataStoreInfo datastore, DataStoreTypeFilter typefilters, string customFilter, DateTime lastUpdate, int maxReturns, int crawlID, int contentID, string crawler, TraceLevel tl)
        {
            return HandleGetChangesCall(conn, foldersubid, datastore, customFilter, crawlID, contentID, crawler, tl,
                () => DoGetChanges(conn, 
                                   Utilities.HTFromParams(customparams), 
                                   foldersubid, 
                                   datastore, 
                                   typefilters, 
                                   customFilter, 
                                   lastUpdate, 
                                   maxReturns,
                                   crawlID,
                                   contentID,
                                   crawler)
                );
        }

        /// <summary>
        /// Same context setup as HandleCrawlCall, but the delegate's result is returned without
        /// scrubbing, date correction or a null guard in the catch.
        /// </summary>
        private CrawlReturn HandleGetChangesCall(ConnectionInfo conn, string foldersubid, DataStoreInfo datastore, string customFilter, int crawlID, int contentID, string crawler, TraceLevel tl, Func<CrawlReturn> getChangesDelegate)
        {
            traceLevel = tl;

            LogManager.SetLogicalThreadContextProperty("CrawlID", crawlID);
            LogManager.SetLogicalThreadContextProperty("ContentID", contentID);
            LogManager.SetLogicalThreadContextProperty("CurrentItemID", "Folder:" + (datastore == null ? string.Empty : datastore.id) + ":" + foldersubid);
            
            LogSniffer sniffer = LogSnifferBuilder.ConfigureSniffer(traceLevel);

            this.CurrentCrawlID = crawlID;
            this.CurrentContentID = contentID;
            this.CurrentCrawler = crawler;
            this.CurrentContentFilter = customFilter;

            CrawlReturn retval = new CrawlReturn();

            try
            {
                DoImpersonateUser(conn, "DoGetChanges");

                retval = getChangesDelegate.Invoke();
            }

            catch (Exception ex)
            {
                WriteTrace(string.Format("Unhandled exception in GetSecurityChanges: {0}.", ex.ToString()), TraceLevel.Error);

                retval.error = true;

                retval.errorMsg = Utilities.CleanString(ex.Message, true, " ");
            }
            finally
            {
                if (_userImpersonation != null)
                {
                    _userImpersonation.UndoImpersonation();
                }
            }

            retval.traceInfo = Utilities.CleanString(sniffer.ToString(), true, " ");

            sniffer.Clear();

            return retval;
        }

        /// <summary>
        /// Fetches one item. It reads the SPW custom parameters, impersonates, calls DoItemData
        /// under an optional per-connection request limit, then runs the processing framework and
        /// the file rules. BufferResponse = false streams the possibly large file payload.
        /// </summary>
        [WebMethod(BufferResponse = false)]
        public ItemReturn ItemData2(ConnectionInfo conn, CustomPair[] customparams, string id, string subid, string foldersubid, DataStoreInfo datastore, DataStoreTypeFilter typefilters, string sharePath, int maxFileSize, string[] allowedExtensions, DateTime lastUpdate, bool isIncremental, int crawlID, int contentID, string crawler, bool getmetadata, bool getsecurity, bool getfile, TraceLevel tl)
        {
            traceLevel = tl;

            this.CurrentContentID = contentID;
            this.CurrentCrawlID = crawlID;
            this.CurrentCrawler = crawler;

            LogManager.SetLogicalThreadContextProperty("CrawlID", crawlID);
            LogManager.SetLogicalThreadContextProperty("ContentID", contentID);
            LogManager.SetLogicalThreadContextProperty("CurrentItemID", "Item:" + id + ":" + subid);
            
            var sniffer = LogSnifferBuilder.ConfigureSniffer(traceLevel);

            ItemReturn retval = new ItemReturn();

            try
            {
                var customparamsHT = Utilities.HTFromParams(customparams);

                // CurrentContentFilter comes from the SPWCONTENTFILTER custom parameter here,
                // because ItemData2 has no customFilter argument.
                if (customparamsHT.ContainsKey("SPWCONTENTFILTER"))
                {
                    this.CurrentContentFilter = customparamsHT["SPWCONTENTFILTER"].ToString();
                }

                FetchTypeFlags fetchMode = FetchTypeFlags.None;
                
                if(customparamsHT.ContainsKey("FetchMode"))
                {
                    // The parse ignores case. If it fails, TryParse leaves fetchMode at the enum's
                    // default value, and the attempt is only logged as a warning.
                    if (!Enum.TryParse(customparamsHT["FetchMode"].ToString(), true, out fetchMode))
                    {
                        WriteTrace("[iCustomConnector2: ItemData] Cannot parse the fetch mode from: " + customparamsHT["FetchMode"], TraceLevel.Warning);
                    }

                    WriteTrace("[iCustomConnector2: ItemData] Fetch Mode is : " + fetchMode, TraceLevel.Trace);
                }

                DoImpersonateUser(conn, "DoItemData");

                int maxReqs = 0;

                // A missing or unparsable value leaves maxReqs at 0, which turns request limiting
                // off. A value of 4, for example, caps this connectionId at 4 concurrent item
                // fetches.
                if (customparamsHT.ContainsKey("SPWMAXCONCURRENTREQUESTS"))
                {
                    int.TryParse(customparamsHT["SPWMAXCONCURRENTREQUESTS"].ToString(), out maxReqs);
                }

                if (maxReqs != 0)
                {
                    //ensure that only X requests per CM are sent at the same time.
                    RequestRateLimiter.StartProcessRequest(conn.connectionId.ToString(), maxReqs);
                }
                // The inner finally releases the limiter slot even when DoItemData throws. Without
                // it, a failed fetch would keep its slot.
                try
                {
                    retval = DoItemData(conn, customparamsHT, id, subid, foldersubid, datastore, typefilters, maxFileSize, Utilities.HTFromStrings(allowedExtensions), lastUpdate, isIncremental, crawlID, contentID, crawler, getmetadata, getsecurity, getfile);
                }
                finally
                {
                    if (maxReqs != 0)
                    {
                        //release the request limit
                        RequestRateLimiter.EndProcessRequest(conn.connectionId.ToString());
                    }
                }

                WriteTrace("[iCustomConnector2: ItemData] Calling processing framework for item with id " + id, TraceLevel.Trace);

                var connectionParams = new ConnectionParams() 
                { 
                    ConnectionInformation = conn, Id = id, SubId = subid, FolderId = foldersubid, DataStoreInformation = datastore,
                    MaxFileSize = maxFileSize, LastUpdate = lastUpdate, IsIncremental = isIncremental, CrawlID = crawlID, ContentID = contentID, Crawler = crawler
                };

                var itemReturn = retval;

                // Runs the processing framework on the connector's result, with the requested
                // fetchMode and the request's connection details, before the file-size rules are
                // checked.
                ProcessingFramework.ProcessItem(itemReturn, connectionParams, fetchMode);

                retval = itemReturn;

                // Binary data is dropped when the caller did not ask for the file. Otherwise data
                // larger than maxFileSize throws. For example, 5,000,000 bytes against a limit of
                // 1,048,576 becomes an error result with fileData cleared.
                if (retval.fileRetType == FileReturnType.BinaryObject && retval.fileData != null)
                {
                    if (!getfile)
                    {
                        retval.fileData = null;
                        retval.fileRetType = FileReturnType.NoFile;
                    }
                    else if (retval.fileData.Length > maxFileSize)
                    {
                        throw new ApplicationException("File size of " + retval.fileData.Length + " bytes exceeds max file setting of " + maxFileSize + " Bytes");
                    }
                }
                else if (retval.fileRetType == default(FileReturnType))
                {
                    // A return type left at its default is set to NoFile when the file was not
                    // requested. When the file was requested, it is left unchanged.
                    if (!getfile)
                    {
                        retval.fileRetType = FileReturnType.NoFile;
                    }
                }


                if (DescribeCache.ScrubDataAlways || conn.scrubAllData)
                {
                    WriteTrace("Cleaning data", TraceLevel.Trace);
                    // Scrubbing runs last, after the file rules, and replaces retval with the
                    // cleaned object.
                    retval = CleanItemReturn(retval);
                }
            }

            catch (Exception ex)
            {
                WriteTrace(string.Format("Unhandled exception in ItemData2: {0}.", ex.ToString()), TraceLevel.Error);

                retval.error = true;

                retval.errorMsg = Utilities.CleanString(ex.Message, true, " ");

                // File data is removed so a failed item never sends a partial payload back.
                retval.fileData = null;

                // Clearing here also discards the exception trace written just above, so traceInfo
                // on failure holds only what is logged after this point.
                sniffer.Clear();
            }
            finally
            {
                if (_userImpersonation != null)
                {
                    _userImpersonation.UndoImpersonation();
                }
            }

            retval.traceInfo = Utilities.CleanString(sniffer.ToString(), true, " ");
            sniffer.Clear();
            
            return retval;
        }

        /// <summary>
        /// Checks the security of each item for the user and user ids under impersonation. The
        /// result is passed back without scrubbing.
        /// </summary>
        [WebMethod()]
        public SecurityItemReturn CheckSecurity2(ConnectionInfo conn, CustomPair[] customparams,SecurityItem[] items, string username, string[] userids, TraceLevel tl)
        {

            traceLevel = tl;
            LogSniffer sniffer = LogSnifferBuilder.ConfigureSniffer(traceLevel);

            SecurityItemReturn retval = new SecurityItemReturn();

            try
            {
                DoImpersonateUser(conn, "DoRealtimeSecurityCheck");

                retval = DoRealtimeSecurityCheck(conn, Utilities.HTFromParams(customparams), items, username, userids);
            }

            catch (Exception ex)
            {
                WriteTrace(string.Format("Unhandled exception in CheckSecurity2: {0}.", ex.ToString()), TraceLevel.Error);

                retval.error = true;

                retval.errorMsg = Utilities.CleanString(ex.Message, true, " ");
            }
            finally
            {
                if (_userImpersonation != null)
                {
                    _userImpersonation.UndoImpersonation();
                }
            }

            retval.traceInfo = Utilities.CleanString(sniffer.ToString(), true, " ");

            return retval;
        }

        /// <summary>
        /// Asks the connector for its web-service information. It does not impersonate, but it uses
        /// the same trace and error handling as the other methods.
        /// </summary>
        [WebMethod()]
        public WebServiceInfo GetWebServices(TraceLevel tl)
        {


            traceLevel = tl;
            LogSniffer sniffer = LogSnifferBuilder.ConfigureSniffer(traceLevel);

            WebServiceInfo retval = new WebServiceInfo();

            try
            {

                retval = DoGetWebServices();


            }

            catch (Exception ex)
            {
                WriteTrace(string.Format("Unhandled exception in GetWebServices: {0}.", ex.ToString()), TraceLevel.Error);
                retval.error = true;

                retval.errorMsg = Utilities.CleanString(ex.Message, true, " ");
            }
            finally
            {
                if (_userImpersonation != null)
                {
                    _userImpersonation.UndoImpersonation();
                }
            }

            retval.traceInfo = Utilities.CleanString(sniffer.ToString(), true, " ");


            return retval;

        }




        [WebMethod()]
        public DataStoreInfoReturn GetAvailableDatastores2(ConnectionInfo conn, CustomPair[] customparams, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, TraceLevel tl)
        {
            traceLevel = tl;
            LogSniffer sniffer = LogSnifferBuilder.ConfigureSniffer(traceLevel);

            //we create an object because mono doesn't like multidimensional arrays across web services
            DataStoreInfoReturn retval = new DataStoreInfoReturn();

            try
            {
                DoImpersonateUser(conn, "DoGetAvailableDatastores");

                // The filters, templateService and loadTemplates flag go to the subclass
                // unchanged.
                retval = DoGetAvailableDatastores(conn, Utilities.HTFromParams(customparams), filter1, filter2, filter3, templateService, loadTemplates);

                if (DescribeCache.ScrubDataAlways || conn.scrubAllData)
                {
                    // Each datastore's nine descriptive string fields are cleaned. A null
                    // datastores array is left null.
                    if (retval.datastores != null)
                        for (int i = 0; i < retval.datastores.Length; i++)
                        {
                            retval.datastores[i].defaultviewid = Utilities.CleanString(retval.datastores[i].defaultviewid);
                            retval.datastores[i].defaultviewname = Utilities.CleanString(retval.datastores[i].defaultviewname);
                            retval.datastores[i].desc = Utilities.CleanString(retval.datastores[i].desc);
                            retval.datastores[i].id = Utilities.CleanString(retval.datastores[i].id);
                            retval.datastores[i].name = Utilities.CleanString(retval.datastores[i].name);
                            retval.datastores[i].owner = Utilities.CleanString(retval.datastores[i].owner);
                            retval.datastores[i].server = Utilities.CleanString(retval.datastores[i].server);
                            retval.datastores[i].templatedesc = Utilities.CleanString(retval.datastores[i].templatedesc);
                            retval.datastores[i].templateid = Utilities.CleanString(retval.datastores[i].templateid);
                        }
                }
            }

            catch (Exception ex)
            {
                WriteTrace(string.Format("Unhandled exception in GetAvailableDatastores2: {0}.", ex.ToString()), TraceLevel.Error);

                retval.error = true;

                retval.errorMsg = Utilities.CleanString(ex.Message, true, " ");
            }
            finally
            {
                if (_userImpersonation != null)
                {
                    _userImpersonation.UndoImpersonation();
                }
            }

            retval.traceInfo = Utilities.CleanString(sniffer.ToString(), true, " ");

            return retval;
        }

        #endregion

        #region Troubleshooting

        /// <summary>
        /// Switches logging to the "All" level. Any failure gives false instead of a fault sent to
        /// the client.
        /// </summary>
        [WebMethod()]
        public Boolean EnableTroubleshooting2()
        {
            Boolean retval = false;
            try
            {
                TroubleshootingHelper.SetLogLevel("All");
                retval = true;
            }
            catch (Exception)
            {
                return false;
            }
            return retval;

        }

        /// <summary>
        /// Returns logging to the "Info" level, reporting failure as false in the same way.
        /// </summary>
        [WebMethod()]
        public Boolean DisableTroubleshooting2()
        {
            Boolean retval = false;
            try
            {
                TroubleshootingHelper.SetLogLevel("Info");
                retval = true;
            }
            catch (Exception)
            {
                return false;
            }
            return retval;

        }

        /// <summary>
        /// Returns the connector logs between startDate and endDate as bytes. With no try/catch,
        /// any exception reaches the web-service caller.
        /// </summary>
        [WebMethod()]
        public byte[] CollectConnectorLogs2(DateTime startDate, DateTime endDate)
        {
            return TroubleshootingHelper.CollectConnectorLogs(startDate, endDate);
        }

        #endregion
    }

}

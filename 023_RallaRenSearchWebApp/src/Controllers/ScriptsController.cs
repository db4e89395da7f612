/*
 * Backs a script designer for identity-mapping scripts: it loads sample users or groups from a
 * source connection in the background, filters and clips them, optionally runs a user-supplied
 * mapping script on each one, and returns HTML-formatted reports. The client calls
 * actions/loaddata first, which starts or reuses a background load task and caches its id. It then
 * calls get-results, which finds that task through the cached id, clones its identities and passes
 * them through FilterResults and the script loop in ProcessIdentities. Compile and
 * ProcessIdentities share one cached target directory, so a successful compile saves a later load.
 * The restorescript endpoint returns a connector's default user or group script and writes an
 * audit entry.
 */
using DorbeRex.Search.DataAccess;
using RallaRen.Search.WebApp.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Http;
using DorbeRex.Toolkit.Common.Crawl;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Search.Common;
using RallaRen.Search.JobFramework.BackgroundTasks;
using RallaRen.Search.WebApp.Controllers.Common;
using System.Diagnostics;
using System.Web;
using DorbeRex.Search.Business;
using RallaRen.Search.Security.Interfaces;
using RallaRen.Search.Security;

namespace RallaRen.Search.WebApp.Controllers
{
    /// <summary>
    /// Web API controller under api/scripts; every endpoint is a POST taking a JSON body and
    /// returning a response model that carries errors as data rather than HTTP failures.
    /// </summary>
    [RoutePrefix("api/scripts")]
    public class ScriptsController : AuditableApiController
    {
        private readonly ITaskFactory _taskFactory;
        /// <summary>
        /// Task ids that LoadSampleAction registers here are looked up again in LoadData and in
        /// later LoadSampleAction calls.
        /// </summary>
        private readonly TasksManager _tasksManager = new TasksManager();
        private readonly IDalServiceFactory _dalServiceFactory;
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ScriptsController));
        /// <summary>
        /// Holds two kinds of entries: task ids keyed per connection and principal type, and one
        /// target directory under a fixed key.
        /// </summary>
        private readonly ICacheService m_CacheService;

        /// <summary>
        /// Prefix for task-id keys; for connection 7 loading groups the full key is
        /// "scriptDesignerTaskGuid-7_Groups".
        /// </summary>
        private const string CacheKey = "scriptDesignerTaskGuid-";
        /// <summary>
        /// A single key for all connections, so whichever target directory was cached last is
        /// reused by every connection until it expires.
        /// </summary>
        private const string TargetDirectoryCacheKey = "targetDirectoryCache";
        private const string CacheName = "ScriptDesignerCache";
        private readonly IAuditLogService _auditLogService;

        public ScriptsController(IDalServiceFactory dalServiceFactory, ITaskFactory taskFactory, IAuditLogService auditLogService) : base(dalServiceFactory)
        {
            _dalServiceFactory = dalServiceFactory;
            _auditLogService = auditLogService;
            _taskFactory = taskFactory;
            m_CacheService = new InMemoryCacheService(CacheName);
        }

        [HttpPost]
        [Route("get-results")]
        public ScriptOutputModel LoadData([FromBody] ScriptDesignerRequestModel requestModel)
        {
            var returnList = new List<SystemIdentityInfo>();

            // Must build the key exactly as LoadSampleAction does, or the task started there is
            // never found.
            var groupOrUserCacheKey = requestModel.GetGroups ? "_Groups" : "_Users";
            var guidCacheKey = CacheKey + requestModel.ConnectionId.ToString() + groupOrUserCacheKey;
            Guid taskId = m_CacheService.Get<Guid>(guidCacheKey);
            var outPutData = new ScriptOutputModel();
            outPutData.IsScriptValid = true;
            outPutData.CompilationResult = new List<string>();

            var resultStringBuilder = new StringBuilder();
            var scriptedResultStringBuilder = new StringBuilder();

            // A missing or expired cache entry, or an id whose task is not a
            // SecurityTestBenchLoadTask, leaves task null and leads to the "no identities" reply.
            var task = _tasksManager.GetTask(taskId) as SecurityTestBenchLoadTask;

            if (task != null && task.Result != null && task.Result.Any())
            {
                foreach (var item in task.Result)
                {
                    // Filtering and scripting then work on Clone() results rather than on the
                    // task's own items.
                    var itemClone = item.Clone() as SystemIdentityInfo;
                    returnList.Add(itemClone);
                }
            }
            else
            {
                if (task != null && task.Error != null)
                {
                    outPutData.TotalIdentities = 0;
                    // The error text is HTML-encoded because DataOutput is rendered as HTML.
                    outPutData.DataOutput = "An error occured: " + HttpUtility.HtmlEncode(task.Error.ToString());

                    return outPutData;
                }
                else
                {
                    outPutData.TotalIdentities = 0;
                    outPutData.DataOutput = "No identities were found on the source system.";

                    return outPutData;
                }
            }

            // Counted before filtering and clipping, so this is the full loaded total, not the
            // number of items shown.
            outPutData.TotalIdentities = returnList.Count;

            try
            {

                // Exceptions from connection lookup, crawl source setup or filtering land here as
                // a compile-style error. Per-item script failures are caught inside and shown in
                // the output instead.
                ProcessIdentities(requestModel, ref returnList, resultStringBuilder, scriptedResultStringBuilder);

                outPutData.DataOutput = resultStringBuilder.ToString();
                outPutData.ScriptedDataOutput = scriptedResultStringBuilder.ToString();

            }
            catch (Exception ex)
            {
                outPutData.CompilationResult.Add("Error: " + ex.Message);
                outPutData.IsScriptValid = false;
            }

            return outPutData;
        }

        [HttpPost]
        [Route("restorescript")]
        public RestoreScriptResponse RestoreDefaultScript([FromBody] RestoreScriptRequestModel request)
        {
            var response = new RestoreScriptResponse();

            try
            {
                // Connection id 0 means there is no stored connection to read defaults from, so
                // the caller's own script is echoed back.
                if (request.ConnectionId == 0)
                {
                    response.Script = request.InitialScript;
                    return response;
                }


                var wsConnectionService = _dalServiceFactory.GetWsConnectionService();
                var wsConnectionItem = wsConnectionService.Get(request.ConnectionId);

                // The connection's stored discovery XML decides which connector's default scripts
                // are produced.
                var discoveryInfo = SerializationHelpers.Deserialize<DiscoveryInfo>(wsConnectionItem.WsDiscoveryXml);

                var defScriptProvider = new SecurityScriptsUtilities();
                var defScripts = defScriptProvider.ProcessConnectorSecurityScripts(_dalServiceFactory, discoveryInfo);

                // Exact, case-sensitive match: any PrincipalType other than "User", including
                // null, receives the group script.
                if (request.PrincipalType == "User")
                {
                    _logger.Info("Restoring the User load script for connection with id {0}", request.ConnectionId);
                    response.Script = defScripts.UserLoadScript;
                }
                else
                {
                    _logger.Info("Restoring the Group load script for connection with id {0}", request.ConnectionId);
                    response.Script = defScripts.GroupLoadScript;
                }

                // Records both the script the client had and the restored default, so the audit
                // shows what was replaced.
                LogAction(_auditLogService, request.InitialScript, response.Script, request, "Request logged because of a triggered restore of a security script.", true);

            }
            catch (Exception ex)
            {
                _logger.Error("An exception has occured while restoring the default script for {0}. Error: {1}", request.PrincipalType, ex.ToString());

                response.HasError = true;
                response.ErrorMessage = string.Format("Could not restore the {0} default script. Check logs for more details.", request.PrincipalType);
            }

            return response;
        }

        [HttpPost]
        [Route("compile")]
        public CompileScriptResponse Compile([FromBody] CompileScriptRequest request)
        {
            var response = new CompileScriptResponse();

            response.CompilationResult = new List<string>();

            try
            {
                // Created without a connection item, and it is this instance that gets cached on
                // success.
                var target = TargetDirectoryFactory.Create(_dalServiceFactory, null);

                // Null extra script becomes an empty string, and surrounding whitespace is dropped
                // before compiling.
                var extraScript = request.ExtraScript == null ? "" : request.ExtraScript.Trim();

                // The target directory's runtime type is passed so the script is compiled against
                // that reader type.
                var result = ScriptingMethods.TestScriptCompile(_dalServiceFactory.GetConfigurationService(), request.ScriptText, extraScript, request.ScriptType, request.CrawlSourceType, target.GetType());

                if (!result)
                {
                    response.CompilationResult.Add("Compile Error");
                    response.IsScriptValid = false;
                }
                else
                {
                    response.CompilationResult.Add("The script is valid.");
                    response.IsScriptValid = true;
                    // Same key and 10-minute lifetime that ProcessIdentities reads, so it skips
                    // building its own target directory.
                    m_CacheService.Insert(TargetDirectoryCacheKey, target, new TimeSpan(0, 10, 0));//Cache the result so we don't cause an extra load when populating
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("An error occured during script compilation. Exception: ", ex);

                response.CompilationResult.Add(ex.Message);
                response.IsScriptValid = false;
            }

            return response;
        }

        [HttpPost]
        [Route("actions/loaddata")]
        public AsyncTaskModel LoadSampleAction([FromBody] ScriptDesignerRequestModel requestModel)
        {
            var groupOrUserCacheKey = requestModel.GetGroups ? "_Groups" : "_Users";
            var guidCacheKey = CacheKey + requestModel.ConnectionId.ToString() + groupOrUserCacheKey;

            try
            {
                //Avoid unnecessary calls to SourceSystem.
                Guid recoveredGuid = m_CacheService.Get<Guid>(guidCacheKey);
                var task = _tasksManager.GetTask(recoveredGuid) as SecurityTestBenchLoadTask;

                if (task.Error == null)
                {
                    return new AsyncTaskModel()
                    {
                        Id = recoveredGuid,
                        Progress = task.IsWorking ? (int)(task.Progress * 100) : 100,
                        Status = task.IsWorking ? AsyncTaskStatus.Running : AsyncTaskStatus.Completed,
                        StatusMessage = "Retrieving security identities..."
                    };
                }
            }
            catch { }

            var backgroundSecurityTask = _taskFactory.LoadDataTask(requestModel.ConnectionId, requestModel.GetGroups);
            Guid taskGuid = Guid.NewGuid();

            _tasksManager.RegisterTask(taskGuid, backgroundSecurityTask);
            backgroundSecurityTask.Start();

            // Replaces any older id under this key, so an errored task is forgotten and the new
            // one is reused for up to 10 minutes.
            m_CacheService.Insert(guidCacheKey, taskGuid, DateTime.Now.AddMinutes(10));

            return new AsyncTaskModel()
            {
                Id = taskGuid,
                Progress = (int)(backgroundSecurityTask.Progress * 100),
                Status = AsyncTaskStatus.Running,
                StatusMessage = "Retrieving security identities..."
            };

        }

        /// <summary>
        /// Writes two HTML reports: resultStringBuilder receives every clipped identity as loaded,
        /// and scriptedResultStringBuilder receives the same identities after the mapping script
        /// runs. The second is filled only when scripting is requested and script text is present.
        /// </summary>
        private void ProcessIdentities(ScriptDesignerRequestModel requestModel, ref List<SystemIdentityInfo> returnList, StringBuilder resultStringBuilder, StringBuilder scriptedResultStringBuilder)
        {
            try
            {
                IConnectionService<ConnectionItem> connectionService = _dalServiceFactory.GetConnectionService();
                ConnectionItem connectionItem = connectionService.Get(requestModel.ConnectionId);
                var crawlSourceFactory = new CrawlSourceFactory();
                // The crawl source is built from the stored connection and then given the DAL
                // factory and configuration it needs to run scripts.
                var crawlSource = (iCrawlSource)crawlSourceFactory.Create(connectionItem);
                crawlSource.DalFactory = _dalServiceFactory;
                crawlSource.configItem = crawlSource.DalFactory.GetConfigurationService().Get();

                //Retrieve cached target directory if it exists
                var target = m_CacheService.Get<ITargetDirectoryReader>(TargetDirectoryCacheKey);
                if (target != null)
                {
                    crawlSource.TargetDirectory = target;
                }
                else
                {
                    crawlSource.TargetDirectory = TargetDirectoryFactory.Create(_dalServiceFactory, connectionItem);
                    m_CacheService.Insert(TargetDirectoryCacheKey, crawlSource.TargetDirectory, new TimeSpan(0, 10, 0));//Cache for 10 minutes
                }

                // Filtering and clipping happen before any script runs, so at most TopItemsNumber
                // scripts execute per request.
                FilterResults(requestModel, ref returnList);
                var loggingSniffer = new LogSniffer { LogLevel = LogLevel.Debug };
                var lastCompleteOperationLog = new List<string>();

                for (int i = 0; i < returnList.Count; i++)
                {
                    // The log list is always empty at this point, so the plain report never
                    // includes log lines.
                    OutputStringBuilder(returnList[i], lastCompleteOperationLog, "", resultStringBuilder, requestModel.IsScripted);

                    if (requestModel.IsScripted && !string.IsNullOrEmpty(requestModel.ScriptText))
                    {
                        // Routes log output produced during this item's script run into the
                        // sniffer so it can be shown next to the item.
                        LoggingContext.Current.LogSniffer = loggingSniffer;

                        string scriptTrace = "";
                        var info = returnList[i];

                        Exception ex = null;

                        try
                        {
                            // GetGroups picks which mapping script slot on the connection item
                            // receives the submitted text and which crawl source method runs it.
                            // The loop index is passed along with the identity.
                            if (!requestModel.GetGroups)
                            {
                                connectionItem.UserMappingScript = requestModel.ScriptText;
                                crawlSource.ProcessUserScript(ref info, i, out scriptTrace);
                            }
                            else
                            {
                                connectionItem.GroupMappingScript = requestModel.ScriptText;
                                crawlSource.ProcessGroupsScript(ref info, i, out scriptTrace);
                            }
                        }
                        catch (Exception extEx)
                        {
                            // The exception is kept instead of rethrown so one failing identity is
                            // reported in red and the remaining identities still run.
                            ex = extEx;
                        }

                        var contentOfLogAsString = loggingSniffer.ToString();

                        if (!string.IsNullOrEmpty(contentOfLogAsString))
                        {
                            // Splits on both CRLF and LF so each log line becomes its own "Log:"
                            // entry.
                            foreach (var item in contentOfLogAsString.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                            {
                                lastCompleteOperationLog.Add(item);
                            }
                        }

                        // Prints returnList[i], the object handed to the script, so mapping
                        // changes show up here.
                        OutputStringBuilder(returnList[i], lastCompleteOperationLog, scriptTrace, scriptedResultStringBuilder, requestModel.IsScripted, ex);

                        // Both are reset per item; otherwise one identity's logs would be repeated
                        // under every later identity.
                        loggingSniffer.Clear();
                        lastCompleteOperationLog.Clear();
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Replaces returnList with a filtered and clipped list. Filter text has one "key=value"
        /// per line, keys and values are trimmed and lowercased, and a repeated key collects
        /// several values. An identity is kept if any filter matches it (OR, not AND). Example:
        /// "Active = True\nsystem name=Bob" keeps every active identity plus any named "bob".
        /// </summary>
        private void FilterResults(ScriptDesignerRequestModel requestModel, ref List<SystemIdentityInfo> returnList)
        {
            var filter = requestModel.FilterText;
            if (!string.IsNullOrEmpty(filter))
            {
                filter = filter.Trim();

                var filtersText = filter.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                var filters = new Dictionary<string, List<string>>();

                foreach (var filterText in filtersText)
                {
                    var keyAndValue = new List<string>(filterText.Split('='));
                    // Lines without '=' are skipped. For "a=b=c" only "b" is taken as the value.
                    if (keyAndValue.Count < 2)
                        continue;

                    var key = keyAndValue[0].Trim().ToLower();

                    if (!filters.ContainsKey(key))
                        filters.Add(key, new List<string>());

                    filters[key].Add(keyAndValue[1].Trim().ToLower());
                }

                var filteredResults = new List<SystemIdentityInfo>();

                // Built-in fields are matched first, so their hits come before attribute hits in
                // the result order.
                ProcessBaseMetadata(filteredResults, filters, returnList);

                foreach (var info in returnList)
                {
                    foreach (var filter2 in filters)
                    {
                        // The lookup uses the lowercased filter key as-is, and values must match
                        // exactly after lowercasing; "bo" does not match "Bob".
                        if (info.Values.ContainsKey(filter2.Key))
                        {
                            var value = info.Values[filter2.Key].ToString().ToLower();

                            // The Contains check stops an identity matched by several filters from
                            // being added twice.
                            if (filter2.Value.Contains(value) && !filteredResults.Contains(info))
                                filteredResults.Add(info);
                        }
                    }
                }

                returnList = filteredResults;
            }

            //Clip to specified length
            returnList = returnList.Take(requestModel.TopItemsNumber).ToList();
        }

        /// <summary>
        /// Appends one identity's HTML block: exception, log lines, script trace, mapped status,
        /// fixed fields, group-only fields, every entry in Values, then a separator. Text that
        /// comes from data is HTML-encoded before it is added.
        /// </summary>
        private void OutputStringBuilder(SystemIdentityInfo sii, List<string> logsList, string scriptTrace, StringBuilder resultStringBuilder, bool isScripted, Exception ex = null)
        {
            if (ex != null) resultStringBuilder.AppendLine("<div style=\"color: red\">" + HttpUtility.HtmlEncode(ex.ToString()) + "</div></br>");

            if (logsList.Any())
            {
                foreach (var item in logsList) resultStringBuilder.AppendLine("Log: " + HttpUtility.HtmlEncode(item) + "</br>");
            }

            // CRLF is replaced after encoding, because encoding leaves line breaks untouched. Only
            // CRLF turns into breaks; a lone LF stays inline.
            if (!string.IsNullOrEmpty(scriptTrace)) resultStringBuilder.AppendLine("Script Trace: <br/>&nbsp;" + HttpUtility.HtmlEncode(scriptTrace.TrimEnd('\r', '\n')).Replace("\r\n", "<br/>&nbsp;") + "</br>");

            var objectType = sii.IsGroup ? "group" : "user";
            if (isScripted)
            {
                // An identity counts as mapped exactly when the script left it a non-empty SID.
                if (string.IsNullOrEmpty(sii.SID))
                {
                    resultStringBuilder.AppendLine($"<div style=\"color: red\">The {objectType} is not mapped.</div></br>");
                }
                else
                {
                    resultStringBuilder.AppendLine($"<div style=\"color: green\">The {objectType} is mapped.</div></br>");
                }
            }

            // These labels, lowercased, are the keys that ProcessBaseMetadata accepts in the
            // filter text.
            resultStringBuilder.AppendLine($"ItemID = {HttpUtility.HtmlEncode((object)sii.ItemID)}</br>");
            resultStringBuilder.AppendLine("System Name = " + HttpUtility.HtmlEncode(sii.Name) + "</br>");
            resultStringBuilder.AppendLine("Display Identifier = " + HttpUtility.HtmlEncode(sii.ActiveDirectoryId) + "</br>");
            resultStringBuilder.AppendLine("Internal Identifier = " + HttpUtility.HtmlEncode(sii.SID) + "</br>");
            resultStringBuilder.AppendLine("Mapping Description = " + HttpUtility.HtmlEncode(sii.ADDescription) + "</br>");
            resultStringBuilder.AppendLine($"Is Group = {sii.IsGroup}</br>");
            resultStringBuilder.AppendLine($"Active = {sii.IsActive}</br>");
            resultStringBuilder.AppendLine("System Id = " + HttpUtility.HtmlEncode(sii.ID) + "</br>");
            resultStringBuilder.AppendLine($"Allowed = {sii.IsAllowed}</br>");

            if (sii.IsGroup)
            {
                resultStringBuilder.AppendLine($"Is Group Expanded = {sii.IsGroupExpanded}</br>");
                resultStringBuilder.AppendLine($"Group Count = {sii.GroupCount}</br>");
            }

            foreach (DictionaryEntry item in sii.Values)
            {
                resultStringBuilder.AppendLine($"{HttpUtility.HtmlEncode(item.Key)} = {HttpUtility.HtmlEncode(item.Value)}</br>");
            }

            resultStringBuilder.AppendLine("</br> ================================================== </br>");
        }

        /// <summary>
        /// Adds identities whose built-in properties match a filter, comparing the property's
        /// lowercased string with the filter values. Bools match as "true" or "false". Keys not
        /// listed here are skipped and left to the Values loop in FilterResults.
        /// </summary>
        private static void ProcessBaseMetadata(List<SystemIdentityInfo> filteredResults, Dictionary<string, List<string>> filters, List<SystemIdentityInfo> infos)
        {
            foreach (var info in infos)
            {
                foreach (var filter in filters)
                {
                    switch (filter.Key)
                    {
                        case "active":
                            if (filter.Value.Contains(info.IsActive.ToString().ToLower()) && !filteredResults.Contains(info))
                                filteredResults.Add(info);
                            break;
                        case "display identifier":
                            if (filter.Value.Contains(info.ActiveDirectoryId.ToLower()) && !filteredResults.Contains(info))
                                filteredResults.Add(info);
                            break;
                        case "system id":
                            if (filter.Value.Contains(info.ID.ToLower()) && !filteredResults.Contains(info))
                                filteredResults.Add(info);
                            break;
                        case "allowed":
                            if (filter.Value.Contains(info.IsAllowed.ToString().ToLower()) && !filteredResults.Contains(info))
                                filteredResults.Add(info);
                            break;
                        case "internal identifier":
                            if (filter.Value.Contains(info.SID.ToLower()) && !filteredResults.Contains(info))
                                filteredResults.Add(info);
                            break;
                        case "itemid":
                            if (filter.Value.Contains(info.ItemID.ToString().ToLower()) && !filteredResults.Contains(info))
                                filteredResults.Add(info);
                            break;
                        case "is group":
                            if (filter.Value.Contains(info.IsGroup.ToString().ToLower()) && !filteredResults.Contains(info))
                                filteredResults.Add(info);
                            break;
                        case "system name":
                            if (filter.Value.Contains(info.Name.ToLower()) && !filteredResults.Contains(info))
                                filteredResults.Add(info);
                            break;
                        case "is group expanded":
                            if (filter.Value.Contains(info.IsGroupExpanded.ToString().ToLower()) && !filteredResults.Contains(info))
                                filteredResults.Add(info);
                            break;
                    }
                }
            }
        }
    }
}

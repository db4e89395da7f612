/*
 * Purges old data of several kinds when the job runs, each kind behind its own switch. The
 * constructor builds a maximum-age parameter and six boolean switches and publishes them as
 * CustomParameters. Execute reads each value from CustomParameterValues, falling back to the
 * parameter's default when none was supplied, and then calls the enabled purge methods in a fixed
 * order. Each purge method gets a service from the shared DAL factory and deletes by age, or, for
 * ACL groups, by use. All purges except the ACL group purge append a sentence to StatusMessage,
 * which Execute empties first.
 */
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.DynamicUi;
using DorbeRex.Search.DataAccess;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.JobFramework.CommonJobs
{
    public class LogPurgeJob : Job
    {
        private readonly ILogger Logger;

        /// <summary>
        /// One age limit is passed to every age-based purge, so this single value governs logs, job
        /// history, crawl logs, crawl reports and audit logs.
        /// </summary>
        private TimeSpanParameter _maxAgeCustomParameter;
        private BooleanParameter _deleteLogsCustomParameter;
        private BooleanParameter _deleteJobHistoryCustomParameter;
        private BooleanParameter _deleteCrawlLogsCustomParameter;
        private BooleanParameter _deleteCrawlReportsCustomParameter;
        private BooleanParameter _deleteAuditLogsCustomParameter;
        private BooleanParameter _deleteAclGroupsCustomParameter;

        /// <summary>
        /// Offers the maximum age (30 days unless set) and one switch per kind of data; logs, job
        /// history, crawl logs and crawl reports are purged unless switched off, audit logs and
        /// unused ACL groups only when switched on.
        /// </summary>
        public LogPurgeJob(IDalServiceFactory dalServiceFactory) : base(dalServiceFactory, true)
        {
            Logger = LogManager.GetLogger(typeof(LogPurgeJob));

            _maxAgeCustomParameter = new TimeSpanParameter
            {
                Id = "MaxAge",
                Prompt = "Maximum age",
                Description = "Entries older than this are deleted.",
                Required = true,
                DefaultValue = new TimeSpanParameterValue(30, TimeUnit.Days),
                SupportedTimeUnits = new[] { TimeUnit.Hours, TimeUnit.Days, TimeUnit.Weeks, TimeUnit.Months }
            };
            _deleteLogsCustomParameter = CreateSwitch("DeleteLogs", "Delete logs", true);
            _deleteJobHistoryCustomParameter = CreateSwitch("DeleteJobHistory", "Delete job history", true);
            _deleteCrawlLogsCustomParameter = CreateSwitch("DeleteCrawlLogs", "Delete crawl logs", true);
            _deleteCrawlReportsCustomParameter = CreateSwitch("DeleteCrawlReports", "Delete crawl reports", true);
            _deleteAuditLogsCustomParameter = CreateSwitch("DeleteAuditLogs", "Delete audit logs", false);
            _deleteAclGroupsCustomParameter = CreateSwitch("DeleteAclGroups", "Delete unused ACL groups", false);

            // The read helpers look values up by each parameter's Id, so these Ids must match the
            // keys stored in CustomParameterValues when the job is started.
            CustomParameters = new ReadOnlyCollection<CustomParameter>(new List<CustomParameter>
            {
                _maxAgeCustomParameter,
                _deleteLogsCustomParameter,
                _deleteJobHistoryCustomParameter,
                _deleteCrawlLogsCustomParameter,
                _deleteCrawlReportsCustomParameter,
                _deleteAuditLogsCustomParameter,
                _deleteAclGroupsCustomParameter
            });
        }

        /// <summary>
        /// Uses the same text for the prompt and the checkbox label. The default becomes the
        /// switch's value when the job starts without one, as ReadBoolCustomParameterValue shows.
        /// </summary>
        private static BooleanParameter CreateSwitch(string id, string prompt, bool defaultValue)
        {
            return new BooleanParameter { Id = id, Prompt = prompt, CheckboxPrompt = prompt, DefaultValue = defaultValue };
        }

        public override void Execute()
        {
            Logger.Debug("Parsing job custom parameters.");
            // ToTimeSpan converts the unit-based value. With nothing supplied, this is the 30-day
            // default.
            var maxAge = ReadTimeSpanCustomParameterValue(_maxAgeCustomParameter).ToTimeSpan();
            var deleteLogs = ReadBoolCustomParameterValue(_deleteLogsCustomParameter);
            var deleteJobHistory = ReadBoolCustomParameterValue(_deleteJobHistoryCustomParameter);
            var deleteCrawlLogs = ReadBoolCustomParameterValue(_deleteCrawlLogsCustomParameter);
            var deleteCrawlReports = ReadBoolCustomParameterValue(_deleteCrawlReportsCustomParameter);
            var deleteAuditLogs = ReadBoolCustomParameterValue(_deleteAuditLogsCustomParameter);
            var deleteAclGroups = ReadBoolCustomParameterValue(_deleteAclGroupsCustomParameter);

            Logger.Debug("Custom parameters parsed: maxAge: '{0}', deleteLogs: {1}, deleteJobHistory: {2}, deleteCrawlLogs: {3}, deleteCrawlReports: {4}, deleteAclGroups {5}",
                maxAge, deleteLogs, deleteJobHistory, deleteCrawlLogs, deleteCrawlReports, deleteAclGroups);

            // The status is cleared here because each purge method adds to it, putting a space
            // first only when text is already there. Two enabled purges give, for example, "Purged
            // 12 log entries. Purged 3 history entries.".
            StatusMessage = "";
            // The purges run in this fixed order. Nothing here catches exceptions, so a failure in
            // one purge stops the ones after it.
            if(deleteLogs)
            {
                PurgeLogs(maxAge);
            }
            if(deleteJobHistory)
            {
                PurgeJobHistory(maxAge);
            }
            if(deleteCrawlLogs)
            {
                PurgeCrawlLogs(maxAge);
            }
            if(deleteCrawlReports)
            {
                PurgeCrawlReports(maxAge);
            }
            if(deleteAuditLogs)
            {
                PurgeAuditLogs(maxAge);
            }
            // The ACL group purge ignores maxAge and removes groups by use, not by age.
            if(deleteAclGroups)
            {
                PurgeAclGroups();
            }
        }
        private void PurgeLogs(TimeSpan maxAge)
        {
            Logger.Debug("Purging database logs...");

            var logService = _dalServiceFactory.GetLogService();
            var deletedEntriesCount = logService.Delete(maxAge);

            Logger.Debug("Database logs purged, {0} entries deleted.", deletedEntriesCount);

            if(StatusMessage.Length > 0) { StatusMessage += " "; }
            StatusMessage += $"Purged {deletedEntriesCount} log entries.";
        }
        private void PurgeJobHistory(TimeSpan maxAge)
        {
            Logger.Debug("Purging job history...");

            var jobHistoryService = _dalServiceFactory.GetJobHistoryService();
            var deletedEntriesCount = jobHistoryService.Delete(maxAge);
            Logger.Debug("Job history purged, {0} entries deleted.", deletedEntriesCount);

            if (StatusMessage.Length > 0) { StatusMessage += " "; }
            StatusMessage += $"Purged {deletedEntriesCount} history entries.";
        }
        private void PurgeCrawlLogs(TimeSpan maxAge)
        {
            Logger.Debug("Purging crawl logs...");

            // A separate crawl log service is built from each stored connection string, and each
            // connection gets its own status sentence. With no connections, nothing is purged or
            // reported.
            var connInfos = _dalServiceFactory.GetDatabaseConnectionService().GetAll();
            foreach(var info in connInfos)
            {
                var crawlLogService = _dalServiceFactory.GetCrawlLogService(info.ConnectionString);
                var deletedCount = crawlLogService.RemoveOldEntries(maxAge);
                Logger.Debug("Crawl logs purged, {0} entries deleted from {1}.", deletedCount, info.Title);

                if (StatusMessage.Length > 0) { StatusMessage += " "; }
                StatusMessage += $"Purged {deletedCount} log entries from {info.Title}.";
            }          
        }
        private void PurgeCrawlReports(TimeSpan maxAge)
        {
            Logger.Debug("Purging crawl reports...");

            var recService = _dalServiceFactory.GetReportCrawlDataService();
            // DeleteCascade takes the same age limit, and its returned count is reported as crawl
            // report entries.
            var entriesDeleted = recService.DeleteCascade(maxAge);
            Logger.Debug("Crawl reports purged, {0} entries deleted.", entriesDeleted);

            if (StatusMessage.Length > 0) { StatusMessage += " "; }
            StatusMessage += $"Purged {entriesDeleted} crawl report entries.";
        }
        private void PurgeAuditLogs(TimeSpan maxAge)
        {
            Logger.Debug("Purging audit logs...");

            // When audit logging is disabled in the configuration, the audit purge is skipped even
            // if its switch is on, and an explanation is added to the status instead.
            var config = _dalServiceFactory.GetConfigurationService().Get();
            if(!config.EnableAuditLogging)
            {
                Logger.Debug("Audit logging is disabled in configuration, skipping audit log purge.");
                if (StatusMessage.Length > 0) { StatusMessage += " "; }
                StatusMessage += "Audit logging is disabled in configuration, skipping audit log purge.";
                return;
            }
            // The audit log database is the connection whose id the configuration names. The
            // service is cast to IDalService<DatabaseConnectionItem> so it can be looked up by
            // that id.
            var connInfo = ((IDalService<DatabaseConnectionItem>)_dalServiceFactory.GetDatabaseConnectionService()).Get(config.AuditCacheDatabaseConnectionId);
            var connStr = connInfo.ConnectionString;

            var auditLogService = _dalServiceFactory.GetAuditLogService(connStr);
            var count = auditLogService.Delete(maxAge);
            Logger.Debug("Audit logs purged, {0} entries deleted.", count);

            if (StatusMessage.Length > 0) { StatusMessage += " "; }
            StatusMessage += $"Purged {count} audit log entries.";
        }
        private void PurgeAclGroups()
        {
            Logger.Debug("Purging unused acl groups...");

            // This purge adds nothing to StatusMessage, so a run with only this switch on leaves
            // the status empty.
            var aclGroupsService = _dalServiceFactory.GetAclGroupsService();
            aclGroupsService.DeleteUnusedAclGroups();
        }
        /// <summary>
        /// Returns the stored value when the job was started with this Id, otherwise the
        /// parameter's default. A stored value that is not a bool makes the unboxing cast throw.
        /// </summary>
        private bool ReadBoolCustomParameterValue(BooleanParameter param)
        {
            return CustomParameterValues.ContainsKey(param.Id) ? (bool)CustomParameterValues[param.Id] : param.DefaultValue;
        }
        /// <summary>
        /// Same lookup as the bool reader, applied to the age parameter.
        /// </summary>
        private TimeSpanParameterValue ReadTimeSpanCustomParameterValue(TimeSpanParameter param)
        {
            return CustomParameterValues.ContainsKey(param.Id) ? (TimeSpanParameterValue)CustomParameterValues[param.Id] : param.DefaultValue;
        }
    }
}

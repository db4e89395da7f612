/*
 * Deletes synchronized groups from a target directory and then purges the security map for one
 * connection, as a cancellable job. Execute wraps SecurityPurge in a task, starts it and polls
 * once a second until it finishes. SecurityPurge finds the connection from the job's start options
 * and builds the target directory and security map from it. It deletes groups in parallel when the
 * directory can write, then purges the map. Cancellation goes through the shared
 * _cancellationTokenSource.
 */
using RallaRen.Search.Jobs;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RallaRen.Search.Security;
using RallaRen.Search.Security.AzureActiveDirectory;
using RallaRen.Search.Security.Interfaces;
using DorbeRex.Search.Common.Security;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;

namespace RallaRen.Search.JobFramework.CommonJobs
{
    public class UserGroupPurgeJob : Job
    {
        /// <summary>
        /// Each thread gets its own MultiStopwatch, and SecurityPurge resets the one for its thread
        /// at the start of every run.
        /// </summary>
        private readonly ThreadLocal<MultiStopwatch> _multiStopwatch = new ThreadLocal<MultiStopwatch>(() => new MultiStopwatch());
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(UserGroupPurgeJob));
        #region constructor
        public UserGroupPurgeJob(IDalServiceFactory dalServiceFactory) : base(dalServiceFactory, true)
        {
        }
        #endregion
        #region Job Base Class Related Methods 
        public override void Execute()
        {
            var ct = _cancellationTokenSource.Token;
            try
            {
                var securitypurgeTask = new Task<bool>(() =>
                {
                    // Cancelling the token makes the group deletes in SecurityPurge throw an
                    // exception with the message "Canceled", which its catch block reports.
                    return SecurityPurge();
                }, ct);
                securitypurgeTask.Start();

                // WaitForTasks reads only task status, never Result or Exception, so a failure
                // inside the task is not rethrown here. This catch sees exceptions from creating,
                // starting or waiting.
                WaitForTasks(_cancellationTokenSource, securitypurgeTask);
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null && ex.InnerException.Message == "Canceled")
                {
                    _logger.Info("[Execute]Job has been cancelled");
                    StatusMessage = "Execution Cancelled";
                }
                else
                {
                    _logger.Error("[Execute]Execution Stopped", ex);
                    StatusMessage = "Execution Errored";
                }
            }
        }
        /// <summary>
        /// Starts any task still in the Created state (the purge task is already started, so it is
        /// skipped). It then checks every second, with no timeout, until all tasks are complete.
        /// </summary>
        private void WaitForTasks(CancellationTokenSource tokenSource, params Task[] tasks)
        {
            foreach (var task in tasks)
                if (task.Status == TaskStatus.Created)
                    task.Start();

            bool isComplete = false;

            do
            {
                isComplete = IsTaskWorkComplete(tasks.ToList());
                if(!isComplete)
                {
                    Thread.Sleep(1000);
                }
            } while (!isComplete);
        }
        private bool IsTaskWorkComplete(List<Task> tasks)
        {
            foreach (var task in tasks)
            {
                // A task that ran to completion, was cancelled or faulted counts as complete.
                if (task.Status != TaskStatus.RanToCompletion && task.Status != TaskStatus.Canceled && task.Status != TaskStatus.Faulted)
                    return false;
            }
            return true;
        }
        #endregion
        #region Purge Methods
        protected bool SecurityPurge()
        {
            var configService = _dalServiceFactory.GetConnectionService();
            // ParentItemId is taken as the connection id. Reading Value throws when the start
            // options carry none, and that happens before the try, so the catch below does not
            // report it.
            var connConfig = ((IDalService<ConnectionItem>)configService).Get(JobData.StartOptions.ParentItemId.Value);
            var targetDirectory = TargetDirectoryFactory.Create(_dalServiceFactory, connConfig);
            var securityMap = new SecurityMap(_dalServiceFactory, connConfig);
            var multiStopwatch = _multiStopwatch.Value;
            multiStopwatch.Reset();
            multiStopwatch.StartMeasuring("Purge Security");
            try
            {
                securityMap.LoadMapData(SECURITY_MAP_USAGE.SECURITY_PURGE);
                // Groups are deleted from the target only when the directory implements
                // ITargetDirectoryWriter. The map is purged either way.
                if (targetDirectory is ITargetDirectoryWriter)
                {
                    _logger.Debug("[SecurityPurge]Deleting Synchronized Groups");
                    multiStopwatch.StartMeasuring("Deleting Synchronized Groups");
                    Parallel.ForEach(securityMap.Groups.Values.Where(t => t.Type == GroupMappingType.SyncGroup)
                        , new ParallelOptions() { MaxDegreeOfParallelism = (new MsSearchUtil()).MaxThreadCount }
                        , group =>
                        {
                            // Throwing makes Parallel.ForEach stop and throw an AggregateException
                            // whose inner exception carries "Canceled", which is what the catch
                            // below checks.
                            if (_cancellationTokenSource.Token.IsCancellationRequested)
                                throw new Exception("Canceled");
                            // Each SyncGroup is looked up by its AdAccount and deleted only if the
                            // target still has it, so groups already missing are skipped.
                            var groupDel = (targetDirectory as ITargetDirectoryWriter).GetGroupByDisplayIdentifier(group.AdAccount);
                            if (groupDel != null)
                            {
                                _logger.Debug("[SecurityPurge]Deleting Synchronized GroupId:" + group.SourceId + " TargetId:" + group.ADSid);
                                (targetDirectory as ITargetDirectoryWriter).DeleteGroup(group);
                            }
                        }
                    );

                    multiStopwatch.StopMeasuring();
                    _logger.Debug("[SecurityPurge]Deleting Synchronized Groups Completed");
                }

                _logger.Debug("[SecurityPurge]Purging Security Map");
                multiStopwatch.StartMeasuring("Purging Security Map");
                securityMap.PurgeMap();

                multiStopwatch.StopMeasuring();

                _logger.Debug("[SecurityPurge]Purging Security Map Completed");
                // On either path, starts and stops pair up; this call closes the "Purge Security"
                // measurement started before the try.
                multiStopwatch.StopMeasuring();
                _logger.Info(multiStopwatch.ToString());
                StatusMessage = "[SecurityPurge]Completed. Statistics: " + multiStopwatch.ToString();
                return true;
            }
            catch (Exception ex)
            {
                // Any other exception is logged and its message put in StatusMessage. Both cases
                // return false instead of rethrowing, so the task still ends as RanToCompletion.
                if (ex.InnerException != null && ex.InnerException.Message == "Canceled")
                {
                    _logger.Info("[SecurityPurge]Job has been cancelled");
                    StatusMessage = "Execution Stopped";
                }
                else
                {
                    _logger.Error("[SecurityPurge]Execution Stopped", ex);
                    StatusMessage = "Exceution Failed:" + ex.Message;
                }

                return false;
            }
        }
        #endregion
    }
}

/*
 * Loads the users or the groups of one connection and exposes them through Result. The callback
 * builds a crawl source for the connection and lets it check its prerequisites for this task type.
 * It then asks for groups or users from an empty sync token without cancellation, wrapping each
 * item in SystemIdentityInfo. Progress stays 0 throughout, so completion is learned from
 * TaskFinished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common.Crawl;

namespace RallaRen.Search.JobFramework.BackgroundTasks
{

    public class SecurityTestBenchLoadTask : BackgroundTask
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(SecurityTestBenchLoadTask));
        private readonly IDalServiceFactory _dalServiceFactory;

        public SecurityTestBenchLoadTask(IDalServiceFactory dalServiceFactory, int connectionId, bool getGroups)
        {
            _dalServiceFactory = dalServiceFactory;
            _connectionId = connectionId;
            _getGroups = getGroups;
        }

        public IEnumerable<SystemIdentityInfo> Result { get; private set; }

        protected override void TaskCallback()
        {
            var service = _dalServiceFactory.GetConnectionService();
            var connection = service.Get(_connectionId);
            var factory = new CrawlSourceFactory();
            var source = (iCrawlSource)factory.Create(connection);
            source.DalFactory = _dalServiceFactory;

            string message;
            // On a failed check the reason is logged and thrown. The task then ends with Error set
            // and Result still null.
            bool preparationResult = source.ValidateTaskPrerequisites(typeof (SecurityTestBenchLoadTask), connection, out message);

            if (!preparationResult)
            {
                _logger.Error("Security sync terminated. Reason: " + message);
                throw new Exception("Security sync terminated. Reason: " + message);
            }

            if (_getGroups)
            {
                // Items is fetched here, but Select is deferred. The SystemIdentityInfo wrappers
                // are built each time Result is enumerated, on the enumerating thread.
                Result = source.GetGroups(DorbeRex.Search.Service.Interfaces.V4.SyncToken.Empty, System.Threading.CancellationToken.None).Items.Select(item => new SystemIdentityInfo(item));
            }
            else
            {
                Result = source.GetUsers(DorbeRex.Search.Service.Interfaces.V4.SyncToken.Empty, System.Threading.CancellationToken.None).Items.Select(item => new SystemIdentityInfo(item));
            }
        }

        /// <summary>
        /// Set only by the constructor; _progress is never changed.
        /// </summary>
        private double _progress = 0;
        private int _connectionId;
        private bool _getGroups;

        public override double Progress { get { return _progress; } }
    }



}

/*
 * Counts the users and groups added and changed during a security sync, keeps a MultiStopwatch of
 * timings, and can fold another instance into itself.
 */
using DorbeRex.Search.Logging;

namespace RallaRen.Search.JobFramework.CommonJobs
{
    public class SecuritySyncStatistics
    {
        public int UsersAdded { get; set; }
        public int UsersChanged { get; set; }
        public int GroupsAdded { get; set; }
        public int GroupsChanged { get; set; }
        public string Overview
        {
            get { return $"Users Added:{UsersAdded}, Users Modified: {UsersChanged} Groups Added: {GroupsAdded} Groups Modified: {GroupsChanged}."; }
        }

        private MultiStopwatch _stopwatch;

        public MultiStopwatch MultiStopwatch { get { return _stopwatch; } }

        public SecuritySyncStatistics()
        {
            _stopwatch = new MultiStopwatch();
        }
        /// <summary>
        /// Adds each of the other instance's four counters into this one and passes its stopwatches
        /// to this MultiStopwatch, so partial statistics can be summed; for example, 2 and 3 users
        /// added give 5.
        /// </summary>
        public void Merge(SecuritySyncStatistics additionalStatistcs)
        {
            MultiStopwatch.AddAdditionalStopWatches(additionalStatistcs.MultiStopwatch.StopWatches);
            UsersAdded = UsersAdded + additionalStatistcs.UsersAdded;
            UsersChanged = UsersChanged + additionalStatistcs.UsersChanged;
            GroupsAdded = GroupsAdded + additionalStatistcs.GroupsAdded;
            GroupsChanged = GroupsChanged + additionalStatistcs.GroupsChanged;
        }

        public override string ToString()
        {
            return $"{Overview}. Internal statistics: {MultiStopwatch}";
        }
    }
}

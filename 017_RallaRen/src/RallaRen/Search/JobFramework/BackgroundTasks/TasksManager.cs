/*
 * Keeps tasks reachable by Guid in one static MemoryCache shared by all TasksManager instances,
 * keyed by the Guid's string form. GetTask returns null for an id that is not present.
 */
using System;
using System.Runtime.Caching;

namespace RallaRen.Search.JobFramework.BackgroundTasks
{

    public class TasksManager
    {
        private static MemoryCache _tasksCache = new MemoryCache("AsyncTasksCache");

        public IBackgroundTask GetTask(Guid taskId)
        {
            return (IBackgroundTask)_tasksCache.Get(taskId.ToString());
        }

        public void RegisterTask(Guid taskId, IBackgroundTask task)
        {
            // The absolute expiry of DateTimeOffset.MaxValue means entries never expire by time;
            // they stay until UnregisterTask removes them. Set replaces any task already stored
            // under the same id.
            _tasksCache.Set(taskId.ToString(), task, DateTimeOffset.MaxValue);
        }

        public void UnregisterTask(Guid taskId)
        {
            _tasksCache.Remove(taskId.ToString());
        }
    }
}

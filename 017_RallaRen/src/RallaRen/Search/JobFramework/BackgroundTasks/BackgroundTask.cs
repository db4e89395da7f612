/*
 * Runs a subclass's work once on its own thread and lets callers follow it. Start creates a thread
 * that calls TaskCallback. IsWorking is true while that thread reference is held, and TaskFinished
 * is signalled when the callback ends, whether it returned or threw. An exception from the
 * callback is logged and stored in Error rather than rethrown, so callers check Error after
 * waiting on TaskFinished.
 */
using System;
using System.Threading;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.JobFramework.BackgroundTasks
{
    public abstract class BackgroundTask: IBackgroundTask
    {
        /// <summary>
        /// Guards _workingThread, so the check and thread creation in Start cannot interleave with
        /// the worker clearing it.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// A manual-reset event created unsignalled. Once Set it stays signalled, so a wait that
        /// starts after completion returns at once.
        /// </summary>
        private ManualResetEvent taskFinished = new ManualResetEvent(false);
        private Thread _workingThread;
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(BackgroundTask));

        public abstract double Progress { get; }
        protected abstract void TaskCallback();

        public Exception Error { get; private set; }
        public void Start()
        {
            // The lock covers both the IsWorking check and the thread creation, so two concurrent
            // Start calls cannot both start a thread. The nested lock inside IsWorking is allowed
            // because Monitor locks are reentrant.
            lock (_syncRoot)
            {
                if (IsWorking)
                {
                    throw new InvalidOperationException("Task already started.");
                }
                _logger.Debug("Initializing and starting worker thread...");
                _workingThread = new Thread(WorkerThreadCallback);
                _workingThread.Start();
            }
        }

        public bool IsWorking
        {
            get
            {
                lock (_syncRoot)
                {
                    return _workingThread != null;
                }
            }
        }

        void WorkerThreadCallback()
        {
            try
            {
                _logger.Debug("WorkerThreadCallback called. Calling TaskCallback...");
                TaskCallback();
                _logger.Debug("TaskCallback finished.");
            }
            catch (Exception e)
            {
                _logger.Error("Exception in WorkerThreadCallback.",e);
                Error = e;
            }
            finally 
            {
                // The reference is cleared before the event is set, so a waiter woken by
                // TaskFinished already sees IsWorking as false.
                lock (_syncRoot)
                {
                    _workingThread = null;
                }
                taskFinished.Set();
            }
        }

        public WaitHandle TaskFinished { get { return taskFinished; } }
    }
    
}

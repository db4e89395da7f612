using System;
namespace RallaRen.Search.JobFramework.BackgroundTasks
{
    /// <summary>
    /// A unit of work started once, whose state is read through Error, IsWorking and Progress while
    /// it runs.
    /// </summary>
    public interface IBackgroundTask
    {
        /// <summary>
        /// Error status.
        /// </summary>
        Exception Error { get; }

        /// <summary>
        /// Task is running.
        /// </summary>
        bool IsWorking { get; }

        /// <summary>
        /// Task Progress.
        /// <remarks>Values from 0 to 1 indicate progress complete.</remarks>
        /// </summary>
        double Progress { get; }

        /// <summary>
        /// Begins the work; progress and error state are then read through the properties.
        /// </summary>
        void Start();
    }
}

/*
 * Signals that a user aborted a job, carrying a fixed default message.
 */
using System;

namespace RallaRen.Search.JobFramework
{
    public class JobAbortException : Exception
    {
        public JobAbortException() : base("Job execution has been aborted by a user")
        {
        }
    }
}

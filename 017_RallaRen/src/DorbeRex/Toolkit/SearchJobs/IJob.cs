using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using RallaRen.Search.Jobs;
using RallaRen.Search.JobFramework.BackgroundTasks;

using DorbeRex.Search.Common.DynamicUi;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Toolkit.SearchJobs
{
    /// <summary>
    /// Interface for  Job.
    /// </summary>
    public interface IJob : IBackgroundTask
    {
        /// <summary>
        /// Schedules to run the current job at the specified time in a background thread.
        /// </summary>
        /// <param name="startOptions">Options using which the job is to be started.</param>
        /// <param name="parameters">The parameters to be used for the job.</param>
        /// <returns> An IJobRun object.</returns>
        IJobRun Schedule(JobStartOptions startOptions, ScheduleJobParameters parameters);

        /// <summary>
        /// Runs the current job in a background thread.
        /// </summary>
        /// <returns> An IJobRun object.</returns>
        IJobRun Start(JobStartOptions startOptions);

        /// <summary>
        /// User visible name.
        /// </summary>
        string JobName { get; }
    }

    /// <summary>
    /// Interface for job providers.
    /// </summary>
    public interface IJobProvider
    {
        /// <summary>
        /// Type of the job provider.
        /// </summary>
        ProviderType ProviderType { get; }

        /// <summary>
        /// Title of the owner given the owner's ID.
        /// </summary>
        string OwnerTitle { get; }

        /// <summary>
        /// ID of the job owner.
        /// </summary>
        int? OwnerId { get; }

        /// <summary>
        /// Gets available jobs for the current context.
        /// </summary>
        /// <remarks>Depending on the provider, this method may return a collection of jobs that represents all history or have a status indicating running.</remarks>
        /// <returns>A list of jobs in the current state.</returns>
        List<IJob> GetJobs();

        /// <summary>
        /// Retrieves the specified job.
        /// </summary>
        /// <param name="jobName">The name of the job to get.</param>
        IJob GetJob(string jobName);

        /// <summary>
        /// Lists the job definitions this provider offers.
        /// </summary>
        List<JobDefinitionItem> GetJobDefinitions();

        /// <summary>
        /// Custom parameters for a definition are returned as a read-only collection, so callers
        /// cannot add to or remove from it.
        /// </summary>
        ReadOnlyCollection<CustomParameter> GetCustomParameters(JobDefinitionItem jobDefinition);

        /// <summary>
        /// Builds the title for a job from its definition.
        /// </summary>
        string BuildJobTitle(JobDefinitionItem jobDefinition);
    }
}

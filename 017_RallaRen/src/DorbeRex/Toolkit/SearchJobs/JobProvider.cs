/*
 * Base for providers that list the jobs of one owner. Subclasses supply the owner's job
 * definitions and turn each definition into an IJob. GetJobs builds that list once and caches it,
 * and GetJob picks one entry from it by name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DorbeRex.Search.Common.DynamicUi;
using DorbeRex.Search.DataAccess;
using RallaRen.Search.JobFramework;
using DorbeRex.Search.Logging;


namespace DorbeRex.Toolkit.SearchJobs
{
    public abstract class JobProvider : IJobProvider
    {
        protected ISearchJobsContext _context;
        private static readonly ILogger _logger = LogManager.GetLogger(typeof( JobProvider ) );

        public abstract List<JobDefinitionItem> GetJobDefinitions();
        public abstract string BuildJobTitle(JobDefinitionItem jobDefinition);

        protected abstract IJob GetJobImpl(JobDefinitionItem jobDefinition);

        private readonly List<IJob> _jobs = new List<IJob>();

        /// <summary>
        /// ProviderType is read through the subclass override here, so a subclass that does not
        /// override it fails construction with NotImplementedException.
        /// </summary>
        protected JobProvider(ISearchJobsContext context)
        {
            _context = context;
            _logger.Debug(string.Format("JobProvider: ProviderType={0}",ProviderType));
        }

        public virtual ProviderType ProviderType
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public virtual string OwnerTitle
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public virtual int? OwnerId
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public virtual List<IJob> GetJobs()
        {
            // The cached list is reused once it holds entries. If the definitions came back empty,
            // the next call queries them again.
            if (_jobs != null && _jobs.Count != 0)
                return _jobs;
            foreach (var jobDef in GetJobDefinitions())
                if (_jobs != null) _jobs.Add(GetJobImpl(jobDef));
            return _jobs;
        }

        public virtual IJob GetJob(string jobName)
        {
            if (string.IsNullOrEmpty(jobName))
                throw new ArgumentException("Argument jobName can't be null or empty");
            // Matching ignores case on both sides; for tasks built on JobTaskBase, JobName is the
            // definition title.
            var job =  GetJobs().FirstOrDefault(sj => sj.JobName.ToLower() == jobName.ToLower());
            if(job==null)
                throw new ApplicationException( string.Format( "Jobs {0} is not supported by the {1}", jobName, ProviderType) );
            return job;
        }



        public ReadOnlyCollection<CustomParameter> GetCustomParameters(JobDefinitionItem jobDefinition)
        {
            // Handler holds a type name resolved at run time. The type is built with one null
            // constructor argument, and only its CustomParameters are read.
            var type = Type.GetType( jobDefinition.Handler );
            var job = Activator.CreateInstance( type, new object[1] ) as Job;
            return job.CustomParameters;
        }
    }
}

/*
 * Deletes all metadata property records of one content source with a single DeleteByContentSource
 * call, then sets progress to 1. The id is fixed at construction.
 */
using DorbeRex.Search.DataAccess;


namespace RallaRen.Search.JobFramework.BackgroundTasks
{
    public class PurgeContentSourceMetadataTask : BackgroundTask
    {
        private readonly IDalServiceFactory _dalServiceFactory;
        private readonly int _contentSourceId;
        private double _progress = 0;

        public PurgeContentSourceMetadataTask(IDalServiceFactory dalServiceFactory, int contentSourceId)
        {
            _dalServiceFactory = dalServiceFactory;
            _contentSourceId = contentSourceId;
        }

        protected override void TaskCallback()
        {
            IContentSourceMetadataPropertyService propService = _dalServiceFactory.GetContentSourceMetadataPropertyService();
            propService.DeleteByContentSource(_contentSourceId);
            // Reached only if the delete returns normally. Otherwise progress stays 0 and the
            // exception ends up in Error.
            _progress = 1;
        }

        public override double Progress { get { return _progress; } }
    }
}

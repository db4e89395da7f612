/*
 * Deletes all metadata property records of one dataset with a single DeleteByDataset call, then
 * sets progress to 1. The id is fixed at construction.
 */
using DorbeRex.Search.DataAccess;


namespace RallaRen.Search.JobFramework.BackgroundTasks
{
    public class PurgeDatasetMetadataTask : BackgroundTask
    {
        private readonly IDalServiceFactory _dalServiceFactory;
        private readonly int _datasetId;
        private double _progress = 0;

        public PurgeDatasetMetadataTask(IDalServiceFactory dalServiceFactory, int datasetId)
        {
            _dalServiceFactory = dalServiceFactory;
            _datasetId = datasetId;
        }

        protected override void TaskCallback()
        {
            IDatasetMetadataPropertyService propService = _dalServiceFactory.GetDatasetMetadataPropertyService();
            propService.DeleteByDataset(_datasetId);
            // Reached only if the delete returns normally. Otherwise progress stays 0 and the
            // exception ends up in Error.
            _progress = 1;
        }

        public override double Progress { get { return _progress; } }
    }
}

using System.Text;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common.Crawl;

namespace RallaRen.Search.JobFramework.CommonJobs
{
    /// <summary>
    /// The "Target Content Reset" job: removes the content source that owns this job from its
    /// target, both the locally cached synchronization records and the remote content, so the
    /// next full update starts from nothing.
    /// </summary>
    public class TargetContentResetJob : ContentSpecificJob
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(TargetContentResetJob));

        public TargetContentResetJob(IDalServiceFactory dalServiceFactory) : base(dalServiceFactory, true)
        {
            DestinationFactory = new DestinationFactory();
        }

        public IDestinationFactory DestinationFactory { get; set; }

        public override void Execute()
        {
            var contentSourceItem = _dalServiceFactory.GetContentService().Get(JobData.StartOptions.ParentItemId.Value);
            var destinationItem = _dalServiceFactory.GetDestinationService().Get(contentSourceItem.DestinationId);

            // Created and initialised as the destination sync jobs do.
            var destination = DestinationFactory.Create(destinationItem.Handler, contentSourceItem, _dalServiceFactory);
            destination.Init();
            destination.destID = contentSourceItem.DestinationId;

            var trace = new StringBuilder();
            var deleted = destination.FlushContent(false, contentSourceItem.DestinationId, contentSourceItem.Id, ref trace);
            _logger.Debug("Target content reset, {0} entries deleted. Trace: {1}", deleted, trace);

            StatusMessage = $"Deleted {deleted} entries of {contentSourceItem.Title} from target {destinationItem.Title}.";
        }
    }
}

/*
 * Links one content source to a master content source. The callback loads the content, sets
 * MasterContentId to the given master id, saves the content and sets progress to 1. No metadata
 * properties are read or written in the callback.
 */
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.JobFramework.BackgroundTasks
{
    /// <summary>
    /// Task for duplicating the master content source metadata if the master content is changed
    /// </summary>
    public class MasterContentTask : BackgroundTask
    {
        private readonly IDalServiceFactory _dalServiceFactory;
        private double _progress = 0;

        public MasterContentTask(IDalServiceFactory dalServiceFactory, int contentId, int masterContentId)
        {
            _dalServiceFactory = dalServiceFactory;
            ContentSourceId = contentId;
            MasterContentSourceId = masterContentId;
        }

        public int ContentSourceId { get; set; }

        public int MasterContentSourceId { get; set; }

        protected override void TaskCallback()
        {
            var contentService = _dalServiceFactory.GetContentService();
            var content = contentService.Get(ContentSourceId);

            // The id is stored exactly as given; the callback does no check against it.
            content.MasterContentId = MasterContentSourceId;
            contentService.Save(content);

            // Progress goes straight from 0 to 1, and stays 0 if the load or save throws.
            _progress = 1;
        }

        public override double Progress { get { return _progress; } }

    }
}

/*
 * Generates metadata property records for one content source. The callback applies the caller's
 * logging context if there is one, then loads the content source and its connection. It builds a
 * crawl source for the connection's handler in test-bench mode and asks it for the property list.
 * Each property whose name is not already stored is saved, and failures are logged per property.
 * Progress follows the loop position and is set to 1 at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.TargetSystems;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common.Crawl;

namespace RallaRen.Search.JobFramework.BackgroundTasks
{
    public class GenerateMetadataTask : BackgroundTask
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(GenerateMetadataTask));
        private readonly IDalServiceFactory _dalServiceFactory;
        private double _progress = 0;

        public GenerateMetadataTask(IDalServiceFactory dalServiceFactory, int contentSourceId, TargetSystemMetadataGenerationSettings targetSystemSettings)
        {
            _dalServiceFactory = dalServiceFactory;
            ContentSourceId = contentSourceId;
            TargetSystemSettings = targetSystemSettings;
        }

        public int ContentSourceId { get; set; }
        public TargetSystemMetadataGenerationSettings TargetSystemSettings { get; set; }

        protected override void TaskCallback()
        {
            // This runs inside the callback, so the context is set on the worker thread. When the
            // settings carry no context, none is set.
            if(TargetSystemSettings.LoggingContext != null) LoggingContext.SetCurrent(TargetSystemSettings.LoggingContext);

            ContentItem contentSource = _dalServiceFactory.GetContentService().Get(ContentSourceId);
            ConnectionItem connection = _dalServiceFactory.GetConnectionService().Get(contentSource.ConnectionId);
            string handler = CommonMethods.GetHandlerClass(connection.Type);
            var factory = new CrawlSourceFactory();
            // The DAL factory and both test-bench flags are assigned before Init, which receives
            // this content source id.
            iCrawlSource source = (iCrawlSource)factory.Create(handler, connection);
            source.DalFactory = _dalServiceFactory;
            source.testBenchIgnoreACLs = true;
            source.testBenchMode = true;
            source.Init("", _dalServiceFactory, ContentSourceId, @"c:\", true, 0);

            MetaPropertiesCollection ps = source.GenMeta(ContentSourceId.ToString(), TargetSystemSettings.CreateTargetSystemProperties, contentSource);

            var propertyErrors = new List<KeyValuePair<string, Exception>>();
            IContentSourceMetadataPropertyService propMetaService = _dalServiceFactory.GetContentSourceMetadataPropertyService();
            // Read once before the loop and never refreshed, so two entries in ps with the same
            // name are both saved.
            var existingProperties = propMetaService.GetAllContentMetadataByContent(contentSource.Id);

            for (int x = 0; x < ps.Count; x++)
            {
                ps[x].ContentSourceId = ContentSourceId;
                var originalProperty = ps[x].Property;

                // String.Compare with ignoreCase true, so "Title" matches an existing "title" and
                // is skipped.
                if (existingProperties.Any(property => String.Compare(property.Property, originalProperty, true) == 0))// We need to check this, because InfoPath eDiscovery connectors can return propertied with the same name and we allow duplicates there
                {
                    continue;
                }

                try
                {
                    propMetaService.Save((ContentMetadataItem)ps[x]);
                    // With 5 properties, saving index 1 sets 2/5 = 0.4. Skipped entries leave the
                    // value where it was.
                    _progress = ((double)x + 1) / ((double)ps.Count);
                    if (_progress > 1)
                    {
                        _progress = 1;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error generating metadata for property {0}", originalProperty), ex);
                    // A failing property is logged and recorded with its name, and the loop
                    // continues with the next one.
                    propertyErrors.Add(new KeyValuePair<string, Exception>(originalProperty, ex));
                }
            }
            _progress = 1;
        }

        public override double Progress { get { return _progress; } }
    }
}

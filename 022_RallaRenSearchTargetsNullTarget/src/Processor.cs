/*
 * Acts as a destination that stores nothing. Add, update and delete pass the batch to Utils, which
 * traces and logs the identifiers of a single-item batch and builds a result from the first item
 * only. Flushing reports zero, and metadata sync and diagnostics do nothing.
 */
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common;
using System.Collections.Generic;
using System.Text;

namespace RallaRen.Search.Targets.NullTarget
{
    public class Processor : DestinationBase
    {
        public Processor(ContentItem contentItem, IDalServiceFactory dalServiceFactory)
            : base(contentItem, dalServiceFactory)
        {
        }

        public Processor()
            : base()
        {
        }

        public override iDestinationUIDiscoveryInfo GetUIDiscoveryInfo()
        {
            // Both the AD and native options are switched off in the UI discovery info for this
            // destination.
            return new iDestinationUIDiscoveryInfo()
            {
                allowADOption = false,
                allowNativeOption = false,
            };
        }

        public override void Init()
        {
        }

        public override ProcessResultWrapper AddContent(CrawlItemData[] crawlItemData, int maxTextSize, ref StringBuilder trace)
        {
            Utils.LogInformationAboutCIA("Add", crawlItemData, trace);
            // The result holds one entry for the first item however many items arrive, and an
            // empty array fails when Utils reads index zero.
            return Utils.BuildProcessResult(crawlItemData);
        }

        public override ProcessResultWrapper UpdateContent(CrawlItemData[] crawlItemData, int maxTextSize, ref StringBuilder trace)
        {
            Utils.LogInformationAboutCIA("Update", crawlItemData, trace);
            return Utils.BuildProcessResult(crawlItemData);
        }

        public override ProcessResultWrapper DeleteContent(CrawlItem[] crawlItem, ref StringBuilder trace)
        {
            Utils.LogInformationAboutCI("Delete", crawlItem, trace);
            return Utils.BuildProcessResult(crawlItem);
        }

        public override int FlushRemoteContent(ref StringBuilder trace)
        {
            // The class keeps no state between calls, so there is nothing to flush.
            return 0;
        }

        public override List<string> MetadataDiagnostics(MetadataField[] metadataFields)
        {
            return new List<string>();
        }
        public override void SyncMetadata(MetadataField[] metadataFields)
        {
        }
    }
}

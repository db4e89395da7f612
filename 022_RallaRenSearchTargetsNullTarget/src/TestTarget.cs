/*
 * Records what a search destination would receive by appending each added, updated or deleted item
 * as a JSON event to a trace file named after the content item, and reports the items as
 * processed. Add and update capture content and metadata rendered as strings, and delete records
 * only the identifier. AddTraceEvent serializes each event and appends it under a lock.
 */
using Newtonsoft.Json;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static RallaRen.Search.Targets.NullTarget.TestTarget;

namespace RallaRen.Search.Targets.NullTarget
{
    public class TestTarget : DestinationBase
    {
        /// <summary>
        /// Only the two-argument constructor sets this, and the parameterless one leaves it null.
        /// </summary>
        private string _outputPath;

        public TestTarget()
        {
        }

        public TestTarget(ContentItem contentItem, IDalServiceFactory dalServiceFactory) : base(contentItem, dalServiceFactory)
        {
            // Combines CustomFields.customText1 with the content item's title plus ".output", so a
            // title of Docs gives Docs.output inside that folder.
            _outputPath = Path.Combine(CustomFields.customText1, contentItem.Title + ".output");
        }

        public override iDestinationUIDiscoveryInfo GetUIDiscoveryInfo()
        {
            var uiDiscoveryInfo = base.GetUIDiscoveryInfo();
            // Turns on the first text parameter and labels it as the trace folder in the setup UI.
            uiDiscoveryInfo.TextParam1 = true;
            uiDiscoveryInfo.TextParam1Prompt = "Trace Folder Path";
            uiDiscoveryInfo.TextParam1Desc = "Full path of the folder where target trace will be written to.";
            return uiDiscoveryInfo;
        }

        public override ProcessResultWrapper AddContent(CrawlItemData[] crawlItemDatas, int maxTextSize, ref StringBuilder trace)
        {
            // Each item becomes one Add event holding its internal id, its content cast to string,
            // and one TraceProperty per metadata entry.
            crawlItemDatas
                .Select(cid => new TraceEvent
                {
                    Type = TraceEventType.Add,
                    Id = cid.InternalId,
                    Content = (string)cid.Content,
                    Properties = cid.metadata.ToList().Select(p => new TraceProperty
                    {
                        Name = p.DisplayName,
                        Type = (TracePropertyType)(int)p.dataType,
                        Value = PropertyValueToString(p.dataValue)
                    })
                    .ToList()
                })
                .ForEach(ev => AddTraceEvent(ev));

            // Each input item gets one result whose remoteID is its internal id, so the result
            // count equals the batch size.
            return new ProcessResultWrapper
            {
                pr = crawlItemDatas
                .Select(cid => new ProcessResult
                {
                    remoteID = cid.InternalId.Id
                })
                .ToArray()
            };
        }


        public override ProcessResultWrapper DeleteContent(CrawlItem[] crawlItems, ref StringBuilder trace)
        {
            crawlItems
                .Select(ci => new TraceEvent
                {
                    Type = TraceEventType.Delete,
                    Id = new CrawlItemId(ci.remoteid, ci.subid, ci.folderid, ci.foldersubid)
                })
                .ForEach(ev => AddTraceEvent(ev));

            // Produces one empty result per deleted item, and no remoteID is set on any of them.
            return new ProcessResultWrapper
            {
                pr = crawlItems
                .Select(cid => new ProcessResult
                {
                })
                .ToArray()
            };
        }

        /// <summary>
        /// A null value gives "&lt;null&gt;", a string is returned as is, and any other enumerable
        /// is flattened, so ["b", "a"] becomes "a,b".
        /// </summary>
        private string PropertyValueToString(object metadataValue)
        {
            if (metadataValue == null)
                return "<null>";

            // Strings are checked before IEnumerable because a string is itself enumerable and
            // would otherwise be split into characters.
            if (metadataValue is string)
                return metadataValue as string;

            if (metadataValue is IEnumerable)
            {
                var result = new List<string>();

                foreach (var item in metadataValue as IEnumerable)
                    result.Add(item?.ToString() ?? "<null>");

                // Sorting makes the text independent of the order in which a multi-value field
                // lists its values.
                result.Sort();

                return string.Join(",", result);
            }

            return metadataValue.ToString();
        }

        public override int FlushRemoteContent(ref StringBuilder trace)
        {
            return 0;
        }

        public override ProcessResultWrapper UpdateContent(CrawlItemData[] crawlItemDatas, int maxTextSize, ref StringBuilder trace)
        {
            crawlItemDatas
                .Select(cid => new TraceEvent
                {
                    Type = TraceEventType.Update,
                    Id = cid.InternalId,
                    Content = (string)cid.Content,
                    Properties = cid.metadata.ToList().Select(p => new TraceProperty
                    {
                        Name = p.DisplayName,
                        Type = (TracePropertyType)(int)p.dataType,
                        Value = PropertyValueToString(p.dataValue)
                    })
                    .ToList()
                })
                .ForEach(ev => AddTraceEvent(ev));

            return new ProcessResultWrapper
            {
                pr = crawlItemDatas
                .Select(cid => new ProcessResult
                {
                    remoteID = cid.InternalId.Id
                })
                .ToArray()
            };
        }

        private void AddTraceEvent(TraceEvent traceEvent)
        {
            var json = JsonConvert.SerializeObject(traceEvent);

            // The lock keeps the exists check and the append together for concurrent calls.
            lock (_outputPath)
            {
                // The first event creates the file without a leading comma and later ones are
                // prefixed, so three events give {...},{...},{...} with no enclosing brackets.
                if (File.Exists(_outputPath))
                    json = "," + json;

                File.AppendAllText(_outputPath, json);
            }
        }

        public enum TraceEventType
        {
            Add,
            Update,
            Delete
        }

        public enum TracePropertyType
        {
            STRING,
            BOOLEAN,
            NUMBER,
            INTEGER,
            DATE,
            TABLE
        }

        public class TraceProperty
        {
            public string Name { get; set; }
            public TracePropertyType Type { get; set; }
            public string Value { get; set; }
        }

        public class TraceEvent
        {
            public TraceEventType Type { get; set; }
            public CrawlItemId Id { get; set; }
            public string Content { get; set; }
            public List<TraceProperty> Properties { get; set; }
        }
    }
}

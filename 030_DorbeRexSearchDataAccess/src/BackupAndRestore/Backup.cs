/*
 * Holds one backup snapshot: a header, the general configuration and one nullable list per kind of
 * entity. Each of the five title maps builds a new Id-to-Title dictionary from its list on every
 * read. The list must already be set, because the null-forgiving operator only silences the
 * compiler. ToDictionary throws if two items share an Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorbeRex.Search.DataAccess.BackupAndRestore
{
    internal class Backup
    {
        public BackupHeader? Header { get; set; }
        public ConfigurationItem? GenericConfiguration { get; set; }
        public List<DestinationItem>? Targets { get; set; }
        public List<ConnectionItem>? Connections { get; set; }
        public List<ContentItem>? ContentSources { get; set; }
        public List<ContentMetadataItem>? ContentSourceMetadataProperties { get; set; }
        public List<DsConnectionItem>? DatasetConnections { get; set; }
        public List<DsContentItem>? Datasets { get; set; }
        public List<DsMetadataItem>? DatasetMetadataProperties { get; set; }

        /// <summary>
        /// Example: Targets holding (Id 3, "A") and (Id 5, "B") gives {3: "A", 5: "B"}.
        /// BackupContractResolver reads these maps to write titles in place of ids.
        /// </summary>
        internal Dictionary<Int32, string> TargetTitlesByIds { get => Targets!.ToDictionary(item => item.Id, item => item.Title); }
        internal Dictionary<Int32, string> ConnectionTitlesByIds { get => Connections!.ToDictionary(item => item.Id, item => item.Title); }
        internal Dictionary<Int32, string> ContentSourceTitlesByIds { get => ContentSources!.ToDictionary(item => item.Id, item => item.Title); }
        internal Dictionary<Int32, string> DatasetConnectionTitlesByIds { get => DatasetConnections!.ToDictionary(item => item.Id, item => item.Title); }
        internal Dictionary<Int32, string> DatasetTitlesByIds { get => Datasets!.ToDictionary(item => item.Id, item => item.Title); }
    }
}

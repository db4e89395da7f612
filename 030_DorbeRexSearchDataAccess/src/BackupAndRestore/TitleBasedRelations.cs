/*
 * Groups integer indexes by title for six parent-child relations, for example connections by
 * master connection title and content sources by target title. Each key is a title and each value
 * a list of Int32 indexes. The setters are private, so callers fill the dictionaries in place.
 */
using System;
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess.BackupAndRestore
{
    internal class TitleBasedRelations
    {
        public Dictionary<string, List<Int32>> ConnectionIndexesByMasterConnectionTitle { get; private set; }
        public Dictionary<string, List<Int32>> ContentIndexesByConnectionTitle { get; private set; }
        public Dictionary<string, List<Int32>> ContentIndexesByTargetTitle { get; private set; }
        public Dictionary<string, List<Int32>> PropertyIndexesByContentSourceTitle { get; private set; }
        public Dictionary<string, List<Int32>> DatasetIndexesByDatasetConnectionTitle { get; private set; }
        public Dictionary<string, List<Int32>> PropertyIndexesByDatasetTitle { get; private set; }

        /// <summary>
        /// All six dictionaries start empty rather than null, so callers can add to them without
        /// null checks. Title keys use the default comparer, which is ordinal and case-sensitive.
        /// </summary>
        public TitleBasedRelations()
        {
            ConnectionIndexesByMasterConnectionTitle = new Dictionary<string, List<int>>();
            ContentIndexesByConnectionTitle = new Dictionary<string, List<int>>();
            ContentIndexesByTargetTitle = new Dictionary<string, List<int>>();
            PropertyIndexesByContentSourceTitle = new Dictionary<string, List<int>>();
            DatasetIndexesByDatasetConnectionTitle = new Dictionary<string, List<int>>();
            PropertyIndexesByDatasetTitle = new Dictionary<string, List<int>>();
        }
    }
}

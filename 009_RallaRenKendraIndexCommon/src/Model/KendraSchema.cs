/*
 * Describes an index's schema: its id, name, document and FAQ counts, and a map from field name to
 * metadata holding relevance tuning, search flags and data type. Only the constructors set
 * defaults, and nothing here checks the values.
 */
using System.Collections.Generic;

namespace RallaRen.KendraIndexCommon.Model
{
    public class KendraSchema
    {
        public KendraSchema()
        {
            Fields = new Dictionary<string, KendraMetadata>();
        }

        public string IndexId { get; set; }
        public string Name { get; set; }
        public int DocCount { get; set; }
        public int FaqCount { get; set; }
        /// <summary>
        /// Keyed by field name, so each name appears at most once.
        /// </summary>
        public Dictionary<string, KendraMetadata> Fields { get; set; }
    }

    public class KendraMetadata
    {
        public KendraMetadata()
        {
            // The search flags start as an object with every flag false, while Relevance stays
            // null until it is set.
            Search = new MetaDataSearch();
        }

        public KendraRelevance Relevance { get; set; }
        public MetaDataSearch Search { get; set; }
        public MetaDataType Type { get; set; }
    }

    public class KendraRelevance
    {
        public string Duration { get; set; }

        /// <summary>
        /// Indicates if the value temporal and decreases in value gradually.
        /// </summary>
        public bool Freshness { get; set; }

        public int Importance { get; set; }

        public RelevanceOrder RankOrder { get; set; }

        public Dictionary<string, int> ValueImportanceMap { get; set; }
    }

    public class MetaDataSearch
    {
        public bool Displayable { get; set; }

        public bool Facetable { get; set; }

        public bool Searchable { get; set; }

        public bool Sortable { get; set; }
    }

}

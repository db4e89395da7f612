/*
 * Holds one field's mapping within a named index as four plain strings, and renders them as a
 * single readable line.
 */
using System;

namespace RallaRen.ElasticSearch.Indexing.Models
{
    public class ElasticFieldMapping
    {
        public string IndexName { get; set; }
        public string FieldName { get; set; }
        public string MappingName { get; set; }
        public string MappingType { get; set; }

        public override string ToString()
        {
            // Null properties appear as empty text, and the returned string ends with a trailing
            // space.
            return String.Format("ElasticFieldMapping(IndexName:{0}; FieldName:{1}; MappingName:{2}; MappingType:{3};) ", IndexName, FieldName, MappingName, MappingType);
        }

    }
}

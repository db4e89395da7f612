/*
 * Holds the mapping of one field: index, type, field and mapping names, plus the mapping type and
 * term vector option. ToString lists the five string properties and leaves TermVector out.
 */
using RallaRen.Elasticsearch.Models.ElasticResponseModels;

namespace RallaRen.Elasticsearch.Models
{
    public class ElasticFieldMapping
    {


        public string IndexName { get; set; }

        public string TypeName { get; set; }

        public string FieldName { get; set; }

        public string MappingName { get; set; }

        public string MappingType { get; set; }

        public TermVectorOption TermVector { get; set; }

        public override string ToString()
        {
            return $"ElasticFieldMapping(IndexName:{IndexName}; TypeName:{TypeName}; FieldName:{FieldName}; MappingName:{MappingName}; MappingType:{MappingType};) ";
        }
    }
}

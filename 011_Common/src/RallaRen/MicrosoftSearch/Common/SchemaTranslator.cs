using System;
using System.Collections.Generic;
using System.Linq;
using RallaRen.MicrosoftSearch.Common.Models;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common;

namespace RallaRen.MicrosoftSearch.Common
{
    /// <summary>
    /// Turns content metadata fields into the search schema of a connection.
    /// </summary>
    public static class SchemaTranslator
    {
        /// <summary>
        /// Metadata data type (any case) to the schema's property type.
        /// </summary>
        public static readonly Dictionary<string, string> PropertyTypeMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Text", "String" },
            { "Integer", "Int64" },
            { "Numeric", "Double" },
            { "DateTime", "DateTime" },
            { "Boolean", "Boolean" }
        };

        /// <summary>
        /// One property per field; names lose "_" and "." as the service requires, multi-value
        /// fields get the collection type, and a semantic label set on the field is sent as its
        /// label.
        /// </summary>
        public static Schema TranslateToSearchSchema(MetadataField[] metadataFields)
        {
            return new Schema
            {
                Properties = metadataFields.Select(field => new SchemaProperty
                {
                    Name = field.Name.Replace("_", "").Replace(".", ""),
                    Type = PropertyTypeMappings[field.Type] + (field.IsMultiValue ? "Collection" : ""),
                    IsSearchable = field.IsSearchable,
                    IsRetrievable = field.IsRetrievable,
                    IsQueryable = field.IsSearchable || field.IsRefinable,
                    IsRefinable = field.IsRefinable,
                    IsExactMatchRequired = field.ExactMatch,
                    Labels = LabelsOf(field)
                }).ToList()
            };
        }

        private static List<string> LabelsOf(MetadataField field)
        {
            var label = (field.TargetSpecificParameters as MicrosoftSearchSpecificMetadataParameters)?.SemanticLabel;
            if (label == null)
                return null;

            // The service names labels in camel case, e.g. LastModifiedBy is "lastModifiedBy".
            var name = label.Value.ToString();
            return new List<string> { char.ToLowerInvariant(name[0]) + name.Substring(1) };
        }
    }
}

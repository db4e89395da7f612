using System;
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.DataAccess;

namespace RallaRen.MicrosoftSearch.Common
{
    /// <summary>
    /// Microsoft Search semantic labels: the platform fields that carry one of their own and the
    /// schema type (SchemaTranslator's names, without "Collection") each label expects.
    /// </summary>
    public static class SemanticLabelManager
    {
        private static readonly Dictionary<SemanticLabel, string> BuiltInLabels = new Dictionary<SemanticLabel, string>
        {
            { SemanticLabel.Title, "escbase_title" },
            { SemanticLabel.Url, "escbase_url" },
            { SemanticLabel.Authors, "escbase_author" },
            { SemanticLabel.FileExtension, "escbase_fileextension" },
            { SemanticLabel.LastModifiedDateTime, "escbase_lastupdateutc" }
        };

        public static SemanticLabel? GetBuiltInLabelForField(string fieldName)
        {
            var match = BuiltInLabels.FirstOrDefault(kvp => string.Equals(kvp.Value, fieldName, StringComparison.OrdinalIgnoreCase));
            return match.Value == null ? (SemanticLabel?)null : match.Key;
        }

        public static string GetLabelDataType(SemanticLabel label)
        {
            return label == SemanticLabel.CreatedDateTime || label == SemanticLabel.LastModifiedDateTime ? "DateTime" : "String";
        }

        public static IEnumerable<KeyValuePair<SemanticLabel, string>> GetPropertiesForBuiltInLabels()
        {
            return BuiltInLabels;
        }
    }
}

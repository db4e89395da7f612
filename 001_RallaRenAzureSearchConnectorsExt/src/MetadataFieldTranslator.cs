/*
 * Builds an Azure index field definition from a metadata field by copying its flags, deriving the
 * filter, facet and search settings, and defaulting the analyzer. Vector parameters are added only
 * when the field's Azure-specific parameters mark it as a vector field.
 */
using RallaRen.AzureSearch.Indexing;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common;

namespace RallaRen.AzureSearch.ConnectorsExtension
{
    public static class MetadataFieldTranslator
    {
        public static AzureIndexField Translate(MetadataField metadataField, string analyzerName)
        {
            // A field is filterable when it is refinable or exact-match, but facetable only when
            // it is refinable. It is searchable only if its type is "Text" in any letter case and
            // IsSearchable is set. A null or blank analyzer name falls back to "en.microsoft".
            var azureIndexField = new AzureIndexField()
            {
                IsActive = metadataField.IsActive,
                Name = metadataField.Name,
                Type = metadataField.Type,
                IsMultiValue = metadataField.IsMultiValue,
                Analyzer = string.IsNullOrWhiteSpace(analyzerName) ? "en.microsoft" : analyzerName,
                IsRetrievable = metadataField.IsRetrievable,
                IsFilterable = metadataField.IsRefinable || metadataField.ExactMatch,
                IsSortable = metadataField.IsSortable,
                IsFacetable = metadataField.IsRefinable,
                IsSearchable = (metadataField.Type.ToLowerInvariant() == "Text".ToLower() && metadataField.IsSearchable),
                FullTextIndex = metadataField.FullTextIndex
            };

            // This branch applies only when TargetSpecificParameters is an
            // AzureSearchSpecificMetadataParameters with IsVectorField true. Searchable is then
            // recomputed: a Numeric field keeps IsSearchable, and any other type, including Text,
            // becomes not searchable.
            if ((metadataField.TargetSpecificParameters as AzureSearchSpecificMetadataParameters) is {IsVectorField: true} azTargetSpecificParameters)
            {
                azureIndexField.IsSearchable = ((metadataField.Type.ToLowerInvariant() == "Numeric".ToLower()) ? metadataField.IsSearchable : false);
                azureIndexField.IsVectorField = true;
                azureIndexField.VectorParameters = new VectorParameters()
                {
                    Dimensions = azTargetSpecificParameters.Dimensions,
                    Algorithm = azTargetSpecificParameters.Algorithm,
                    FieldType = azTargetSpecificParameters.FieldType,
                    HasAdvancedSettings = azTargetSpecificParameters.EnableAdvancedSettings,
                    AdvancedSettings = azTargetSpecificParameters.AdvancedSettings
                };
            }
            else
            {
                // Fields that are not vectors always end with no vector parameters.
                azureIndexField.VectorParameters = null;
            }
            
            return azureIndexField;
        }
    }
}

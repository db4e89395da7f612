/*
 * Produces the metadata fields for a content item and converts them to MetadataField: the item's
 * mapped content metadata properties plus those of each dataset mapped to it. Only when that set
 * is empty are the built-in property definitions used instead. The DAL services come from the
 * factory passed in.
 */
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Toolkit.Common
{
    public static class MetadataConverter
    {
        /// <summary>
        /// A deferred LINQ query, so each enumeration builds new MetadataField objects from the
        /// built-in and content-specific definitions combined by Union.
        /// </summary>
        private static IEnumerable<MetadataField> DefaultMetadata = BuiltinProperties.PropertyDefinitions.Union(BuiltinProperties.ContentSpecificPropertyDefinitions).Select(prop =>
            new MetadataField
            {
                Name = prop.PrefixedName,
                Type = prop.TypeText,
                IsMultiValue = prop.IsMultiValue,
                IsActive = prop.IsActive,
                ExactMatch = prop.IsExactMatch,
                FullTextIndex = prop.IsFullTextIndex,
                IsRefinable = prop.IsRefinable,
                IsRetrievable = prop.IsRetrievable,
                IsSearchable = prop.IsSearchable,
            });

        public static MetadataField[] GetMetadataFields(IDalServiceFactory dalServiceFactory, ContentItem contentItem)
        {
            var contentMetadataService = dalServiceFactory.GetContentSourceMetadataPropertyService();
            // Metadata is looked up by MasterContentId when it has a value, otherwise by the
            // item's Id read through ItemBase.
            var mappedContentMetadataProperties = contentMetadataService.GetAllContentMetadataByContent(contentItem.MasterContentId ?? ((ItemBase)contentItem).Id).Select(x => (MetadataItem)x);
            if (contentItem.DatasetMappings != null && contentItem.DatasetMappings.Any())
            {
                var datasetMetadataService = dalServiceFactory.GetDatasetMetadataPropertyService();
                foreach (var dataset in contentItem.DatasetMappings)
                {
                    // Each dataset's properties are unioned into the same deferred sequence, which
                    // is evaluated once by ToList below.
                    mappedContentMetadataProperties = mappedContentMetadataProperties.Union(datasetMetadataService.GetAllMetadataByDatasetId(dataset.DatasetId));
                }
            }
            var metadataFields = mappedContentMetadataProperties.Select(prop => new MetadataField
            {
                Name = prop.Title,
                Type = prop.DataTypeString,
                IsMultiValue = prop.IsMultiValued,
                IsActive = prop.IsActive,
                IsRefinable = prop.IsRefinable,
                IsRetrievable = prop.IsRetrievable,
                IsSearchable = prop.IsSearchable,
                IsSortable = prop.IsSortable,
                FullTextIndex = prop.IsFullTextIndex,
                ExactMatch = prop.IsExactMatch,
                TargetSpecificParameters = prop.TargetSpecificParameters,
            }).ToList();

            if (!metadataFields.Any())
            {
                // addedMetadataNames is deferred over metadataFields, so each Contains call sees
                // the defaults added so far, and a default whose lowercased name already appeared
                // is skipped.
                var addedMetadataNames = metadataFields.Select(m => m.Name.ToLower());
                foreach (var defaultProperty in DefaultMetadata)
                    if (!addedMetadataNames.Contains(defaultProperty.Name.ToLower()))
                        metadataFields.Add(defaultProperty);
            }

            return metadataFields.ToArray();
        }
    }

    public class MetadataField
    {
        public string Name;
        public bool IsMultiValue;
        public string Type;
        public bool IsActive;
        public bool IsRetrievable;
        public bool IsRefinable;
        public bool IsSearchable;
        public bool FullTextIndex;
        public bool ExactMatch;
        public bool IsSortable;
        public SpecificParameters TargetSpecificParameters;
    }
}

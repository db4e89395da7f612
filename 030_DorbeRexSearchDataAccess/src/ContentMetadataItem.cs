/*
 * Describes a metadata property of a content source, built on MetadataItem. The constructor gives
 * it an empty ScriptableProperty value and sets its Type to ContentSource. GetMapper supplies a
 * ContentMetadataMapper for this item type. ComputedColumn derives a column name from the
 * calculation mode and ignores assignments.
 */
using DorbeRex.Search.DataAccess.DbImpl.Mappers;

namespace DorbeRex.Search.DataAccess
{
    public class ContentMetadataItem : MetadataItem
    {
        /// <summary>
        /// Overrides the base hook so this item type is mapped by ContentMetadataMapper.
        /// </summary>
        protected override IMapper<MetadataItem> GetMapper()
        {
            return new ContentMetadataMapper();
        }

        public ContentMetadataItem()
        {
            Value = new ScriptableProperty();

            Type = MetadataPropertyType.ContentSource;
        }

        public string EnrichmentPipelineColumn { get; set; }

        /// <summary>
        /// The Microsoft Search semantic label given to the property in its target settings, if any.
        /// </summary>
        public SemanticLabel? SemanticLabel => (TargetSpecificParameters as MicrosoftSearchSpecificMetadataParameters)?.SemanticLabel;

        public string MappedTypes { get; set; }
        public string DynamicProperty { get; set; }

        public string LinkedToProperty { get; set; }

        /// <summary>
        /// The getter chooses by mode: Template or Content returns Value.Column, EnrichmentPipeline
        /// returns EnrichmentPipelineColumn, Script returns the fixed text "Scripted value", and
        /// any other mode returns an empty string. Value is set in the constructor, so Value.Column
        /// does not throw on a new item. The empty setter accepts assignments but discards them.
        /// </summary>
        public string ComputedColumn
        {
            get =>
                ValueCalculationMode switch
                {
                    MetadataCalculationMode.Template => Value.Column,
                    MetadataCalculationMode.Content => Value.Column,
                    MetadataCalculationMode.EnrichmentPipeline => EnrichmentPipelineColumn,
                    MetadataCalculationMode.Script => "Scripted value",
                    _ => string.Empty
                };

            set
            {
            }
        }

        /// <summary>
        /// Text names for metadata content kinds; nothing in this class reads them.
        /// </summary>
        public static class MetadataContentType
        {
            public const string TextMetadata = "Text Metadata";
            public const string BooleanMetadata = "Boolean Metadata";
            public const string DateTimeMetadata = "DateTime Metadata";
            public const string IntegerMetadata = "Integer Metadata";
            public const string NumericMetadata = "Numeric Metadata";
        }
    }
}

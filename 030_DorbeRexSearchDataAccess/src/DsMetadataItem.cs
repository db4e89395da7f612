using DorbeRex.Search.DataAccess.DbImpl.Mappers;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Metadata property bound to a dataset; its extra settings travel in TypeSpecificData.
    /// </summary>
    public class DsMetadataItem : MetadataItem
    {
        protected override IMapper<MetadataItem> GetMapper()
        {
            return new DatasetMetadataMapper();
        }

        public DsMetadataItem()
        {
            Type = MetadataPropertyType.Dataset;
        }

        public int MaxRows { get; set; }

        public string Separator { get; set; }

        public bool IsSingleValued { get; set; }

        public string BooleanIndicators { get; set; }

        public bool ManagedProperty { get; set; }
    }
}

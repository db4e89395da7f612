/*
 * Maps the type-specific JSON of dataset metadata: the empty entity is a DsMetadataItem,
 * deserialization copies three fields from the parsed JSON, and serialization writes the whole
 * object.
 */
using DorbeRex.Search.DataAccess.DbImpl.Mappers;

namespace DorbeRex.Search.DataAccess.DbImpl.Mappers
{
    public class DatasetMetadataMapper : IMapper<MetadataItem>
    {
        public MetadataItem CreateEmptyEntity()
        {
            return new DsMetadataItem();
        }

        public void DeserializeTypeSpecificData(string typeSpecificData, MetadataItem baseDataObject)
        {
            var dsMetadataItem = (DsMetadataItem)baseDataObject;
            var item = DbHelper.DeserializeProperty<DsMetadataItem>(typeSpecificData);
            
            // Only these three fields come from the JSON. Every other field of the target keeps
            // the value it already had.
            dsMetadataItem.MaxRows = item.MaxRows;
            dsMetadataItem.Separator = item.Separator;
            dsMetadataItem.IsSingleValued = item.IsSingleValued;
        }

        public string SerializeTypeSpecificData(MetadataItem dataObject)
        {
            return DbHelper.SerializeProperty(dataObject);
        }
    }
}

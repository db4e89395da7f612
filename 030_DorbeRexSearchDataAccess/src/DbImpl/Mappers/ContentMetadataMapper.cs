/*
 * Maps the type-specific JSON of content metadata items. CreateEmptyEntity supplies a
 * ContentMetadataItem, deserialization copies four fields from the parsed JSON onto it, and
 * serialization writes the whole object.
 */
using DorbeRex.Search.DataAccess.DbImpl.Mappers;

namespace DorbeRex.Search.DataAccess.DbImpl.Mappers
{
  public class ContentMetadataMapper : IMapper<MetadataItem>
  {
    public MetadataItem CreateEmptyEntity()
    {
      return new ContentMetadataItem();
    }

    public void DeserializeTypeSpecificData(string typeSpecificData, MetadataItem baseDataObject)
    {
      // The cast expects the entity returned by CreateEmptyEntity. Any other MetadataItem subtype
      // throws InvalidCastException.
      var itemPropertyItem = (ContentMetadataItem)baseDataObject;
      var item = DbHelper.DeserializeProperty<ContentMetadataItem>(typeSpecificData);

      itemPropertyItem.EnrichmentPipelineColumn = item.EnrichmentPipelineColumn;
      itemPropertyItem.DynamicProperty = item.DynamicProperty;
      itemPropertyItem.MappedTypes = item.MappedTypes;
      itemPropertyItem.LinkedToProperty = item.LinkedToProperty;
    }

    public string SerializeTypeSpecificData(MetadataItem dataObject)
    {
      return DbHelper.SerializeProperty(dataObject);
    }
  }
}

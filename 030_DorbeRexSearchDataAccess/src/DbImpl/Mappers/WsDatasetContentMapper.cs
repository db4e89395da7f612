/*
 * Maps the type-specific JSON of web-service dataset content items. A new WsDatasetContentItem is
 * parsed from the text, and AutoMapper copies its members onto the entity from CreateEmptyEntity.
 * Serialization writes the whole item.
 */
using DorbeRex.Search.DataAccess.DbImpl.Mappers;
using AutoMapper;

namespace DorbeRex.Search.DataAccess.DbImpl.Mappers
{
  internal class WsDatasetContentMapper : IMapper<DsContentItem>
  {
    private readonly AutoMapper.IMapper _mapper;

    public WsDatasetContentMapper()
    {
      var mapperConfiguration = new MapperConfiguration(cfg =>
      {
        // A self-map built once per mapper. Ignoring Id leaves the target's Id as it was before
        // deserialization, whatever the JSON holds.
        cfg.CreateMap<WsDatasetContentItem, WsDatasetContentItem>()
            .ForMember(x => x.Id, opt => opt.Ignore());
      });

      _mapper = mapperConfiguration.CreateMapper();
    }

    public DsContentItem CreateEmptyEntity()
    {
      return new WsDatasetContentItem();
    }

    public void DeserializeTypeSpecificData(string typeSpecificData, DsContentItem baseDataObject)
    {
      WsDatasetContentItem wsDatasetContentItem = (WsDatasetContentItem)baseDataObject;
      WsDatasetContentItem deserializedContentItem = DbHelper.DeserializeProperty<WsDatasetContentItem>(typeSpecificData);

      _mapper.Map(deserializedContentItem, wsDatasetContentItem);
    }

    public string SerializeTypeSpecificData(DsContentItem dataObject)
    {
      return DbHelper.SerializeProperty(dataObject);
    }
  }
}

/*
 * Maps the type-specific JSON of web-service content items. Deserialization parses a new
 * WsContentItem and maps it onto the entity from CreateEmptyEntity with an AutoMapper self-map
 * that keeps the target's Id. Serialization writes only eight chosen members through an anonymous
 * object.
 */
using DorbeRex.Search.DataAccess.DbImpl.Mappers;
using AutoMapper;

namespace DorbeRex.Search.DataAccess.DbImpl.Mappers
{
  internal class WsContentMapper : IMapper<ContentItem>
  {
    private readonly AutoMapper.IMapper _mapper;

    public WsContentMapper()
    {
      var mapperConfiguration = new MapperConfiguration(cfg =>
      {
        cfg.CreateMap<WsContentItem, WsContentItem>()
            .ForMember(x => x.Id, opt => opt.Ignore());
      });

      _mapper = mapperConfiguration.CreateMapper();
    }

    public ContentItem CreateEmptyEntity()
    {
      return new WsContentItem();
    }

    public void DeserializeTypeSpecificData(string typeSpecificData, ContentItem baseDataObject)
    {
      WsContentItem wsContentItem = (WsContentItem)baseDataObject;
      WsContentItem deserializedWsContentItem = DbHelper.DeserializeProperty<WsContentItem>(typeSpecificData);
 
      _mapper.Map(deserializedWsContentItem, wsContentItem);
    }

    public string SerializeTypeSpecificData(ContentItem dataObject)
    {
      WsContentItem wsConnectionItem = (WsContentItem)dataObject;
      // The text holds only TypesXml, PermitOwnerAccessOnly, the four filter settings,
      // CustomParameterValues and PipelineServiceAuthInfo. This method does not write other
      // WsContentItem members, and the anonymous object's member names come from those properties.
      return DbHelper.SerializeProperty(new
      {
        wsConnectionItem.TypesXml,
        wsConnectionItem.PermitOwnerAccessOnly,
        wsConnectionItem.DatastoresFilterType,
        wsConnectionItem.DatastoresFilterValue,
        wsConnectionItem.ContentTypesFilterType,
        wsConnectionItem.ContentTypesFilterValue,
        wsConnectionItem.CustomParameterValues,
        dataObject.PipelineServiceAuthInfo
      });
    }
  }
}

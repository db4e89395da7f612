/*
 * Handles the type-specific JSON of SQL dataset content items. The constructor configures one
 * AutoMapper self-map. Deserialization parses a new SqlDatasetContentItem and maps it onto the
 * entity from CreateEmptyEntity. Serialization writes the whole item.
 */
using AutoMapper;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;

namespace DorbeRex.Search.DataAccess.DbImpl.Mappers
{
  internal class SqlDatasetContentMapper : IMapper<DsContentItem>
  {
    private readonly AutoMapper.IMapper _mapper;

    public SqlDatasetContentMapper()
    {
      var mapperConfiguration = new MapperConfiguration(cfg =>
      {
        cfg.CreateMap<SqlDatasetContentItem, SqlDatasetContentItem>()
            .ForMember(x => x.Id, opt => opt.Ignore());
      });

      _mapper = mapperConfiguration.CreateMapper();
    }

    public DsContentItem CreateEmptyEntity()
    {
      return new SqlDatasetContentItem();
    }

    public void DeserializeTypeSpecificData(string typeSpecificData, DsContentItem baseDataObject)
    {
      SqlDatasetContentItem sqlDatasetContentItem = (SqlDatasetContentItem)baseDataObject;
      SqlDatasetContentItem deserializedContentItem = DbHelper.DeserializeProperty<SqlDatasetContentItem>(typeSpecificData);

      // Mapping into the existing instance keeps its Id, which the map ignores, and overwrites
      // every other mapped member.
      _mapper.Map(deserializedContentItem, sqlDatasetContentItem);
    }

    public string SerializeTypeSpecificData(DsContentItem dataObject)
    {
      return DbHelper.SerializeProperty(dataObject);
    }
  }
}

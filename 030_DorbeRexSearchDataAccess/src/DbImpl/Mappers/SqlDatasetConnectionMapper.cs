/*
 * Handles the type-specific JSON of SQL dataset connections. It parses the text into a new
 * SqlDatasetConnectionItem and lets AutoMapper copy the mapped members onto the entity from
 * CreateEmptyEntity, with no hand-written field list. Serialization writes the whole item.
 */
using AutoMapper;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;

namespace DorbeRex.Search.DataAccess.DbImpl.Mappers
{
  internal class SqlDatasetConnectionMapper : IMapper<DsConnectionItem>
  {
    private readonly AutoMapper.IMapper _mapper;

    public SqlDatasetConnectionMapper()
    {
      var mapperConfiguration = new MapperConfiguration(cfg =>
      {
        // A self-map that ignores Id, so the target keeps the Id it already has whatever the JSON
        // contains. The mapper is built once per instance.
        cfg.CreateMap<SqlDatasetConnectionItem, SqlDatasetConnectionItem>()
            .ForMember(x => x.Id, opt => opt.Ignore());
      });

      _mapper = mapperConfiguration.CreateMapper();
    }

    public DsConnectionItem CreateEmptyEntity()
    {
      return new SqlDatasetConnectionItem();
    }

    public void DeserializeTypeSpecificData(string typeSpecificData, DsConnectionItem baseDataObject)
    {
      SqlDatasetConnectionItem sqlDatasetConnectionItem = (SqlDatasetConnectionItem)baseDataObject;
      SqlDatasetConnectionItem deserializedConnectionItem = DbHelper.DeserializeProperty<SqlDatasetConnectionItem>(typeSpecificData);

      _mapper.Map(deserializedConnectionItem, sqlDatasetConnectionItem);
    }

    public string SerializeTypeSpecificData(DsConnectionItem dataObject)
    {
      return DbHelper.SerializeProperty(dataObject);
    }
  }
}

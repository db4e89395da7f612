/*
 * Maps web-service connection items to and from their type-specific JSON. Deserialization parses
 * the text into a new WsConnectionItem and copies it onto the entity from CreateEmptyEntity
 * through an AutoMapper self-map that keeps the target's Id. It then fills fixed legacy value
 * properties from the CustomParameterValues dictionary. That step must run after the map, because
 * it reads the dictionary the map has just copied. Serialization writes the whole item.
 */
using System;
using AutoMapper;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;
using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.DataAccess.DbImpl.Mappers
{
  internal class WsConnectionMapper : IMapper<ConnectionItem>
  {
    /// <summary>
    /// Built once in the constructor and reused for every deserialization.
    /// </summary>
    private readonly AutoMapper.IMapper _mapper;

    public WsConnectionMapper()
    {
      var mapperConfiguration = new MapperConfiguration(cfg =>
      {
        cfg.CreateMap<WsConnectionItem, WsConnectionItem>()
            .ForMember(x => x.Id, opt => opt.Ignore());
      });

      _mapper = mapperConfiguration.CreateMapper();
    }

    public ConnectionItem CreateEmptyEntity()
    {
      return new WsConnectionItem();
    }

    public void DeserializeTypeSpecificData(string typeSpecificData, ConnectionItem baseDataObject)
    {
      WsConnectionItem wsConnectionItem = (WsConnectionItem)baseDataObject;
      WsConnectionItem deserializedConnectionItem = DbHelper.DeserializeProperty<WsConnectionItem>(typeSpecificData);

      _mapper.Map(deserializedConnectionItem, wsConnectionItem);

      FillLegacyCustomParameterValues(wsConnectionItem);
    }

    public string SerializeTypeSpecificData(ConnectionItem dataObject)
    {
      return DbHelper.SerializeProperty(dataObject);
    }

    /// <summary>
    /// Fills fifteen legacy slots: four text, four check box and four drop-down values from the
    /// Parameters category, plus three text filters from CalsavelBilling. Any slot whose key is
    /// absent is set to null for strings or false for booleans, overwriting what was there.
    /// </summary>
    private void FillLegacyCustomParameterValues(WsConnectionItem connection)
    {
      connection.WSConnParamValue = GetCustomParameterValue<string>(connection, CustomParamCategory.Parameters, "TextBox", 1);
      connection.WSConnParamValue2 = GetCustomParameterValue<string>(connection, CustomParamCategory.Parameters, "TextBox", 2);
      connection.WSConnParamValue3 = GetCustomParameterValue<string>(connection, CustomParamCategory.Parameters, "TextBox", 3);
      connection.WSConnParamValue4 = GetCustomParameterValue<string>(connection, CustomParamCategory.Parameters, "TextBox", 4);

      connection.WSConnBoolParamValue = GetCustomParameterValue<bool>(connection, CustomParamCategory.Parameters, "CheckBox", 1);
      connection.WSConnBoolParamValue2 = GetCustomParameterValue<bool>(connection, CustomParamCategory.Parameters, "CheckBox", 2);
      connection.WSConnBoolParamValue3 = GetCustomParameterValue<bool>(connection, CustomParamCategory.Parameters, "CheckBox", 3);
      connection.WSConnBoolParamValue4 = GetCustomParameterValue<bool>(connection, CustomParamCategory.Parameters, "CheckBox", 4);
      
      connection.WSChoiceValue = GetCustomParameterValue<string>(connection, CustomParamCategory.Parameters, "DropDownList", 1);
      connection.WSChoiceValue2 = GetCustomParameterValue<string>(connection, CustomParamCategory.Parameters, "DropDownList", 2);
      connection.WSChoiceValue3 = GetCustomParameterValue<string>(connection, CustomParamCategory.Parameters, "DropDownList", 3);
      connection.WSChoiceValue4 = GetCustomParameterValue<string>(connection, CustomParamCategory.Parameters, "DropDownList", 4);

      connection.WSMBFilter1Value = GetCustomParameterValue<string>(connection, CustomParamCategory.CalsavelBilling, "TextBox", 1);
      connection.WSMBFilter2Value = GetCustomParameterValue<string>(connection, CustomParamCategory.CalsavelBilling, "TextBox", 2);
      connection.WSMBFilter3Value = GetCustomParameterValue<string>(connection, CustomParamCategory.CalsavelBilling, "TextBox", 3);
    }

    /// <summary>
    /// Example: Parameters, "CheckBox" and 2 give the key "Parameters-CheckBox-2". A stored "True"
    /// converts to true, while text that cannot convert throws FormatException. A null value gives
    /// null for string but throws for bool. CustomParameterValues must not be null here.
    /// </summary>
    private static T GetCustomParameterValue<T>(WsConnectionItem connection, CustomParamCategory category, string type, int index)
    {
        string key = CreateCustomParameterKey(category, type, index);

        return connection.CustomParameterValues.ContainsKey(key)
            ? (T)Convert.ChangeType(connection.CustomParameterValues[key], typeof(T))
            : default;
    }

    /// <summary>
    /// Enum ToString gives the member name, so keys follow Category-Type-Index, for example
    /// "CalsavelBilling-TextBox-3".
    /// </summary>
    private static string CreateCustomParameterKey(CustomParamCategory category, string type, int index)
    {
        return category.ToString() + "-" + type.ToString() + "-" + index.ToString();
    }
  }
}

/*
 * Maps web-service dataset connections to and from their type-specific JSON. Deserialization
 * copies nine fields by hand from a newly parsed WsDatasetConnectionItem onto the entity from
 * CreateEmptyEntity. It then derives twelve legacy value properties from CustomParameterValues.
 * The order matters, because that second step reads the dictionary just copied. Serialization
 * writes the whole item.
 */
using System;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;
using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.DataAccess.DbImpl.Mappers
{
  internal class WsDatasetConnectionMapper : IMapper<DsConnectionItem>
  {
      public DsConnectionItem CreateEmptyEntity()
      {
          return new WsDatasetConnectionItem();
      }

      public void DeserializeTypeSpecificData(string typeSpecificData, DsConnectionItem baseDataObject)
      {
          // The entity must be the WsDatasetConnectionItem that CreateEmptyEntity returns; other
          // subtypes throw InvalidCastException.
          WsDatasetConnectionItem wsDatasetConnectionItem = (WsDatasetConnectionItem)baseDataObject;
          WsDatasetConnectionItem deserializedConnectionItem = DbHelper.DeserializeProperty<WsDatasetConnectionItem>(typeSpecificData);

          // Fields not listed here, including the target's Id, keep their current values. The
          // legacy WS* value properties are overwritten later by FillLegacyCustomParameterValues.
          wsDatasetConnectionItem.DSConnectionConfiguration = deserializedConnectionItem.DSConnectionConfiguration;
          wsDatasetConnectionItem.WSPasswordValue = deserializedConnectionItem.WSPasswordValue;
          wsDatasetConnectionItem.WSLoginValue = deserializedConnectionItem.WSLoginValue;
          wsDatasetConnectionItem.WSServerValue = deserializedConnectionItem.WSServerValue;
          wsDatasetConnectionItem.CustomBool1 = deserializedConnectionItem.CustomBool1;
          wsDatasetConnectionItem.WsDiscoveryXml = deserializedConnectionItem.WsDiscoveryXml;
          wsDatasetConnectionItem.WSDataStoreValue = deserializedConnectionItem.WSDataStoreValue;
          wsDatasetConnectionItem.ServicePath = deserializedConnectionItem.ServicePath;
          // The dictionary reference is taken over from the parsed item, not copied. The parsed
          // item is not used afterwards.
          wsDatasetConnectionItem.CustomParameterValues = deserializedConnectionItem.CustomParameterValues;

          FillLegacyCustomParameterValues(wsDatasetConnectionItem);
      }

      /// <summary>
      /// Fills twelve slots from the Parameters category only: text, check box and drop-down values
      /// at indexes 1 to 4. Any slot missing from the dictionary becomes null or false.
      /// </summary>
      private void FillLegacyCustomParameterValues(WsDatasetConnectionItem connection)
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
      }

      private static T GetCustomParameterValue<T>(WsDatasetConnectionItem connection, CustomParamCategory category, string type, int index)
      {
          string key = CreateCustomParameterKey(category, type, index);

          // A null dictionary is treated like a missing key and yields default, so a connection
          // stored without custom parameters reads back with every legacy slot empty. Example:
          // "Parameters-TextBox-1" mapped to "abc" yields "abc" as a string. For bool, "false"
          // yields false and "abc" throws FormatException.
          return connection.CustomParameterValues != null && connection.CustomParameterValues.ContainsKey(key)
              ? (T)Convert.ChangeType(connection.CustomParameterValues?[key], typeof(T))
              : default;
      }

      /// <summary>
      /// Joins the enum member name, the type and the index with hyphens, for example
      /// "Parameters-DropDownList-4".
      /// </summary>
      private static string CreateCustomParameterKey(CustomParamCategory category, string type, int index)
      {
          return category.ToString() + "-" + type.ToString() + "-" + index.ToString();
      }

      public string SerializeTypeSpecificData(DsConnectionItem dataObject)
      {
          return DbHelper.SerializeProperty(dataObject);
      }
  }
}

/*
 * Sends a document's bytes to a Tika server's /rmeta/text endpoint and turns the JSON reply into a
 * TextExtractionResult. The definition-based Extract builds a case-insensitive template from the
 * processor's custom properties, calls the template-based Extract, then copies the matched
 * built-in and template values into ExtractedProperties by property id. ProcessTikaResults reads
 * metadata from the first element of the reply array but joins every element's content into Text.
 * Each reply key lands in one of three dictionaries: built-in dynamic properties, template
 * properties, or undefined ones kept as strings. A failure on one property is logged and added as
 * a warning, and the remaining properties are still processed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;

namespace RallaRen.TextExtraction
{
  public class TikaTextExtractor
  {
    #region Private Members

    /// <summary>
    /// Shape of one element of Tika's reply array: the text under X-TIKA:CONTENT, and every other
    /// key collected into Properties through JsonExtensionData.
    /// </summary>
    class TikaResult
    {
      [JsonProperty("X-TIKA:CONTENT")]
      public string Content { get; set; }

      [JsonExtensionData]
      public IDictionary<string, JToken> Properties { get; set; }
    }

    private static ILogger _logger = LogManager.GetLogger(typeof(TikaTextExtractor));
    /// <summary>
    /// Shared by every instance and call; per-call settings such as writeLimit go on each request
    /// message, not on this client's defaults.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient();
    private readonly string _baseUrl;
    private const string TIKAERRORMESSAGE = "Tika Text Extractor processing completed with exception.";

    /// <summary>
    /// Filled once by the constructor and only read afterwards; lookups ignore case.
    /// </summary>
    private readonly Dictionary<string, BuiltinProperties.PropertyDefinition> _dynamicPropertiesByName = new Dictionary<string, BuiltinProperties.PropertyDefinition>(StringComparer.OrdinalIgnoreCase);
    #endregion

    public TikaTextExtractor(string baseUrl)
    {
      // Without the trim, a base ending in '/' would produce a doubled slash before "rmeta/text".
      _baseUrl = baseUrl.TrimEnd('/');

      // Dictionary.Add throws on a duplicate key, so two definitions whose names differ only by
      // case make the constructor throw.
      foreach (var fp in BuiltinProperties.DynamicPropertyDefinitions)
        _dynamicPropertiesByName.Add(fp.Name, fp);
    }

    /// <summary>
    /// Extracts a content's metadata properties as the metadata processor defines them: the
    /// built-in document properties it names and its own columns, each by property id in
    /// ExtractedProperties.
    /// </summary>
    public TextExtractionResult Extract(ContentMetadataDefinition definition, byte[] content, int maxTextSize)
    {
      // Keys are the fixed form of property.Value so they match reply keys after FixPropertyName;
      // a later custom property with the same fixed name replaces the earlier entry.
      var template = new Dictionary<string, ContentMetadataItem>(StringComparer.OrdinalIgnoreCase);
      foreach (var property in definition.CustomProperties)
      {
        // An array type marks the item multi-valued and its element type picks the data type; for
        // example double[] gives Numeric with IsMultiValued true, while string, or any type not
        // listed, gives Text.
        var elementType = property.Type.IsArray ? property.Type.GetElementType() : property.Type;
        template[FixPropertyName(property.Value)] = new ContentMetadataItem
        {
          Property = property.Name,
          IsMultiValued = property.Type.IsArray,
          DataType = elementType == typeof(int) ? MetadataValueDataType.Integer
            : elementType == typeof(double) ? MetadataValueDataType.Numeric
            : elementType == typeof(DateTime) ? MetadataValueDataType.DateTime
            : elementType == typeof(bool) ? MetadataValueDataType.Boolean
            : MetadataValueDataType.Text
        };
      }

      // The template's Property is property.Name, so ManuallyDefinedProperties comes back already
      // keyed by property id.
      var result = Extract(template, content, maxTextSize);
      // Built-in names are matched ignoring case, as the definitions are ("[escbase_content_content_type]"
      // names Content_Type).
      foreach (var property in definition.PredefinedProperties.Values)
        foreach (var extracted in result.PredefinedProperties.Where(p => string.Equals(p.Key, property.Value, StringComparison.OrdinalIgnoreCase)))
          result.ExtractedProperties[property.Name] = extracted.Value.dataValue;
      // Custom values are written after the built-in ones, so when both use the same property id
      // the custom value is the one kept.
      foreach (var property in definition.CustomProperties)
        if (result.ManuallyDefinedProperties.TryGetValue(property.Name, out var value))
          result.ExtractedProperties[property.Name] = value;
      return result;
    }

    /// <summary>
    /// Blocks the calling thread until the reply is read, and throws ApplicationException when the
    /// status code is not a success.
    /// </summary>
    public TextExtractionResult Extract(
      Dictionary<string, ContentMetadataItem> propertiesByTemplate,
      byte[] content, int maxTextSize)
    {
      var httpRequest = new HttpRequestMessage(HttpMethod.Put,
        _baseUrl + "/rmeta/text");
      // Passes maxTextSize to Tika as its write limit; reaching it is detected later through the
      // write_limit_reached key and reported as Truncated.
      httpRequest.Headers.Add("writeLimit", maxTextSize.ToString());
      httpRequest.Content = new ByteArrayContent(content);

      // Task.Wait wraps any failure of the send in an AggregateException.
      var httpResult = _httpClient.SendAsync(httpRequest);
      httpResult.Wait();

      // The body is read before the status check so that an error reply can be written to the log.
      var replyContentResult = httpResult.Result.Content.ReadAsStringAsync();
      replyContentResult.Wait();

      // test for success
      if (!httpResult.Result.IsSuccessStatusCode)
      {
        _logger.Error($"HTTP Status code {(int) httpResult.Result.StatusCode} was received from " +
                      $"text extraction service. Received HTTP reponse:\r\n{replyContentResult.Result}");

        throw new ApplicationException($"HTTP Status code {(int) httpResult.Result.StatusCode} " +
                                       $"({httpResult.Result.StatusCode}) was received");
      }

      return ProcessTikaResults(replyContentResult.Result, propertiesByTemplate);
    }

    internal TextExtractionResult ProcessTikaResults(
      string tikaResponse,
      Dictionary<string, ContentMetadataItem> propertiesByTemplate)
    {
      var jsonSerializer = JsonSerializer.Create();
      var tikaResults = (TikaResult[])jsonSerializer.Deserialize(
        new StringReader(tikaResponse),
        typeof(TikaResult[]));

      var textExtractionResult = new TextExtractionResult();
      // Truncation and every property are taken from the first element only; the other elements
      // contribute text alone.
      ProcessExtractedProperties(tikaResults[0], textExtractionResult, propertiesByTemplate);
      // For example, elements with content "a" and "b" give "a\r\nb"; a null content joins as an
      // empty string.
      textExtractionResult.Text = String.Join("\r\n", tikaResults.Select(r => r.Content));
      return textExtractionResult;
    }

    private void ProcessExtractedProperties(
      TikaResult tikaResult, TextExtractionResult textExtractionResult,
      Dictionary<string, ContentMetadataItem> propertiesByTemplate)
    {
      // Determine if the content was truncated
      textExtractionResult.Truncated = tikaResult.Properties.Keys
        .Any(key => key.ToLower().Contains("write_limit_reached"));
      // When truncated, the first key containing "exception" in any case is reported; comparing
      // with the default pair tells whether one was found.
      if (textExtractionResult.Truncated)
      {
        var exception = tikaResult.Properties.FirstOrDefault(
          kvp => kvp.Key.IndexOf("exception", StringComparison.OrdinalIgnoreCase) != -1);
        if (!exception.Equals(default(KeyValuePair<string, JToken>)))
        {
          _logger.Warn(TIKAERRORMESSAGE + exception.Key + ": " + exception.Value);
          // The log gets the whole value, while the warning gets only its first non-empty line.
          var firstLine = exception.Value?.ToString()
            .Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0];
          ItemProcessingContext.AddWarning(
            Source.TextExtraction, TIKAERRORMESSAGE + " " + exception.Key + ": " + firstLine, "");
        }
      }

      foreach (var prop in tikaResult.Properties)
      {
        // Each property is handled on its own, so an exception here is caught below, recorded as a
        // warning, and the loop moves on.
        try
        {
          // Reply keys are matched by their fixed form, the same form used for the template's
          // keys.
          var propFixedName = FixPropertyName(prop.Key);

          // Look in the list of dynamic property names
          if (_dynamicPropertiesByName.TryGetValue(propFixedName, out var propDef))
          {
            // A property type outside the ten listed leaves type null, so type.Value throws and
            // the property is reported by the catch below.
            var isMulti = false;
            SPWMetaData.DataTypeEnum? type = null;
            if (propDef.Type == typeof(string)) type = SPWMetaData.DataTypeEnum.String;
            if (propDef.Type == typeof(int)) type = SPWMetaData.DataTypeEnum.Integer;
            if (propDef.Type == typeof(DateTime)) type = SPWMetaData.DataTypeEnum.DateTime;
            if (propDef.Type == typeof(double)) type = SPWMetaData.DataTypeEnum.Double;
            if (propDef.Type == typeof(bool)) type = SPWMetaData.DataTypeEnum.Boolean;
            if (propDef.Type == typeof(string[]))
            {
              type = SPWMetaData.DataTypeEnum.String;
              isMulti = true;
            }
            if (propDef.Type == typeof(int[]))
            {
              type = SPWMetaData.DataTypeEnum.Integer;
              isMulti = true;
            }
            if (propDef.Type == typeof(DateTime[]))
            {
              type = SPWMetaData.DataTypeEnum.DateTime;
              isMulti = true;
            }
            if (propDef.Type == typeof(double[]))
            {
              type = SPWMetaData.DataTypeEnum.Double;
              isMulti = true;
            }
            if (propDef.Type == typeof(bool[]))
            {
              type = SPWMetaData.DataTypeEnum.Boolean;
              isMulti = true;
            }

            // The first reply key with a given fixed name wins; for example "dc:creator" and
            // "meta:creator" both fix to "creator", and the later one is ignored.
            if (!textExtractionResult.PredefinedProperties.ContainsKey(propFixedName))
              textExtractionResult.PredefinedProperties.Add(propFixedName,
                new SPWMetaData(false, type.Value, GetValue(propDef.Type, prop.Key, prop.Value), propDef.PrefixedName, isMulti, false));
          }

          // Handle other 'known' fields
          else if (prop.Key.ToUpper() != "X-TIKA:CONTENT")
          {
            // Look if it matches a field defined in the template
            if (propertiesByTemplate.TryGetValue(propFixedName, out var templateProp))
            {
              // Unlike built-in properties, a later reply key with the same fixed name overwrites
              // the earlier template value.
              var objectType = GetPropertyType(templateProp.DataType, templateProp.IsMultiValued);
              if (!textExtractionResult.ManuallyDefinedProperties.ContainsKey(templateProp.Property))
                textExtractionResult.ManuallyDefinedProperties.Add(templateProp.Property,
                  GetValue(objectType, prop.Key, prop.Value));
              else
                textExtractionResult.ManuallyDefinedProperties[templateProp.Property] =
                  GetValue(objectType, prop.Key, prop.Value);
            }

            // Well, doesn't match any category we know about here ...
            else
            {
              // The first occurrence is kept; an empty array, a null value or an empty string adds
              // nothing.
              if (!textExtractionResult.UndefinedProperties.ContainsKey(propFixedName))
              {
                // For multi-value, set field as comma separated string
                if (prop.Value is JArray jsonArray)
                {
                  // Array values are flattened to a bracketed list, so ["x","y"] is stored as
                  // "[x,y]".
                  if (GetValue(typeof(string[]), prop.Key, prop.Value) is string[] arrayValue &&
                      arrayValue.Length > 0)
                    if (!textExtractionResult.UndefinedProperties.ContainsKey(propFixedName))
                      textExtractionResult.UndefinedProperties.Add(propFixedName,
                        "[" + String.Join(",", arrayValue) + "]");
                }
                else
                {
                  // A scalar token is read as a string; if the token is an array instead,
                  // GetSingleValue warns and keeps the first element.
                  var value = GetSingleValue<string>(prop.Key, prop.Value);
                  if (!String.IsNullOrEmpty(value))
                  {
                    if (!textExtractionResult.UndefinedProperties.ContainsKey(propFixedName))
                      textExtractionResult.UndefinedProperties.Add(propFixedName, value);
                  }
                }
              }
            }
          }
        }
        catch (Exception e)
        {
          // The warning message stays the same for every property, and the name and error go in
          // the detail.
          var message = "Failed to process a propertry received during text extraction";
          var detail = "Property name: '" + prop.Key + "', Error message: '" + e.Message + "'";
          _logger.Error(message + " (" + detail + ")", e);
          ItemProcessingContext.AddWarning(Source.TextExtraction, message, detail);
        }
      }
    }

    /// <summary>
    /// Dispatches on Type.Name, where typeof(int[]).Name is "Int32[]"; any other type gives null.
    /// </summary>
    private object GetValue(Type type, string name, JToken value)
    {
      switch (type.Name)
      {
        case nameof(String):
          return GetSingleValue<string>(name, value);
        case nameof(String) + "[]":
          return GetMultiValue<string>(value);
        case nameof(Int32):
          return GetSingleValue<int>(name, value);
        case nameof(Int32) + "[]":
          return GetMultiValue<int>(value);
        case nameof(Double):
          return GetSingleValue<double>(name, value);
        case nameof(Double) + "[]":
          return GetMultiValue<double>(value);
        case nameof(DateTime):
          return GetSingleValue<DateTime>(name, value);
        case nameof(DateTime) + "[]":
          return GetMultiValue<DateTime>(value);
        case nameof(Boolean):
          return GetSingleValue<bool>(name, value);
        case nameof(Boolean) + "[]":
          return GetMultiValue<bool>(value);
        default:
          return null;
      }
    }

    /// <summary>
    /// A single-valued property that arrives as an array produces a warning listing all its values
    /// and yields the first one; an empty array makes First throw, and the caller's catch reports
    /// it.
    /// </summary>
    private T GetSingleValue<T>(string name, JToken value)
    {
      if (value.Type == JTokenType.Array)
      {
        var array = (JArray)value;
        ItemProcessingContext.AddWarning(Source.TextExtraction,
          "Multiple values received for a single value property",
          "Property name: '" + name + "', Values: " +
          String.Join(",", array.Select(token => $"'{token.Value<T>()}'")));

        return array.First().Value<T>();
      }
      else
        return value.Value<T>();
    }

    /// <summary>
    /// A scalar token is wrapped so that the result is always an array, for example 5 becomes { 5
    /// }.
    /// </summary>
    private T[] GetMultiValue<T>(JToken value)
    {
      if (value.Type == JTokenType.Array)
      {
        var array = (JArray)value;
        return array.Select(token => token.Value<T>()).ToArray();
      }
      else
        return new[] { value.Value<T>() };
    }

    /// <summary>
    /// Examples: "Content-Type" gives "Content_Type", "dc:creator" gives "creator", and "a:b:c"
    /// gives "c"; dashes are replaced before the prefix is dropped.
    /// </summary>
    private string FixPropertyName(string propertyName)
    {
      var fix = propertyName.Replace('-', '_');
      if (fix.Contains(':'))
        fix = fix.Split(':').Last();

      return fix;
    }

    /// <summary>
    /// Reverses the type-to-data-type mapping in the definition-based Extract; an unknown value
    /// throws, and ProcessExtractedProperties reports that as a warning for the property.
    /// </summary>
    private Type GetPropertyType(MetadataValueDataType metadataValueDataType, bool isMultiValue)
    {
      switch (metadataValueDataType)
      {
        case MetadataValueDataType.Integer:
          return isMultiValue ? typeof(int[]) : typeof(int);
        case MetadataValueDataType.DateTime:
          return isMultiValue ? typeof(DateTime[]) : typeof(DateTime);
        case MetadataValueDataType.Boolean:
          return isMultiValue ? typeof(Boolean[]) : typeof(Boolean);
        case MetadataValueDataType.Text:
          return isMultiValue ? typeof(string[]) : typeof(string);
        case MetadataValueDataType.Numeric:
          return isMultiValue ? typeof(double[]) : typeof(double);
        default:
          throw new ApplicationException("Unknown Property Type");
      }
    }
  }
}

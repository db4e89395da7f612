using System;
using System.Collections.Generic;
using DorbeRex.Search.Common;

namespace RallaRen.TextExtraction
{
  /// <summary>
  /// Holds the outcome of one extraction. The three property dictionaries are created empty, so
  /// callers can read them without a null check.
  /// </summary>
  public class TextExtractionResult
  {
    public TextExtractionResult()
    {
      PredefinedProperties = new Dictionary<string, SPWMetaData>();
      ManuallyDefinedProperties = new Dictionary<string, object>();
      UndefinedProperties = new Dictionary<string, string>();
      ExtractedProperties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }
    public string Text { get; set; }
    public Dictionary<string, SPWMetaData> PredefinedProperties { get; internal set; }
    public Dictionary<string, object> ManuallyDefinedProperties { get; internal set; }
    public Dictionary<string, string> UndefinedProperties { get; internal set; }
    public bool Truncated { get; set; }

    /// <summary>
    /// The values a content's extracted metadata properties take, by property id.
    /// </summary>
    public Dictionary<string, object> ExtractedProperties { get; internal set; }

    /// <summary>
    /// Every property the extraction returned: the built-in and other ones by their name in the
    /// document, the template's by property id.
    /// </summary>
    public Dictionary<string, object> AllProperties
    {
      get
      {
        var all = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in PredefinedProperties) all[kvp.Key] = kvp.Value.dataValue;
        foreach (var kvp in UndefinedProperties) all[kvp.Key] = kvp.Value;
        foreach (var kvp in ManuallyDefinedProperties) all[kvp.Key] = kvp.Value;
        return all;
      }
    }
  }
}

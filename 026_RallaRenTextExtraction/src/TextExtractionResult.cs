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
    }
    public string Text { get; set; }
    public Dictionary<string, SPWMetaData> PredefinedProperties { get; internal set; }
    public Dictionary<string, object> ManuallyDefinedProperties { get; internal set; }
    public Dictionary<string, string> UndefinedProperties { get; internal set; }
    public bool Truncated { get; set; }
  }
}

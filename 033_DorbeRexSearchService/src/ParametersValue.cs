using System;
using System.Collections.Generic;
using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.Service
{
  /// <summary>
  /// This object is used to store arrays for connector's custom parameters by type
  /// </summary>
  [Serializable]
  public class ParametersValue
  {
    /// <summary>
    /// Custom parameter pairs for a connector.
    /// </summary>
    public List<CustomPair> Values { get; set; }
  }
}

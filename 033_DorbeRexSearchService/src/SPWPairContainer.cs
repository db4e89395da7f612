namespace DorbeRex.Search.Service
{
  /// <summary>
  /// The serialized list of key/value pairs a connection stores for its per-datastore titles.
  /// </summary>
  public class SPWPairContainer
  {
    public SPWPair[] pairs;
  }

  public class SPWPair
  {
    public string key;
    public string value;
  }
}

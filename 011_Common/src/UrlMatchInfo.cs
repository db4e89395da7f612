/*
 * URL rule for item resolution: the default pattern captures itemid from a query string, so
 * "?a=1&itemid=abc123" yields "abc123".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

public class UrlMatchInfo
{
    [JsonProperty("@odata.type")]
    public string OdataType { get; set; } = "#microsoft.graph.externalConnectors.urlMatchInfo";
    [JsonProperty("baseUrls")]
    public List<string> BaseUrls { get; set; } = new List<string>();
    [JsonProperty("urlPattern")]
    public string UrlPattern { get; set; } = @"(?:\?|&)(?:.*&)?itemid=(?<itemid>[a-zA-Z0-9]+)(?:&|$)";
}

/*
 * JSON model of one Graph item-ID resolver: a URL match rule plus defaults, where the ItemId
 * placeholder names the capture group in UrlMatchInfo's default pattern.
 */
using Newtonsoft.Json;

namespace RallaRen.MicrosoftSearch.Common
{
    public class ItemIdResolver
    {
        [JsonProperty("urlMatchInfo")]
        public UrlMatchInfo UrlMatchInfo { get; set; }
        [JsonProperty("@odata.type")]
        public string OdataType { get; set; } = "#microsoft.graph.externalConnectors.itemIdResolver";
        [JsonProperty("itemId")]
        public string ItemId { get; set; } = "{itemid}";
        [JsonProperty("priority")]
        public int Priority { get; set; } = 1;
    }
}

/*
 * JSON model for a Microsoft Graph external connection's activity settings; Newtonsoft leaves the
 * resolver list out of the output when it is null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace RallaRen.MicrosoftSearch.Common
{
    public class ActivitySettings
    {
        [JsonProperty("urlToItemResolvers", NullValueHandling = NullValueHandling.Ignore)]
        public List<ItemIdResolver> UrlToItemResolvers { get; set; }
        [JsonProperty("@odata.type")]
        public string OdataType { get; set; } = "#microsoft.graph.externalConnectors.activitySettings";
    }
}

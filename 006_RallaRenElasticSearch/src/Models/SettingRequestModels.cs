/*
 * Models an index-settings update body: a settings object whose index member is a free-form map,
 * so any setting name and value can be sent.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RallaRen.Elasticsearch.Models
{
    public class ElasticPutSettingRequest
    {
        /// <summary>
        /// Setting request.
        /// </summary>
        [DataMember(Name="settings")]
        public SettingProperties Settings { get; set; }
    }

    public class SettingProperties
    {
        [DataMember(Name = "index")]
        public Dictionary<string, object> Index { get; set; }
    }
}

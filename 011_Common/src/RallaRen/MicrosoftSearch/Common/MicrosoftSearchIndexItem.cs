/*
 * Describes one item pushed to a Microsoft Search external connection, serialized by Newtonsoft
 * under Graph's JSON field names; optional fields are dropped from the output when null.
 */
using RallaRen.MicrosoftSearch.Common.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace RallaRen.MicrosoftSearch.Common
{
    public class MicrosoftSearchIndexItem
    {
        /// <summary>
        /// Acl and Content have no NullValueHandling, so a null value is written as an explicit
        /// JSON null instead of being left out.
        /// </summary>
        [JsonProperty("acl")]
        public Acl[] Acl { get; set; }
        [JsonProperty("content")]
        public ExternalItemContent Content { get; set; }
        /// <summary>
        /// Keys become JSON property names and each value is serialized by its runtime type; the
        /// whole object is left out when null.
        /// </summary>
        [JsonProperty("properties", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, object> Properties { get; set; }
        /// <summary>
        /// Nullable so an unset timestamp is left out of the JSON instead of being written as
        /// DateTimeOffset.MinValue.
        /// </summary>
        [JsonProperty("createdDateTime", NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? CreatedDateTime { get; set; }
        [JsonProperty("modifiedDateTime", NullValueHandling = NullValueHandling.Ignore)]
        public DateTimeOffset? ModifiedDateTime { get; set; }
        [JsonProperty("createdBy", NullValueHandling = NullValueHandling.Ignore)]
        public string CreatedBy { get; set; }
        [JsonProperty("lastModifiedBy", NullValueHandling = NullValueHandling.Ignore)]
        public string LastModifiedBy { get; set; }
        [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
        public string Title { get; set; }
        [JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)]
        public string Url { get; set; }
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }
        [JsonProperty("extension", NullValueHandling = NullValueHandling.Ignore)]
        public string Extension { get; set; }
        /// <summary>
        /// Nullable for the same reason: zero is a real size, so only null leaves the field out.
        /// </summary>
        [JsonProperty("size", NullValueHandling = NullValueHandling.Ignore)]
        public long? Size { get; set; }
    }
}

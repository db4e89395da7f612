/*
 * Describes content metadata as predefined properties looked up by key and an ordered list of
 * custom properties, each with a name, a runtime Type and a string value.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace RallaRen.TextExtraction
{
    public class ContentMetadataDefinition
    {
        public Dictionary<string, ContentMetadataProperty> PredefinedProperties { get; set; }
        public List<ContentMetadataProperty> CustomProperties { get; set; }

        public ContentMetadataDefinition()
        {
            // Keys compare case-insensitively, so "Title" and "title" refer to the same entry, and
            // adding both throws.
            PredefinedProperties = new Dictionary<string, ContentMetadataProperty>(StringComparer.OrdinalIgnoreCase);
            CustomProperties = new List<ContentMetadataProperty>();
        }
    }

    public class ContentMetadataProperty
    {
        public string Name { get; set; }
        public Type Type { get; set; }
        /// <summary>
        /// Kept as text whatever the Type.
        /// </summary>
        public string Value { get; set; }
    }
}

/*
 * Copies a field's advanced-settings JSON into a mapping dictionary, but only when that JSON
 * parses as an object.
 */
using System;
using System.Collections.Generic;
using DorbeRex.Search.Logging;
using Newtonsoft.Json.Linq;

namespace RallaRen.ElasticSearch.ConnectorsExtension
{
    public static class ElasticOpensearchCommon
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ElasticOpensearchCommon));

        /// <summary>
        /// On success the parsed JObject is stored under key, replacing any earlier entry. On
        /// invalid JSON the helper returns an empty dictionary, TryGetValue fails and
        /// rawJsonMappings is left untouched.
        /// </summary>
        public static void SetFieldMappingIfAvailable(string advancedSettings, string key, Dictionary<string, object> rawJsonMappings)
        {
            var fieldMappings = ParseAdvancedSettings(advancedSettings, key);
            if (fieldMappings != null && fieldMappings.TryGetValue(key, out var mapping))
            {
                rawJsonMappings[key] = mapping;
            }
        }
        
        /// <summary>
        /// Validates and parses advanced settings JSON.
        /// </summary>
        private static Dictionary<string, object> ParseAdvancedSettings(string advancedSettings, string fieldName)
        {
            var fieldMappings = new Dictionary<string, object>();

            try
            {
                // JObject.Parse throws a JsonException subtype both for malformed text and for
                // valid JSON that is not an object, such as an array, so both cases end in the
                // catch below.
                var jObject = JObject.Parse(advancedSettings); // Single call to parse JSON and validate
                fieldMappings[fieldName] = jObject;       
            }
            catch (Newtonsoft.Json.JsonException jsonEx)
            {
                _logger.Error($"Invalid JSON for field '{fieldName}': {jsonEx.Message}");
            }
            
            return fieldMappings;
        }
    }
}

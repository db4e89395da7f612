/*
 * Adds a JToken extension that treats a null reference, a JSON null or undefined token, an empty
 * array or object, and an empty string as empty.
 */
using System;
using Newtonsoft.Json.Linq;

namespace RallaRen.SolrIndexCommon.Utilities
{
    public static class Extensions
    {
        public static bool IsNullOrEmpty(this JToken jToken)
        {
            // Whitespace-only strings, zero and false still count as non-empty.
            return (jToken == null) ||
                   (jToken.Type == JTokenType.Array && !jToken.HasValues) ||
                   (jToken.Type == JTokenType.Object && !jToken.HasValues) ||
                   (jToken.Type == JTokenType.String && jToken.ToString() == String.Empty) ||
                   (jToken.Type == JTokenType.Null) ||
                   (jToken.Type == JTokenType.Undefined);
        }
    }
}

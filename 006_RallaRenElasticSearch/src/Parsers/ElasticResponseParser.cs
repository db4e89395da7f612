/*
 * Reads the major Elasticsearch version from the JSON of a version response, taken from "version"
 * then "number". Only the first character of that number is inspected, and a missing or empty
 * number yields ElasticVersion.Auto.
 */
using RallaRen.Elasticsearch.Helpers;
using RallaRen.Elasticsearch.Models;

namespace RallaRen.Elasticsearch.Parsers
{
    public static class ElasticResponseParser
    {
        public static ElasticVersion GetElasticVersion(string rawVersionResponse)
        {
            var version = ElasticVersion.Auto;

            dynamic responseJson = SerializationHelper.Deserialize<object>(rawVersionResponse);
            var versionNumber = responseJson["version"]["number"] as string;

            if (string.IsNullOrEmpty(versionNumber))
            {
                return version;
            }

            // "5.6.0" gives V5 and "7.10.2" gives V7; every other leading character also gives V7,
            // so "8.1.0" and "10.0.0" (read as "1") both map to V7.
            switch (versionNumber.Substring(0, 1))
            {
                case "5":
                    version = ElasticVersion.V5;
                    break;
                case "7":
                    version = ElasticVersion.V7;
                    break;
                default:
                    version = ElasticVersion.V7;
                    break;
            }

            return version;
        }
    }
}

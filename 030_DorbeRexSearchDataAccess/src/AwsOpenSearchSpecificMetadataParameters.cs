/*
 * Adds an engine type string to the shared vector and advanced settings for metadata fields.
 */
using Newtonsoft.Json;
using Polly;
using DorbeRex.Search.DataAccess;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.DataAccess
{
    public class AwsOpenSearchSpecificMetadataParameters : SharedSearchEngineMetadataParameters
    {
        public string EngineType { get; set; }
    }
}

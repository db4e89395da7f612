/*
 * Extends the shared vector settings with a similarity name and semantic text options: a flag, an
 * inference id, and advanced settings kept as a string alongside their enable flag.
 */
using Newtonsoft.Json;
using Polly;
using DorbeRex.Search.DataAccess;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.DataAccess
{
    public class ElasticSearchSpecificMetadataParameters : SharedSearchEngineMetadataParameters
    {
        public string Similarity { get; set; }
        public bool IsSemanticTextField { get; set; }
        public string InferenceId { get; set; }
        public bool EnableSemanticAdvancedSettings { get; set; }
        public string SemanticAdvancedSettings { get; set; }
    }
}

/*
 * Holds an optional semantic label for a metadata field. Null means no label is set.
 */
using Newtonsoft.Json;
using Polly;
using DorbeRex.Search.DataAccess;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.DataAccess
{
    public class MicrosoftSearchSpecificMetadataParameters : SpecificParameters
    {
        public SemanticLabel? SemanticLabel { get; set; }
    }
}

/*
 * OpenSearch content parameters that add nothing to SpecificParameters and override no validation.
 */
namespace DorbeRex.Search.DataAccess
{
    public class OpenSearchSpecificContentParameters : SpecificParameters
    {
        public OpenSearchSpecificContentParameters() : base()
        {
        }
    }
}

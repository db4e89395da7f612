/*
 * Azure-specific content parameters holding one batch size, which Validate checks.
 */
using System;

namespace DorbeRex.Search.DataAccess
{
    public class AzureSearchSpecificContentParameters : SpecificParameters
    {
        
        public int AzureIndexingBatchSize { get; set; }

        public override void Validate(SpecificParameters original)
        {
            // Bounds are inclusive, so 1 and 1000 pass while 0 or 1001 throw; the original
            // argument is not consulted.
            if (AzureIndexingBatchSize < 1 || AzureIndexingBatchSize > 1000)
                throw new ApplicationException("Indexing batch size must be between 1 and 1000.");
        }
    }
}

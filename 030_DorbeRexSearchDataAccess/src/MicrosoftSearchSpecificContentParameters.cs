/*
 * Adds a description and URL-to-item resolver settings to content parameters. Validate forbids
 * clearing a description that the original already had.
 */
using System;
using Newtonsoft.Json;
using Polly;
using DorbeRex.Search.DataAccess;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.DataAccess
{
    public class MicrosoftSearchSpecificContentParameters : SpecificParameters
    {
        public string Description { get; set; }
        public string UrlToItemResolvers { get; set; }

        public override void Validate(SpecificParameters original)
        {
            if (original == null)
            {
                return;
            }
            
            // The cast expects the original to be this type, and any other SpecificParameters
            // subclass throws InvalidCastException. Null and empty both count as cleared, and a
            // null original skips the check.
            var originalContent = (MicrosoftSearchSpecificContentParameters)original;
            if (!string.IsNullOrEmpty(originalContent.Description) && string.IsNullOrEmpty(Description))
            {
                throw new ApplicationException("Once the description is set, it cannot be deleted.");
            }
        }
    }
}

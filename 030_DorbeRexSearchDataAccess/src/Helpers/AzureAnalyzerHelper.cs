/*
 * Collects the analyzer names defined by the Azure Search SDK, reading through reflection the
 * string constants on LexicalAnalyzerName.Values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Azure.Search.Documents.Indexes.Models;

namespace DorbeRex.Search.DataAccess.Helpers
{
    public static class AzureAnalyzerHelper
    {
        public static List<string> GetAllAzureAnalyzerValues()
        {
            return typeof(LexicalAnalyzerName.Values)
                .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .Where(f => f.IsLiteral && !f.IsInitOnly && f.FieldType == typeof(string))
                .Select(f => (string)f.GetRawConstantValue())
                .ToList();
        }
    }
}

/*
 * Links a dataset id to named parameter values, each a scriptable property with a default value.
 */
using DorbeRex.Search.DataAccess;
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess 
{
    public class DatasetMappingModel
    {
        public DatasetMappingModel()
        {
            // Created here with a private setter, so the dictionary is never null; callers add
            // entries but cannot replace it.
            MappingParameterValues = new Dictionary<string, DatasetMappingParameterValue>();
        }
        public int DatasetId { get; set; }

        public Dictionary<string, DatasetMappingParameterValue> MappingParameterValues { get; private set; }
    }

    public class DatasetMappingParameterValue: ScriptableProperty
    {
        public string DefaultValue { get; set; }
    }
}

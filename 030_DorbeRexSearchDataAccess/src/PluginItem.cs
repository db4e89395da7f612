/*
 * Describes a plugin by assembly, class name, title, parameters and plugin type.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// DataContractSerializer writes only DataMember properties, so PluginType is left out. The
    /// internal constructor limits creation to this assembly.
    /// </summary>
    [DataContract]
    public class PluginItem : ItemBase
    {
        internal PluginItem()
        {
            Parameters = new Dictionary<string, object>();
        }

        [DataMember]
        public string AssemblyName { get; set; }

        [DataMember]
        public string ClassName { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public Dictionary<string, object> Parameters { get; set; }

        public PluginType PluginType { get; set; }
    }
}

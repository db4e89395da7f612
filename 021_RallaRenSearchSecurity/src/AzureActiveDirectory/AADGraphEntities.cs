/*
 * Maps an XML "entitytype" element and its "property" children through XmlSerializer. It also
 * exposes the subset of properties whose type text lacks "graph", and gives each property a
 * collection check.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace RallaRen.Search.Security.AzureActiveDirectory
{
    [XmlRoot(ElementName = "entitytype")]
    public class AADGraphUserMetadataInfo
    {
        [XmlElement(ElementName = "property")]
        public List<Property> AllProperties;

        /// <summary>
        /// The list is recomputed on every get, so edits to AllProperties show up at once. The
        /// setter replaces AllProperties whole, and the next get filters it again. The check is
        /// case-sensitive, so "Graph.X" is kept while "graph.x" is dropped. Each property needs a
        /// non-null Type.
        /// </summary>
        public List<Property> FiltrableProperties
        {
            get
            {
                if (AllProperties == null)
                    return new List<Property>();
                else
                    return AllProperties.Where(p => p.Type.Contains(_graphPropertyTypeKeyPrefix) == false).ToList();
            }
            set
            {
                AllProperties = value;
            }
        }

        private readonly string _graphPropertyTypeKeyPrefix = "graph";
    }

    [XmlRoot(ElementName = "property")]
    public class Property
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }

        public bool IsCollection
        {
            get
            {
                // A case-insensitive prefix test: "Collection(Edm.String)" lowercases to
                // "collection(edm.string)" and gives true.
                return Type.ToLower().StartsWith(_colletionPropertyTypeMarker);
            }
        }

        private readonly string _colletionPropertyTypeMarker = "collection";
    }
}

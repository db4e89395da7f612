/*
 * Describes one metadata field: its name, its data type, whether it holds several values, the
 * repository, type definition and connection it belongs to, and when it was created and last
 * modified.
 */
using System;
using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.DataAccess
{
    public class MetadataDefinition : ItemBase
    {
        public string Name { get; set; }
        public MetaDataTypeEnum DataType { get; set; }
        public string RepositoryId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public string TypeDefinitionId { get; set; }
        public int ConnectionId { get; set; }
        public bool IsMultivalue { get; set; }
        public string Description { get; set; }
    }
}

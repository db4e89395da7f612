/*
 * A type definition record: name, source id, repository, parent type id, owning connection, and
 * creation and modification times.
 */
using System;

namespace DorbeRex.Search.DataAccess
{
    public class TypeDefinition : ItemBase
    {
        public string Name { get; set; }
        public string SourceId { get; set; }
        public string RepositoryId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public string ParentTypeId { get; set; }
        public int ConnectionId { get; set; }
    }
}

/*
 * A repository record: name, source id, owning connection, and creation and modification times.
 */
using System;

namespace DorbeRex.Search.DataAccess
{
    public class Repository : ItemBase
    {
        public string Name { get; set; }
        public string SourceId { get; set; }
        public int ConnectionId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
    }
}

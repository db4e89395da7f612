/*
 * Metadata definition store: saves in bulk, deletes by connection and datastore, and looks up by
 * connection, datastore and type id.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IMetadataDefinitionService : IDalService<MetadataDefinition>
    {
        void Save(IEnumerable<MetadataDefinition> metadataDefinition);

        void DeleteByRepositoryIdAndConnectionId(int connectionId, string datastoreId);

        ICollection<MetadataDefinition> GetByTypeId(int connectionId, string datastoreId, string typeId);
    }
}

/*
 * Metadata properties of datasets: list all, list by dataset id, and delete by dataset, returning
 * an int.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IDatasetMetadataPropertyService : IMetadataPropertyService<DsMetadataItem>, IQueryableDalService<DsMetadataItem>
    {
        ICollection<DsMetadataItem> GetAll();
        IEnumerable<DsMetadataItem> GetAllMetadataByDatasetId(int id);
        int DeleteByDataset(int datasetId);
    }
}

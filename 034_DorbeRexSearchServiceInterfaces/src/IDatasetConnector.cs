
/*
 * Contract for a dataset connector. Apart from Describe, every call takes a ConnectionInfo and a
 * TraceLevel. ItemDataset alone also takes custom parameter pairs, alongside the custom filter
 * that Params and SampleDataset take as well.
 */
namespace DorbeRex.Search.Service.Interfaces
{
    public interface IDatasetConnector
    {
        DSDiscoveryInfo Describe();
        StringArrayReturn Params(ConnectionInfo conn, string customFilter, TraceLevel tl);
        DataSetReturn ItemDataset(ConnectionInfo conn, string customFilter, CustomPair[] param, TraceLevel tl);
        DataSetReturn SampleDataset(ConnectionInfo conn, string customFilter, TraceLevel tl);        
        StringArrayReturn GetServers(ConnectionInfo conn, TraceLevel tl);
        DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo conn, string filter1, string filter2, string filter3, string templateService, bool loadTemplates, TraceLevel tl);        
    }
}

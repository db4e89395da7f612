using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.Service
{
  /// <summary>
  /// Finds datastores the connector still offers under a different name, so their stored title is
  /// stale.
  /// </summary>
  public static class DatastoreListsComparer
  {
    //returns ids of datastores that exists in DB and the names of them are not equal to connector's datastore name property
    public static IEnumerable<string> GetUpdatedDatastoreIds(IEnumerable<DatastoreItem> datastoreListFromDb, IEnumerable<DataStoreInfo> datastoreListFromConnector)
    {
      // A concurrent bag because items are added from parallel iterations; the result order is
      // therefore not stable.
      var updatedItems = new ConcurrentBag<string>();

      //Dictionary is used for better time deduction then list.Contains method
      Dictionary<string, DataStoreInfo> connectorDict = datastoreListFromConnector.ToDictionary(d => d.Id);

      // Entries from the connector with no matching SourceId are skipped here; they are handled as
      // new rows by the caller.
      Parallel.ForEach(datastoreListFromDb, dbItem =>
      {
        // ToDictionary throws if the connector returns two datastores with the same Id, and on a
        // null Id.
        if (connectorDict.TryGetValue(dbItem.SourceId, out DataStoreInfo connectorItem))
        {
          if (dbItem.Title != connectorItem.Name)
          {
            updatedItems.Add(dbItem.SourceId);
          }
        }
      });

      return updatedItems;
    }
  }
}

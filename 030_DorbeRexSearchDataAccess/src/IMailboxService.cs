/*
 * Datastore records served through a mailbox-named interface. Offers CRUD and queryable access,
 * listing of all records or those of one connection, and changes since a date. Also deletes per
 * connection, toggles active status, clones to another connection, and flags a datastore for
 * recrawl in chosen content sources and destinations.
 */
using System;
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IMailboxService : IDalService<DatastoreItem>, IQueryableDalService<DatastoreItem>
    {
        ICollection<DatastoreItem> GetAll();

        ICollection<DatastoreItem> GetMailboxesByConnectionId(int connectionId);

        ICollection<DatastoreItem> GeChangesByConnectionId(int connectionId, DateTime modifiedDate);

        void DeleteByConnectionId(int connectionId);

        void ToggleDatastoresActiveStatus(bool activate, int connectionId);

        void CloneConnectionDatastores(int originalConnectionId, int clonedConnectionId);

        void SetDatastoreForRecrawl(string datastoreId, string uniqueHash, IEnumerable<int> contentSourceIds, IEnumerable<int> destinationIds);
    }
}

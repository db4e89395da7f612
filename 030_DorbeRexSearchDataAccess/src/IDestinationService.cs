/*
 * Destination store with queryable access, lookup by title, and per-id maps of modification dates
 * and maximum sync threads.
 */
using System;
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IDestinationService : IQueryableDalService<DestinationItem>
    {
        ICollection<DestinationItem> GetAll();

        DestinationItem GetByTitle(string title);

        Dictionary<int, DateTime> GetModifiedDates();

        Dictionary<int, int> GetMaxSyncThreads();
    }
}

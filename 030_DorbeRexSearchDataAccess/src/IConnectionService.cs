/*
 * Generic store for ConnectionItem subtypes: CRUD plus listing, lookup by title, filtering of
 * security connection ids, and modification dates keyed by id.
 */
using System;
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IConnectionService<T> : IDalService<T> where T : ConnectionItem
    {
        ICollection<T> GetAll();

        T GetByTitle(string title);

        IEnumerable<int> GetSecurityConnectionIds(IEnumerable<int> connectionIds);

        Dictionary<int, DateTime> GetModifiedDates();
    }
}

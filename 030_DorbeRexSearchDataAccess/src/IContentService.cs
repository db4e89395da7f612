/*
 * Generic store for content items of a ContentItem subtype. Besides CRUD it lists all items or
 * only chosen columns, and finds items by title, cache database, connection, master content or
 * target index. It also maps ids to modification dates.
 */
using System;
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface IContentService<T> : IDalService<T> where T : ContentItem
    {
        ICollection<T> GetAll();

        ICollection<T> GetContents(IEnumerable<string> columns);

        T GetByTitle(string title);

        IEnumerable<T> GetByCacheDbUsed(int id);

        IEnumerable<T> GetByConnection(int connectionId);

        IEnumerable<T> GetByMasterContent(int id);

        Dictionary<int, DateTime> GetModifiedDates();

        IEnumerable<T> GetContentsByTargetIndex(IEnumerable<string> columns, IEnumerable<string> targetIndexes);
    }
}

/*
 * Contract for creating, filling and dropping a table of crawled items.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public interface ITempItemService
    {
        void CreateTable();

        void DropTable();

        void InsertItems(List<CrawledItem> tempCrawledItemsList);

    }
}

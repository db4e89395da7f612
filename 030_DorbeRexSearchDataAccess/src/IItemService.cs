/*
 * Crawled item access for one database connection: delete by target and content, fetch a folder or
 * item by hashes.
 */
namespace DorbeRex.Search.DataAccess
{
    public interface IItemService
    {
        int DeleteByContentId(int targetId, int contentId);

        CrawledItem GetFolder(int destinationId, int contentId, string folderHash, string uniqueHash);

        CrawledItem GetItem(int targetId, int contentId, string uniqueHash);
    }
}

/*
 * Holds the three identifiers that CacheItem.GetKey copies into it.
 */
namespace DorbeRex.Search.Service.Interfaces
{
    public class CacheItemKey
    {
        public string id { get; set; }
        public string subid { get; set; }
        public string foldersubid { get; set; }
    }
}

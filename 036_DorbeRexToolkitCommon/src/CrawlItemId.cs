namespace DorbeRex.Toolkit.Common
{
    /// <summary>
    /// The four parts that name an item in its crawl source.
    /// </summary>
    public class CrawlItemId
    {
        public CrawlItemId(string id, string subId, string folderId, string folderSubId)
        {
            Id = id;
            SubId = subId;
            FolderId = folderId;
            FolderSubId = folderSubId;
        }

        public string Id { get; set; }
        public string SubId { get; set; }
        public string FolderId { get; set; }
        public string FolderSubId { get; set; }
    }
}

/*
 * One crawled item entry with source and folder ids and their sub ids, a last update time and a
 * folder flag; the constructor sets nothing.
 */
using System;

namespace DorbeRex.Search.DataAccess
{
    public class TempCrawledItem : ItemBase
    {
        public string SourceId { get; set; }
        public string SourceSubId { get; set; }
        public string SourceFolderId { get; set; }
        public string SourceFolderSubId { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public bool IsFolder { get; set; }

        public TempCrawledItem()
        {
        }
    }
}

/*
 * Like the file request, but the folder has only an Id, with no SubId, plus its parent folder ids.
 */
using System;

namespace RallaRen.Search.WebApp.Models
{
    public class CrawlFolderRequestModel
    {
        public string Id { get; set; }
        public string FolderId { get; set; }
        public string FolderSubId { get; set; }
        public bool Deleted { get; set; }
        public DateTime ModifiedDate { get; set; }
    }
}

namespace DorbeRex.Toolkit.Common
{
    public struct DocumentId
    {
        public string Id;
        public string SubId;
        public string FolderId;
        public string FolderSubId;

        public DocumentId(string id, string subId, string folderId, string folderSubId)
        {
            this.Id = id;
            this.SubId = subId;
            this.FolderId = folderId;
            this.FolderSubId = folderSubId;
        }

        public override string ToString()
        {
            return string.Format("[Id={0}, SubId={1}, FolderId={2}, FolderSubId={3}]", Id, SubId, FolderId, FolderSubId);
        }
    }
}

/*
 * A mutable property bag for formatting one item. It carries the item's ids, folder, extension,
 * crawl URL and raw bytes, plus a DataSet with a position, security and persistence tables,
 * connection details and a zip output stream.
 */
using System.Collections;
using System.Data;
using ICSharpCode.SharpZipLib.Zip;
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.Common.Processors
{
    public class AdvancedFormatContext
    {
        /// <summary>
        /// These Hashtables are untyped, so writers and readers must agree on the key and value
        /// types themselves.
        /// </summary>
        public Hashtable TitleCollection { get; set; }
        public int CurrentPosition { get; set; }
        public DataSet SourceDataset { get; set; }
        public Hashtable rawSecurityInfo { get; set; }
        public string ItemId { get; set; }
        public string ItemSubId { get; set; }
        public string FolderId { get; set; }
        public string FolderSubId { get; set; }
        public string Extension { get; set; }
        public string FullCrawlUrl { get; set; }
        public Hashtable PersistHT { get; set; }
        public bool IsDataArray { get; set; }
        public byte[] FileContent { get; set; }
        public int ContentId { get; set; }
        public int ConnectionId { get; set; }
        public string ConnectionType { get; set; }
        public string ExtraScript { get; set; }
        public ZipOutputStream OutputStream { get; set; }
    }
}

using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using DorbeRex.Search.Common;
using DorbeRex.Toolkit.Common;
using HtmlAgilityPack;

namespace DorbeRex.Security.Common
{
    /// <summary>
    /// Base of the script hosts (the HOST object of crawl scripts): what every script can call,
    /// whatever it processes. The script's own trace is logged by the caller after the script ran.
    /// </summary>
    public class ScriptBaseHost
    {
        public StringBuilder traceSB = new StringBuilder();
        /// <summary>
        /// Values shared by the scripts of one content; taken under lockObject.
        /// </summary>
        public Hashtable contentHT = null;
        public object lockObject = null;
        /// <summary>
        /// Values kept from one item to the next.
        /// </summary>
        public Hashtable persistHT = null;
        /// <summary>
        /// The folder for temporary files; the system's when empty.
        /// </summary>
        public string curLogPath = "";
        /// <summary>
        /// The raw content of the current item.
        /// </summary>
        public byte[] bytedata = null;

        public bool WriteTrace(string msg)
        {
            traceSB.AppendLine(msg);
            return true;
        }

        /// <summary>
        /// "" for null and DBNull, else the value's text, trimmed.
        /// </summary>
        public string MyToString(object obj)
        {
            return CommonFunctions.MyToString(obj);
        }

        public string URLEncode(string val)
        {
            return HttpUtility.UrlEncode(val);
        }

        public string URLDecode(string val)
        {
            return HttpUtility.UrlDecode(val);
        }

        public string RunStringRequest(string url, string cookie)
        {
            return Encoding.UTF8.GetString(RunByteRequest(url, cookie));
        }

        public byte[] RunByteRequest(string url, string cookie)
        {
            using (var client = new WebClient())
            {
                if (!string.IsNullOrEmpty(cookie))
                    client.Headers.Add(HttpRequestHeader.Cookie, cookie);
                return client.DownloadData(url);
            }
        }

        public string RunStringRequest(string url, string username, string password)
        {
            return Encoding.UTF8.GetString(RunByteRequest(url, username, password));
        }

        public byte[] RunByteRequest(string url, string username, string password)
        {
            using (var client = new WebClient { Credentials = new NetworkCredential(username, password) })
                return client.DownloadData(url);
        }

        /// <summary>
        /// A new file name with the extension in the temporary folder; the file is not created.
        /// </summary>
        public string GetTempFilePath(string extension)
        {
            var folder = string.IsNullOrEmpty(curLogPath) ? Path.GetTempPath() : curLogPath;
            return Path.Combine(folder, Guid.NewGuid().ToString("N") + "." + (extension ?? "").TrimStart('.'));
        }

        /// <summary>
        /// The file extension of a MIME type.
        /// </summary>
        public string ResolveMimeType(string mime)
        {
            return DorbeRex.Search.Service.Interfaces.V4.Utilities.GetExtensionFromMime(mime);
        }

        public string PersistValue(string key, string value)
        {
            persistHT[key] = value;
            return value;
        }

        public string GetPersistValue(string key)
        {
            return MyToString(persistHT[key]);
        }

        public string PersistContentValue(string key, string value)
        {
            lock (lockObject)
                contentHT[key] = value;
            return value;
        }

        public string GetPersistContentValue(string key)
        {
            lock (lockObject)
                return MyToString(contentHT[key]);
        }

        public object GetLockableObject()
        {
            return lockObject;
        }

        /// <summary>
        /// The text of an HTML document: its leaf nodes' text joined by spaces.
        /// </summary>
        public string CleanupHtmlTags(byte[] data)
        {
            if (data == null) return null;
            var doc = new HtmlDocument();
            doc.LoadHtml(Encoding.UTF8.GetString(data));
            return string.Join(" ", doc.DocumentNode.Descendants().Where(n => !n.HasChildNodes && !string.IsNullOrWhiteSpace(n.InnerText)).Select(n => n.InnerText));
        }

        public byte[] GetFileContent()
        {
            return bytedata;
        }
    }
}

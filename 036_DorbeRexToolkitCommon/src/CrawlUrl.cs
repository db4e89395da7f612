/*
 * Parses and rebuilds crawl URLs of three shapes: item data URLs, folder start URLs and paging
 * URLs, whose query carries the content source, site and item or folder ids. The string
 * constructor validates scheme and path, splits the query into a parameter table keyed by
 * lowercase names, fills the properties for the URL type and decodes ids when the encoded flag is
 * true. ToString picks a generator by Type and re-encodes ids according to IsEncoded, so a parsed
 * URL renders in the same encoding style.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Web;

namespace DorbeRex.Toolkit.Common
{
    public class CrawlUrl
    {
        public CrawlUrl()
        {
            // -1 means no crawl id was parsed; only paging URLs set one.
            CrawlId = -1;
        }
        public CrawlUrl(string url)
            : this()
        {
            OriginalUrl = url;

            // Validation and index search use a lowercased copy, while Handler and the query are
            // cut from OriginalUrl so their case is kept; lowercasing keeps the length, so the
            // indices line up.
            url = url.ToLower();
            if ((!(url.Contains("dorberex://") || url.Contains("baiurl://"))) || (!url.Contains("/data.") && !url.Contains("/paging.spw?") && !url.Contains("/start.spw?")))
            {
                throw new ArgumentException("Invalid URL: " + url, "url");
            }
            int num1 = url.IndexOf("//") + 2;
            int num2 = url.IndexOf("/", num1);
            int num3 = url.IndexOf(".", num2);
            int num4 = url.IndexOf("?", num2);
            string strExtension = url.Substring(num3 + 1, num4 - num3 - 1);
            Handler = OriginalUrl.Substring(num1, num2 - num1);

            string temp = OriginalUrl.Substring(num4 + 1);
            var paramsTable = new Hashtable();
            // Names are URL-decoded and lowercased so the lookups below use lowercase keys, while
            // values keep their case; a repeated name makes Hashtable.Add throw ArgumentException.
            var sParams = temp.Split("&".ToCharArray());
            for (var i = 0; i < sParams.Length; i++)
            {
                if (CommonFunctions.MyToString(sParams[i]) != "")
                {
                    var sVal = sParams[i].Split("=".ToCharArray());
                    paramsTable.Add(HttpUtility.UrlDecode(sVal[0]).ToLower(), HttpUtility.UrlDecode(sVal[1]));
                }
            }

            IsEncoded = CommonFunctions.MyToString(paramsTable["encoded"]).ToLower() == "true";
            // The Hashtable returns null for a missing key: a null contentid converts to 0 and
            // SiteUrl stays null, but csid is required because ToString is called on it.
            ContentSourceId = Convert.ToInt32((string)paramsTable["contentid"]);
            SiteUrl = (string)paramsTable["site"];
            SpContentSourceId = int.Parse(paramsTable["csid"].ToString());

            //For data urls
            if (url.Contains("/data."))
            {
                // The validation above uses the same three path markers, so exactly one branch
                // below runs and Type is always set; only item URLs read id, subid and the
                // extension.
                Type = UrlType.Item;
                Extension = strExtension;
                Id = (string)paramsTable["id"];
                SubId = (string)paramsTable["subid"];
                FolderId = CommonFunctions.MyToString(paramsTable["fid"]);
                FolderSubId = CommonFunctions.MyToString(paramsTable["fsubid"]);
            }
            //For paging urls
            else if (url.Contains("/paging.spw?"))
            {
                FolderId = CommonFunctions.MyToString(paramsTable["fid"]);
                FolderSubId = CommonFunctions.MyToString(paramsTable["fsubid"]);
                Type = UrlType.Paging;
                // The timestamp must match yyyyMMddHHmmss exactly; AssumeUniversal followed by
                // ToUniversalTime leaves LastUpdateDate with Kind Utc, and a missing
                // lastupdatedate, pagecount or crawlid makes parsing throw.
                LastUpdateDate = DateTime.ParseExact((string)paramsTable["lastupdatedate"], "yyyyMMddHHmmss", null, DateTimeStyles.AssumeUniversal).ToUniversalTime();
                PageCount = int.Parse((string)paramsTable["pagecount"]);
                CrawlId = int.Parse((string)paramsTable["crawlid"]);
            }
            //For folder url
            else if (url.Contains("/start.spw?"))
            {
                Type = UrlType.Folder;
                FolderId = CommonFunctions.MyToString(paramsTable["fid"]);
                FolderSubId = CommonFunctions.MyToString(paramsTable["fsubid"]);
            }

            // Ids missing from the query become empty strings, so DecodeID and the URL generators
            // never receive null.
            Id = Id ?? "";
            SubId = SubId ?? "";
            FolderId = FolderId ?? "";
            FolderSubId = FolderSubId ?? "";

            if (IsEncoded)
            {
                Id = CommonFunctions.DecodeID(Id);
                SubId = CommonFunctions.DecodeID(SubId);
                FolderId = CommonFunctions.DecodeID(FolderId);
                FolderSubId = CommonFunctions.DecodeID(FolderSubId);
            }
        }
        public string OriginalUrl { get; private set; }
        public UrlType Type { get; set; }
        public string SiteUrl { get; set; }
        public string Handler { get; set; }
        public int ContentSourceId { get; set; }
        public int CrawlId { get; set; }
        public int SpContentSourceId { get; set; }
        public bool IsEncoded { get; private set; }
        public string Id { get; set; }
        public string SubId { get; set; }
        public string FolderId { get; set; }
        public string FolderSubId { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public int PageCount { get; set; }
        public string Extension { get; set; }

        /// <summary>
        /// Uses the parsed encoded flag, so an encoded URL renders encoded again.
        /// </summary>
        public override string ToString()
        {
            return ToString(IsEncoded);
        }
        public string ToString(bool encode)
        {

            // ItemVersion shares the item format; the parsing constructor never sets it, so it
            // only appears when Type is assigned directly, and any other value falls back to the
            // type name.
            switch (Type)
            {
                case UrlType.Item:
                case UrlType.ItemVersion:
                    return GenItemURL(encode);
                case UrlType.Folder:
                    return GenFolderURL(encode);
                case UrlType.Paging:
                    return GenPagingURL(encode);
                default:
                    return base.ToString();
            }


        }

        /// <summary>
        /// Ids go through CommonFunctions.EncodeID before URL-escaping; encode is written as 'True'
        /// or 'False', which the constructor accepts because it compares lowercased text, and the
        /// output always uses the dorberex scheme with Handler unescaped.
        /// </summary>
        private string GenItemURL(bool encode)
        {
            string id = Id;
            string subid = SubId;
            string fid = FolderId;
            string fsubid = FolderSubId;
            if (encode)
            {
                id = CommonFunctions.EncodeID(id);
                subid = CommonFunctions.EncodeID(subid);
                fid = CommonFunctions.EncodeID(fid);
                fsubid = CommonFunctions.EncodeID(fsubid);
            }
            string strURL = "dorberex://" + Handler + "/data." + Extension + "?contentid=" + ContentSourceId.ToString() + "&id=" + System.Web.HttpUtility.UrlEncode(id) + "&subid=" + System.Web.HttpUtility.UrlEncode(subid) + "&fid=" + System.Web.HttpUtility.UrlEncode(fid) + "&fsubid=" + System.Web.HttpUtility.UrlEncode(fsubid) + "&encoded=" + encode.ToString() + "&site=" + System.Web.HttpUtility.UrlEncode(SiteUrl) + "&csid=" + SpContentSourceId.ToString();
            return strURL;
        }
        private string GenFolderURL(bool encode)
        {
            string fid = FolderId;
            string fsubid = FolderSubId;

            if (encode)
            {
                fid = CommonFunctions.EncodeID(fid);
                fsubid = CommonFunctions.EncodeID(fsubid);
            }

            string strURL = "dorberex://" + Handler + "/start.spw?contentid=" + ContentSourceId.ToString() + "&fid=" + System.Web.HttpUtility.UrlEncode(fid) + "&fsubid=" + System.Web.HttpUtility.UrlEncode(fsubid) + "&encoded=" + encode.ToString() + "&site=" + System.Web.HttpUtility.UrlEncode(SiteUrl) + "&csid=" + SpContentSourceId.ToString();
            return strURL;
        }
        /// <summary>
        /// Adds pagecount, lastupdatedate and crawlid, the values the paging branch of the
        /// constructor parses, to the folder parameters.
        /// </summary>
        private string GenPagingURL(bool encode)
        {
            string fid = FolderId;
            string fsubid = FolderSubId;

            if (encode)
            {
                fid = CommonFunctions.EncodeID(fid);
                fsubid = CommonFunctions.EncodeID(fsubid);
            }

            string strURL = "dorberex://" + Handler + "/paging.spw?contentid=" + ContentSourceId.ToString() + "&pagecount=" + PageCount.ToString() + "&lastupdatedate=" + LastUpdateDate.ToUniversalTime().ToString("yyyMMddHHmmss") + "&fid=" + System.Web.HttpUtility.UrlEncode(fid) + "&fsubid=" + System.Web.HttpUtility.UrlEncode(fsubid) + "&encoded=" + encode.ToString() + "&site=" + System.Web.HttpUtility.UrlEncode(SiteUrl) + "&crawlid=" + CrawlId.ToString() + "&csid=" + SpContentSourceId.ToString();
            return strURL;
        }
        public enum UrlType
        {
            Folder,
            Item,
            Paging,
            ItemVersion
        }
    }
}

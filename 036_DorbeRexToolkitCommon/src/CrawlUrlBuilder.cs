/*
 * Builds item data crawl URLs from settable parts, optionally encoding ids and optionally
 * producing a shorter display form without the routing parameters.
 */
using System;
using System.Text;
using System.Web;

namespace DorbeRex.Toolkit.Common
{
    public class CrawlUrlBuilder
    {
        public const string DefaultSite = "default";
        public const string DefaultType = "target";
        public string ContentType { get; set; }
        public string Site { get; set; }
        public string Id { get; set; }
        public string SubId { get; set; }
        public string FolderId { get; set; }
        public string FolderSubId { get; set; }
        public string Extension { get; set; }
        public int ContentId { get; set; }
        public string Type { get; set; }


        /// <summary>
        /// When encode is true, Id reaches EncodeId without a null check, so Id must be set; the
        /// other ids are guarded. ContentType becomes the host part, with each space written as
        /// _x0020_.
        /// </summary>
        public string ToString(bool encode, bool forDisplayOnly = false)
        {
            var id = encode ? EncodeId(Id) : Id;
            var subId = encode && SubId != null ? EncodeId(SubId) : SubId;
            var fid = encode && FolderId != null ? EncodeId(FolderId) : FolderId;
            var fsubid = encode && FolderSubId != null ? EncodeId(FolderSubId) : FolderSubId;
            var contentType = (ContentType ?? "").Replace(" ", "_x0020_");

            // Display output skips URL escaping here and, further down, the encoded, site, csid
            // and stype parameters; empty ids are omitted in both forms.
            id = forDisplayOnly ? id : HttpUtility.UrlEncode(id);
            subId = forDisplayOnly ? subId : HttpUtility.UrlEncode(subId);
            fid = forDisplayOnly ? fid : HttpUtility.UrlEncode(fid);
            fsubid = forDisplayOnly ? fsubid : HttpUtility.UrlEncode(fsubid);

            var site = HttpUtility.UrlEncode(Site);
            var type = Type;

            var spBuilder = new StringBuilder();
            spBuilder.Append(string.Format("dorberex://{0}/data.{1}?contentid={2}", contentType, Extension, ContentId));
            if (!string.IsNullOrEmpty(id))
                spBuilder.Append("&id=" + id);
            if (!string.IsNullOrEmpty(subId))
                spBuilder.Append("&subid=" + subId);
            if (!string.IsNullOrEmpty(fid))
                spBuilder.Append("&fid=" + fid);
            if (!string.IsNullOrEmpty(fsubid))
                spBuilder.Append("&fsubid=" + fsubid);
            if (!forDisplayOnly)
            {
                spBuilder.Append(string.Format("&encoded={0}", encode));
                spBuilder.Append("&site=" + site);
                // csid is always written as 0, and stype only when Type has visible text.
                spBuilder.Append("&csid=0");
                if (!string.IsNullOrWhiteSpace(type))
                    spBuilder.Append("&stype=" + type);
            }

            return spBuilder.ToString();
        }

        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// Doubles each '+' first so original pluses stay distinct from the markers, then puts '+'
        /// before each uppercase letter: 'AbC+d' becomes 'AbC++d' and then '+Ab+C++d'.
        /// </summary>
        private string EncodeId(string id)
        {
            id = id.Replace("+", "++");

            var chars = id.ToCharArray();
            var encodedId = new StringBuilder();
            for (var i = 0; i < chars.Length; i++)
            {
                if (char.IsUpper(chars[i]))
                    encodedId.Append("+");
                encodedId.Append(chars[i]);
            }
            return encodedId.ToString();
        }
    }
}

using System;
using System.Globalization;
using System.Web;

namespace RallaRen.PowerTools
{
    public static class Util
    {
        /// <summary>
        /// Sortable text of a date, the same form the log parser compares dates in
        /// (e.g. "2019-03-07 10:15:00").
        /// </summary>
        public static string DateTimeToString(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>The MIME type of a file extension (with or without its dot); unknown ones get application/octet-stream.</summary>
        public static string GetMimeType(string extension)
        {
            return MimeMapping.GetMimeMapping("file." + (extension ?? "").TrimStart('.'));
        }
    }
}

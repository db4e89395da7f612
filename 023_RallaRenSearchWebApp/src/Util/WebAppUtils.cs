/*
 * Small helpers for the web app: resolving an index name through a destination's handler, parsing
 * a crawl start date, and hashing passwords to hex SHA-256.
 */
using System;
using System.Linq;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common.Crawl;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RallaRen.Search.WebApp.Util
{
    public class WebAppUtils
    {
        private IDalServiceFactory _dalServiceFactory;

        public WebAppUtils(IDalServiceFactory dalServiceFactory)
        {
            _dalServiceFactory = dalServiceFactory;
        }
        public string GetIndexName(int destinationId, string contentTitle)
        {
            var destinationItem = _dalServiceFactory.GetDestinationService().Get(destinationId);
            // The handler name is trimmed before the factory maps it to an IDestination, which
            // then derives the index name from the content title.
            IDestination destination = new DestinationFactory().Create(destinationItem.Handler.Trim());
            var indexName = destination.GetIndexName(contentTitle);
            return indexName;
        }

        public DateTime GetCrawlStartDate(string dateString)
        {
            Boolean result;

            // A string that does not parse gives default(DateTime), which is DateTime.MinValue.
            result = DateTime.TryParse(dateString, out var dateDt);
            return dateDt;
        }

        public static string GetPasswordHash(string password)
        {
            var hash = SHA256.Create();
            // Null is hashed the same as an empty string; the 32-byte digest becomes 64 uppercase
            // hex characters.
            var passwordBytes = Encoding.UTF8.GetBytes(password ?? "");
            return ToHexString(hash.ComputeHash(passwordBytes));
        }

        private static string ToHexString(byte[] array)
        {
            var hexString = new StringBuilder();
            for (int i = 0; i < array.Length; i++)
            {
                // X2 writes each byte as two uppercase digits, so 10 becomes 0A.
                hexString.Append($"{array[i]:X2}");
            }

            return hexString.ToString();
        }
    }
}

/*
 * Supplies the shared helpers of the null destination. It builds a one-entry process result from
 * the first item of a batch, derives that item's remote id, and writes the identifiers and ACL
 * entries of single-item batches to both the trace builder and the logger.
 */
using DorbeRex.Search.Common;
using DorbeRex.Search.Logging;
using System;
using System.Security.Cryptography;
using System.Text;

namespace RallaRen.Search.Targets.NullTarget
{
    public class Utils
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(Utils));
        /// <summary>
        /// Only ci[0] is read, so the wrapper holds one result for any batch size, and an empty
        /// array throws on indexing.
        /// </summary>
        public static ProcessResultWrapper BuildProcessResult(CrawlItemData[] ci)
        {
            var trace = new ProcessResultWrapper();
            trace.pr = new[]
            {
                new ProcessResult
                {
                    remoteID = GetRemoteId(ci[0]),
                }
            };

            return trace;
        }

        /// <summary>
        /// Prefers a non-empty TargetSpecificId and otherwise hashes the value of the
        /// escbase_crawlurl property, matched ignoring case. If neither is present, it logs an
        /// error and throws ArgumentException.
        /// </summary>
        public static string GetRemoteId(CrawlItemData item)
        {
            if (!string.IsNullOrEmpty(item.TargetSpecificId))
                return item.TargetSpecificId;

            foreach (SPWMetaData prop in item.metadata)
            {
                if (String.Equals(prop.strPropID, "escbase_crawlurl", StringComparison.CurrentCultureIgnoreCase))
                {
                    var crawlUrl = prop.dataValue.ToString();
                    var remoteId = GetSha256Hash(crawlUrl);
                    return remoteId;
                }
            }

            string message = string.Format($"[GetDocumentId] Could not build and ID for the document. escbase_crawlurl does not exist in the crawl item metadata.");
            _logger.Error(message);
            throw new ArgumentException(message);
        }

        /// <summary>
        /// Null or empty input yields an empty string. The 32-byte digest encodes to 44 Base64
        /// characters ending in one "=", which is dropped along with any "+" and "/", so results
        /// have at most 43 letters and digits.
        /// </summary>
        public static string GetSha256Hash(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;
            var sha256 = new SHA256Managed();
            var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            var result = Convert.ToBase64String(hash).Replace("=", "").Replace("+", "").Replace("/", "");
            return result;
        }

        public static ProcessResultWrapper BuildProcessResult(CrawlItem[] ci)
        {
            var trace = new ProcessResultWrapper();
            trace.pr = new[]
            {
                new ProcessResult
                {
                    // The remote id is read straight from the first item, with no hashing
                    // fallback.
                    remoteID = ci[0].remoteid,
                }
            };

            return trace;
        }

        public static void LogInformationAboutCI(string methodName, CrawlItem[] ci, StringBuilder trace)
        {
            // Nothing is logged unless the batch holds exactly one non-null item with an id, so
            // larger batches leave the trace untouched.
            if (ci != null && ci.Length == 1 && ci[0] != null && ci[0].id != null)
                LogData(methodName, ci[0].id, ci[0].folderid, ci[0].remoteid, null, trace);
        }

        public static void LogInformationAboutCIA(string methodName, CrawlItemData[] ci, StringBuilder trace)
        {
            // Follows the same single-item rule, keyed on the internal id, and this overload also
            // passes the item's ACL.
            if (ci != null && ci.Length == 1 && ci[0] != null && ci[0].InternalId.Id != null)
                LogData(methodName, ci[0].InternalId.Id, ci[0].InternalId.FolderId, ci[0].TargetSpecificId, ci[0].Acl, trace);
        }

        /// <summary>
        /// Each message goes both to the caller's trace builder and to the logger at trace level,
        /// and folder and remote ids are written only when non-empty.
        /// </summary>
        public static void LogData(string methodName, string id, string folderId, string remoteId, SystemIdentityInfoCollection acl, StringBuilder trace)
        {
            trace.AppendLine($"[NullTarget {methodName}]: Id of the first item: {id}");
            _logger.Trace($"[NullTarget {methodName}]: Id of the first item: {id}");

            if (!String.IsNullOrEmpty(folderId))
            {
                trace.AppendLine($"[NullTarget {methodName}]: FolderId of the first item: {folderId}");
                _logger.Trace($"[NullTarget {methodName}]: FolderId of the first item: {folderId}");
            }

            if (!String.IsNullOrEmpty(remoteId))
            {
                trace.AppendLine($"[NullTarget {methodName}]: RemoteId of the first item: {remoteId}");
                _logger.Trace($"[NullTarget {methodName}]: RemoteId of the first item: {remoteId}");
            }

            if (acl != null)
            {
                // Each ACL entry becomes one line, with its flags shown as GROUP or USER and ALLOW
                // or DENY.
                foreach (SystemIdentityInfo p in acl)
                {
                    trace.AppendLine($"[NullTarget {methodName}] ACL entry: ID '{p.ID}', type '{(p.IsGroup ? "GROUP" : "USER")}', grant type '{(p.IsAllowed ? "ALLOW" : "DENY")}', item ID {p.ItemID}, SID '{p.SID}'.");
                    _logger.Trace($"[NullTarget {methodName}] ACL entry: ID '{p.ID}', type '{(p.IsGroup ? "GROUP" : "USER")}', grant type '{(p.IsAllowed ? "ALLOW" : "DENY")}', item ID {p.ItemID}, SID '{p.SID}'.");
                }
            }
        }
    }
}

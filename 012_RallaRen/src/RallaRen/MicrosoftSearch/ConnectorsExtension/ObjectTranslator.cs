/*
 * Converts crawled items into Microsoft Search external items, and turns the service's HTTP
 * responses into result objects. TranslateToMSIndexItem builds an item in three steps: full-text
 * content from selected metadata plus the item body, an access list from the public flag or the
 * identity entries plus the owner, and a property map filtered by the source schema with OData
 * collection annotations. BuildProcessResult reads either a success duration header or an error
 * body into a ProcessResult, deserializing JSON through TranslateResponseToModelObject.
 * GetSha256Hash yields a shortened Base64 SHA-256 digest. The static tables and logger are shared
 * by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using RallaRen.Search.Security;
using RallaRen.MicrosoftSearch.Common;
using RallaRen.MicrosoftSearch.Common.Models;
using DorbeRex.Search.Common;
using RallaRen.MicrosoftSearch.ConnectorsExtension;
using Newtonsoft.Json;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;

namespace RallaRen.MicrosoftSearch.ConnectorsExtension
{
    public static class ObjectTranslator
    {
        #region Constructors

        /// <summary>
        /// Case-insensitive table from source type names to the Edm type names used inside
        /// Collection(...) annotations, so "numeric", "NUMBER" and "Number" all give "Double".
        /// </summary>
        public static readonly Dictionary<string, string> PropertyTypeMappings =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {"Text","String"},
                {"String","String"},
                {"Numeric","Double"},
                {"Number","Double"},
                {"Integer","Int64"},
                {"Boolean","Boolean"},
                {"Datetime","DateTime"},
                {"Date","DateTime"}
            };

        // The value's name as PropertyTypeMappings knows it: the type enum has several names per
        // value, and ToString() may give any of them.
        private static readonly Dictionary<SPWMetaData.DataTypeEnum, string> DataTypeNames =
            new Dictionary<SPWMetaData.DataTypeEnum, string>
            {
                {SPWMetaData.DataTypeEnum.STRING, "Text"},
                {SPWMetaData.DataTypeEnum.NUMBER, "Numeric"},
                {SPWMetaData.DataTypeEnum.INTEGER, "Integer"},
                {SPWMetaData.DataTypeEnum.BOOLEAN, "Boolean"},
                {SPWMetaData.DataTypeEnum.DATE, "Date"}
            };

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Translates the HTTP response to the specified model object.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="response">The response message received from Microsoft Search which need to be translated to object.</param>
        /// <returns></returns>
        public static T TranslateResponseToModelObject<T>(HttpResponseMessage response)
        {
            // Result blocks the calling thread until the body has been read, and a failed read
            // surfaces wrapped in an AggregateException.
            Task<string> contentTask = response.Content.ReadAsStringAsync();
            // Malformed JSON throws a JsonException, which BuildProcessResult catches when it
            // reads error bodies.
            T obj = JsonConvert.DeserializeObject<T>(contentTask.Result);
            return obj;
        }

        public static MicrosoftSearchIndexItem TranslateToMSIndexItem(
            string tenantId,
            CrawlItemData ci,
            Dictionary<string,
                MetadataItem> sourceMetadataSchema,
            List<string> fullTextOnlyMetadataNames,
            string remoteId,
            SystemIdentityInfo owner
        )
        {
            // The stopwatch only feeds the debug timing message below.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            MicrosoftSearchIndexItem item = new MicrosoftSearchIndexItem();
            // Content is extracted before SetItemMetadata runs, so it sees the base URL value
            // before the remote ID is appended in place.
            item.Content = ExtractContent(ci, fullTextOnlyMetadataNames);
            item.Acl = ExtractAcl(tenantId, ci, owner);
            SetItemMetadata(ci, ref item, sourceMetadataSchema, remoteId);
            _logger.Debug($"[GetMicrosoftSearchIndexItem] Finished translating data for item with id: {ci.InternalId.Id} in {stopwatch.ElapsedMilliseconds} ms.");
            return item;
        }

        private static ExternalItemContent ExtractContent(CrawlItemData ci, List<string> fullTextOnlyMetadataNames)
        {
            ExternalItemContent itemContent = new ExternalItemContent();
            itemContent.Type = "text";
            StringBuilder itemContentStringBuilder = new StringBuilder();
            foreach (SPWMetaData itemMetadata in ci.metadata)
            {
                if (itemMetadata.dataValue == null)
                    continue;
                // The property ID is lower-cased before an ordinal list lookup, so the list must
                // hold lower-case names to match.
                if (fullTextOnlyMetadataNames.Contains(itemMetadata.strPropID.ToLower()))
                {
                    if (itemMetadata.isArrayValue)
                    {
                        // The cast throws if a value flagged as an array is not one. Each non-null
                        // element goes on its own line, and null elements are dropped.
                        Array valueArray = (Array)itemMetadata.dataValue;
                        for (int elementIndex = 0; elementIndex < valueArray.Length; elementIndex++)
                        {
                            object elementValue = valueArray.GetValue(elementIndex);
                            if (elementValue != null)
                                itemContentStringBuilder.AppendLine(elementValue.ToString());
                        }
                    }
                    else
                        itemContentStringBuilder.AppendLine(Convert.ToString(itemMetadata.dataValue));
                }
            }
            // The body follows the metadata lines. For example, values "a" and "b" and body "x"
            // give "a", "b" and "x", each ended by a newline.
            if (!string.IsNullOrEmpty(ci.Content))
                itemContentStringBuilder.AppendLine(ci.Content);
            itemContent.Value = itemContentStringBuilder.ToString();
            return itemContent;
        }

        private static Acl[] ExtractAcl(string tenantId, CrawlItemData ci, SystemIdentityInfo owner)
        {
            List<Acl> itemAcl = new List<Acl>();
            // A public item gets a single grant to everyone, keyed by the tenant ID. Its own ACL
            // entries and the owner are then ignored.
            if (ci.IsPublic)
            {
                itemAcl.Add(new Acl
                {
                    AccessType = "grant",
                    Type = "everyone",
                    Value = tenantId
                });
            }
            else
            {
                foreach (SystemIdentityInfo aclEntry in ci.Acl)
                {
                    // An entry without a SID is logged and left out, because the SID is the value
                    // every non-everyone entry carries.
                    if (string.IsNullOrEmpty(aclEntry.SID))
                    {
                        _logger.Debug($"[ExtractAcl] " +
                            $"System Identity Info has a null or empty SID value and will not be added to ACL. " +
                            $"ActiveDirectoryId: {aclEntry.ActiveDirectoryId}, " + 
                            $"ID: {aclEntry.ID}, " +
                            $"Name: {aclEntry.Name}."
                            );
                        continue;
                    }

                    Acl acl = new Acl();
                    acl.AccessType = aclEntry.IsAllowed ? "grant" : "deny";
                    // Either the name or the directory ID equal to "everyone", compared
                    // case-insensitively, turns the entry into a tenant-wide everyone entry.
                    if (aclEntry.Name?.ToLower() == "everyone" || aclEntry.ActiveDirectoryId?.ToLower() == "everyone")
                    {
                        acl.Type = "everyone";
                        acl.Value = tenantId;
                    }
                    else
                    {
                        acl.Type = GetAclType(aclEntry);
                        acl.Value = aclEntry.SID;
                    }

                    // Duplicates are judged by access type and value only. A grant and a deny for
                    // the same SID are both kept, and the first entry's Type wins.
                    if (!itemAcl.Any(x => x.AccessType == acl.AccessType && x.Value == acl.Value))
                    {
                        _logger.Debug($"[ExtractAcl] " +
                            $"Adding AccessType: {acl.AccessType}, " +
                            $"Name: {aclEntry.Name}, " +
                            $"Type: {acl.Type}, " +
                            $"Value: {acl.Value} to item ACL.");
                        itemAcl.Add(acl);
                    }
                    else
                        _logger.Debug($"[ExtractAcl] " +
                            $"Detected duplicated acl entry: " +
                            $"AccessType: {acl.AccessType}, " +
                            $"Name: {aclEntry.Name}, " +
                            $"Type: {acl.Type}, " +
                            $"Value: {acl.Value}.");
                }

                // always add the owner as acl expansion will not use the FTS access in addition to ACL
                Acl ownerAcl = new Acl();
                ownerAcl.AccessType = "grant";
                ownerAcl.Type = "user";
                ownerAcl.Value = owner.SID;

                // The owner is added only when no entry carries the same value with any access
                // type, so an existing deny for the owner stays and no grant is added.
                if (!itemAcl.Any(a => a.Value == ownerAcl.Value) && !string.IsNullOrEmpty(owner.SID))
                {
                    itemAcl.Add(ownerAcl);
                    _logger.Debug($"[ExtractAcl] Adding owner: {ownerAcl.Type}, Value: {ownerAcl.Value} to item ACL.");
                }
            }

            return itemAcl.ToArray();
        }

        /// <summary>
        /// A non-group is a user. A group is an external group when its SID starts with the fixed
        /// prefix, and a plain group otherwise.
        /// </summary>
        private static string GetAclType(SystemIdentityInfo identityInfo)
        {
            if (!identityInfo.IsGroup)
                return "user";

            if (identityInfo.SID.StartsWith("BAICHMS"))
                return "externalGroup";

            return "group";
        }

        private static void SetItemMetadata(CrawlItemData ci, ref MicrosoftSearchIndexItem item, Dictionary<string, MetadataItem> sourceMetadataSchema,
            string remoteId)
        {
            // Properties is replaced on each call, so nothing from an earlier translation remains.
            item.Properties = new Dictionary<string, object>();

            foreach (SPWMetaData itemMetadata in ci.metadata)
            {
                // The schema is looked up by property ID using the dictionary's own comparer,
                // while the API name below comes from DisplayName.
                if (!sourceMetadataSchema.ContainsKey(itemMetadata.strPropID))
                {
                    _logger.Debug(
                        "The item contains metadata property '{0}' which is not defined in the schema. Skipping the property.", itemMetadata.strPropID
                    );
                    continue;
                }

                var schema = sourceMetadataSchema[itemMetadata.strPropID];

                // A property is sent if it is at least one of refinable, retrievable or
                // searchable.
                if ((!schema.IsRefinable && !schema.IsRetrievable) && !schema.IsSearchable)
                    continue;

                // replace _ and . in metadata names as per MS Search API requirements
                string propNameForAPI = itemMetadata.DisplayName.Replace("_", "").Replace(".", "");

                // The first value wins for each API name. Because underscores and dots are
                // removed, "a_b" and "ab" both become "ab", and the later one is skipped. Null
                // values get neither a property nor an annotation.
                if (!item.Properties.ContainsKey(propNameForAPI) && itemMetadata.dataValue != null)
                {
                    if (itemMetadata.isMultiValueType || itemMetadata.isArrayValue)
                    {
                        // The collection type annotation is added next to the value. The data type
                        // must map through DataTypeNames to a key of PropertyTypeMappings or the lookup throws.
                        item.Properties.Add($"{propNameForAPI}@odata.type", $"Collection({PropertyTypeMappings[DataTypeNames[itemMetadata.dataType]]})");
                    }

                    // append the remote ID to the base url
                    if (itemMetadata.DisplayName == "escbase_url")
                    {
                        // This overwrites dataValue on the metadata object itself, so the caller's
                        // crawl item is changed.
                        itemMetadata.dataValue = MicrosoftSearchSchemaManager.AppendItemIdParameter(itemMetadata.dataValue.ToString(), remoteId);
                    }

                    // For collections the value is added right after its "@odata.type" annotation
                    // key.
                    item.Properties.Add(propNameForAPI, itemMetadata.dataValue);
                }
            }
        }

        /// <summary>
        /// Builds a ProcessResult for the given remote ID from one HTTP response.
        /// </summary>
        public static ProcessResult BuildProcessResult(HttpResponseMessage httpResponseMessage, string id)
        {
            ProcessResult processResult = new ProcessResult
            {
                remoteID = id
            };
            if (httpResponseMessage.IsSuccessStatusCode)
            {
                IEnumerable<string> durationHeaders;
                // A success without a duration header falls through to the final return with
                // elapsedtime left at its default.
                if (httpResponseMessage.Headers.TryGetValues("duration", out durationHeaders))
                {
                    double duration;
                    // An empty or non-numeric header gives 0, and a numeric one is truncated, so
                    // "12.7" gives 12.
                    processResult.elapsedtime = !(string.IsNullOrEmpty(durationHeaders.FirstOrDefault()) || !double.TryParse(durationHeaders.FirstOrDefault(), out duration))
                        ? (int)duration : 0;
                    return processResult;
                }
            }
            else
            {
                // A body that is not valid JSON is ignored, and the message falls back to the
                // status code name, such as "BadRequest".
                ErrorResponse errorResponse = null;
                try
                {
                    errorResponse = TranslateResponseToModelObject<ErrorResponse>(httpResponseMessage);
                }
                catch (JsonException)
                {
                }
                // Not Found marks the item as nonexistent rather than setting the error flag.
                if (httpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    processResult.noExists = true;
                }
                else
                {
                    processResult.errorFlag = true;
                    processResult.errorMSG = errorResponse?.Error != null
                        ? errorResponse.Error.ToString()
                        : httpResponseMessage.StatusCode.ToString();
                }
            }

            return processResult;
        }

        public static string GetSha256Hash(string input)
        {
            // Null and empty input both return an empty string without hashing.
            if (String.IsNullOrEmpty(input))
                return String.Empty;

            var sha256 = new System.Security.Cryptography.SHA256Managed();
            byte[] sha256Bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            // The 32-byte digest is 44 Base64 characters with one "=" of padding. Removing "=",
            // "+" and "/" leaves at most 43 characters, and fewer when the digest contains "+" or
            // "/".
            string hashStr = Convert.ToBase64String(sha256Bytes).Replace("=", "").Replace("+", "").Replace("/", "");
            return hashStr;
        }

        #endregion Methods

        #region Fields

        /// <summary>
        /// The logger is obtained under the MicrosoftSearchTarget type rather than this class.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(MicrosoftSearchTarget));

        #endregion Fields
    }
}

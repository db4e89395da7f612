/*
 * Maps Azure Blob Storage results and directory identities into the search service's return
 * models. Blob translation has two paths: one takes a downloaded blob and returns a stream item
 * carrying the file bytes unless a size cap is exceeded; the other takes only blob properties and
 * returns an xml item, flagged as archived, with metadata alone. Both paths take the title and
 * extension from the last segment of the subid, use the later of the last-modified and
 * access-tier-change times, grant one "Readers_" group per container and append URL-decoded custom
 * blob metadata. The only shared state is a static logger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

using RallaRen.Connectors.AzureBlob.Business.Graph;
using RallaRen.Connectors.AzureBlob.Business.Models;
using DorbeRex.Search.Logging;

using Azure.Storage.Blobs.Models;

using DorbeRex.Search.Service.Interfaces;

namespace RallaRen.Connectors.AzureBlob
{
    public class AzureBlobTranslator
    {
        /// <summary>
        /// One logger per type, shared by every instance; the class keeps no other state, so its
        /// methods can be called in any order.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(AzureBlobTranslator));

        #region Public Methods

        public DataStoreTypeReturn TranslateDataStoreTypes(DataStoreType[] dataStoreTypes)
        {
            return new DataStoreTypeReturn
            {
                datastoretypes = dataStoreTypes
            };
        }

        /// <summary>
        /// Each container name serves as both the id and the display name. The result is
        /// materialized with ToArray, so the input is enumerated once.
        /// </summary>
        public DataStoreInfo[] TranslateDataStores(IEnumerable<string> dataStores)
        {
            return dataStores
                .Select(container => new DataStoreInfo { id = container, name = container })
                .ToArray();
        }

        /// <summary>
        /// A maxFileSize of 0 means no limit. Otherwise bytes are kept only when ContentLength
        /// &lt;= maxFileSize. For example, with a cap of 1048576 and a 2000000-byte blob, a warning
        /// is logged and fileData stays unset, but the item and its metadata, including size
        /// 2000000, are still returned.
        /// </summary>
        public ItemReturn TranslateAzureBlobItem(string subid, string containerId, string blobUrl, BlobResult blobResult, int maxFileSize)
        {
            var stopWatch = Stopwatch.StartNew();
            var methodName = "[TranslateAzureBlobItem]";
            _logger.Debug($"{methodName} Entered method. Translating blob '{subid}' from container '{containerId}'.");

            var blobDownloadInfo = blobResult.DownloadInfo;
            // For the subid "docs/q/report.pdf", the title is "report.pdf" and the extension is
            // "pdf". The lastUpdateDate is the later of LastModified and AccessTierChangedOn,
            // compared through their DateTime clock values.
            var itemReturn = new ItemReturn
            {
                fileRetType = FileReturnType.stream,
                title = GetTitleFromSubid(subid),
                fileExtension = GetExtensionFromTitle(GetTitleFromSubid(subid)),
                dataStoreTypeID = "BLOB_CONTENT_TYPE",
                dataStoreTypeName = containerId,
                container = containerId,
                url = blobUrl,
                lastUpdateDate = blobDownloadInfo.Details.LastModified.DateTime > blobResult.Properties.AccessTierChangedOn.DateTime
                    ? blobDownloadInfo.Details.LastModified.DateTime
                    : blobResult.Properties.AccessTierChangedOn.DateTime,
                grantGroups = new string[] { "Readers_" + containerId }
            };

            if (maxFileSize == 0 || blobDownloadInfo.ContentLength <= maxFileSize)
            {
                using (var memStream = new MemoryStream())
                {
                    // Reads the whole content stream into memory, so a blob is fully buffered
                    // before its bytes are stored as an array.
                    blobDownloadInfo.Content.CopyTo(memStream);
                    itemReturn.fileData = memStream.ToArray();
                }
            }
            else
            {
                _logger.Warn($" Size '{blobDownloadInfo.ContentLength}' exceeds max file size '{maxFileSize}'. Only metadata will be indexed for item '{subid}'.");
            }

            // In this path isArchived is always false, because the content was downloadable. Size
            // is stored as a double.
            var metadata = new List<MetaDataValue>
            {
                new MetaDataValue("blobType", blobDownloadInfo.BlobType.ToString()),
                new MetaDataValue("size", (double)blobDownloadInfo.ContentLength),
                new MetaDataValue("isServerEncrypted", blobDownloadInfo.Details.IsServerEncrypted),
                new MetaDataValue("ETag", blobDownloadInfo.Details.ETag.ToString()),
                new MetaDataValue("contentType", blobDownloadInfo.ContentType),
                new MetaDataValue("leaseStatus", blobDownloadInfo.Details.LeaseStatus.ToString()),
                new MetaDataValue("leaseState", blobDownloadInfo.Details.LeaseState.ToString()),
                new MetaDataValue("leaseDuration", blobDownloadInfo.Details.LeaseDuration.ToString()),
                new MetaDataValue("copyStatus", blobDownloadInfo.Details.CopyStatus.ToString()),
                new MetaDataValue("isArchived", false),
                new MetaDataValue("versionId", blobDownloadInfo.Details.VersionId),
                new MetaDataValue("accessTier", blobResult.Properties.AccessTier),
                new MetaDataValue("creationTime", blobResult.Properties.CreatedOn.DateTime)
            };

            // Custom metadata is appended after the fixed entries. A custom key that matches a
            // fixed name, such as "size", adds a second entry and does not replace the first.
            metadata.AddRange(ProcessAdditionalMetadata(blobDownloadInfo.Details.Metadata));
            itemReturn.metadata = metadata.ToArray();
            stopWatch.Stop();
            _logger.Debug($"{methodName} Translation for blob '{subid}' complete. Took {stopWatch.ElapsedMilliseconds}ms. Leaving method.");

            return itemReturn;
        }

        /// <summary>
        /// Properties-only overload: no content is read, so fileData is never set, fileRetType is
        /// xml and isArchived is always true. Max over the two-element array picks the later
        /// timestamp, the same rule as the ternary in the other overload.
        /// </summary>
        public ItemReturn TranslateAzureBlobItem(string subid, string containerId, string blobUrl, BlobProperties blobProperties)
        {
            var stopWatch = Stopwatch.StartNew();
            var methodName = "[TranslateAzureBlobItem]";
            _logger.Debug($"{methodName} Entered method. Translating blob '{subid}' from container '{containerId}'.");

            var itemReturn = new ItemReturn
            {
                fileRetType = FileReturnType.xml,
                title = GetTitleFromSubid(subid),
                fileExtension = GetExtensionFromTitle(GetTitleFromSubid(subid)),
                dataStoreTypeID = "BLOB_CONTENT_TYPE",
                dataStoreTypeName = containerId,
                container = containerId,
                url = blobUrl,
                lastUpdateDate = new DateTime[] { blobProperties.LastModified.DateTime, blobProperties.AccessTierChangedOn.DateTime }.Max(),
                grantGroups = new string[] { "Readers_" + containerId }
            };

            var metadata = new List<MetaDataValue>
            {
                new MetaDataValue("blobType", blobProperties.BlobType.ToString()),
                new MetaDataValue("size", (double)blobProperties.ContentLength),
                new MetaDataValue("isServerEncrypted", blobProperties.IsServerEncrypted),
                new MetaDataValue("ETag", blobProperties.ETag.ToString()),
                new MetaDataValue("contentType", blobProperties.ContentType),
                new MetaDataValue("leaseStatus", blobProperties.LeaseStatus.ToString()),
                new MetaDataValue("leaseState", blobProperties.LeaseState.ToString()),
                new MetaDataValue("leaseDuration", blobProperties.LeaseDuration.ToString()),
                new MetaDataValue("accessTier", blobProperties.AccessTier),
                new MetaDataValue("copyStatus", blobProperties.CopyStatus.ToString()),
                new MetaDataValue("creationTime", blobProperties.CreatedOn.DateTime),
                new MetaDataValue("isArchived", true),
                new MetaDataValue("versionId", blobProperties.VersionId)
            };

            metadata.AddRange(ProcessAdditionalMetadata(blobProperties.Metadata));
            itemReturn.metadata = metadata.ToArray();
            stopWatch.Stop();
            _logger.Debug($"{methodName} Translation for blob '{subid}' complete. Took {stopWatch.ElapsedMilliseconds}ms. Leaving method.");

            return itemReturn;
        }

        /// <summary>
        /// Returns a lazy projection. Count() on the next line enumerates members, and Count()
        /// before the return runs the Select once more. Each further enumeration by a caller builds
        /// new SystemIdentityInfo objects. Groups are always reported as Active.
        /// </summary>
        public IEnumerable<SystemIdentityInfo> TranslateAzureBlobGroups(IEnumerable<GraphGroup> members)
        {
            _logger.Debug($"Translating '{members.Count()}' security groups to SystemIdentityInfoReturn...");
            var groups = members.Select(member => new SystemIdentityInfo
            {
                UniqueId = member.Id,
                Name = member.DisplayName,
                Active = true,
                info = new CustomPair[]
                {
                    new CustomPair("Mail", member.Mail),
                    new CustomPair("OnPremisesSecurityIdentifier", member.OnPremisesSecurityIdentifier)
                }
            });
            _logger.Debug($"Returning SystemIdentityInfoReturn populated with '{groups.Count()}' groups");

            return groups;
        }

        /// <summary>
        /// ToArray materializes the users once. Active is false when AccountEnabled is null,
        /// because GetValueOrDefault yields false. The Id is carried both as UniqueId and as an
        /// "Id" info pair.
        /// </summary>
        public SystemIdentityInfoReturn TranslateAzureBlobUsers(IEnumerable<GraphUser> members)
        {
            _logger.Debug($"Translating '{members.Count()}' security users to SystemIdentityInfoReturn...");
            var users = new SystemIdentityInfoReturn
            {
                items = members
                    .Select(member => new SystemIdentityInfo
                    {
                        UniqueId = member.Id,
                        Active = member.AccountEnabled.GetValueOrDefault(),
                        Name = member.DisplayName,
                        info = new CustomPair[]
                        {
                            new CustomPair("Id", member.Id),
                            new CustomPair("UserPrincipalName", member.UserPrincipalName),
                            new CustomPair("EmployeeId", member.EmployeeId),
                            new CustomPair("GivenName", member.GivenName),
                            new CustomPair("Surname", member.Surname),
                            new CustomPair("Mail", member.Mail),
                            new CustomPair("OnPremisesSecurityIdentifier", member.OnPremisesSecurityIdentifier),
                            new CustomPair("OnPremisesDistinguishedName", member.OnPremisesDistinguishedName),
                            new CustomPair("OnPremisesDomainName", member.OnPremisesDomainName),
                            new CustomPair("OnPremisesUserPrincipalName", member.OnPremisesUserPrincipalName)
                        }
                    }).ToArray()
            };
            _logger.Debug($"Returning SystemIdentityInfoReturn populated with '{users.items.Length}' users");

            return users;
        }

        public StringArrayReturn ToStringArrayReturn(IEnumerable<string> stringArray)
        {
            return new StringArrayReturn
            {
                values = stringArray.ToArray()
            };
        }

        #endregion

        #region Private Helper Methods

        private string GetTitleFromSubid(string subid)
        {
            // LastIndexOf returns -1 when there is no '/', so +1 gives 0 and the whole subid is
            // the title. A trailing slash, as in "a/b/", gives an empty title.
            return subid.Substring(subid.LastIndexOf('/') + 1);
        }

        private string GetExtensionFromTitle(string title)
        {
            // Only the part after the last dot counts: "archive.tar.gz" gives "gz", ".env" gives
            // "env", "name." gives an empty string and "README" gives an empty string.
            return !title.Contains('.') ? string.Empty : title.Substring(title.LastIndexOf('.') + 1);
        }

        private IEnumerable<MetaDataValue> ProcessAdditionalMetadata(IDictionary<string, string> blobMetadata)
        {
            // Values are URL-decoded, so "a%20b+c" becomes "a b c". The sequence is lazy and is
            // enumerated by the AddRange in the caller.
            return blobMetadata.Select(m => new MetaDataValue(m.Key, WebUtility.UrlDecode(m.Value)));
        }

        #endregion
    }
}

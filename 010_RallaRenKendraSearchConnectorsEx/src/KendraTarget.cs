/*
 * Sends crawled items to a Kendra index through one AmazonKendraClient and index processors built
 * from the connector's login, password and custom text fields. The constructor checks the secret,
 * the names and the region or endpoint, creates the client, and throws if the processor reports
 * the index missing; Init then creates the data source when it is absent. SyncMetadata fills
 * _metaDataMapping and pushes new or changed field settings into the index schema.
 * AddOrUpdateContent reads that same mapping to decide which item properties become document
 * fields, so a property is only sent after a sync has mapped it. Add and update key documents by a
 * hash of the crawl URL and store it in remoteid, which delete later uses as the id; each batch
 * ends in one Post whose per-id status Utils turns into results.
 */
using Amazon.Kendra;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using RallaRen.KendraIndexCommon.Model;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Targets;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RallaRen.KendraSearch.ConnectorsExtension
{
    public class KendraTarget : iDestination
    {
        /// <summary>
        /// Created in the constructor and used only by Init; every other operation builds its own
        /// processor from the same client, role and names.
        /// </summary>
        private KendraIndexCommon.KendraIndexProcessor _indexProcessor;
        private readonly ILogger _logger = LogManager.GetLogger(typeof(KendraTarget));
        private string _dataSourceName = "";
        private string _indexName = "";
        private string _roleArn = "";
        /// <summary>
        /// Active, indexable fields of a supported type, keyed by field name. Only SyncMetadata
        /// writes it and only AddOrUpdateContent reads it. Entries are overwritten on later syncs
        /// but never removed.
        /// </summary>
        private Dictionary<string, MetadataField> _metaDataMapping = new Dictionary<string, MetadataField>();

        /// <summary>
        /// Built once in the constructor and shared by every processor instance; it stays null
        /// after the parameterless constructor.
        /// </summary>
        private AmazonKendraClient _kendraClient = null;

        /// <summary>
        /// Construction fails when the secret is empty, when either name fails IsValidName, when
        /// both region and endpoint are blank, or when the index is not found.
        /// </summary>
        public KendraTarget(DorbeRex.Search.DataAccess.ContentItem contentItem, DorbeRex.Search.DataAccess.IDalServiceFactory dalServiceFactory)
            : base(contentItem, dalServiceFactory)
        {
            try
            {
                _logger.Debug("[{0}]Invoked.", nameof(Init));

                // A blank login becomes an empty access key rather than an error; only the secret
                // is mandatory.
                string accessKey = !string.IsNullOrEmpty(this.Login) ? this.Login : string.Empty;
                if (string.IsNullOrEmpty(this.Password))
                    throw new Exception("[Init] API Secret was not provided");
                string secrectKey = this.Password;
                
                // The role ARN is optional and stays an empty string when blank.
                if (!string.IsNullOrEmpty(this.CustomFields.customText2))
                    this._roleArn = this.CustomFields.customText2.Trim();

                // The data source name comes from the content item's target index and the index
                // name from the third custom text; both are checked before any client is built.
                this._dataSourceName = contentItem.TargetIndex;
                this._indexName = this.CustomFields.customText3;
                if (!KendraIndexCommon.KendraUtil.IsValidName(this._indexName))
                    throw new Exception("Invalid Index Name. Target Name must match pattern: [a-zA-Z0-9_][a-zA-Z0-9_-]*");
                if (!KendraIndexCommon.KendraUtil.IsValidName(this._dataSourceName))
                    throw new Exception("Invalid DataSource Name. Must match pattern: [a-zA-Z0-9_][a-zA-Z0-9_-]*");

                string regionName = this.CustomFields.customText1.Trim();
                string endPointName = this.CustomFields.customText4.Trim();
                AmazonKendraConfig config = new AmazonKendraConfig();
                // Three cases: both blank throws; a non-blank endpoint is used as ServiceURL and
                // any region is then ignored; otherwise the region system name, such as
                // "us-east-1", selects the RegionEndpoint.
                if (string.IsNullOrEmpty(regionName) && string.IsNullOrEmpty(endPointName))
                    throw new Exception("[Init] Region and Endpoint have not been set. One of those fields must be filled.");
                else if (!String.IsNullOrEmpty(endPointName))
                {
                    // Endpoint takes precedence to Region Code
                    if(!String.IsNullOrEmpty(regionName))
                        _logger.Info("[Init`] Both Region and Endpoint have been filled. Endpoint will be used over region.");
                    config.ServiceURL = endPointName;
                }
                else
                    config.RegionEndpoint = Amazon.RegionEndpoint.GetBySystemName(regionName);

                _kendraClient = new AmazonKendraClient(accessKey, secrectKey, config);
                _indexProcessor = new KendraIndexCommon.KendraIndexProcessor(_kendraClient, _roleArn, _indexName, _dataSourceName, false);
                // The index must already exist, while the data source is created later in Init.
                if (!(_indexProcessor.IndexExists()))
                    throw new Exception(string.Format("{0} index does not exist", _indexName));
            }
            catch (Exception)
            {
                // Rethrows the same exception with its stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// Leaves the client and processors null. GetUIDiscoveryInfo and MetadataDiagnostics still
        /// work; Init and the content and schema operations need the full constructor.
        /// </summary>
        public KendraTarget()
        {
        }

        /// <summary>
        /// The four text prompts describe what the constructor reads from customText1 to 4: region,
        /// role ARN, index name and endpoint. Login and password carry the AWS access and secret
        /// keys.
        /// </summary>
        public override iDestinationUIDiscoveryInfo GetUIDiscoveryInfo()
        {
            iDestinationUIDiscoveryInfo uidiscoveryInfo = new iDestinationUIDiscoveryInfo()
            {
                Login = true,
                TextParam1 = true,
                TextParam1Prompt = "Service/Endpoint Region",
                TextParam1Desc = "Kendra End Point Example: us-east-1",
                TextParam2 = true,
                TextParam2Prompt = "Role ARN",
                TextParam2Desc = "Enter Role ARN for the Index for Cloud Watch. Example: arn:aws:iam::000000000000:role/service-role/AmazonKendra-rolename",
                TextParam2Required = false,
                TextParam3 = true,
                TextParam3Prompt = "Index Name",
                TextParam3Required = true,
                TextParam3Desc = "The value specified here will be used as the index name in Kendra, while datasource name comes from the content specific target index name.",
                TextParam4 = true, // Endpoint
                TextParam4Prompt = "Endpoint",
                TextParam4Desc = "This value will be used instead of the default Kendra endpoint (leave blank to use default). Example: https://vpce-1234-abcdef.kendra.us-west-2.vpce.amazonaws.com.",
                allowEveryoneOption = false,
                allowNativeOption = true,
                LoginDesc = "Login: AWS Access Key and Password: AWS Secret Key"
            };

            return uidiscoveryInfo;
        }

        /// <summary>
        /// Uses the processor built in the constructor to create the data source, named by the
        /// target index, when the processor does not find it.
        /// </summary>
        public override void Init()
        {
            if (!_indexProcessor.DataSourceExists())
                _indexProcessor.CreateDataSource();
        }

        public override void Cleanup()
        {
            base.Cleanup();
        }

        /// <summary>
        /// Adds and updates share AddOrUpdateContent. isAdd only changes log wording, since every
        /// document is queued with the Update action.
        /// </summary>
        public override ProcessResultWrapper AddContent(CrawlItemData[] crawlItemData, int maxTextSize, ref StringBuilder trace)
        {
            _logger.Debug("AddContent Invoked");
            return AddOrUpdateContent(crawlItemData, true, ref trace);
        }
        public override ProcessResultWrapper UpdateContent(CrawlItemData[] crawlItemData, int maxTextSize, ref StringBuilder trace)
        {
            _logger.Debug("UpdateContent Invoked");
            return AddOrUpdateContent(crawlItemData, false, ref trace);
        }

        /// <summary>
        /// The document id deleted is each item's remoteid, which AddOrUpdateContent set to the
        /// crawl URL hash. All deletes go out in one Post.
        /// </summary>
        public override ProcessResultWrapper DeleteContent(CrawlItem[] crawlItem, ref StringBuilder trace)
        {
            try
            {
                // This processor is built per call from the same client, role and names as the
                // field.
                KendraIndexCommon.KendraIndexProcessor _indexProcessor = new KendraIndexCommon.KendraIndexProcessor(_kendraClient, _roleArn, _indexName, _dataSourceName, false);
                foreach (CrawlItem item in crawlItem)
                {
                    KendraIndexCommon.Model.KendraDocument doument = new KendraIndexCommon.Model.KendraDocument
                    {
                        DocumentId = item.remoteid,
                        Action = KendraIndexCommon.KendraAction.Delete
                    };
                    _logger.Debug($"Queuing Item to Delete. Id: {item.id} Remote Id: {item.remoteid} to Kendra");
                    _indexProcessor.AddItem(doument);
                }
                // Utils then looks up each item's status in the returned PostStatus by remoteid.
                var PostStatus = _indexProcessor.Post();

                return Utils.BuildProcessResultWrapper(crawlItem, PostStatus);
            }
            catch (Exception ex)
            {
                _logger.Error("DeleteContent failed", ex);
                // Any failure, including one from Post, is returned as a failed result for the
                // whole batch instead of being thrown.
                return DestinationResultsHelper.BuildProcessResultWrapper(crawlItem, ex);
            }
        }

        /// <summary>
        /// Deletes the whole data source and returns 1 on success. Unlike the content methods, it
        /// logs and rethrows errors. A later Init would recreate the data source because it creates
        /// one when missing.
        /// </summary>
        public override int FlushRemoteContent(ref StringBuilder trace)
        {
            try
            {
                KendraIndexCommon.KendraIndexProcessor _indexProcessor = new KendraIndexCommon.KendraIndexProcessor(_kendraClient, _roleArn, _indexName, _dataSourceName, false);
                _indexProcessor.DeleteDataSource();
                return 1;
            }
            catch (Exception ex)
            {
                _logger.Error("FlushRemoteContent failed", ex);
                throw;
            }
        }

        /// <summary>
        /// An empty array returns an empty list without calling the base diagnostics. Otherwise the
        /// list holds the base messages, a size warning, and per-field messages for invalid names
        /// or type settings.
        /// </summary>
        public override List<string> MetadataDiagnostics(MetadataField[] metadataFields)
        {
            _logger.Debug("MetadataDiagnostics for Kendra target started. Diagnosing {0} fields.", metadataFields.Count());

            List<string> diagnosticMessages = new List<string>();

            if (metadataFields.Length == 0)
            {
                return diagnosticMessages;
            }
            diagnosticMessages.AddRange(base.MetadataDiagnostics(metadataFields));

            // Counts active fields that have at least one of refinable, retrievable, searchable or
            // sortable set; full-text-only fields are not counted. For example, 500 such fields
            // add the message and 499 do not.
            int numberOfIndexableFields = metadataFields.Where(metadata => metadata.IsActive && (metadata.IsRefinable || metadata.IsRetrievable || metadata.IsSearchable || metadata.IsSortable)).Count();
            if (numberOfIndexableFields >= 500)
            {
                diagnosticMessages.Add(
                    string.Format("You are trying to create a schema with {0} fields. You can't have more than 999 metadata fields in your Content. Please reduce the number of fields: you can either delete or make inactive any field that you don't need to push in Azure Search.",
                    numberOfIndexableFields));
            }
            foreach (var metadata in metadataFields)
            {
                // Built-in "escbase_" fields are exempt from the name and type checks.
                if (metadata.Name.StartsWith("escbase_"))
                    continue;
                if (!KendraIndexCommon.KendraUtil.IsValidName(metadata.Name))
                    diagnosticMessages.Add($"{metadata.Name} metadata property is Invalid Name. Must Match: [a-zA-Z0-9_][a-zA-Z0-9_-]* ");

                string validationMessage = KendraIndexCommon.KendraUtil.ValidateMetaDataType(
                    metadata.Name,
                    metadata.Type,
                    metadata.IsRefinable,
                    metadata.IsRefinable, 
                    metadata.IsSearchable,
                    metadata.IsSortable,
                    metadata.IsMultiValue);
                // ValidateMetaDataType signals a problem by returning a non-empty string.
                if (!string.IsNullOrEmpty(validationMessage))
                    diagnosticMessages.Add(validationMessage);
            }
            return diagnosticMessages;
        }

        /// <summary>
        /// Works in two passes: first it records eligible fields in _metaDataMapping, then it
        /// compares every mapped field with the index's current schema and collects only new or
        /// changed ones. An empty or null array only logs and does not touch synchronization. A
        /// type change on an existing field throws before any schema update. StartSynchronizing
        /// runs on every non-empty call, even when nothing changed.
        /// </summary>
        public override void SyncMetadata(MetadataField[] metadataFields)
        {
            if (metadataFields == null || metadataFields.Length == 0)
            {
                _logger.Debug("SyncMetadata  for received empty collection of metadata fields.");
            }
            else
            {
                // Metadata What we want to have, evaluate changes and controlling our own objects
                _logger.Debug("SyncMetadata starting for: Synchronizing {0} fields", metadataFields.Count());
                foreach (MetadataField field in metadataFields)
                {
                    // "body", in any case, is never mapped, so it gets no schema entry and is
                    // never sent as a document field.
                    if (field.Name.ToLower() == "body")
                        continue;

                    if (!field.IsActive)
                    {
                        _logger.Debug("KendraTarget.SyncMetadata skipping inactive metadata: {0}", field.Name);
                    }
                    else if (!field.FullTextIndex && !field.IsRefinable && !field.IsRetrievable && !field.IsSortable && !field.IsSearchable)
                    {
                        _logger.Debug("KendraTarget.SyncMetadata skipping not indexable options selected inactive metadata: {0}", field.Name);
                    }
                    else
                    {
                        // Types rejected by IsValidDataType are left out. A field that later
                        // becomes inactive or non-indexable keeps its earlier entry, because
                        // nothing is removed here.
                        if (!KendraIndexCommon.KendraUtil.IsValidDataType(field.Type))
                        {
                            continue;
                        }
                        // Indexer assignment, so a duplicate name keeps the last field seen.
                        _metaDataMapping[field.Name] = field;
                    }
                }
                KendraIndexCommon.KendraIndexProcessor _indexProcessor = new KendraIndexCommon.KendraIndexProcessor(_kendraClient, _roleArn, _indexName, _dataSourceName, false);
                KendraIndexCommon.Model.KendraSchema kendraSchema = new KendraIndexCommon.Model.KendraSchema();
                // The current schema is read from the index; kendraSchema collects only the fields
                // that must be sent.
                KendraIndexCommon.Model.KendraSchema schema = _indexProcessor.Schema;

                // Walks the whole mapping, including entries from earlier syncs, not just the
                // fields passed in this call.
                foreach (var field in _metaDataMapping)
                {
                    if (!KendraIndexCommon.KendraUtil.IsValidDataType(field.Value.Type))
                    {
                        continue;
                    }
                    // A field that qualified only through FullTextIndex is mapped, so its values
                    // still reach the body text, but it is skipped here and gets no schema entry.
                    if (!this._metaDataMapping[field.Key].IsRefinable && !this._metaDataMapping[field.Key].IsRetrievable && !this._metaDataMapping[field.Key].IsSortable && !this._metaDataMapping[field.Key].IsSearchable)
                    {
                        continue;
                    }
                    KendraIndexCommon.Model.KendraMetadata metaData = BuildKendraMetaData(field.Value);
                    if (metaData == null)
                        continue;
                    // An existing field with the same type is resent only if a search flag
                    // differs. For example, a single-value Text field that becomes sortable is
                    // resent with Sortable true. A new field is always added.
                    if (schema.Fields.ContainsKey(field.Key))
                    {
                        KendraIndexCommon.Model.KendraMetadata currentMetadata = schema.Fields[field.Key];
                        if (InvalidMetadataChange(currentMetadata, metaData))
                            throw new Exception($"Invalid Metadata Change. Metadata: {field.Key} can not change from {currentMetadata.Type.ToString()} to {metaData.Type.ToString()}. Flush index to make change");
                        if (MetadataChanged(currentMetadata, metaData))
                            kendraSchema.Fields.Add(field.Key, metaData);
                    }
                    else
                    {
                        kendraSchema.Fields.Add(field.Key, metaData);
                    }
                }
                // Synchronization is stopped before the schema update and restarted after it.
                if (kendraSchema.Fields.Count > 0)
                {
                    _indexProcessor.StopSynchronizing();
                    _logger.Debug("Updating {0} Fields to Schema", kendraSchema.Fields.Count);
                    _indexProcessor.UpdateIndexSchema(kendraSchema);
                }
                _indexProcessor.StartSynchronizing();
            }
        }

        /// <summary>
        /// Only a change of Kendra type is refused; flag changes are handled by MetadataChanged.
        /// </summary>
        private bool InvalidMetadataChange(KendraMetadata currentMetadata, KendraMetadata newMetadata)
        {
            return (currentMetadata.Type != newMetadata.Type);
        }

        private bool MetadataChanged(KendraMetadata currentMetadata, KendraMetadata newMetadata)
        {
            return (currentMetadata.Search.Displayable != newMetadata.Search.Displayable ||
                currentMetadata.Search.Facetable != newMetadata.Search.Facetable ||
                currentMetadata.Search.Searchable   != newMetadata.Search.Searchable ||
                currentMetadata.Search.Sortable     != newMetadata.Search.Sortable);
        }

        /// <summary>
        /// Maps a field type name to a Kendra type and search flags. "Long" and "Integer" become
        /// LONG_VALUE and "DateTime" becomes DATE_VALUE, and neither is ever searchable. Any other
        /// name hits default and returns the new object with its type and search left as
        /// constructed, never null.
        /// </summary>
        private KendraMetadata BuildKendraMetaData(MetadataField metaDataField)
        {
            KendraMetadata metadata = new KendraMetadata();

            switch (metaDataField.Type)
            {
                case "Text":
                    if (metaDataField.IsMultiValue)
                    {
                        metadata.Type = MetaDataType.STRING_LIST_VALUE;
                    }
                    else {
                        metadata.Type = MetaDataType.STRING_VALUE;
                    }
                    // Multi-value text is never sortable. For example, IsMultiValue and IsSortable
                    // both true give STRING_LIST_VALUE with Sortable false.
                    metadata.Search = new MetaDataSearch()
                    {
                        Displayable = metaDataField.IsRetrievable,
                        Facetable = metaDataField.IsRefinable,
                        Searchable = metaDataField.IsSearchable,
                        Sortable = !metaDataField.IsMultiValue && metaDataField.IsSortable
                    };
                    break;
                case "Long":
                case "Integer":
                    metadata.Type = MetaDataType.LONG_VALUE;
                    metadata.Search = new MetaDataSearch()
                    {
                        Displayable = metaDataField.IsRetrievable,
                        Facetable = metaDataField.IsRefinable,
                        Searchable = false,
                        Sortable = metaDataField.IsSortable
                    };
                    break;
                case "DateTime":
                    metadata.Type = MetaDataType.DATE_VALUE;
                    metadata.Search = new MetaDataSearch()
                    {
                        Displayable = metaDataField.IsRetrievable,
                        Facetable = metaDataField.IsRefinable,
                        Searchable = false,
                        Sortable = metaDataField.IsSortable
                    };
                    break;
                default:
                    break;
            }

            return metadata;
        }

        #region Private Methods
        /// <summary>
        /// For each item, it derives the id from the crawl URL hash and writes it back to remoteid.
        /// It then copies mapped metadata into fields, gathers full-text-only values into
        /// FullTextProperties, sets Text from the content and queues the document. One Post sends
        /// the batch. Any exception, including a missing crawl URL, becomes a failed result for the
        /// whole batch.
        /// </summary>
        private ProcessResultWrapper AddOrUpdateContent(CrawlItemData[] crawlItemData, bool isAdd, ref StringBuilder trace)
        {
            KendraIndexCommon.KendraIndexProcessor _indexProcessor = new KendraIndexCommon.KendraIndexProcessor(_kendraClient, _roleArn, _indexName, _dataSourceName, false);
           
            try
            {
                foreach (CrawlItemData item in crawlItemData)
                {
                    StringBuilder bodyValues = new StringBuilder();
                    // get hash of valuse of escbase_crawlurl. we have already done escape so just directly hash
                    string docId = GetDocumentId(item);
                    // remoteid must be set before Post, because Utils finds each item's status by
                    // it and DeleteContent uses it as the document id.
                    item.remoteid = docId;
                    _logger.Debug($"[AddOrUpdateContent] {(isAdd ? "Adding" : "Updating")} Indexing crawl Document ID: {docId} item with UID: {item.uid}, ID: {item.id}, remote ID: {item.remoteid} and URL: {item.CrawlUrl}");

                    KendraIndexCommon.Model.KendraDocument doument = new KendraIndexCommon.Model.KendraDocument
                    {
                        DocumentId = docId,
                        Action = KendraIndexCommon.KendraAction.Update
                    };
                    HashSet<string> skippedProperties = new HashSet<string>();
                    HashSet<string> nullValues = new HashSet<string>();
                    // Properties that are unmapped or have null values are only collected for the
                    // debug lines after the loop.
                    foreach (SPWMetaData metaData in item.metadata)
                    {
                        string propName = metaData.strPropID;
                        if (!_metaDataMapping.ContainsKey(propName))
                        {
                            skippedProperties.Add(propName);
                            continue;
                        }
                        if (metaData.dataValue == null)
                        {
                            nullValues.Add(propName);
                            continue;
                        }
                        string metadataName = this._metaDataMapping[propName].Name;
                        MetadataField metadataField = this._metaDataMapping[propName];
                        // Any of the four indexing flags sends the property as a document field
                        // through BuildItemProperty.
                        if (metadataField.IsRefinable
                            || metadataField.IsRetrievable
                            || metadataField.IsSearchable
                            || metadataField.IsSortable) 
                            BuildItemProperty(doument, propName, metaData);
                        // Full-text fields that are not searchable go into the body text. One that
                        // is also retrievable, refinable or sortable is sent both ways.
                        if (metadataField.FullTextIndex && !metadataField.IsSearchable && metaData.dataValue != null)
                            AddBulkValues(bodyValues, metaData.dataValue);

                    }
                    // Text is set only when the content is non-empty.
                    if (!string.IsNullOrEmpty((string)item.Content))
                    {
                        doument.Text = (string)item.Content;
                    }
                    // FullTextProperties holds one line per value, as built by AddBulkValues.
                    if(bodyValues.Length > 0)
                        doument.FullTextProperties = bodyValues.ToString();
                    _indexProcessor.AddItem(doument);
                    _logger.Debug($"Queuing {(isAdd ? "Add" : "Update")} Item: {docId} to Kendra");
                    _logger.Debug("Skipped Properties not part of the metadata mapping: {0}", skippedProperties.Count == 0 ? "None" : String.Join(";", skippedProperties));
                    _logger.Debug("Null Properties not part of the metadata mapping: {0}", nullValues.Count == 0 ? "None" : String.Join(";", nullValues));
                }
                KendraIndexCommon.Model.PostStatus postStatus = _indexProcessor.Post();
                _logger.Debug($"Posting Complete");
                return Utils.BuildProcessResultWrapper(crawlItemData, postStatus);
            }
            catch (Exception ex)
            {
                _logger.Error("AddOrUpdateContent failed.", ex);
                return DestinationResultsHelper.BuildProcessResultWrapper(crawlItemData, ex);
            }
        }
        /// <summary>
        /// An array adds one line per element, a DateTime uses the ISO 8601 round-trip "o" format,
        /// and anything else adds its ToString.
        /// </summary>
        private void AddBulkValues(StringBuilder bulkValues, object propertyValue)
        {
            if (propertyValue.GetType().IsArray)
            {
                //If the body property is a list property, add each item to the body value
                foreach (object objectInArray in (propertyValue as IEnumerable))
                {
                    bulkValues.AppendLine(objectInArray.ToString());
                }
            }
            else if (propertyValue is DateTime)
            {
                bulkValues.AppendLine(((DateTime)propertyValue).ToString("o"));
            }
            //If it's not an array, use the standard string sanitation code
            else
            {
                bulkValues.AppendLine(propertyValue.ToString());
            }

        }

        /// <summary>
        /// Turns one metadata value into document fields. A single string goes through
        /// ValidateStringValue and logs a warning when it is changed. Dates and ints are added
        /// under the property's own name. String arrays are validated as a list. Other data types
        /// and non-string arrays add nothing, as do empty strings and empty arrays.
        /// </summary>
        private void BuildItemProperty(KendraIndexCommon.Model.KendraDocument document, string propName, DorbeRex.Search.Common.SPWMetaData metadata)
        {
            if (!metadata.isArrayValue)
            {
                switch (metadata.dataType)
                {
                    case DorbeRex.Search.Common.SPWMetaData.DataTypeEnum.STRING:
                        string value = (string)metadata.dataValue;
                        if (!string.IsNullOrEmpty((string)metadata.dataValue))
                        {
                            value = KendraIndexCommon.KendraUtil.ValidateStringValue((string)metadata.dataValue);
                            if (value != (string)metadata.dataValue)
                                _logger.Warn("Property {0} truncated to {1} characters. Submitted Length: {2} Max Length: 2048", propName, KendraIndexCommon.KendraUtil.MaxStringLength, (string)metadata.dataValue);
                            // The title only sets DocumentTitle. The file extension sets FileType
                            // and is also kept as a field. The URL and content source are renamed
                            // to "_source_uri" and "_category" and are not kept under their own
                            // names.
                            switch (propName.ToLowerInvariant())
                            {
                                case "escbase_title":
                                    document.DocumentTitle = value;
                                    break;
                                case "escbase_fileextension":
                                    document.FileType = value;
                                    document.Fields.Add(new KendraIndexCommon.Model.KendraField { Name = propName, MetaDataType = MetaDataType.STRING_VALUE, ObjectValue = value });
                                    break;
                                case "escbase_url":
                                    document.Fields.Add(new KendraIndexCommon.Model.KendraField { Name = "_source_uri", MetaDataType = MetaDataType.STRING_VALUE, ObjectValue = value });
                                    break;
                                case "escbase_contentsource":
                                    document.Fields.Add(new KendraIndexCommon.Model.KendraField { Name = "_category", MetaDataType = MetaDataType.STRING_VALUE, ObjectValue = value });
                                    break;
                                default:
                                    document.Fields.Add(new KendraIndexCommon.Model.KendraField { Name = propName, MetaDataType = MetaDataType.STRING_VALUE, ObjectValue = value });
                                    break;
                            }
                        }
                        break;
                    case DorbeRex.Search.Common.SPWMetaData.DataTypeEnum.DATE:
                        document.Fields.Add(new KendraIndexCommon.Model.KendraField { Name = propName, MetaDataType = MetaDataType.DATE_VALUE, ObjectValue = (DateTime)metadata.dataValue });
                        // The last-update date is also copied into "_last_updated_at". This match
                        // is case-sensitive, unlike the lowercased string switch.
                        if(propName == "escbase_lastupdateutc")
                            document.Fields.Add(new KendraIndexCommon.Model.KendraField { Name = "_last_updated_at", MetaDataType = MetaDataType.DATE_VALUE, ObjectValue = (DateTime)metadata.dataValue });
                        break;
                    case DorbeRex.Search.Common.SPWMetaData.DataTypeEnum.INTEGER:
                        // The value is unboxed as an int, so any other boxed type throws. It is
                        // then widened to long for LONG_VALUE, so 42 becomes 42L.
                        document.Fields.Add(new KendraIndexCommon.Model.KendraField { Name = propName, MetaDataType = MetaDataType.LONG_VALUE, ObjectValue = long.Parse(((int)metadata.dataValue).ToString()) });
                        break;
                }
            }
            else
            {
                List<string> stringValues = new List<string>();
                SPWMetaData.DataTypeEnum dataType = metadata.dataType;
                if (dataType == SPWMetaData.DataTypeEnum.STRING)
                {
                    // Each element's ToString builds the list; comparing its count with the
                    // validated list shows whether values were dropped.
                    List<string> stringList2 = (metadata.dataValue as IEnumerable).Cast<object>().Select<object, string>(x => x.ToString()).ToList<string>();
                    if (stringList2.Count > 0)
                    {
                        List<string> values = KendraIndexCommon.KendraUtil.ValidateStringValues(stringList2);
                        if (values.Count != stringList2.Count)
                            _logger.Warn("Property {0} truncated to {1} values. Submitted Values: {2} Max Values: {1}", propName, KendraIndexCommon.KendraUtil.MaxMultiValues, stringList2.Count);
                        switch (propName.ToLowerInvariant())
                        {
                            case "escbase_author":
                                // Author lists go only to Kendra's "_authors" field.
                                document.Fields.Add(new KendraIndexCommon.Model.KendraField { Name = "_authors", MetaDataType = MetaDataType.STRING_LIST_VALUE, ObjectValue = values });
                                break;
                            case "escbasebadocacl":
                                document.Fields.Add(new KendraIndexCommon.Model.KendraField { Name = propName, MetaDataType = MetaDataType.STRING_LIST_VALUE, ObjectValue = values });
                                // ACL entries come from the raw values, not the validated list.
                                // Values starting with "0" become ALLOW entries and all others
                                // DENY, each as USER_OR_GROUP_STORE.
                                var ACLS = (metadata.dataValue as IEnumerable).Cast<object>().Select<object, string>(x => x.ToString()).ToList<string>();
                                foreach (string item in ACLS)
                                {
                                    if (item.StartsWith("0"))
                                        document.ACLS.Add(new KendraIndexCommon.Model.ACL { Access = ACLAcess.ALLOW, Name = item, Type = ACLType.USER_OR_GROUP_STORE });
                                    else
                                        document.ACLS.Add(new KendraIndexCommon.Model.ACL { Access = ACLAcess.DENY, Name = item, Type = ACLType.USER_OR_GROUP_STORE });
                                }

                                break;
                            default:
                           
                                document.Fields.Add(new KendraIndexCommon.Model.KendraField { Name = propName, MetaDataType = MetaDataType.STRING_LIST_VALUE, ObjectValue = values });
                                break;
                        }
                    }
                }
                
            }
        }

        /// <summary>
        /// The first metadata entry named "escbase_crawlurl" (case-insensitive, current culture)
        /// supplies the id. Without one, this logs and throws, and AddOrUpdateContent turns that
        /// into a failed batch.
        /// </summary>
        private string GetDocumentId(CrawlItemData item)
        {
            foreach (SPWMetaData md in item.metadata)
            {
                if (String.Equals(md.strPropID, "escbase_crawlurl", StringComparison.CurrentCultureIgnoreCase))
                {
                    string id = GetSha256Hash(md.dataValue.ToString());

                    return id;
                }
            }

            string message = $"[Kendra Target] Could not build and ID for the document. escbase_crawlurl does not exist in the crawl item metadata.";
            _logger.Error(message);
            throw new ArgumentException(message);
        }
        /// <summary>
        /// The same URL always gives the same id. Base64 of the 32-byte SHA-256 digest is 44
        /// characters with one "=" pad. Dropping "=", "+" and "/" leaves at most 43 characters,
        /// fewer when "+" or "/" occur. Empty input returns an empty string without hashing.
        /// </summary>
        private string GetSha256Hash(string input)
        {
            if (String.IsNullOrEmpty(input))
                return String.Empty;

            SHA256Managed crypt = new SHA256Managed();
            byte[] hash = crypt.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
            string encodedValue = Convert.ToBase64String(hash)
                .Replace("=", "")
                .Replace("+", "")
                .Replace("/", "");
            return encodedValue;
        }
        #endregion
    }
}

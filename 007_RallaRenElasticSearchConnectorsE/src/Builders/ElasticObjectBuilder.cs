/*
 * Turns a batch of crawled items into bulk index descriptors for an Elasticsearch-style index.
 * BuildElasticObjects handles each item in order: a child item first gets its parent document id
 * written into its metadata, then metadata that passes the mapping filter is copied into a
 * dictionary, a combined full-text field is added, and dotted keys are expanded into nested
 * objects. Document ids come from GetDocumentId, which uses an existing target id or otherwise a
 * SHA-256 hash of the lowercased crawl URL. A null or empty mapping turns filtering off, so every
 * non-null property and the whole content are indexed.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using DorbeRex.Toolkit.Common;
using DorbeRex.Search.Common;
using DorbeRex.Search.Logging;
using DorbeRex.Search.DataAccess;

using RallaRen.ElasticSearch.Indexing.Managers;
using static DorbeRex.Search.DataAccess.SharedSearchEngineMetadataParameters;
using RallaRen.Elasticsearch.Models;

namespace RallaRen.ElasticSearch.ConnectorsExtension.Builders
{
    /// <summary>
    /// Holds only the target index name, which is stamped on every descriptor this instance
    /// produces.
    /// </summary>
    public class ElasticObjectBuilder
    {
        private readonly static ILogger _logger = LogManager.GetLogger(typeof(ElasticObjectBuilder));
        private readonly string _indexName;

        public ElasticObjectBuilder(string indexName)
        {
            _indexName = indexName;
        }

        /// <summary>
        /// Returns one descriptor per item, in input order. documentId is the parent id written
        /// into child items. The items' metadata objects are changed in place (a property rename
        /// and the parent id), so the caller's array sees those changes.
        /// </summary>
        public List<BulkDescriptor> BuildElasticObjects(CrawlItemData[] items, string documentId, Dictionary<string, MetadataItem> metadataMapping, string fullTextPropName, int maxTextSize)
        {
            _logger.Debug($"[ElasticObjectBuilder] Started building Elastic objects for document with id: {documentId}. Items count for this document: {items.Length}");
            var stopwatch = Stopwatch.StartNew();
            var indexObjects = new List<BulkDescriptor>();

            //the method is called per item (mapped per item)
            // scope of the metadata is limited only to the current item

            foreach (var item in items)
            {
                // A fresh dictionary per item keeps one item's metadata out of another item's
                // document.
                Dictionary<string, object> document = new();

                // This must run before the metadata loop so the parent id it writes is the value
                // copied into the document; a child item without escbase_originaldocumentid throws
                // here and aborts the whole batch.
                AppendOriginalDocumentIdMetadata(item, documentId);

                foreach (SPWMetaData metadata in item.metadata)
                {
                    // make sure to adjust accordingly the property name for docs crawled and indexed prior to 5.1 
                    if (string.Equals(metadata.strPropID, "escbase_badocacl", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The rename is written back to the item, so the later full-text step and
                        // the mapping lookup both see the new id.
                        metadata.strPropID = "escbasebadocacl";
                    }

                    // ignore metadata that is not part of the mappings
                    if ((metadataMapping != null && metadataMapping.Count > 0 && !metadataMapping.ContainsKey(metadata.strPropID)) || metadata.dataValue == null)
                    {
                        // A property is dropped when a non-empty mapping lacks its id or when its
                        // value is null; with a null or empty mapping only null values are
                        // dropped. Whether the lookup ignores case depends on the comparer of the
                        // caller's dictionary (OpensearchTargetBase passes OrdinalIgnoreCase).
                        _logger.Debug("[ElasticObjectBuilder] Property '{0}' is not part of the metadata mapping or is null and will be skipped", metadata.strPropID);
                        continue;
                    }
                    
                    // The mapping type only changes behaviour for the Table case inside
                    // AddMetadataToObject.
                    AddMetadataToObject(document, metadata.strPropID, metadata.dataValue, GetMappingType(metadata.dataType), metadataMapping);
                }
                // This step reads item.metadata directly rather than the document, so it does not
                // depend on which properties were copied above.
                AddFullTextContentMetadataToObject(document, item, metadataMapping, fullTextPropName, maxTextSize);
                // Expansion comes last so that mapped titles and the full-text property name
                // containing dots are nested as well.
                document = ExpandDocument(document);

                // GetDocumentId is called only for non-child items, so children need neither a
                // target id nor escbase_crawlurl.
                indexObjects.Add(new BulkIndexDescriptor
                {
                    Index = _indexName,
                    // no point specifying the ID for child items
                    Id = item.IsChildItem ? null : GetDocumentId(item),
                    Document = document,
                });
            }
            stopwatch.Stop();
            _logger.Debug($"[ElasticObjectBuilder] Finished building Elastic objects for batch in {stopwatch.ElapsedMilliseconds} ms.");
            return indexObjects;
        }

        /// <summary>
        /// Only child items are touched: the first metadata entry whose id is exactly
        /// escbase_originaldocumentid, compared case-sensitively, has its value replaced by
        /// documentId. Parent items pass through unchanged.
        /// </summary>
        public static void AppendOriginalDocumentIdMetadata(CrawlItemData crawlItemData, string documentId)
        {
            if (crawlItemData.IsChildItem)
            {
                var metadata = crawlItemData.metadata
                    .AsEnumerable()
                    .Where(x => x.strPropID == "escbase_originaldocumentid")
                    .FirstOrDefault();

                if (metadata == null)
                {
                    throw new Exception("[SetOriginalDocumentId] Trying to set the parent id of an item that does not have escbase_originaldocumentid metadata defined.");
                }
                metadata.dataValue = documentId;
            }
        }

        /// <summary>
        /// Precedence: a non-empty TargetSpecificId wins; otherwise the first escbase_crawlurl
        /// entry, matched ignoring case, is hashed. An ArgumentException is thrown when neither
        /// exists.
        /// </summary>
        public string GetDocumentId(CrawlItemData item)
        {
            if (!string.IsNullOrEmpty(item.TargetSpecificId))
            {
                _logger.Trace($"[EnsureAndGetDocumentId] Item already exists and has a remote id assinged to it, returning already existing id: {item.TargetSpecificId}");
                return item.TargetSpecificId;
            }            
            foreach (SPWMetaData metadata in item.metadata)
            {
                if (string.Equals(metadata.strPropID, "escbase_crawlurl", StringComparison.CurrentCultureIgnoreCase))
                {
                    string documentId = GetSha256Hash(metadata.dataValue.ToString().ToLowerInvariant());
                    return documentId;
                }
            }

            var error = $"[ElasticTarget] Could not build and ID for the document. escbase_crawlurl does not exist in the crawl item metadata.";
            _logger.Error(error);
            throw new ArgumentException(error);
        }

        /// <summary>
        /// A 32-byte digest encodes to 44 Base64 characters ending in one '='. Stripping '=', '+'
        /// and '/' leaves only letters and digits: 43 characters, or fewer when '+' or '/' occur.
        /// </summary>
        private static string GetSha256Hash(string input)
        {
            // Empty input yields an empty string instead of a hash of zero bytes.
            if (string.IsNullOrEmpty(input)) return string.Empty;

            var mySHA256 = new SHA256Managed();
            byte[] hashValue = mySHA256.ComputeHash(Encoding.UTF8.GetBytes(input));

            var hash = Convert.ToBase64String(hashValue).Replace("=", "").Replace("+", "").Replace("/", "");
            return hash;
        }

        /// <summary>
        /// With no schema, the field receives the raw content with no length limit. With a schema,
        /// the values of properties present in the schema and flagged IsFullTextIndex are written
        /// one per line, followed by content trimmed to the remaining budget. Only the content is
        /// trimmed, so the metadata lines alone can exceed maxTextSize.
        /// </summary>
        internal static void AddFullTextContentMetadataToObject(Dictionary<string, object> document,
                                                        CrawlItemData item,
                                                        Dictionary<string, MetadataItem> propertiesDefinedInSchema,
                                                        string fullTextPropName, int maxTextSize)
        {
            // If there are no metadata defined i.e. the file 
            // is being crawled for the first time then we want to index the content
            if (propertiesDefinedInSchema == null || propertiesDefinedInSchema.Count == 0)
            {
                document[fullTextPropName] = (string)item.Content;
            }
            else
            {
                //if metadata is defined then we want to check if we can index the metadata
                var bulkValues = new StringBuilder();

                foreach (SPWMetaData metadata in item.metadata)
                {
                    if (!propertiesDefinedInSchema.ContainsKey(metadata.strPropID)) //can be scrubbed if tied to a Category
                    { continue; }

                    MetadataItem md = propertiesDefinedInSchema[metadata.strPropID];
                    if (!md.IsFullTextIndex)
                    { continue; }

                    if (metadata.dataValue == null)
                    { continue; }

                    AddBulkValues(bulkValues, metadata.dataValue);
                }

                // we can still add text to content
                var fullTextMaxLength = maxTextSize - bulkValues.Length;
                var content = (string)item.Content;
                if (!string.IsNullOrEmpty(content))
                {
                    // Example: maxTextSize 100, metadata lines totalling 30 characters, content
                    // 120 characters: the budget is 70, so the first 70 characters are appended.
                    // If the metadata reaches 100 or more, the budget is zero or negative and no
                    // content is added.
                    if (fullTextMaxLength >= content.Length)
                    { bulkValues.Append(content); }
                    else if (fullTextMaxLength > 0)
                    { bulkValues.Append(content.Substring(0, fullTextMaxLength)); }
                }

                //index the full text metadata
                document[fullTextPropName] = bulkValues.ToString();
            }
        }

        /// <summary>
        /// Converts a DataTable to a dictionary only when the type maps to Table. With no schema,
        /// the value is stored under its crawl property id. Otherwise it is stored under the schema
        /// item's Title, but only if the item is refinable, retrievable, searchable or sortable. A
        /// later write to the same key replaces the earlier one.
        /// </summary>
        private void AddMetadataToObject(Dictionary<string, object> document,
                                             string propertyName,
                                             object propertyValue, MappingType mappingType,
                                             Dictionary<string, MetadataItem> propertiesDefinedInSchema)
        {
            // hack - this will make sure that we can deserialize data (tables)
            // that has been processed by dataroom crawlers, which is not serializable by default
            if (mappingType == MappingType.Table && propertyValue is System.Data.DataTable)
            {
                propertyValue = DataTableTranslator.DataTableToDictionary(propertyValue as System.Data.DataTable);
            }

            // if the properties are not defined in the schema or includded in one of the categories then all metadata indexed can be saved
            if (propertiesDefinedInSchema == null || propertiesDefinedInSchema.Count == 0)
            {
                document[propertyName] = propertyValue;
                return;
            }

            // if the schema is defined then we want to only index the metadata that is defined in the schema                  
            if (propertiesDefinedInSchema.ContainsKey(propertyName))
            {
                // The document key is the schema Title rather than the crawl id;
                // OpensearchTargetBase keys its mapping by Title, so the two differ at most in
                // case.
                var mappedName = propertiesDefinedInSchema[propertyName].Title;
                var metadataItem = propertiesDefinedInSchema[propertyName];

                if (metadataItem.IsRefinable || metadataItem.IsRetrievable || metadataItem.IsSearchable || metadataItem.IsSortable)
                {
                    document[mappedName] = propertyValue;
                }
            }
        }

        /// <summary>
        /// Every value ends with a line break. Arrays are written element by element, DateTime in
        /// the ISO 8601 round-trip format "o", and DataTable as JSON; anything else uses ToString.
        /// A string is not an array, so it reaches the last line.
        /// </summary>
        private static void AddBulkValues(StringBuilder bulkValues, object propertyValue)
        {
            if (propertyValue.GetType().IsArray)
            {
                foreach (var value in (System.Collections.IEnumerable)propertyValue)
                {
                    bulkValues.AppendLine(value.ToString());
                }
                return;
            }

            if (propertyValue is DateTime)
            {
                bulkValues.AppendLine(((DateTime)propertyValue).ToString("o"));
                return;
            }

            if (propertyValue is System.Data.DataTable)
            {
                bulkValues.AppendLine(DataTableTranslator.DataTableToJSON(propertyValue as System.Data.DataTable));
                return;
            }

            bulkValues.AppendLine(propertyValue.ToString());
        }

        // this method will create objects within objects based on the property name ( contains '.')
        // ex: ("SPMetadata.BusinessUnit", "Business Unit 111") --> {"SPMetadata":{"BusinessUnit":"Business Unit 111"}}
        private Dictionary<string, object> ExpandDocument(Dictionary<string, object> originalDocument)
        {
            // When no key contains a dot, the same dictionary instance is returned without
            // copying.
            var key = originalDocument.Keys.ToList().Find(key => key.Contains("."));
            if (key is null)
            {
                return originalDocument;
            }

            // Split the property name into its individual components            
            var newDoc = new Dictionary<string, object>();
            // Example: "a.b"=1 and "a.c"=2 become {"a":{"b":1,"c":2}}; keys without dots are
            // copied at the top level.
            foreach (var pair in originalDocument)
            {
                var propertyNameParts = pair.Key.Split('.');
                var newDocCurrent = newDoc;
                for (var i = 0; i < propertyNameParts.Length - 1; i++)
                {
                    var key1 = propertyNameParts[i];
                    if (newDocCurrent.ContainsKey(key1))
                    {
                        // This throws when a prefix already holds a non-dictionary value, for
                        // example when "a"=1 is enumerated before "a.b"=2.
                        newDocCurrent = newDocCurrent[key1] as Dictionary<string, object>;
                        if (newDocCurrent == null)
                        {
                            throw new ArgumentException($"[ElasticObjectBuilder] Error when building the index object.");
                        }
                    }
                    else
                    {
                        var value = new Dictionary<string, object>();
                        newDocCurrent[key1] = value;
                        newDocCurrent = value;
                    }
                }

                var lastKey = propertyNameParts.Last();
                newDocCurrent[lastKey] = pair.Value;
            }

            return newDoc;
        }

        /// <summary>
        /// FLOAT and INTEGER both map to Numeric; any other unlisted type maps to Unknown, which
        /// AddMetadataToObject handles like every non-Table type.
        /// </summary>
        private MappingType GetMappingType(SPWMetaData.DataTypeEnum dataType)
        {
            return dataType switch
            {
                SPWMetaData.DataTypeEnum.DATETIME => MappingType.Date,
                SPWMetaData.DataTypeEnum.FLOAT or SPWMetaData.DataTypeEnum.INTEGER => MappingType.Numeric,
                SPWMetaData.DataTypeEnum.BOOLEAN => MappingType.Boolean,
                SPWMetaData.DataTypeEnum.STRING => MappingType.String,
                SPWMetaData.DataTypeEnum.TUPLE => MappingType.Table,
                _ => MappingType.Unknown,
            };
        }

    }
}

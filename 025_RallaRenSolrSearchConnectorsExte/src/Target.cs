/*
 * Shared base for the Solr destinations. It turns crawl batches into Solr documents and deletions,
 * keeps the field mapping, and leaves the choice of index processor to each subclass through
 * GetIndexProcessor. SyncMetadata fills _solrMapping from the configured metadata fields.
 * AddOrUpdateContent then reads that mapping to decide which crawl properties become typed Solr
 * fields, which feed a combined full-text field, and which also get an analyzed companion field.
 * Each document's id is a hash of its crawl URL, written back to the crawl item as its remote id
 * so DeleteContent can delete by that id. Each batch is queued on one processor and posted once.
 */
using RallaRen.ContentProcessing;
using RallaRen.SolrIndexCommon;
using DorbeRex.Search.Common;
using RallaRen.SolrIndexCommon.Model;
using RallaRen.SolrIndexCommon.Utilities;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RallaRen.SolrSearch.ConnectorsExtension
{
   public abstract class Target : iDestination
   {
      /// <summary>
      /// Methods here call this once per batch and use that one instance for both queuing and
      /// posting.
      /// </summary>
      protected abstract ISolrIndexProcessor GetIndexProcessor();

      private readonly ILogger _logger = LogManager.GetLogger(typeof(Target));
      /// <summary>
      /// Characters kept in index names besides letters and digits.
      /// </summary>
      private readonly char[] allowedCharacters = { '.', '_', '-' };
      /// <summary>
      /// Keyed by metadata name ignoring case, so "Title" and "title" share one entry. SyncMetadata
      /// writes it; document building, collection creation and schema pushes read it.
      /// </summary>
      public Dictionary<string, MetadataField> _solrMapping = new Dictionary<string, MetadataField>(StringComparer.OrdinalIgnoreCase);

      static Object _locker = new Object();

      public Target(ContentItem contentItem, IDalServiceFactory dalServiceFactory) : base(contentItem, dalServiceFactory)
      {}

      public Target()
      {}

      public override string GetIndexName(string contentName)
      {
         string cleanedName = contentName;

         // Null and empty names are rejected, since no collection name can be derived from them.
         if (String.IsNullOrEmpty(cleanedName))
            throw new Exception("Content name is empty. Cannot create Solr collection from content");

         // Strips every leading hyphen, e.g. "--docs" becomes "docs".
         while (cleanedName[0] == '-')
         {
            cleanedName = cleanedName.Substring(1);
         }

         var tempCleanedName = cleanedName;
         // Walks the name as it was after hyphen stripping. Each Replace removes all copies of a
         // disallowed character at once, e.g. "My Docs!" becomes "MyDocs". Unicode letters such as
         // 'é' count as letters and are kept.
         foreach (var ch in tempCleanedName)
         {
            if (!Char.IsLetterOrDigit(ch) && (!allowedCharacters.Contains<Char>(ch)))
            {
               cleanedName = cleanedName.Replace(ch.ToString(), String.Empty);
            }
         }

         return cleanedName;
      }

      public override ProcessResultWrapper AddContent(CrawlItemData[] crawlItemData, int maxTextSize, ref StringBuilder trace)
      {
         // Add and update both build documents with the AddUpdate action, so both entry points
         // share one path.
         return AddOrUpdateContent(crawlItemData, ref trace);
      }

      public override ProcessResultWrapper UpdateContent(CrawlItemData[] crawlItemData, int maxTextSize, ref StringBuilder trace)
      {
         return AddOrUpdateContent(crawlItemData, ref trace);
      }

      public override ProcessResultWrapper DeleteContent(CrawlItem[] crawlItem, ref StringBuilder trace)
      {
         try
         {
            var indexProcessor = GetIndexProcessor();
            // Each delete targets the remote id, which AddOrUpdateContent set to the hashed
            // document id; ids only match for items indexed through this path.
            foreach (var curItem in crawlItem)
            {
               _logger.Debug(String.Format("Processing Delete Item: {0}", curItem.remoteid));
               var ci = new Item();
               ci.ItemProperties.Add(new Property<SolrAction>
               {
                  Name = typeof(SolrAction).ToString(),
                  Value = SolrAction.Delete
               });
               ci.ItemProperties.Add(new Property<String>
               {
                  Name = "id",
                  Value = curItem.remoteid
               });

               _logger.Debug(String.Format("Queuing Item: {0} to Solr", curItem.id));
               indexProcessor.AddItem(ci);
            }

            _logger.Debug(String.Format("Posting Solr Queue"));
            // One post covers the whole batch, and Utils maps its status back onto the crawl
            // items.
            var postStatus = indexProcessor.Post();
            _logger.Debug(String.Format("Posting Complete"));
            return Utils.BuildProcessResultWrapper(crawlItem, postStatus);
         }
         catch (Exception ex)
         {
            _logger.Error("DeleteContent failed", ex);
            throw;
         }
      }

      public override List<string> MetadataDiagnostics(MetadataField[] metadataFields)
      {
         _logger.Debug("MetadataDiagnostics for Solr target started. Diagnosing {0} fields.", metadataFields.Count());

         var message = new List<string>();

         // An empty field list returns an empty list without running the base checks.
         if (metadataFields.Length == 0)
         {
            return message;
         }

         message.AddRange(base.MetadataDiagnostics(metadataFields));
         return message;
      }

      public override void SyncMetadata(MetadataField[] metadataFields)
      {
         var indexProcessor = GetIndexProcessor();
         // Null or empty input leaves the mapping and the schema untouched.
         if (metadataFields == null || metadataFields.Length == 0)
         {
            _logger.Debug(String.Format("SyncMetadata  for {0} received empty collection of metadata fields.", indexProcessor.Collection));
            return;
         }

         _logger.Debug(String.Format("SyncMetadata starting for:{0}. Synchronizing {1} fields", indexProcessor.Collection, metadataFields.Count()));

         foreach (var metadata in metadataFields)
         {
            // Entries are overwritten by name and never removed here, so a field that turns
            // inactive keeps any entry it got from an earlier sync.
            if (metadata.IsActive)
               _solrMapping[metadata.Name] = metadata;
            else
               _logger.Debug("SolrTarget.SyncMetadata skipping inactive metadata: {0}", metadata.Name);


            // Only Text fields that are searchable or refinable get an analyzed companion; this
            // check also runs for inactive fields.
            if (metadata.Type != "Text" || (!metadata.IsSearchable && !metadata.IsRefinable))
            {
               continue;
            }

            // The companion copies every flag but takes the analyzed field type, and its name is
            // the source name plus AnalyzedFieldSuffix, so a field Title yields a second entry
            // keyed Title followed by that suffix.
            var analyzedMetadata = new MetadataField()
            {
               IsActive = metadata.IsActive,
               IsMultiValue = metadata.IsMultiValue,
               ExactMatch = metadata.ExactMatch,
               FullTextIndex = metadata.FullTextIndex,
               IsRefinable = metadata.IsRefinable,
               IsRetrievable = metadata.IsRetrievable,
               IsSearchable = metadata.IsSearchable,
               IsSortable = metadata.IsSortable,
               Type = SolrUtilities.AnalyzedFieldType,
               Name = metadata.Name + SolrUtilities.AnalyzedFieldSuffix
            };

            _solrMapping[metadata.Name + SolrUtilities.AnalyzedFieldSuffix] = analyzedMetadata;
         }

         // The schema is pushed only when the index already exists; otherwise the mapping is used
         // the next time GetOrCreateCollection runs.
         if (indexProcessor.IndexExists())
            indexProcessor.PushSchemaForConfig(_solrMapping);
      }

      /// <summary>
      /// Builds from the instance's _solrMapping and the processor's own collection name; the
      /// targetIndex and mapping arguments are not read.
      /// </summary>
      public String CreateCollection(string targetIndex, Dictionary<string, MetadataField> mapping)
      {
         return GetIndexProcessor().GetOrCreateCollection(_solrMapping);
      }

      private ProcessResultWrapper AddOrUpdateContent(CrawlItemData[] crawlItemData, ref StringBuilder trace)
      {
         // Created outside the try, so a failure while building the processor is not logged by the
         // catch below.
         var indexProcessor = GetIndexProcessor();

         try
         {
            foreach (var curItem in crawlItemData)
            {
               _logger.Debug(String.Format("[AddOrUpdateContent] Indexing crawl item with UID: {0}, ID: {1}, remote ID: {2} and URL: {3}",
                  curItem.uid, curItem.id, curItem.remoteid, curItem.Url));

               //UIDs are case sensitive, Solr strings are not, hence the same UID in different cases will occupy different entries in Solr
               string docId = GetDocumentId(curItem);

               //update remote id so the post process has a way to know what to return to the invoking crawl server
               curItem.remoteid = docId;

               _logger.Debug(String.Format("[AddOrUpdateContent] The Solr Document ID is {0}", docId));

               //build a Solr doc
               var item = new Item();
               // Every document carries its id and the AddUpdate action, with the action keyed by
               // the enum type's full name, as in DeleteContent.
               item.ItemProperties.Add(new Property<String>
               {
                  Name = "id",
                  Value = docId
               });
               item.ItemProperties.Add(new Property<SolrAction>
               {
                  Name = typeof(SolrAction).ToString(),
                  Value = SolrAction.AddUpdate
               });

               // Collects text for the combined full-text field: the values of FullTextIndex
               // fields plus the item content.
               var bulkValues = new List<String>();
               foreach (SPWMetaData metadata in curItem.metadata)
               {
                  string propId = metadata.strPropID.ToLowerInvariant();

                  // Unmapped properties and null values are skipped for this document only; the
                  // other properties and items still go through.
                  if (!_solrMapping.ContainsKey(propId) || metadata.dataValue == null)
                  {
                     _logger.Debug("[Solr AddOrUpdateContent] Property '{0}' is not part of the metadata mapping or is null and will be skipped", propId);
                     //this item may not be added in this stream continue with the rest;
                     //don't terminate
                     continue;
                  }

                  string propName;
                  MetadataField mappingProperty;
                  if (_solrMapping.ContainsKey(propId))
                  {
                     propName = _solrMapping[propId].Name;
                     mappingProperty = _solrMapping[propId];
                     if (mappingProperty.FullTextIndex)
                        if (metadata.dataValue != null)
                           AddBulkValues(bulkValues, metadata.dataValue);

                     // A typed field is written under the mapping's Name only when at least one of
                     // these four flags is set; a field with only FullTextIndex reaches Solr
                     // through the bulk text alone.
                     if (mappingProperty.IsRefinable || mappingProperty.IsRetrievable || mappingProperty.IsSearchable || mappingProperty.IsSortable)
                     {
                        BuildItemProperty(item, propName, metadata);
                     }
                  }
                  // Text fields that SyncMetadata gave an analyzed companion are written a second
                  // time under the companion's name.
                  var analyzedProperty = propId + SolrUtilities.AnalyzedFieldSuffix;
                  if(_solrMapping.ContainsKey(analyzedProperty))
                  {
                     BuildItemProperty(item, _solrMapping[analyzedProperty].Name, metadata);
                  }
               }

               if (curItem.Content != null)
               {
                  AddBulkValues(bulkValues, (string)curItem.Content);
               }

               // The full-text field is added even when bulkValues is empty.
               item.ItemProperties.Add(new Property<List<String>>
               {
                  Name = SolrUtilities.FullMetadataTextFieldName,
                  Value = bulkValues
               });
               _logger.Debug(String.Format("Queuing Item: {0} to Solr", curItem.id));
               indexProcessor.AddItem(item);
            }

            _logger.Debug(String.Format("Posting Solr Queue"));
            // Every document in the batch goes out in this single post.
            var postStatus = indexProcessor.Post();
            _logger.Debug(String.Format("Posting Complete"));
            return Utils.BuildProcessResultWrapper(crawlItemData, postStatus);
         }
         catch (Exception ex)
         {
            _logger.Error("AddOrUpdateContent failed.", ex);
            throw;
         }
      }

      private void AddBulkValues(List<String> bulkValues, Object propertyValue)
      {
         // Arrays are flattened to one string per element, and DateTime uses the round-trip "o"
         // format; any other value uses ToString.
         if (propertyValue.GetType().IsArray)
         {
            foreach (var v in (System.Collections.IEnumerable)propertyValue)
            {
               bulkValues.Add(v.ToString());
            }
         }
         else if (propertyValue is DateTime)
         {
            bulkValues.Add(((DateTime)propertyValue).ToString("o"));
         }
         else
         {
            bulkValues.Add(propertyValue.ToString());
         }
      }

      private static void BuildItemProperty(Item solrItem, String propName, SPWMetaData metadata)
      {
         // Scalar values are unboxed with direct casts, so the stored object must be exactly the
         // declared type; e.g. a boxed long under INT throws InvalidCastException. The array
         // branch uses Convert, which accepts e.g. the string "7" for INT.
         if (!metadata.isArrayValue)
         {
            var metadataValue = "";
            // Data types outside these five cases add no field.
            switch (metadata.dataType)
            {
               case SPWMetaData.DataTypeEnum.STR:
                  solrItem.ItemProperties.Add(new Property<String>
                  {
                     Name = propName,
                     Value = (string)metadata.dataValue
                  }
                  );
                  //not adding to textbulk since it is already a crawl file prop. we should think about being configurable
                  break;
               case SPWMetaData.DataTypeEnum.DATETIME:
                  solrItem.ItemProperties.Add(new Property<DateTime>
                  {
                     Name = propName,
                     Value = (DateTime)metadata.dataValue
                  }
                  );
                  break;
               case SPWMetaData.DataTypeEnum.BOOL:
                  solrItem.ItemProperties.Add(new Property<bool>
                  {
                     Name = propName,
                     Value = (bool)metadata.dataValue
                  }
                  );
                  break;
               case SPWMetaData.DataTypeEnum.INT:
                  solrItem.ItemProperties.Add(new Property<Int32>
                  {
                     Name = propName,
                     Value = (int)metadata.dataValue
                  }
                  );
                  metadataValue = ((int)metadata.dataValue).ToString();
                  break;
               case SPWMetaData.DataTypeEnum.DOUBLE:
                  solrItem.ItemProperties.Add(new Property<double>
                  {
                     Name = propName,
                     Value = (double)metadata.dataValue
                  }
                  );
                  break;
            }
         }
         else
         {
            List<String> textBulkValues = new List<String>();
            switch (metadata.dataType)
            {
               case SPWMetaData.DataTypeEnum.STR:
                  // Each element is turned into text with ToString, whatever its runtime type.
                  solrItem.ItemProperties.Add(new Property<List<String>>
                  {
                     Name = propName,
                     Value = ((System.Collections.IEnumerable)metadata.dataValue).Cast<object>().Select(x => x.ToString()).ToList()
                  }
                  );
                  //not adding to textbulk since it is already a crawl file prop
                  break;
               case SPWMetaData.DataTypeEnum.DATETIME:
                  solrItem.ItemProperties.Add(new Property<List<DateTime>>
                  {
                     Name = propName,
                     Value = ((System.Collections.IEnumerable)metadata.dataValue).Cast<object>().Select(x => Convert.ToDateTime(x)).ToList()
                  }
                  );
                  break;
               case SPWMetaData.DataTypeEnum.BOOL:
                  solrItem.ItemProperties.Add(new Property<List<bool>>
                  {
                     Name = propName,
                     Value = ((System.Collections.IEnumerable)metadata.dataValue).Cast<object>().Select(x => Convert.ToBoolean(x)).ToList()
                  }
                  );
                  break;
               case SPWMetaData.DataTypeEnum.INT:
                  solrItem.ItemProperties.Add(new Property<List<Int32>>
                  {
                     Name = propName,
                     Value = ((System.Collections.IEnumerable)metadata.dataValue).Cast<object>().Select(x => Convert.ToInt32(x)).ToList()
                  }
                  );
                  break;
               case SPWMetaData.DataTypeEnum.DOUBLE:
                  solrItem.ItemProperties.Add(new Property<List<double>>
                  {
                     Name = propName,
                     Value = ((System.Collections.IEnumerable)metadata.dataValue).Cast<object>().Select(x => Convert.ToDouble(x)).ToList()
                  }
                  );
                  break;
            }
         }
      }

      /// <summary>
      /// Because crawlers are typically case independent, while Solr UIDs are not, the solution is to generate a SHA256 for each crawled item.
      /// This way the uids of these items will be independent of letter casings for crawlers that are case insensitive
      /// </summary>
      /// <param name="item"></param>
      /// <returns></returns>
      private string GetDocumentId(CrawlItemData item)
      {
         // The first metadata entry named escbase_crawlurl, compared ignoring case, decides the
         // id.
         foreach (SPWMetaData metadata in item.metadata)
         {
            if (String.Equals(metadata.strPropID, "escbase_crawlurl", StringComparison.CurrentCultureIgnoreCase))
            {
               // Lowercasing before hashing gives URLs that differ only in case the same id.
               string escBaseDocId = GetSha256Hash(metadata.dataValue.ToString().ToLowerInvariant());
               return escBaseDocId;
            }
         }

         string message = String.Format("[Solr Target] Could not build and ID for the document. escbase_crawlurl does not exist in the crawl item metadata.");
         _logger.Error(message);
         // A missing crawl URL stops the whole batch, because AddOrUpdateContent rethrows.
         throw new ArgumentException(message);
      }

      private string GetSha256Hash(string input)
      {
         // Empty input yields an empty id rather than a hash.
         if (String.IsNullOrEmpty(input))
            return String.Empty;

         SHA256Managed crypt = new SHA256Managed();
         byte[] crypto = crypt.ComputeHash(Encoding.UTF8.GetBytes(input));
         // The 32-byte digest encodes to 44 Base64 characters ending in one '='; removing '=', '+'
         // and '/' leaves at most 43 letters and digits.
         return Convert.ToBase64String(crypto).Replace("=", "").Replace("+", "").Replace("/", "");
      }

   }//class
}

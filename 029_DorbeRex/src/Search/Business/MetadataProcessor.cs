using System;
using System.Collections.Generic;
using System.Data;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using RallaRen.Search;
using RallaRen.TextExtraction;
using System.Data.SqlTypes;
using DorbeRex.Toolkit.Common;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Business;
using DorbeRex.Search.Common.Interfaces;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service;

namespace DorbeRex.Search.Business
{
   /// <summary>
   /// Holds the configured metadata properties of one content item and turns them into index
   /// metadata, either from data set columns or from scripts, and lists the properties a text
   /// extraction template needs.
   /// </summary>
   public class MetadataProcessor : MetadataProcessorBase, IMetadataProcessor
   {
      public MetadataProcessor(IAdvancedFormatProcessor formatProcessor, ConnectionItem connectionItem, ContentItem contentItem, IEnumerable<ContentMetadataItem> metadataItems)
         : base(formatProcessor, connectionItem, contentItem)
      {
         Stopwatch sw = Stopwatch.StartNew();

         foreach (var metadataItem in metadataItems)
         {
            //if the value is null, and the column is not, copy over the column - this can happen in the UI for new metas
            if (metadataItem.Value == null || string.IsNullOrEmpty(metadataItem.Value.Column.MyToString()) & string.IsNullOrEmpty(metadataItem.Value.ScriptText.MyToString()) & metadataItem.Column != null)
            {
               // Operator precedence matters here: the whole condition is "Value is null OR (both
               // texts empty AND Column set)". A null Value is created first to take the column.
               metadataItem.Value ??= new ScriptableProperty();
               metadataItem.Value.Column = metadataItem.Column;
            }
            // Every item is kept, active or not; the processing methods filter on IsActive later.
            _metaProperties.Add(metadataItem);
         }

         _logger.Trace("MetadataProcessor: load metadata properties took {0}ms", sw.ElapsedMilliseconds);
      }
      private MetaPropertiesCollection _metaProperties = new MetaPropertiesCollection();
      private static readonly ILogger _logger = LogManager.GetLogger(typeof(MetadataProcessor));

      /// <summary>
      /// Method used for processing custom scripted metadata that is not linked to a built in property.
      /// </summary>
      /// <param name="ds">Dataset with content built in metadata.</param>
      /// <param name="builtInProperties">Built in properties of the content.</param>
      /// <param name="rawSecurityInfo">Raw security info if any.</param>
      /// <param name="dsTitleHT">Title dictionary passed to the script helper.</param>
      /// <param name="crawlItem">The crawled item.</param>
      /// <param name="persistHT">Dictionary to persist the metadata.</param>
      public ProcessMetadataResult ProcessCustomScriptedMetadata(DataSet ds, SPWMetaDataCollection builtInProperties, Hashtable rawSecurityInfo, Hashtable dsTitleHT, MetadataProcessorItem crawlItem, Hashtable persistHT)
      {
         var result = new ProcessMetadataResult()
         {
            MetaDataCollection = new SPWMetaDataCollection(),
            ProcessingWarnings = new List<string>()
         };

         var helper = new MetadataProcessorHelper()
         {
            ConnectionItem = _connectionItem,
            ContentItem = _contentItem,
            AdvancedFormatProcessor = this._formatProcessor, //IMPORTANT - THIS MAY BE NULL!
            DsTitleHT = dsTitleHT,
            PersistHT = persistHT,
            CrawlItem = crawlItem
         };

         // This list is just for collecting names of the properties having issues with multi-value metadata. We log warning
         // at the end of metadata processing if there are any properties where multi-value metadata was expected what single-value
         // data was read. In future, we may want to collect more data about the metadata, e.g. script, configured value sources, etc.
         // to make the warning more comprehensive.
         //
         var multivalueMismatchProperties = new List<String>();

         foreach (var mp in _metaProperties)
         {
            try
            {
               // Only active, scripted and unlinked properties are handled here, which is exactly
               // the set ProcessMetadata skips, so together the two methods cover each scripted
               // property once.
               if (mp.IsActive && mp.Value.IsValueScripted && string.IsNullOrEmpty(mp.LinkedToProperty))
               {
                  // Starts empty and typed from the declared data type; ProcessScriptedProperty
                  // fills it only when the script returns a non-null value.
                  var metadata = new SPWMetaData(true, MetadataContentType2DataType(mp.DataType), null, mp.Property, false, false);
                  metadata.ValueCalculationMode = mp.ValueCalculationMode;
                  ProcessScriptedProperty(ds, rawSecurityInfo, crawlItem, helper, multivalueMismatchProperties, mp, metadata);

                  result.MetaDataCollection.Add(metadata);
               }
            }
            catch (Exception ex)
            {
               // A failing property is reported by name and left out of the collection, while the
               // remaining properties are still processed.
               result.ProcessingWarnings.Add(mp.Property);
               _logger.Warn($"Property processing failed for '{mp.Property}': {ex}");
            }
         }
         // Multi-value mismatches are collected but not reported by this method; the list is
         // discarded.
         return result;
      }

      /// <summary>
      /// Method used for non-ETL processing of metadata. 
      /// </summary>
      /// <param name="ds">Dataset with content built in metadata.</param>
      /// <param name="builtInProperties">Built in properties of the content.</param>
      /// <param name="rawSecurityInfo">Raw security info if any.</param>
      /// <param name="dsTitleHT">Title dictionary passed to the script helper.</param>
      /// <param name="crawlItem">The crawled item.</param>
      /// <param name="persistHT">Dictionary to persist the metadata.</param>
      public ProcessMetadataResult ProcessMetadata(DataSet ds, SPWMetaDataCollection builtInProperties, Hashtable rawSecurityInfo, Hashtable dsTitleHT, MetadataProcessorItem crawlItem, Hashtable persistHT)
      {
         _logger.Trace("[ProcessMetadata] Method started.");

         ProcessMetadataResult result = new ProcessMetadataResult()
         {
            MetaDataCollection = new SPWMetaDataCollection(),
            ProcessingWarnings = new List<string>()
         };

         var helper = new MetadataProcessorHelper()
         {
            ConnectionItem = _connectionItem,
            ContentItem = _contentItem,
            AdvancedFormatProcessor = this._formatProcessor, //IMPORTANT - THIS MAY BE NULL!
            DsTitleHT = dsTitleHT,
            PersistHT = persistHT,
            CrawlItem = crawlItem
         };

         // This list is just for collecting names of the properties having issues with multi-value metadata. We log warning
         // at the end of metadata processing if there are any properties where multi-value metadata was expected what single-value
         // data was read. In future, we may want to collect more data about the metadata, e.g. script, configured value sources, etc.
         // to make the warning more comprehensive.
         //
         var multivalueMismatchProperties = new List<String>();

         foreach (var mp in _metaProperties)
         {
            _logger.Debug("Processing metadata property: {0}.", mp.Property);
            if (!mp.IsActive)
            {
               _logger.Debug("Metadata property {0} is not active, skipping.", mp.Property);
               continue;
            }

            // Created before the try so the property is added to the result even when processing
            // fails, as an empty value.
            SPWMetaData metadata = new SPWMetaData(true, MetadataContentType2DataType(mp.DataType), null, mp.Property, false, false);
            metadata.ValueCalculationMode = mp.ValueCalculationMode;

            try
            {
               if (mp.Value.IsValueScripted)
               {
                  //
                  // Only scripts of properties linked to a built in property are executed here. Scripted properties
                  // without a link are handled by ProcessCustomScriptedMetadata and skipped at this point.
                  //
                  if (string.IsNullOrEmpty(mp.LinkedToProperty))
                  {
                     continue;
                  }
                  else
                  {
                     ProcessScriptedProperty(ds, rawSecurityInfo, crawlItem, helper, multivalueMismatchProperties, mp, metadata);
                  }
               }
               else
               {
                  //column
                  var col = mp.Value.Column;
                  // Reads only the first row of the first table; an empty data set throws and ends
                  // up in the catch below.
                  var val = helper.ExtractColumnValue(ds.Tables[0].Rows[0], builtInProperties, col, metadata.dataType);

                  if (mp.IsMultiValued)
                  {
                     // SQL result and OLE DB result is different. For mulivalued properties, typically SQL
                     // result is a SqlDataRecord and OLE DB result is DataRow or similar. Another thing,
                     // multivalued properties may be collected also by custom scripts. Multivalued properties
                     // in fact are quite complex and we need to handle various situations.

                     // Here we get some list of multiple values
                     //
                     List<object> metadataValues = null;
                     // Arrays are split into their elements; any other value, null included,
                     // becomes a one-element list and is filtered out after normalization when
                     // null.
                     if (val is Array)
                     {
                        if (val is IEnumerable valEnumerable)
                        {
                           metadataValues = valEnumerable.Cast<object>().ToList();
                        }
                     }
                     else
                     {
                        metadataValues = new List<object> { val };
                     }

                     var multiVals = new ArrayList();
                     if (metadataValues != null && metadataValues.Any())
                     {
                        foreach (var metadataValue in metadataValues)
                        {
                            // Values coming from script stage may be practically of any supported type. Here we
                            // will normalize the value to conform to the metadata type. Please bear in mind that property
                            // may be multi-type and it's type specification says, for example, string. In that case,
                            // also the normalized value will be a string. If normalized value was declared as multivalued
                            // property, it's so for reporting purposes only and will be ignored at the BETL stage.
                            //
                            val = MetadataProcessorHelper.NormalizeValueForType(metadataValue, metadata.dataType);

                            // Values that normalize to null are dropped, so an all-null list
                            // leaves the property empty.
                            if (val != null)
                              multiVals.Add(val);
                        }
                     }

                     if (multiVals.Count > 0)
                     {
                        metadata.isEmpty = false;

                        // The array type is taken from the first normalized value, for example
                        // Int32 values give Int32[]. If a later value has a different type,
                        // ToArray throws and the property is reported as failed.
                        var arrayType = multiVals[0].GetType();
                        metadata.dataValue = multiVals.ToArray(arrayType);
                        metadata.isArrayValue = true;
                     }
                  }
                  else
                  {
                     // If multiple values are returned but this property is defined as single-valued, log a warning. We're not doing
                     // any special processing, writing first value only to the index.
                     //
                     if (val != null)
                        CheckMultiValueMismatch(multivalueMismatchProperties, metadata, val);

                     val = MetadataProcessorHelper.NormalizeValueForType(val, metadata.dataType);
                     if (val != null)
                     {
                        metadata.isEmpty = false;
                        metadata.dataValue = val;
                     }
                  }
               }

               // Date values are normalized after both paths, scripted and column, but only when a
               // value was set, since NormalizeDateTimeValue casts the value.
               if (!metadata.isEmpty)
               {
                  if (metadata.dataType == SPWMetaData.DataTypeEnum.DateTime)
                  {
                     NormalizeDateTimeValue(mp, metadata);
                  }
               }
            }
            catch (Exception ex)
            {
               // Failures whose message contains "does not belong to table" are swallowed without
               // a warning, so a column missing from the data set only leaves the property empty.
               if (!ex.Message.Contains("does not belong to table"))
               {
                  result.ProcessingWarnings.Add(mp.Property);
                  _logger.Warn($"Property processing failed for '{mp.Property}': {ex}");
               }
            }

            result.MetaDataCollection.Add(metadata);
         }

          // One combined warning for the whole item instead of one per property.
          if (multivalueMismatchProperties.Any())
            ItemProcessingContext.AddWarning(Source.Target, "Multiple values were received for one ore more single valued properties", String.Join(", ", multivalueMismatchProperties));
         
         _logger.Trace("[ProcessMetadata] Method finished.");
         return result;
      }

      /// <summary>
      /// Runs the script of one property and stores its result in metadata. Script lookup failures
      /// surface as ArgumentException and script errors as VBNetScriptingException, both left to
      /// the caller's catch.
      /// </summary>
      private static void ProcessScriptedProperty(DataSet ds, Hashtable rawSecurityInfo, MetadataProcessorItem crawlItem, MetadataProcessorHelper helper, List<string> multivalueMismatchProperties, ContentMetadataItem mp, SPWMetaData metadata)
      {
         _logger.Debug("Property {0} has an associated custom script.", mp.Property);

         //value is scripted
         string val = null;
         try
         {
            // Linked properties take their script from the content's built-in properties, the
            // others from their own script text.
            if (!string.IsNullOrEmpty(mp.LinkedToProperty))
            {
               _logger.Debug("Metadata property {0} is linked to the content build in property {1}. Going to retrieve the script from the content source.", mp.Property, mp.LinkedToProperty);
               //link!
               val = helper.GetScriptFromBuiltInProperties(mp);
            }
            else
            {
               val = mp.Value.ScriptText;
            }
         }
         catch (Exception ex)
         {
            throw new ArgumentException(string.Format("Cannot get script for metadata {0}.", mp.Property), ex);
         }

         object obj;
         try
         {
            _logger.Debug("Executing custom script.");
            // The last two arguments are passed as null and 0 here.
            obj = helper.ProcessScriptForType(metadata.dataType, val, ds, rawSecurityInfo, null, 0);
            _logger.Debug("Custom script successfully executed and returned value \"{0}\" of type \"{1}\".", obj.ToStringEx(), obj == null ? "<null>" : obj.GetType().FullName);
         }
         catch (Exception ex)
         {
            _logger.Debug("Handled exception during custom script execution.", ex);
            VBNetScriptingException vbEx = new VBNetScriptingException(val, string.Empty, ex);
            vbEx.AddData("Reason", string.Format("Metadata Processing for property:'{0}'", mp.Property));
            throw vbEx;
         }
         if (obj != null)
         {
            metadata.isEmpty = false;
            metadata.dataValue = obj;
            metadata.isArrayValue = (obj is System.Array);
            // Marks the value as scripted even if the configuration declared another calculation
            // mode.
            metadata.ValueCalculationMode = MetadataCalculationMode.Script;

            // Only single-valued properties are checked; for multi-valued ones an array result is
            // expected.
            if (!mp.IsMultiValued)
               CheckMultiValueMismatch(multivalueMismatchProperties, metadata, obj);
         }
      }


      /// <summary>
      /// Records the display name when an array or List&lt;T&gt; arrives for metadata whose type is
      /// not multi-valued. value must be non-null; both callers check this.
      /// </summary>
      static void CheckMultiValueMismatch(List<String> multivalueMismatchProperties, SPWMetaData metadata, Object value)
      {
         var valueType = value.GetType();
         var isArray = valueType.IsArray;

         // Only generic List<T> counts besides arrays; other collections such as ArrayList are not
         // reported.
         var isGenericList = value is System.Collections.IList && valueType.IsGenericType && valueType.GetGenericTypeDefinition().IsAssignableFrom(typeof(List<>));


         if ((!metadata.isMultiValueType) && (isArray || isGenericList))
            multivalueMismatchProperties.Add(metadata.DisplayName);
      }

      /// <summary>
      /// Get a collection of custom properties and predefined properties that are used in calculating content metadata
      /// </summary>
      /// <returns>custom and predefined properties collection</returns>
      public ContentMetadataDefinition GetPropertiesByTemplate()
      {
         ContentMetadataDefinition properties = new ContentMetadataDefinition();
         //collect the metadata rows whose values are calculated from the content's properties
         foreach (var mp in _metaProperties)
         {
            //if it is a reference to a built in column get the name and override the property name in the datarow...
            if (mp.ValueCalculationMode == MetadataCalculationMode.Extracted)
            {
               // Bracketed columns are built-in content columns. After trimming the brackets the
               // "escbase_content_" prefix is cut by length, so "[escbase_content_title]" gives
               // "title". A bracketed name shorter than the prefix throws.
               if (mp.Value.Column.StartsWith("["))
               {
                  string val = mp.Value.Column.Trim('[', ']').Substring("escbase_content_".Length);
                  //predefined property
                  if (!properties.PredefinedProperties.ContainsKey(val))
                     properties.PredefinedProperties.Add(val,
                                                         new ContentMetadataProperty()
                                                         {
                                                            Value = val,
                                                            Type =
                                                               GetPropertyType(mp.DataType, mp.IsMultiValued),
                                                            Name = mp.Property
                                                         });
               }
               else
               {
                  //custom property
                  properties.CustomProperties.Add(new ContentMetadataProperty()
                  {
                     Value = mp.Value.Column,
                     Type = GetPropertyType(mp.DataType, mp.IsMultiValued),
                     Name = mp.Property
                  });
               }
            }
         }

         return properties;
      }

      /// <summary>
      /// Get the correcct C# data type for a given escriptor data type
      /// </summary>
      /// <param name="metadataValueDataType">escriptor data type for the metadata value</param>
      /// <param name="isMultiValue">multiple values or single value</param>
      /// <returns>corresponding C# data type</returns>
      static Type GetPropertyType(MetadataValueDataType metadataValueDataType, bool isMultiValue)
      {
         switch (metadataValueDataType)
         {
            case MetadataValueDataType.Integer:
               return isMultiValue ? typeof(Int32[]) : typeof(Int32);
            case MetadataValueDataType.DateTime:
               return isMultiValue ? typeof(DateTime[]) : typeof(DateTime);
            case MetadataValueDataType.Boolean:
               return isMultiValue ? typeof(Boolean[]) : typeof(Boolean);
            case MetadataValueDataType.Text:
               return isMultiValue ? typeof(String[]) : typeof(String);
            case MetadataValueDataType.Numeric:
               return isMultiValue ? typeof(Double[]) : typeof(Double);
            default:
               throw new ApplicationException("Unknown Property Type");
         }
      }
   }
}

/*
 * Shared helpers for item processors that run a crawled item through an enrichment pipeline and
 * write the results back onto the item's metadata. Before the call, they map the current logging
 * level onto the pipeline's level and wrap .NET values as typed pipeline properties. After the
 * pipeline answers, they check its error code and replay its log entries into the logger and
 * processing context. They then copy returned properties into matching metadata and replace the
 * item content with returned raw data. Property names are matched without regard to case, except
 * in the _RawData lookup. A dedicated exception type carries pipeline log entries alongside the
 * error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RallaRen.ContentProcessing.V1;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.ListImpl;
using DorbeRex.Search.Logging;
using LogLevel = RallaRen.ContentProcessing.V1.LogLevel;

namespace DorbeRex.Search.EnrichmentPipeline
{
    public class EnrichmentPipelineItemProcessorBase
    {
        protected static readonly ILogger m_Logger = LogManager.GetLogger(typeof(EnrichmentPipelineItemProcessorBase));

        /// <summary>
        /// Gives the element type ConvertPropertyValue uses when it turns a returned collection
        /// into a typed array. A metadata type not listed here makes that conversion throw
        /// KeyNotFoundException.
        /// </summary>
        protected static readonly Dictionary<SPWMetaData.DataTypeEnum, Type> m_MetadataTypesToDotNetTypes =
            new Dictionary<SPWMetaData.DataTypeEnum, Type>
            {
                {SPWMetaData.DataTypeEnum.BOOL, typeof(Boolean)},
                {SPWMetaData.DataTypeEnum.DATETIME, typeof(DateTime)},
                {SPWMetaData.DataTypeEnum.INTEGER, typeof(Int32)},
                {SPWMetaData.DataTypeEnum.FLOAT, typeof(Double)},
                {SPWMetaData.DataTypeEnum.STRING, typeof(String)}
            };

        protected const string ExecutionContextPropertyName = "_ExecutionContext";

        protected const string LastModifiedDateMetadataName = "LastModifiedTime";
        protected const string LastModifiedDateCrawlMetadataName = "escbase_lastmodifiedtime";
        protected const string OriginalPathMetadataName = "OriginalPath";
        protected const string PathMetadataName = "Path";
        protected const string FileExtenstionMetadataName = "FileExtension";
        protected const string FileFileTypeMetadataName = "FileType";
        protected const string TitleMetadataName = "Title";
        protected const string AuthorMetadataName = "Author";
        protected const string UrlMetadataName = "url";
        protected const string SizeMetadataName = "size";
        protected const string EscbasecrawlurlMetadataName = "escbasecrawlurl";

        /// <summary>
        /// Name under which ExtractRawDataFromResponse looks for returned binary content; the name
        /// is compared case-sensitively.
        /// </summary>
        protected const string AutoclassifierRawDataPropertyName = "_RawData";

        protected const string DeleteFlagPropertyName = "IsDeleted";

        protected IEnrichmentPipeline m_EnrichmentPipelineService;       

        /// <summary>
        /// Converts internal LogLevel to Enrichment Pipeline contract enum.
        /// </summary>
        public static LogLevel GetPipelineLogLevel()
        {
            // A log sniffer attached to the current logging context overrides the context's own
            // level, so the pipeline is asked for as much detail as the sniffer wants.
            var logLevel = LoggingContext.Current.LogSniffer == null
                ? LoggingContext.Current.LogLevel
                : LoggingContext.Current.LogSniffer.LogLevel;

            // Several internal levels collapse onto one pipeline level: Trace and Verbose both
            // become Verbose, and Error and Fatal both become Error. Any other value is logged as
            // a warning and treated as Info.
            switch (logLevel)
            {
                case Search.Logging.LogLevel.Verbose:
                case Search.Logging.LogLevel.Trace:
                    return LogLevel.Verbose;

                case Search.Logging.LogLevel.Info:
                    return LogLevel.Info;

                case Search.Logging.LogLevel.Warn:
                    return LogLevel.Warn;

                case Search.Logging.LogLevel.Error:
                case Search.Logging.LogLevel.Fatal:
                    return LogLevel.Error;

                default:
                    m_Logger.Warn(string.Format("Unknown log level '{0}', defaulting to Info.", logLevel));
                    return LogLevel.Info;
            }
        }

        /// <summary>
        /// Determines whether the metadata property should be enriched from the pipeline output.
        /// </summary>
        protected bool PropertyShouldBeEnriched(
            Dictionary<string, ContentMetadataItem> pipelinePropertiesToDefinitions,
            SPWMetaData metadata)
        {
            // Properties whose ID starts with escbase_ are enriched unconditionally and need no
            // definition. Any other property needs a definition in the dictionary whose
            // calculation mode is EnrichmentPipeline; a definition with another mode, or a null
            // entry, leaves the property untouched.
            bool propertyShouldBeEnriched = false;

            //always enrich metadata from pipeline
            if (metadata.strPropID.StartsWith("escbase_"))
            {
                return true;
                
            }
            if (pipelinePropertiesToDefinitions.ContainsKey(metadata.strPropID))
            {
                ContentMetadataItem contentMetadata;
                pipelinePropertiesToDefinitions.TryGetValue(metadata.strPropID, out contentMetadata);
                if (contentMetadata != null && contentMetadata.ValueCalculationMode == MetadataCalculationMode.EnrichmentPipeline)
                {
                    propertyShouldBeEnriched = true;
                }
            }

            return propertyShouldBeEnriched;
        }


        /// <summary>
        /// Wraps a value in a Property&lt;T&gt; built by reflection from the value's runtime type.
        /// Arrays become Property&lt;List&lt;T&gt;&gt; with the elements copied in order, so new[]
        /// {1, 2} yields a Property&lt;List&lt;int&gt;&gt; holding 1 and 2, and a byte[] yields
        /// Property&lt;List&lt;byte&gt;&gt;. Only primitive, string and DateTime element types are
        /// accepted for arrays. A null value throws before any type is chosen.
        /// </summary>
        protected static AbstractProperty CreateProperty(string name, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("The value for the property '" + name + "' cannot be null.");
            }

            AbstractProperty processingProperty;
            if (value.GetType().IsArray)
            {
                var elementType = value.GetType().GetElementType();

                if (!elementType.IsPrimitive && elementType != typeof(string) && elementType != typeof(DateTime))
                {
                    throw new ApplicationException("Type '" + elementType.FullName +
                                                   "' is not supported as a service property");
                }

                var listType = typeof(List<>).MakeGenericType(new[] {elementType});
                var propertyType = typeof(Property<>).MakeGenericType(new[] {listType});
                processingProperty = (AbstractProperty)Activator.CreateInstance(propertyType);
                processingProperty.ObjectValue = Activator.CreateInstance(listType);
                foreach (var arrayElement in value as System.Collections.IEnumerable)
                {
                    (processingProperty.ObjectValue as System.Collections.IList).Add(arrayElement);
                }
            }
            else
            {
                // Non-array values have no type restriction: any runtime type is wrapped as it is,
                // so a decimal becomes Property<decimal>.
                var propertyType = typeof(Property<>).MakeGenericType(new[] {value.GetType()});
                processingProperty = (AbstractProperty) Activator.CreateInstance(propertyType);
                processingProperty.ObjectValue = value;
            }

            processingProperty.Name = name;

            return processingProperty;
        }

        /// <summary>
        /// Finds metadata objects corresponding to currently processed output properties.
        /// </summary>
        protected void UpdateMetadataWithEnrichmentOutput(
            IEnumerable<ContentMetadataItem> metadataDefinitions,
            CrawlItemData item,
            ProcessedItemBase processedItem)
        {
            // Only definitions that name a pipeline column take part, keyed by property name
            // without regard to case. Two such definitions whose names differ only by case make
            // ToDictionary throw ArgumentException.
            var nameToContentDefinition = metadataDefinitions
                .Where(x => !string.IsNullOrEmpty(x.EnrichmentPipelineColumn))
                .ToDictionary(x => x.Property, StringComparer.InvariantCultureIgnoreCase);

            // Every returned property is listed at Debug level before matching, whether or not it
            // ends up being used.
            LogItemProperties(processedItem.ItemProperties);

            foreach (SPWMetaData metadata in item.metadata)
            {
                // escbase_ properties are looked up in the reply under their own ID, and other
                // properties under the column named by their definition. The indexer cannot miss,
                // because PropertyShouldBeEnriched already required the key for non-escbase
                // properties.
                bool IsEscbaseProperty = metadata.strPropID.StartsWith("escbase_");
                
                if (PropertyShouldBeEnriched(nameToContentDefinition, metadata))
                {
                    var enrichmentColumn = IsEscbaseProperty?metadata.strPropID : nameToContentDefinition[metadata.strPropID].EnrichmentPipelineColumn;

                    // The first returned property with that name, ignoring case, wins. If none
                    // matches, the metadata keeps its previous value and calculation mode.
                    var enrichedProperty = processedItem.ItemProperties.FirstOrDefault(
                        x => string.Equals(x.Name, enrichmentColumn, StringComparison.InvariantCultureIgnoreCase));

                    if (enrichedProperty != null)
                    {
                        // Collections are converted to a typed array for the metadata's data type
                        // before they are stored. A null value marks the metadata empty, and any
                        // ICollection value marks it as an array value.
                        metadata.dataValue = ConvertPropertyValue(metadata.dataType, enrichedProperty.ObjectValue);
                        metadata.isEmpty = enrichedProperty.ObjectValue == null;
                        metadata.isArrayValue = enrichedProperty.ObjectValue != null && enrichedProperty.ObjectValue is System.Collections.ICollection;

                        m_Logger.Debug(
                            @"Metadata property ""{0}"" was updated with Enrichment Pipeline output property ""{1}"".",
                            metadata.strPropID, enrichmentColumn);

                        // The calculation mode is set only when a value was actually copied, so it
                        // records which metadata came from the pipeline.
                        metadata.ValueCalculationMode = MetadataCalculationMode.EnrichmentPipeline;
                    }
                }
            }
        }       

        /// <summary>
        /// Tries to read _RawData legacy property from response and update the processed item.
        /// </summary>
        protected void ExtractRawDataFromResponse(ProcessedItemBase processedItem)
        {
            // Matches the name with ==, so unlike metadata matching this lookup is case-sensitive.
            // A value of any type other than byte[] is ignored, and RawData keeps what it had.
            var rawDataProperty = processedItem.ItemProperties
                .FirstOrDefault(itemRawData => itemRawData.Name == AutoclassifierRawDataPropertyName);

            if (rawDataProperty != null && rawDataProperty.ObjectValue is byte[])
            {
                processedItem.RawData = rawDataProperty.ObjectValue as byte[];
            }
        }

        /// <summary>
        /// Replaces the item content with the raw data returned by the pipeline.
        /// </summary>
        protected void ProcessUnstructuredData(CrawlItemData item, byte[] rawData)
        {
            // A null array leaves the existing content in place; an empty array still replaces it.
            if (rawData != null)
            {
                item.Content = new Toolkit.Common.FileContent(rawData);

                m_Logger.Debug(@"Unstructured data was updated with a binary value from AutoClassifier Pipeline ({0} bytes).",
                    rawData.Length);
            }
        }

        /// <summary>
        /// Each entry is written to the logger at the matching level. Warnings are also recorded on
        /// the current processing context, and errors are recorded with a request to recrawl. An
        /// entry with any other level throws InvalidOperationException, and the remaining entries
        /// are not handled.
        /// </summary>
        protected void HandleEnrichmentLogs(LogEntry[] logs)
        {
            foreach (var log in logs)
            {
                switch (log.Level)
                {
                    case global::RallaRen.ContentProcessing.V1.LogLevel.Verbose:
                        m_Logger.Debug("Enrichment Pipeline message: [{0}] {1}", log.Level, log.Message);
                        break;

                    case global::RallaRen.ContentProcessing.V1.LogLevel.Info:

                        m_Logger.Info("Enrichment Pipeline message: [{0}] {1}", log.Level, log.Message);
                        break;

                    case global::RallaRen.ContentProcessing.V1.LogLevel.Warn:
                        m_Logger.Warn("Enrichment Pipeline message: [{0}] {1}", log.Level, log.Message);

                        ItemProcessingContext.AddWarning(
                            DataAccess.Source.ContentEnrichment,
                            log.Message,
                            "");
                        break;

                    case global::RallaRen.ContentProcessing.V1.LogLevel.Error:
                        m_Logger.Error("Enrichment Pipeline message: [{0}] {1}", log.Level, log.Message);

                        ItemProcessingContext.AddErrorAndRecrawl(
                            DataAccess.Source.ContentEnrichment,
                            log.Message,
                            "");
                        break;

                    default:
                        throw new InvalidOperationException(
                            string.Format("Unsupported pipeline log level \"{0}\"", log.Level));
                }
            }
        }

        /// <summary>
        /// RawDataNotReceived is tolerated and only logged; every other non-zero code throws
        /// EnrichmentPipelineException, whose attached log entry carries only the given level and
        /// no message. For example, code 26 gives the message "... error code 26 -
        /// SerializationError", while a code missing from the enum, such as 5, prints as "5 - 5".
        /// </summary>
        protected void ValidateProcessedResult(LogLevel logLevel, ItemProcessingResult processingResult)
        {
            var statusLog = new LogEntry
            {
                Level = logLevel
            };

            if( processingResult.ErrorCode == (int)ResponseErrorCodes.RawDataNotReceived )
            {
                m_Logger.Debug("Enrichment Service did not return a value for RawData");
                // We do not throw an exception for an empty RawData
            }
            else if (processingResult.ErrorCode != (int)ResponseErrorCodes.NoError)
            {
                var errorCode = (ResponseErrorCodes)processingResult.ErrorCode;

                throw new EnrichmentPipelineException(
                    string.Format("The Enrichment Pipeline returned unexpected error code {0} - {1}", 
                        processingResult.ErrorCode, 
                        errorCode), new[] { statusLog });
            }
        }

        /// <summary>
        /// Only collections are changed: their items are copied into an ArrayList and out to an
        /// array of the .NET type mapped from expectedType, so a List&lt;string&gt; with STRING
        /// becomes string[]. An item not of that type makes ToArray throw InvalidCastException.
        /// Scalars and null pass through unchanged, so a scalar of another type is stored as
        /// returned.
        /// </summary>
        protected static object ConvertPropertyValue(SPWMetaData.DataTypeEnum expectedType, object value)
        {
            if (value != null && value is System.Collections.ICollection)
            {
                value = new System.Collections.ArrayList((System.Collections.ICollection) value)
                    .ToArray(m_MetadataTypesToDotNetTypes[expectedType]);

            }
            return value;
        }

        /// <summary>
        /// Returns true when no property in the list has the given name, ignoring case; an empty
        /// list always gives true.
        /// </summary>
        protected bool IsPropertyAbsent(List<AbstractProperty> metadataList, string propertyName)
        {
            return !metadataList.Any(p => string.Equals(p.Name, propertyName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Builds one Debug message that numbers the properties from 1, each with a short type tag
        /// and, for strings, byte arrays and lists, a length or count. For example, a string "abc"
        /// as the second property named Title prints "2 - Title (String, 3 characters)".
        /// </summary>
        public void LogItemProperties(IEnumerable<AbstractProperty> properties)
        {
            StringBuilder builder = new StringBuilder();
            int index = 1;
            builder.AppendLine("[LogItemProperties] Enrichment Pipeline returned the following properties:");
            
            foreach (var property in properties)
            {                
                builder.Append(string.Format("{0} - {1}", index, property.Name));
                ++index;

                // Cases are tried top to bottom, so a byte[] is reported as Byte[] with a byte
                // count rather than as a list. Typed arrays such as string[] fall under the
                // matching IList<T> case.
                switch (property.ObjectValue)
                {
                    case string stringValue:
                        builder.Append(string.Format(" (String, {0} characters)", stringValue.Length));
                        break;

                    case int _:
                        builder.Append(" (Integer)");
                        break;

                    case long _:
                        builder.Append(" (Long)");
                        break;

                    case bool _:
                        builder.Append(" (Boolean)");
                        break;

                    case Guid _:
                        builder.Append(" (Guid)");
                        break;

                    case DateTime _:
                        builder.Append(" (DateTime)");
                        break;

                    case double _:
                        builder.Append(" (Double)");
                        break;

                    case decimal _:
                        builder.Append(" (Decimal)");
                        break;

                    case byte[] byteArrayValue:
                        builder.Append(string.Format(" (Byte[], {0} bytes)", byteArrayValue.Length));
                        break;

                    case IList<string> stringListValue:
                        builder.Append(string.Format(" (List<string>, {0} values)", stringListValue.Count));
                        break;

                    case IList<int> intListValue:
                        builder.Append(string.Format(" (List<int>, {0} values)", intListValue.Count));
                        break;

                    case IList<long> longListValue:
                        builder.Append(string.Format(" (List<long>, {0} values)", longListValue.Count));
                        break;

                    case IList<bool> boolListValue:
                        builder.Append(string.Format(" (List<bool>, {0} values)", boolListValue.Count));
                        break;

                    case IList<Guid> guidListValue:
                        builder.Append(string.Format(" (List<Guid>, {0} values)", guidListValue.Count));
                        break;

                    case IList<byte[]> byteArrayListValue:
                        builder.Append(string.Format(" (List<byte[]>, {0} values)", byteArrayListValue.Count));
                        break;

                    case IList<DateTime> dateTimeListValue:
                        builder.Append(string.Format(" (List<DateTime>, {0} values)", dateTimeListValue.Count));
                        break;

                    case IList<double> doubleListValue:
                        builder.Append(string.Format(" (List<double>, {0} values)", doubleListValue.Count));
                        break;

                    case IList<decimal> decimalListValue:
                        builder.Append(string.Format(" (List<decimal>, {0} values)", decimalListValue.Count));
                        break;

                    default:
                        // Other generic lists are reported with the name of their first type
                        // argument, so a List<float> of four values prints "List<Single>, 4
                        // values". Arrays not covered above, such as float[], show "unknown" as
                        // the element type, and null or non-list values show "(unknown type)".
                        var arrayValue = property.ObjectValue as global::System.Collections.IList;
                        if (arrayValue != null)
                        {
                            var elementType = arrayValue.GetType().IsGenericType ?
                                arrayValue.GetType().GetGenericArguments()[0].Name :
                                "unknown";
                            builder.Append(string.Format(" (List<{0}>, {1} values)", elementType, arrayValue.Count));
                        }
                        else
                        {
                            builder.Append(" (unknown type)");
                        }
                        break;
                }

                builder.AppendLine();
            }

            m_Logger.Debug(builder.ToString());
        }
    }

    /// <summary>
    /// Carries pipeline log entries with the message. Both constructors leave Log non-null; the one
    /// that wraps another exception sets an empty array.
    /// </summary>
    public class EnrichmentPipelineException : Exception
    {
        public EnrichmentPipelineException(string message, LogEntry[] log) : base(message)
        {
            Log = log;
        }

        public EnrichmentPipelineException(string message, Exception innerException)
            : base(message, innerException)
        {
            Log = new LogEntry[0];
        }

        public LogEntry[] Log { get; set; }
    }
}

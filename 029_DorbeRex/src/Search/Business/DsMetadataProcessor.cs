/*
 * Turns a content item's dataset mappings into metadata for a crawled item. The DataSetSourceHT
 * property builds, once per instance, a table from dataset id to an iDatasetSource handler created
 * by reflection. As a side effect it loads each mapped dataset's metadata property definitions
 * into _dsMetaProperties. FillDatasetCaches resolves each handler's parameters through the
 * advanced format processor, runs the query and stores the resulting DataSets by source id and by
 * lower-cased title in tables the caller owns. ProcessMetadata reads those tables to build
 * SPWMetaData items, and because _dsMetaProperties fills only on the first read of
 * DataSetSourceHT, it returns nothing unless FillDatasetCaches ran first on the same instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Reflection;
using DorbeRex.Search.Business;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Business;
using DorbeRex.Search.Common.Interfaces;
using DorbeRex.Search.Common.Processors;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;

namespace DorbeRex.Search.Business
{
    public class DsMetadataProcessor : MetadataProcessorBase, IDsMetadataProcessor
    {
        #region fields

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(DsMetadataProcessor));

        /// <summary>
        /// Built on first read and cached in _datasethashtable. Keys are boxed int dataset ids, so
        /// lookups must use an int, not its string form; dsIDHT, by contrast, is keyed by strings.
        /// </summary>
        private Hashtable DataSetSourceHT
        {
            get
            {
                if (_datasethashtable != null)
                    return _datasethashtable;

                // Create the Hashtable.
                Hashtable table = Hashtable.Synchronized(new Hashtable());
                // Definitions are gathered locally and copied into _dsMetaProperties only after
                // every mapping succeeds, so a throw part-way leaves both the cache and
                // _dsMetaProperties untouched.
                List<DsMetadataItem> metaProperties = new List<DsMetadataItem>();
                // With no mappings an empty table is cached, so later reads return it without
                // retrying and no metadata definitions are loaded.
                if (_contentItem.DatasetMappings == null || !_contentItem.DatasetMappings.Any())
                {
                    _datasethashtable = table;
                    return _datasethashtable;
                }

                // Iterate through dataset mappings
                foreach (DatasetMappingModel dbmapping in _contentItem.DatasetMappings)
                {
                    int datasetId = dbmapping.DatasetId;
                    DsContentItem dscontent = _dsContentService.Get(datasetId);

                    if (dscontent == null)
                    {
                        // One missing dataset fails the whole build. Nothing is kept, so a later
                        // access retries the build.
                        throw new ApplicationException("DataSet not found for id:" + datasetId.ToString());
                    }

                    // The dataset's type selects a handler class name, which GetDataSetType turns
                    // into an instance. Any failure there, including the loader's own
                    // ApplicationException, is rewrapped with the dataset id and class name.
                    string handlerclass = CommonMethods.GetHandlerClass(dscontent.Type);
                    iDatasetSource source;
                    try
                    {
                        source = GetDataSetType(handlerclass);
                    }
                    catch (Exception)
                    {
                        throw new ApplicationException("Unable to create class for id:" + datasetId.ToString() + ":" +
                                                       handlerclass);
                    }


                    // Every definition of the dataset is kept, active or not; ProcessMetadata
                    // filters on IsActive later.
                    IEnumerable<DsMetadataItem> dsMetadataData =
                        _datasetMetadataPropertyService.GetAllMetadataByDatasetId(datasetId);
                    foreach (DsMetadataItem dsmetaitem in dsMetadataData)
                    {
                        metaProperties.Add(dsmetaitem);
                    }

                    // The key is the referencing datasetid for mappingparameters, metadata, 
                    // the value is the di handler
                    source.Init(_dsConnectionService.Get(dscontent.DatasetConnectionId), dscontent, datasetId, dbmapping.MappingParameterValues);
                    // A second mapping with the same dataset id overwrites the earlier handler
                    // through the indexer, while its metadata definitions are still appended
                    // again.
                    table[datasetId] = source;
                }
                foreach (DsMetadataItem dsmetaitem in metaProperties)
                {
                    _dsMetaProperties.Add(dsmetaitem);
                }
                _datasethashtable = table;
                return _datasethashtable;
            }
        }
        #endregion

        /// <summary>
        /// Filled only by DataSetSourceHT; ProcessMetadata iterates it, so it stays empty until
        /// that property is first read.
        /// </summary>
        private DSMetaPropertiesCollection _dsMetaProperties = new DSMetaPropertiesCollection();

        private IDsContentService<DsContentItem> _dsContentService;
        private IDsConnectionService<DsConnectionItem> _dsConnectionService;
        private IDatasetMetadataPropertyService _datasetMetadataPropertyService;

        /// <summary>
        /// Null means not built yet; it is set only at the end of a successful build or in the
        /// no-mappings case.
        /// </summary>
        private Hashtable _datasethashtable = null;

        /// <summary>
        /// Leaves the three data services null. DataSetSourceHT calls them, so an instance built
        /// this way fails on that first read unless the content item has no dataset mappings.
        /// </summary>
        public DsMetadataProcessor(IAdvancedFormatProcessor formatProcessor, ConnectionItem connectionItem, ContentItem contentItem)
            : base(formatProcessor, connectionItem, contentItem)
        {
        }

        public DsMetadataProcessor(
            IAdvancedFormatProcessor formatProcessor,
            ConnectionItem connectionItem,
            ContentItem contentItem,
            IDsContentService<DsContentItem> dsContentService,
            IDsConnectionService<DsConnectionItem> dsConnectionService,
            IDatasetMetadataPropertyService datasetMetadataPropertyService)
            : this(formatProcessor, connectionItem, contentItem)
        {
            _dsContentService = dsContentService;
            _dsConnectionService = dsConnectionService;
            _datasetMetadataPropertyService = datasetMetadataPropertyService;
        }

        /// <summary>
        /// For every handler, computes its query parameters against the first row of ds, runs the
        /// query, and registers the result in dsIDHT under sourceID as a string and in dsTitleHT
        /// under the lower-cased title. Both tables are written with Add, which throws
        /// ArgumentException for an existing key, so the caller must pass tables without entries
        /// for these sources. Hashtable enumeration order is not defined, so handlers run in no
        /// fixed order.
        /// </summary>
        public void FillDatasetCaches(Hashtable dsTitleHT, Hashtable dsIDHT, DataSet ds, MetadataProcessorItem crawlItem, Hashtable persistHT)
        {
            foreach (DictionaryEntry de in DataSetSourceHT)
            {
                var source = (iDatasetSource)de.Value;
                _logger.Trace("Processing Dataset:" + source.title);
                NameValueCollection dsparams = new NameValueCollection();
                // Cleared when any parameter resolves to empty; that dataset is then skipped
                // without an error and gets no cache entry.
                bool validds = true;
                foreach (DictionaryEntry de1 in source.paramMap)
                {
                    var item = (DSParams)de1.Value;

                    // Each parameter mapping becomes a ScriptableProperty: a plain column name, or
                    // a script when isAdvanced is set.
                    var value = new ScriptableProperty { Column = item.fromcol, IsValueScripted = Convert.ToBoolean(item.isAdvanced), ScriptText = item.scriptDef };

                    if (item.isAdvanced)
                    {
                        _logger.Trace(":Mapping Parameters" + item.toparam + "= custom script");
                    }
                    else
                    {
                        _logger.Trace(":Mapping Parameters" + item.toparam + "=" + item.fromcol);
                    }

                    string val;

                    // CurrentPosition 0 evaluates the column or script against the first row of
                    // ds. dsTitleHT is the same table this method adds to, so results of handlers
                    // already run in this loop are present in it.
                    var ctx = new AdvancedFormatContext
                    {
                            SourceDataset = ds,
                            CurrentPosition = 0,
                            TitleCollection = dsTitleHT,
                            ContentId = _contentItem.Id,
                            ConnectionId = _connectionItem.Id,
                            ConnectionType = _connectionItem.Type,
                            ItemId = crawlItem.Id,
                            ItemSubId = crawlItem.SubId,
                            FolderId = crawlItem.FolderId,
                            FolderSubId = crawlItem.FolderSubId,
                            Extension = crawlItem.Extension,
                            FullCrawlUrl = crawlItem.CrawlUrl,
                            PersistHT = persistHT,
                            FileContent = null,
                            ExtraScript = _contentItem.ExtraScript != null ? _contentItem.ExtraScript : string.Empty
                    };
                    string[] tempValue = _formatProcessor.ProcessAdvancedFormat(value, ctx);

                    // The first returned value is used only if it is non-blank after trimming, but
                    // it is stored untrimmed; otherwise the mapping's default applies. Example: ["
                    // "] with defval "5" gives "5", while [" 7"] gives " 7".
                    if ((tempValue != null) && (tempValue.Length > 0) &&
                        !string.IsNullOrEmpty(tempValue[0].Trim()))
                    {
                        val = tempValue[0];
                    }
                    else
                    {
                        val = item.defval;
                    }
                    // An empty default means the parameter has no value, so the query for this
                    // dataset is not run at all.
                    if (string.IsNullOrEmpty(val))
                    {
                        _logger.Trace(" - parameter empty");

                        validds = false;
                        break;
                    }

                    dsparams.Add(item.toparam, val);
                }
                if (validds)
                {
                    DataSet tread = null;
                    try
                    {
                        tread = source.GetDataSet(dsparams);
                    }
                    catch (Exception ex)
                    {
                        // SQLFailedException passes through unchanged; any other failure becomes
                        // an ApplicationException that carries only the message text.
                        if (ex is SQLFailedException)
                            throw;

                        throw new ApplicationException("Dataset Error:" + ex.Message);
                    }
                    // A null result is only logged and nothing is stored, so ProcessMetadata later
                    // treats this dataset as missing.
                    if (tread == null )
                    {
                        _logger.Trace(" dataset is null:" + source.title);
                    }
                    else
                    {
                        dsIDHT.Add(source.sourceID.ToString(), tread);
                        dsTitleHT.Add(source.title.ToLower(), tread);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one SPWMetaData for each active definition whose dataset in dsIDHT has at least
        /// one row in its first table; a missing or empty dataset adds nothing. Any exception while
        /// computing a value is caught and the property name goes into ProcessingWarnings. The item
        /// is still added with whatever was set before the failure.
        /// </summary>
        public ProcessMetadataResult ProcessMetadata(SPWMetaDataCollection builtInProperties, Hashtable dsTitleHT, MetadataProcessorItem crawlItem, Hashtable persistHT, Hashtable dsIDHT)
        {
            // Limits the empty-dataset trace to once per call, so the message names only the first
            // affected property.
            var loggedDsMissing = false;

            var result = new ProcessMetadataResult
                         {
                                 MetaDataCollection = new SPWMetaDataCollection(),
                                 ProcessingWarnings = new List<string>()
                         };

            var helper = new MetadataProcessorHelper
            {
                    ConnectionItem = _connectionItem,
                    ContentItem = _contentItem,
                    AdvancedFormatProcessor = _formatProcessor,
                    DsTitleHT = dsTitleHT,
                    CrawlItem = crawlItem
            };

            foreach (DsMetadataItem dsmetaitem in _dsMetaProperties)
            {
                if (!dsmetaitem.IsActive)
                    continue;

                // Get dataset for the metadata
                DataSet ds = (DataSet) dsIDHT[dsmetaitem.DatasetId.ToString()];

                DataTable dt;
                SPWMetaData metaItem;

                // FillDatasetCaches writes dsIDHT keys from sourceID.ToString(), so those ids and
                // DatasetId must agree for this lookup to hit. Only the first table of the DataSet
                // is read.
                if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    if (!loggedDsMissing)
                        _logger.Trace("Dataset for property {0} is empty", dsmetaitem.Property);

                    loggedDsMissing = true;
                }
                else
                {
                    dt = ds.Tables[0];
                    metaItem = new SPWMetaData(true, MetadataContentType2DataType(dsmetaitem.DataType), null, dsmetaitem.Property, false, dsmetaitem.IsMultiValued)
                    {
                        ValueCalculationMode = dsmetaitem.ValueCalculationMode
                    };


                    // A MaxRows below 1 becomes 10000. The change is written back to the shared
                    // definition, so it persists for later calls.
                    if (dsmetaitem.MaxRows < 1)
                        dsmetaitem.MaxRows = 10000;

                    try
                    {
                        // A scripted value is computed once for the whole dataset at position 0,
                        // whereas a column value walks the rows.
                        if (dsmetaitem.Value.IsValueScripted)
                        {
                            object value;

                            string scriptText = string.Empty;
                            try
                            {
                                scriptText = dsmetaitem.Value.ScriptText;
                            }
                            catch (Exception ex)
                            {
                                throw new ArgumentException(string.Format("Cannot get script for dataset metadata {0}.", dsmetaitem.Property), ex);
                            }

                            try
                            {
                                // Run the script and place the result in value
                                iDatasetSource ids = (iDatasetSource)DataSetSourceHT[dsmetaitem.DatasetId];
                                // The handler is looked up by the int DatasetId, the key type
                                // DataSetSourceHT uses. The script's return replaces the value
                                // entirely, and a null return leaves the item empty.
                                value = helper.ProcessScriptForType(metaItem.dataType, scriptText, ds, null, ids.DataSetItem, 0);

                                if (value != null)
                                {
                                    metaItem.isEmpty = false;
                                    metaItem.dataValue = value;
                                    metaItem.isArrayValue = value is Array;

                                    metaItem.ValueCalculationMode = MetadataCalculationMode.Script;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A script failure, including a missing handler, is rethrown as
                                // VBNetScriptingException carrying the script text. Like the
                                // ArgumentException above, the outer catch turns it into a
                                // warning, so it never leaves this method.
                                var sourceCodeSnippet = scriptText;

                                var scriptException =  new VBNetScriptingException(sourceCodeSnippet, string.Empty, ex);

                                scriptException.AddData("Reason", string.Format("Dataset Metadata Processing for property:'{0}'", dsmetaitem.Property));

                                throw scriptException;
                            }
                        }
                        else
                        {
                            // Collects normalized values from the first MaxRows rows. Rows whose
                            // column yields null are skipped but still count toward the limit:
                            // with MaxRows 2 and cells null, "a", "b", only "a" is collected.
                            ArrayList objArray = new ArrayList();
                            // pickup each row in the dataset.
                            int i = 0;
                            while (!(i > ds.Tables[0].Rows.Count - 1))
                            {
                                if (i >= dsmetaitem.MaxRows)
                                {
                                    break;
                                }
                                string columnName = dsmetaitem.Value.Column;
                                object value = helper.ExtractColumnValue(dt.Rows[i], builtInProperties, columnName, metaItem.dataType);
                                if (value == null)
                                {
                                    i += 1;
                                    continue;
                                }
                                if (value is Array)
                                {
                                    Array arValues = value as Array;
                                    if (arValues.Length > 0)
                                    {
                                        // For Text with IsSingleValued, every element of an array
                                        // cell is kept; for any other case only the element at
                                        // index 0 is. Example: a cell ["x","y"] adds x and y for a
                                        // single-valued Text property, but only x otherwise.
                                        // Elements that normalize to null are dropped.
                                        if (metaItem.dataType == SPWMetaData.DataTypeEnum.Text && dsmetaitem.IsSingleValued)
                                        {
                                            foreach (object v1 in arValues)
                                            {
                                                if ((value = MetadataProcessorHelper.NormalizeValueForType(v1, metaItem.dataType)) != null)
                                                    objArray.Add(value);
                                            }
                                        }
                                        else
                                        {
                                            value = arValues.GetValue(0);
                                            if ((value = MetadataProcessorHelper.NormalizeValueForType(value, metaItem.dataType)) != null)
                                                objArray.Add(value);
                                        }
                                    }
                                }
                                else if ((value = MetadataProcessorHelper.NormalizeValueForType(value, metaItem.dataType)) != null)
                                {
                                    objArray.Add(value);
                                }
                                i += 1;
                            }
                            // When not multi-valued, Text values are joined with the Separator,
                            // skipping values whose string form is empty. For example, "a", "",
                            // "b" with ";" gives "a;b"; no non-empty value leaves the item empty.
                            if (!dsmetaitem.IsMultiValued)
                            {
                                if (metaItem.dataType == SPWMetaData.DataTypeEnum.Text)
                                {
                                    var sb = new System.Text.StringBuilder();
                                    foreach (object o in objArray)
                                        if (!string.IsNullOrEmpty(MetadataProcessorHelper.MyToString(o)))
                                        {
                                            if (sb.Length > 0)
                                                sb.Append(MetadataProcessorHelper.MyToString(dsmetaitem.Separator));

                                            sb.Append(o);
                                        }

                                    if (sb.Length > 0)
                                    {
                                        metaItem.isEmpty = false;
                                        metaItem.dataValue = sb.ToString();
                                    }
                                }
                                else
                                {
                                    // Other types take a value only when exactly one was
                                    // collected; zero or several values leave the item empty.
                                    if (objArray.Count == 1)
                                    {
                                        metaItem.isEmpty = false;
                                        metaItem.dataValue = MetadataProcessorHelper.NormalizeValueForType(objArray[0], metaItem.dataType);
                                    }
                                }
                            }
                            else
                            {
                                if (objArray.Count > 0)
                                {
                                    metaItem.isEmpty = false;
                                    // The array's element type is the runtime type of the first
                                    // value. A later value of another type makes ToArray throw
                                    // InvalidCastException, which the catch below turns into a
                                    // warning.
                                    metaItem.dataValue = objArray.ToArray(objArray[0].GetType());
                                    metaItem.isArrayValue = true;
                                }
                            }
                        }
                        // Only non-empty Time values go through the base class's
                        // NormalizeDateTimeValue.
                        if (!metaItem.isEmpty && metaItem.dataType == SPWMetaData.DataTypeEnum.Time)
                        {
                            NormalizeDateTimeValue(dsmetaitem, metaItem);
                        }
                    }
                    catch (Exception ex)
                    {

                        // The property name, not the exception, is what callers receive; the
                        // details go only to the trace log.
                        result.ProcessingWarnings.Add(dsmetaitem.Property);

                        _logger.Trace(string.Format("DataSet Metadata processing failed for '{0}; Dataset='{1}': '{2}'",
                                                    dsmetaitem.Property,
                                                    dsmetaitem.DatasetId,
                                                    ex));
                    }
                    result.MetaDataCollection.Add(metaItem);
                }
            }

            return result;
        }

        /// <summary>
        /// Loads the handler assembly by name and creates the class with a case-insensitive type
        /// lookup. The input string is split differently depending on whether it contains a
        /// PublicKeyToken, in any letter case.
        /// </summary>
        private iDatasetSource GetDataSetType(string fullClassName)
        {

            // Dataset types may reside in an assembly outside AppBase.
            // Since the iDataSource assembly is reused as well, we cannot rely on 
            // type.GetType because iDataSource.GetType returns type of released, not 
            // loaded assembly, so it needs to be loaded via reflection.
            // A public key token must be specified when more than one version of the assembly exists.
            if (fullClassName.ToLower().Contains("publickeytoken="))
            {
                // With a token, the class name is everything before the first comma and the
                // assembly display name is everything after it. Example: "Ns.Handler, Ns.Lib,
                // Culture=neutral, PublicKeyToken=..." yields class "Ns.Handler" and assembly "
                // Ns.Lib, Culture=neutral, PublicKeyToken=...".
                string assemblyName = fullClassName.Substring(fullClassName.IndexOf(",") + 1);
                string classXName = fullClassName.Substring(0, fullClassName.IndexOf(","));
                var assembly = Assembly.Load(assemblyName);
                if (assembly == null)
                    throw new ApplicationException("Unable to load assembly" + assemblyName);
                return (iDatasetSource)assembly.CreateInstance(classXName, true);
            }
            else
            {

                // Without a token, the namespace part is taken as the assembly name:
                // "Ns.Lib.Handler" loads assembly "Ns.Lib" and creates "Ns.Lib.Handler". A name
                // with no dot makes LastIndexOf return -1, so Substring throws
                // ArgumentOutOfRangeException, which the caller rewraps.
                string assemblyname = fullClassName.Substring(0, fullClassName.LastIndexOf("."));
                var assembly = Assembly.Load(assemblyname);
                if (assembly == null)
                    throw new ApplicationException("Unable to load assembly" + assemblyname);
                return (iDatasetSource)assembly.CreateInstance(fullClassName, true);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Toolkit.Common;
using DorbeRex.Search.Common.Interfaces;
using DorbeRex.Search.Common.Business;
using DorbeRex.Search.Common.Processors;
using DorbeRex.Search.Logging;
using System.Collections;

namespace DorbeRex.Search.Business
{
    /// <summary>
    /// Helper class that contains logic used by IMetadataProcessor to convert script objects into DataType objects.
    /// </summary>
    public sealed class MetadataProcessorHelper
    {
        /// <exclude/>
        /// <summary>
        /// Logger.
        /// </summary>
        private static readonly ILogger m_Logger = LogManager.GetLogger(typeof(MetadataProcessorHelper));

        /// <exclude/>
        /// <summary>
        /// Default constructor.
        /// </summary>
        public MetadataProcessorHelper() { }

        /// <summary>
        /// The processor used to run advanced format scripts.
        /// </summary>
        public IAdvancedFormatProcessor AdvancedFormatProcessor { get; set; }

        public ConnectionItem ConnectionItem { get; set; }
        /// <summary>
        /// The current CONTENT item
        /// </summary>
        public ContentItem ContentItem { get; set; }
        /// <summary>
        /// A HashTable used to store/retrieve key-value pairs as during crawl.
        /// </summary>
        public Hashtable PersistHT { get; set; }
        /// <summary>
        /// A HashTable used to store/retrieve title/identifier pairs for use by Data Types with the Entity DataType.
        /// </summary>
        public Hashtable DsTitleHT { get; set; }
        /// <summary>
        /// The CrawlItem that contains file contents and other information.
        /// </summary>
        public MetadataProcessorItem CrawlItem { get; set; }

        /// <summary>
        /// Gets a BuiltInType or Metadata object from a advanced format script.
        /// </summary>
        /// <param name="type">The BuiltInType or metadata type</param>
        /// <param name="script"></param>
        /// <param name="dataSet"></param>
        /// <param name="rawSecurityInfo"></param>
        /// <param name="dataSetsListMapping"></param>
        /// <param name="row"></param>
        /// <returns></returns>
        public object ProcessScriptForType(SPWMetaData.DataTypeEnum type, string script, DataSet dataSet, Hashtable rawSecurityInfo, DsContentItem dataSetsListMapping, int row)
        {
            // Entry point.
            m_Logger.Trace("[ProcessScriptForType] Method started.");

            object returnValue = null;

            #region build arguments structure
            // The context is built fresh for each call. IsDataArray starts false, and the script
            // processor may set it to mark a multi-value result. A non-null script library on
            // dataSetsListMapping takes precedence over the content item's ExtraScript.
            AdvancedFormatContext transientFormatContext = new AdvancedFormatContext()
            {
                SourceDataset = dataSet,
                CurrentPosition = row,
                TitleCollection = DsTitleHT,
                ContentId = ContentItem.Id,
                ConnectionId = ConnectionItem.Id,
                ConnectionType = ConnectionItem.Type,
                ItemId = CrawlItem.Id,
                ItemSubId = CrawlItem.SubId,
                FolderId = CrawlItem.FolderId,
                FolderSubId = CrawlItem.FolderSubId,
                Extension = CrawlItem.Extension,
                FullCrawlUrl = CrawlItem.CrawlUrl,
                PersistHT = PersistHT,
                IsDataArray = false,
                FileContent = (Byte[])CrawlItem.FileContent,
                ExtraScript = (dataSetsListMapping != null && dataSetsListMapping.ScriptLibrary != null) ? dataSetsListMapping.ScriptLibrary : ContentItem.ExtraScript != null ? ContentItem.ExtraScript : string.Empty,
                rawSecurityInfo = rawSecurityInfo
            };
            #endregion

            try
            {
                m_Logger.Trace("Calling ProcessScriptReturns method.");
                // Types not listed here leave returnValue null, so the method returns null.
                switch (type)
                {
                    case SPWMetaData.DataTypeEnum.BooleanType:
                        returnValue = ProcessScriptReturnsBooleans(script, transientFormatContext);
                        break;
                    case SPWMetaData.DataTypeEnum.DateType:
                        returnValue = AdvancedFormatProcessor.ProcessScriptReturnsDates(script, transientFormatContext);
                        break;
                    case SPWMetaData.DataTypeEnum.IntegerType:
                        returnValue = AdvancedFormatProcessor.ProcessScriptReturnsIntegers(script, transientFormatContext);
                        break;
                    case SPWMetaData.DataTypeEnum.NumberType:
                        returnValue = AdvancedFormatProcessor.ProcessScriptReturnsNumbers(script, transientFormatContext);
                        break;
                    case SPWMetaData.DataTypeEnum.StringType:
                        returnValue = AdvancedFormatProcessor.ProcessScriptReturnsStrings(script, transientFormatContext);
                        break;
                    case SPWMetaData.DataTypeEnum.DataSetType:
                        returnValue = AdvancedFormatProcessor.ProcessScriptReturnsTables(script, transientFormatContext);
                        break;
                }
                m_Logger.Debug("ProcessScriptReturns executed successfully and returned value \"{0}\" of type \"{1}\", dataIsArray parameter is set to {2}.", returnValue.ToStringEx(), returnValue == null ? "<null>" : returnValue.GetType().FullName, transientFormatContext.IsDataArray);

                if (returnValue == null)
                {
                    m_Logger.Trace("[ProcessScriptForType] Method finished. Returning <null>.");
                    return null;
                }

                var retArray = returnValue as Array;
                // An empty array is treated the same as no value, so callers never receive a
                // zero-length array from this method.
                if (retArray != null && retArray.Length == 0)
                {
                    m_Logger.Debug("ProcessScriptReturns returned an array of zero length.");
                    m_Logger.Trace("[ProcessScriptForType] Method finished. Returning <null>.");
                    return null;
                }

                // We should return a single value.
                if (!transientFormatContext.IsDataArray)
                {
                    // Reached only when the result is neither null nor an empty array. If the
                    // script returned a non-array value, retArray is null and this line throws,
                    // and the exception is rethrown below. Only the first element is kept, so a
                    // three-element result with IsDataArray false becomes its first value.
                    returnValue = retArray.GetValue(0);

                    // Need to extract value from array if data is not an array.

                    string asString = MyToString(returnValue);
                    if (string.IsNullOrEmpty(asString))
                    {
                        m_Logger.Debug("ProcessScriptReturns returned a value which is either <null> or an empty string.");
                        m_Logger.Trace("[ProcessScriptForType] Method finished. Returning <null>.");
                        return null;
                    }
                }

                m_Logger.Trace("[ProcessScriptForType] Method finished. Returning value \"{0}\" of type \"{1}\".", returnValue.ToStringEx(), returnValue == null ? "<null>" : returnValue.GetType().FullName);
                return returnValue;
            }
            catch
            {
                m_Logger.Trace("[ProcessScriptForType] Method interrupted on exception, rethrow.");
                throw;
            }
        }

        private bool[] ProcessScriptReturnsBooleans(string script, AdvancedFormatContext context)
        {
            try
            {
                return AdvancedFormatProcessor.ProcessScriptReturnsBooleans(script, context);
            }
            // backwards compatibility: allow for strings to be returned as well
            catch
            {
                string[] temp = AdvancedFormatProcessor.ProcessScriptReturnsStrings(script, context);
                List<bool> boolResults = new List<bool>();
                foreach (var temp1 in temp)
                {
                    bool? asBool = String2Boolean(temp1);
                    if (asBool.HasValue)
                        boolResults.Add(asBool.Value);
                }
                return boolResults.ToArray();
            }
        }

        private static bool? String2Boolean(string str)
        {
            if (string.IsNullOrEmpty(str))
                return null;
            str = str.ToUpper();
            // Any non-empty string gives a value: true when it starts with T, Y, 1 or "-", and
            // false otherwise, so "no" and "0" both give false. Null is returned only for null or
            // empty input.
            return (str.StartsWith("T") || (str.StartsWith("Y") || (str.StartsWith("1") || str.StartsWith("-"))));
        }

        /// <summary>
        /// Converts object to a string, avoiding null objects.
        /// </summary>
        /// <param name="obj">The object to convert.</param>
        /// <returns>A string representing the object or an empty string for null objects.</returns>        
        public static string MyToString(object obj)
        {
            if (obj == null)
                return String.Empty;

            if (Convert.IsDBNull(obj))
                return String.Empty;

            // Values are trimmed, so whitespace-only values count as empty for the callers' null
            // checks.
            return obj.ToString().Trim() ?? string.Empty;
        }

        /// <summary>
        /// Gets dictionary of [{Column Name}] tokens and respective column values from given dataset row.
        /// </summary>
        /// <param name="dataRow">One of the rows returned by the query.</param>
        /// <param name="columnTemplate">Token extracted from the dataset provider identifier.</param>
        /// <returns>Dictionary of token/value pairs or empty dictionary if no tokens found.</returns>
        public Dictionary<string, object> GetColumnValuesFromRow(DataRow dataRow, string columnTemplate)
        {
            Dictionary<string, object> returnValue = new Dictionary<string, object>();

            if (!columnTemplate.Contains("[") || !columnTemplate.Contains("]"))
                return returnValue;

            var parsedColumns = columnTemplate.BreakoutParams();
            foreach (var parsedColumn in parsedColumns)
            {
                string columnValue = null;

                // Strips the surrounding brackets from each parsed token, e.g. "[ Name ]" becomes
                // "Name". This assumes BreakoutParams returns tokens with their brackets included.
                string ct = parsedColumn.Substring(1, parsedColumn.Length - 2).Trim();

                // Constant item and connection tokens take precedence over a data column of the
                // same name. A constant that resolves to null or empty falls back to the row
                // column.
                columnValue = GetConstantColumnValue(ct);

                if (string.IsNullOrEmpty(columnValue))
                {
                    DataTable dataTable = dataRow.Table;
                    if (dataTable != null && dataTable.Columns.Contains(ct))
                    {
                        object dataRowValue = dataRow[ct];
                        if (dataTable.Columns[ct].DataType.IsArray)
                        {
                            // An array-typed column short-circuits the whole template. A non-empty
                            // array is returned alone under the "!ARRAY" key, and any tokens
                            // already collected stay in the dictionary. An empty or DBNull array
                            // returns the dictionary with no "!ARRAY" entry and skips the
                            // remaining tokens.
                            if (!Convert.IsDBNull(dataRowValue) && dataRowValue != null && (dataRowValue as Array).Length > 0)
                                returnValue["!ARRAY"] = dataRowValue;
                            return returnValue;
                        }

                        try
                        {
                            columnValue = MyToString(dataRowValue);
                        }
                        catch { }
                    }
                }

                if (!string.IsNullOrEmpty(columnValue))
                    returnValue[parsedColumn] = columnValue;
            }

            return returnValue;
        }

        /// <summary>
        /// Extracts a DataTable structure from the dataset's column defined in columnTemplate.
        /// </summary>
        /// <param name="dr">One of the rows returned by the query.</param>
        /// <param name="columnTemplate">Token extracted from the dataset identifier i.e.: "{MyImportedDataSetTableName}"</param>
        /// <returns>A DataTable or null if not available/possible.</returns>
        public DataTable ExtractDataTableFromRowColumn(DataRow dr, string columnTemplate)
        {
            if (!columnTemplate.Contains("[") || !columnTemplate.Contains("]"))
                throw new Exception("Invalid column template for table type metadata...");

            string[] parsedColumns = columnTemplate.BreakoutParams();
            // Table values can come from exactly one column, so templates with several tokens are
            // rejected.
            if (parsedColumns.Length > 1)
                throw new Exception("Cannot use multiple column templates when getting table values from dataset...");

            // Only the outer brackets are trimmed. The column match below ignores case and returns
            // the first column whose value is actually a DataTable.
            string pCtoken = columnTemplate.Trim().Trim(new char[] { '[' }).Trim(new char[] { ']' });

            foreach (DataColumn dc in dr.Table.Columns)
            {
                if (dc.ColumnName.ToLower() == pCtoken.ToLower() && dr[dc.ColumnName] is DataTable)
                {
                    return dr[dc.ColumnName] as DataTable;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a column-value for all Built-In Types referenced in the columnTemplate.
        /// </summary>
        /// <param name="builtInProperties">Collection of Built In Types.</param>
        /// <param name="columnTemplate">Returned string associated with the data set provider's column identifier</param>
        /// <returns>ColumnName-ColumnValue.</returns>
        private Dictionary<string, object> GetBuiltInColumnStringValues(SPWMetaDataCollection builtInProperties, string columnTemplate)
        {
            Dictionary<string, object> returnValue = new Dictionary<string, object>();

            if (builtInProperties == null)
                return returnValue;
            if (!columnTemplate.Contains("[") || !columnTemplate.Contains("]"))
                return returnValue;

            var parsedColumns = columnTemplate.BreakoutParams();

            foreach (var parsedColumn in parsedColumns)
            {
                string builtInPropertyName = parsedColumn.Substring(1, parsedColumn.Length - 2).Trim();
                object builtInPropertyValue = null;

                foreach (SPWMetaData mdata in builtInProperties)
                {
                    // Property IDs are compared case-insensitively and the first match wins. An
                    // array-valued property ends the scan the same way as an array column in
                    // GetColumnValuesFromRow.
                    if (mdata.strPropID.ToUpper() == builtInPropertyName.ToUpper())
                    {
                        if (mdata.isArrayValue)
                        {
                            if (mdata.dataValue != null && (mdata.dataValue as Array).Length > 0)
                                returnValue["!ARRAY"] = mdata.dataValue;
                            return returnValue;
                        }
                        builtInPropertyValue = mdata.dataValue;
                        break;
                    }
                }

                if (builtInPropertyValue != null)
                    returnValue[parsedColumn] = builtInPropertyValue;
            }
            return returnValue;
        }

        /// <summary>
        /// Gets the constant column value if the given column can be mapped to a constant column value
        /// otherwise <value>null</value> is returned
        /// </summary>
        /// <param name="column">The column name.</param>
        /// <returns></returns>
        private string GetConstantColumnValue(string column)
        {
            string result = null;
            // Matching is case-insensitive. Unrecognized names return null so the caller can fall
            // back to the data row.
            switch (column.ToUpper())
            {
                case "SPW_ID":
                    result = CrawlItem.Id;
                    break;
                case "SPW_SUBID":
                    result = CrawlItem.SubId;
                    break;
                case "SPW_EXTENSION":
                    result = CrawlItem.Extension;
                    break;
                case "SPW_FOLDERID":
                    result = CrawlItem.FolderId;
                    break;
                case "SPW_FOLDERSUBID":
                    result = CrawlItem.FolderSubId;
                    break;
                case "SPW_CONNECTION":
                    result = ConnectionItem.Id.ToString();
                    break;
                case "SPW_CONTENT":
                    result = ContentItem.Id.ToString();
                    break;
                case "SPW_CRAWLURL":
                    // The "dorberex:" prefix is removed before URL-encoding, so the token yields
                    // an encoded URL without the scheme prefix.
                    result = System.Web.HttpUtility.UrlEncode(CrawlItem.CrawlUrl.Replace("dorberex:", ""));
                    break;
            }
            return result;
        }

        /// <summary>
        /// Extracts a column value from a data row, and does any transformation on the data (if specified in DataType's column template).
        /// </summary>
        /// <param name="builtInProperties"></param>
        /// <param name="columnTemplate"></param>
        /// <param name="columnType"></param>
        /// <param name="dataRow">Data row extracted from an imported dataset.</param>
        /// <returns>Column value extracted from the data row.</returns>
        public object ExtractColumnValue(DataRow dataRow, SPWMetaDataCollection builtInProperties, string columnTemplate, SPWMetaData.DataTypeEnum columnType)
        {
            object returnValue = null;

            // processing a string column only
            if (columnType == SPWMetaData.DataTypeEnum.StringType)
            {
                // The legacy "{$name}" form is rewritten to "[name]". Every "}" in the template is
                // replaced, not only those closing a legacy token. Prefixed "[$SPW_" and "[$spw_"
                // forms are then reduced to plain "[SPW_..." tokens so that GetConstantColumnValue
                // recognizes them.
                if (columnTemplate.Contains("{$")) // we'll continue supporting the old { and } syntax
                    columnTemplate = columnTemplate.Replace("{$", "[").Replace("}", "]");
                if (columnTemplate.Contains("[$SPW_"))
                    columnTemplate = columnTemplate.Replace("[$SPW_", "[SPW_");
                if (columnTemplate.Contains("[$spw_"))
                    columnTemplate = columnTemplate.Replace("[$spw_", "[spw_");

                if (columnTemplate.Contains("[") && columnTemplate.Contains("]")) // column tokens are used
                {
                    Dictionary<string, object> columnTokens = GetColumnValuesFromRow(dataRow, columnTemplate);
                    Dictionary<string, object> builtInTokens = GetBuiltInColumnStringValues(builtInProperties, columnTemplate);

                    // single value case, otherwise the multivalue found is returned
                    object columnArray = null;
                    if (!(columnTokens.Count == 0 || columnTokens.TryGetValue("!ARRAY", out columnArray))
                     || (columnArray == null && builtInTokens.Count != 0 && !builtInTokens.TryGetValue("!ARRAY", out returnValue)))
                    {
                        // Replacement is a plain text replace of each "[name]" token. Tokens that
                        // resolved to nothing stay in the output as literal text, e.g. "[A]-[B]"
                        // with only A = "x" gives "x-[B]".
                        StringBuilder result = new StringBuilder(columnTemplate);
                        foreach (var pair in columnTokens)
                            result.Replace(pair.Key, pair.Value.ToString());
                        foreach (var pair in builtInTokens)
                            result.Replace(pair.Key, pair.Value.ToString());
                        returnValue = result.ToString();
                    }
                    else if (columnArray != null)
                        returnValue = columnArray;
                }
                else  // single column is used
                {
                    // Without a bracket pair, stray brackets are removed and the template is taken
                    // as a column name. A missing column returns null.
                    columnTemplate = columnTemplate.Replace("[", "").Replace("]", "");
                    if (dataRow.Table.Columns.Contains(columnTemplate))
                        returnValue = MyToString(dataRow[columnTemplate]);
                }

                return returnValue;
            }

            // processing non-string (metadata or built-in types too)
            if (columnType == SPWMetaData.DataTypeEnum.DataSetType)
            {
                returnValue = ExtractDataTableFromRowColumn(dataRow, columnTemplate);
                return returnValue;
            }

            // For non-string types the built-in value is used only when the whole template is a
            // single token. A data column with the same name, after brackets and braces are
            // stripped, overrides it.
            Dictionary<string, object> builtInColumns = GetBuiltInColumnStringValues(builtInProperties, columnTemplate);

            // When the template names neither a built-in property nor an existing column, the
            // method returns null.
            if (builtInColumns.Count != 0 && builtInColumns.ContainsKey(columnTemplate))
                returnValue = builtInColumns[columnTemplate];

            columnTemplate = columnTemplate.Replace("[", "").Replace("]", "").Replace("{", "").Replace("}", "");
            if (dataRow.Table.Columns.Contains(columnTemplate))
                returnValue = dataRow[columnTemplate];
            return returnValue;
        }

        /// <summary>
        /// Converts the value object to an native type representation based on the columnType param.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="columnType">Type of the column.</param>
        /// <returns>null if the value is null or empty, the converted value otherwise.</returns>
        public static object NormalizeValueForType(object value, SPWMetaData.DataTypeEnum columnType)
        {
            // Null, DBNull and whitespace-only values normalize to null before any type
            // conversion.
            string valueAsString = MyToString(value);
            if (string.IsNullOrEmpty(valueAsString))
                return null;

            switch (columnType)
            {
                case SPWMetaData.DataTypeEnum.BooleanType:
                    bool? valueAsBool = String2Boolean(valueAsString);
                    if (valueAsBool.HasValue)
                        value = valueAsBool.Value;
                    else
                        value = null;
                    break;
                case SPWMetaData.DataTypeEnum.DateType:
                    // Dates are never parsed from text. Any value that is not already a DateTime
                    // becomes null.
                    if (value.GetType() != typeof(DateTime))
                        value = null;
                    break;
                case SPWMetaData.DataTypeEnum.IntegerType:
                    // int.Parse and double.Parse throw on non-numeric text or on values out of
                    // range, and they use the current culture.
                    if (value.GetType() != typeof(int))
                        value = int.Parse(valueAsString);
                    break;
                case SPWMetaData.DataTypeEnum.NumberType:
                    if (value.GetType() != typeof(double))
                        value = double.Parse(valueAsString);
                    break;
                case SPWMetaData.DataTypeEnum.StringType:
                    if (!(value is string))
                        value = value.ToString();
                    break;
            }
            return value;
        }

        public string GetScriptFromBuiltInProperties(ContentMetadataItem mp)
        {
            string retval = string.Empty;
            // The property names are matched case-sensitively. Any other value returns an empty
            // string.
            switch (mp.LinkedToProperty)
            {
                case "fileextension":
                    retval = ContentItem.ItemExtension.ScriptText;
                    break;
                case "author":
                    retval = ContentItem.ItemAuthor.ScriptText;
                    break;
                case "title":
                    retval = ContentItem.ItemTitle.ScriptText;
                    break;
                case "url":
                    retval = ContentItem.ItemUrl.ScriptText;
                    break;
                case "container":
                    retval = ContentItem.ItemContainerUrl.ScriptText;
                    break;
            }
            return retval;
        }


    }
}

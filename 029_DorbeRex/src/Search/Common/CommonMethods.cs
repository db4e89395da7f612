/*
 * Static helpers for search content indexing. GenMeta and GenDSMeta take the first table of a
 * DataSet and turn each column into a metadata property record. They map the column's .NET type
 * name to a metadata data type, and they seed the record's flags from the owning content item's
 * defaults. GenMeta hands each column to CreateMetadataItem, while GenDSMeta builds its records
 * inline. Other helpers parse item URLs into security items, add, read and strip a security-level
 * prefix on group ids, read connector timeouts from the machine registry, split SQL scripts on
 * unescaped semicolons, and detect duplicate-key SQL errors. The only shared state is the logger
 * that GenMeta writes to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Toolkit.Common;
using ArrayList = System.Collections.ArrayList;
using File = System.IO.File;
using ContentItem = DorbeRex.Search.DataAccess.ContentItem;

namespace DorbeRex.Search.Common
{
public class CommonMethods
{
    public const string SECURITY_LVL_FORMAT = "!!@{0}@!!{1}";
    /// <summary>
    /// DBNull yields null, and a string[] comes back as the same instance. Any other value is
    /// turned into text by MyToString and wrapped in a one-element array.
    /// </summary>
    public static string[] QuickArray(object Val)
    {
        var a = new ArrayList();
        if (Convert.IsDBNull(Val)) return null;
        if (Val.GetType() == typeof(string[])) return (string[])Val;
        a.Add(MyToString(Val));
        return (string[])a.ToArray(typeof(string));
    }

    public static IEnumerable<string> BreakDownSQLStatement(string input)
    {
        // Escaped "\;" sequences are swapped for this marker so Split leaves them alone, then
        // turned back into plain semicolons. For example, "a\;b;c" yields "a;b" and "c".
        const string placeholder = "[BAI-ESCAPED-SEMICOLON-3E7DB6FD]";
        return input
            .Replace("\\;", placeholder)
            .Split(';')
            .Select(sqlPart => sqlPart.Replace(placeholder, ";"))
            .Where(sqlPart => !string.IsNullOrWhiteSpace(sqlPart))
            .Select(sqlPart => sqlPart.Trim(' ', '\n'));
    }

    /// <summary>
    /// Counts overlapping ordinal matches, because each new search starts one character after the
    /// last hit: "aa" in "aaa" gives 2. With an empty substring every index below text.Length
    /// matches, so "abc" gives 3.
    /// </summary>
    public static int CountSubstring(string text, string substring)
    {
        var ctr = 0;
        for (var i = text.IndexOf(substring, StringComparison.Ordinal); i < text.Length & i > -1; i = text.IndexOf(substring, i + 1, StringComparison.Ordinal))
        {
            ctr += 1;
        }
        return ctr;
    }
    /// <summary>
    /// Both null and DBNull map to "", so callers always get a non-null string.
    /// </summary>
    public static string MyToString(object obj)
    {
        if (obj == null) return "";
        return Convert.IsDBNull(obj) ? "" : obj.ToString() ?? "";
    }

    /// <summary>
    /// Replaces each character that is not an ASCII letter, digit or underscore, and not a space
    /// when leaveSpaces is set. For example, "a-b c" with leaveSpaces false and "" as the
    /// replacement gives "abc".
    /// </summary>
    public static string RemoveBadChars(string strIn, bool leaveSpaces, string replaceBadCharsWith)
    {
        return new System.Text.RegularExpressions.Regex(leaveSpaces ? "[^A-Za-z0-9_ ]" : "[^A-Za-z0-9_]").Replace(strIn, replaceBadCharsWith);
    }
    /// <summary>
    /// Replaces each character one for one with '_', so the length is kept: "Due Date" becomes
    /// "Due_Date". Property names and titles are built from this result.
    /// </summary>
    public static string CleanCaptions(string val)
    {
        return new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9_]").Replace(val, "_");
    }

    /// <summary>
    /// Builds records from the columns of the first table only. Three kinds of column are skipped:
    /// names containing "spw_" in any case, byte[] columns, and columns whose generated property
    /// already exists for the content item. A null or table-less DataSet, or a first table with no
    /// rows, returns an empty collection without calling the metadata service.
    /// </summary>
    public static MetaPropertiesCollection GenMeta(string contentId, DataSet dataSet, bool createManaged, ContentItem contentItem, IContentSourceMetadataPropertyService metadataService)
    {
        var retMeta = new MetaPropertiesCollection();

        if (dataSet == null || dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0) return retMeta;
        
        // Fetched once before the loop, so the existing properties are not queried again for each
        // column.
        var crawledAndCuratedMetadata = metadataService.GetAllContentMetadataByContent(contentItem.Id);
        for (var i = 0; i <= (dataSet.Tables[0].Columns.Count - 1); i++)
        {
            ContentMetadataItem metaItem;
            var dataColumn = dataSet.Tables[0].Columns[i];
            
            if
                (dataColumn.ColumnName.ToLower().Contains("spw_"))
            {
                // spw_ are work fields and should not be indexed in the metadata table.
            }
            else
            {
                // byte[] columns are logged and skipped here, so the Byte[] case in
                // CreateMetadataItem is never reached from this method.
                if (dataColumn.DataType == typeof(byte[]))
                {
                    _logger.Info($"[GenMeta] found column {dataColumn.ColumnName} of type byte array. Skipping it");
                }
                else
                {
                    // Clears the prefix on the shared contentItem itself, not on a copy. This
                    // column, every later column in this loop and any later user of the item
                    // therefore get no prefix. The match is case-sensitive, unlike the "spw_" test
                    // above.
                    if (dataColumn.ColumnName.StartsWith("escbase_"))
                    {
                        contentItem.PropertyPrefix = string.Empty;
                    }
                    metaItem = CreateMetadataItem(contentId, contentItem, dataColumn.ColumnName, dataColumn.DataType,
                        createManaged, metadataService, false, "");
                    // Compares names ignoring case, so a crawled or curated property "X_TITLE"
                    // blocks a new "X_Title".
                    if (crawledAndCuratedMetadata.Any(x=> string.Compare(x.Property,metaItem.Property, true) == 0))
                        continue;
                    retMeta.Add(metaItem);
                }
            }
        }
        return retMeta;
    }

    /// <summary>
    /// Builds one unsaved record from a column. Property and Title are PropertyPrefix +
    /// CleanCaptions(columnName), or the cleaned name alone when isDynamic is set: prefix "X_" and
    /// column "Due Date" give "X_Due_Date". A type name ending in "[]" marks the record
    /// multi-valued.
    /// </summary>
    public static ContentMetadataItem CreateMetadataItem(string contentId, ContentItem contentItem, string columnName, Type dataType, bool createManaged, IContentSourceMetadataPropertyService metadataService, bool isReadOnly, string linkedTo, bool isDynamic = false)
        {
            // A linked record keeps an empty Value with no column binding; only unlinked records
            // are bound to their bracketed column below.
            var linked = !string.IsNullOrEmpty(linkedTo);
            ContentMetadataItem metaItem = metadataService.Create();
            metaItem.Description = columnName;
            metaItem.IsManagedProperty = createManaged;
            metaItem.Property = isDynamic ? CleanCaptions(columnName) : contentItem.PropertyPrefix + CleanCaptions(columnName);
            metaItem.Content = contentId;
            metaItem.Value = new ScriptableProperty();
            metaItem.Title = isDynamic ? CleanCaptions(columnName) : contentItem.PropertyPrefix + CleanCaptions(columnName);
            metaItem.ModerationComments = "";
            metaItem.IsActive = contentItem.DefaultIsActive;
            metaItem.IsRefinable = contentItem.DefaultIsRefinable;
            metaItem.IsRetrievable = contentItem.DefaultIsRetrievable;
            metaItem.IsSearchable = contentItem.DefaultIsSearchable;
            metaItem.IsFullTextIndex = contentItem.DefaultIsFullTextIndex;
            metaItem.IsExactMatch = contentItem.DefaultIsExactMatch;
            metaItem.IsSortable = contentItem.DefaultIsSortable;
            metaItem.IsLocked = false;
            metaItem.CustomDate1 = DateTime.Now;
            metaItem.CustomDate2 = DateTime.Now;
            metaItem.CustomNumber1 = 0.0;
            metaItem.CustomNumber2 = 0.0;
            metaItem.CustomText1 = "";
            metaItem.CustomText2 = "";
            // contentId must parse as an Int32 or this throws FormatException; a null string gives
            // 0.
            metaItem.ContentSourceId = Convert.ToInt32(contentId);
            metaItem.IsMultiValued = dataType.Name.EndsWith("[]");
            if (linked)
            {
                metaItem.LinkedToProperty = linkedTo;
            }

            if (isDynamic)
            {
                // Dynamic columns are expected to begin with "escbase_content_":
                // "escbase_content_title" yields "title". A shorter name throws
                // ArgumentOutOfRangeException.
                metaItem.DynamicProperty = columnName.Substring("escbase_content_".Length);
                metaItem.ValueCalculationMode = MetadataCalculationMode.Dynamic;
            }
            // Switches on Type.Name, so typeof(int) matches "Int32" and int[] matches "Int32[]".
            // String and any unlisted type fall to Text.
            switch (dataType.Name)
            {
                case "Boolean":
                    metaItem.ContentType = "Boolean Metadata";
                    metaItem.DataType = MetadataValueDataType.Boolean;
                    metaItem.DataTypeString = MetadataValueDataType.Boolean.ToString();
                    if (!linked)
                    {
                        metaItem.Value.Column = "[" + columnName + "]";
                        metaItem.Value.ScriptText = "";
                        metaItem.Value.IsValueScripted = false;
                    }
                    break;
                case "DateTime":
                case "DateTime[]":
                    metaItem.ContentType = "DateTime Metadata";
                    metaItem.DataType = MetadataValueDataType.DateTime;
                    metaItem.DataTypeString = MetadataValueDataType.DateTime.ToString();
                    if (!linked)
                    {
                        metaItem.Value.Column = "[" + columnName + "]";
                        metaItem.Value.ScriptText = "";
                        metaItem.Value.IsValueScripted = false;
                    }
                    break;
                case "Decimal":
                case "Double":
                case "Single":
                case "Decimal[]":
                case "Double[]":
                case "Single[]":
                    metaItem.ContentType = "Numeric Metadata";
                    metaItem.DataType = MetadataValueDataType.Numeric;
                    metaItem.DataTypeString = MetadataValueDataType.Numeric.ToString();
                    if (!linked)
                    {
                        metaItem.Value.Column = "[" + columnName + "]";
                        metaItem.Value.ScriptText = "";
                        metaItem.Value.IsValueScripted = false;
                    }
                    break;
                case "Byte":
                case "SByte":
                case "Int16":
                case "Int32":
                case "Int64":
                case "UInt16":
                case "UInt32":
                case "UInt64":
                case "Byte[]":
                case "SByte[]":
                case "Int16[]":
                case "Int32[]":
                case "Int64[]":
                case "UInt16[]":
                case "UInt32[]":
                case "UInt64[]":
                    metaItem.ContentType = "Integer Metadata";
                    metaItem.DataType = MetadataValueDataType.Integer;
                    metaItem.DataTypeString = MetadataValueDataType.Integer.ToString();
                    if (!linked)
                    {
                        metaItem.Value.Column = "[" + columnName + "]";
                        metaItem.Value.ScriptText = "";
                        metaItem.Value.IsValueScripted = false;
                    }
                    break;
                case "Table":
                    metaItem.DataType = MetadataValueDataType.Table;
                    metaItem.ContentType = "Table Metadata";
                    metaItem.DataTypeString = MetadataValueDataType.Table.ToString();
                    // Table values are forced to single-valued, overriding the array test made
                    // earlier.
                    metaItem.IsMultiValued = false;
                    if (!linked)
                    {
                        metaItem.Value.Column = "[" + columnName + "]";
                        metaItem.Value.ScriptText = "";
                        metaItem.Value.IsValueScripted = false;
                    }
                    break;
                default:
                    metaItem.ContentType = "Text Metadata";
                    metaItem.DataType = MetadataValueDataType.Text;
                    metaItem.DataTypeString = MetadataValueDataType.Text.ToString();
                    if (!linked)
                    {
                        metaItem.Value.Column = "[" + columnName + "]";
                        metaItem.Value.ScriptText = "";
                        metaItem.Value.IsValueScripted = false;
                    }
                    break;
            }
            // Column keeps the raw name, while Value.Column holds the bracketed form, for example
            // "[Due Date]".
            metaItem.Column = columnName;
            metaItem.IsReadOnly = isReadOnly;
            return metaItem;
    }
    
    /// <summary>
    /// Works like GenMeta with these differences: property names are upper-cased, there is no
    /// "escbase_" or byte[] handling, and duplicates are checked against the given existingMeta. It
    /// also proceeds when the first table has columns but no rows.
    /// </summary>
    public static DSMetaPropertiesCollection GenDSMeta(string tcontentId, DataSet ds, bool createManaged,
            DsContentItem contentItem, DSMetaPropertiesCollection existingMeta, IDalServiceFactory dalServiceFactory)
        {
            // The service is fetched before the DataSet checks, so it is requested even when an
            // empty result is returned.
            IDatasetMetadataPropertyService datasetMetadataPropertyService = dalServiceFactory.GetDatasetMetadataPropertyService();
            var retMeta = new DSMetaPropertiesCollection();

            if (ds == null || ds.Tables.Count == 0)
            {
                return retMeta;
            }

            for (var i = 0; i <= (ds.Tables[0].Columns.Count - 1); i++)
            {
                var dataColumn = ds.Tables[0].Columns[i];
                if (!dataColumn.ColumnName.ToLower().Contains("spw_"))
                {
                    var metaItem = datasetMetadataPropertyService.Create();
                    metaItem.Description = dataColumn.ColumnName;
                    metaItem.ManagedProperty = createManaged;
                    // Prefix "P_" and column "due date" give "P_DUE_DATE".
                    metaItem.Property = contentItem.PropertyPrefix + CleanCaptions(dataColumn.ColumnName).ToUpper();
                    metaItem.Content = tcontentId;
                    metaItem.Separator = ", ";
                    metaItem.Column = "";
                    metaItem.Value = new ScriptableProperty();
                    metaItem.Title = contentItem.PropertyPrefix + CleanCaptions(dataColumn.ColumnName).ToUpper();
                    metaItem.ModerationComments = "";
                    metaItem.BooleanIndicators = "T,Y,TRUE,YES,1,-1";
                    metaItem.IsActive = contentItem.DefaultIsActive;
                    metaItem.IsRetrievable = contentItem.DefaultIsRetrievable;
                    metaItem.IsRefinable = contentItem.DefaultIsRefinable;
                    metaItem.IsSearchable = contentItem.DefaultIsSearchable;
                    metaItem.IsFullTextIndex = contentItem.DefaultIsFullTextIndex;
                    metaItem.IsExactMatch = contentItem.DefaultIsExactMatch;
                    metaItem.IsSortable = contentItem.DefaultIsSortable;
                    metaItem.IsLocked = false;
                    metaItem.CustomDate1 = DateTime.Now;
                    metaItem.CustomDate2 = DateTime.Now;
                    metaItem.CustomNumber1 = 0.0;
                    metaItem.CustomNumber2 = 0.0;
                    metaItem.CustomText1 = "";
                    metaItem.CustomText2 = "";
                    
                    switch (dataColumn.DataType.Name)
                    {
                        case "Boolean":
                            metaItem.ContentType = "Boolean Metadata";
                            metaItem.DataType = MetadataValueDataType.Boolean;
                            metaItem.DataTypeString = MetadataValueDataType.Boolean.ToString();
                            metaItem.Value.Column = "[" + dataColumn.ColumnName + "]";
                            metaItem.Value.ScriptText = "";
                            metaItem.Value.IsValueScripted = false;
                            break;
                        case "DateTime":
                        case "DateTime[]":
                            metaItem.ContentType = "DateTime Metadata";
                            metaItem.DataType = MetadataValueDataType.DateTime;
                            metaItem.DataTypeString = MetadataValueDataType.DateTime.ToString();
                            metaItem.Value.Column = "[" + dataColumn.ColumnName + "]";
                            metaItem.Value.ScriptText = "";
                            metaItem.Value.IsValueScripted = false;
                            break;
                        case "Decimal":
                        case "Double":
                        case "Single":
                        case "Decimal[]":
                        case "Double[]":
                        case "Single[]":
                            metaItem.ContentType = "Numeric Metadata";
                            metaItem.DataType = MetadataValueDataType.Numeric;
                            metaItem.DataTypeString = MetadataValueDataType.Numeric.ToString();
                            metaItem.Value.Column = "[" + dataColumn.ColumnName + "]";
                            metaItem.Value.ScriptText = "";
                            metaItem.Value.IsValueScripted = false;
                            break;
                        case "Byte":
                        case "SByte":
                        case "Int16":
                        case "Int32":
                        case "Int64":
                        case "UInt16":
                        case "UInt32":
                        case "UInt64":
                        case "Byte[]":
                        case "SByte[]":
                        case "Int16[]":
                        case "Int32[]":
                        case "Int64[]":
                        case "UInt16[]":
                        case "UInt32[]":
                        case "UInt64[]":
                            metaItem.ContentType = "Integer Metadata";
                            metaItem.DataType = MetadataValueDataType.Integer;
                            metaItem.DataTypeString = MetadataValueDataType.Integer.ToString();
                            metaItem.Value.Column = "[" + dataColumn.ColumnName + "]";
                            metaItem.Value.ScriptText = "";
                            metaItem.Value.IsValueScripted = false;
                            break;
                        case "Table":
                            metaItem.DataType = MetadataValueDataType.Table;
                            metaItem.ContentType = "Table Metadata";
                            metaItem.DataTypeString = MetadataValueDataType.Table.ToString();
                            metaItem.Value.Column = "[" + dataColumn.ColumnName + "]";
                            metaItem.Value.ScriptText = "";
                            metaItem.Value.IsValueScripted = false;
                            metaItem.IsMultiValued = false;
                            break;
                        default:
                            metaItem.ContentType = "Text Metadata";
                            metaItem.DataType = MetadataValueDataType.Text;
                            metaItem.DataTypeString = MetadataValueDataType.Text.ToString();
                            metaItem.Value.Column = "[" + dataColumn.ColumnName + "]";
                            metaItem.Value.ScriptText = "";
                            metaItem.Value.IsValueScripted = false;
                            break;
                    }
                    metaItem.Column = dataColumn.ColumnName;
                    // Any type implementing IEnumerable other than string, including every array,
                    // is marked multi-valued. This runs after the switch, so it can set true even
                    // in the Table case.
                    if (dataColumn.DataType.GetInterface("IEnumerable") != null && dataColumn.DataType != typeof(string))
                        metaItem.IsMultiValued = true;
                    var ok = true;
                    // Linear scan comparing lower-cased names. Any match drops the new record
                    // instead of replacing the existing one.
                    for (var ci = 0; ci <= (existingMeta.Count - 1); ci++)
                    {
                        if (existingMeta[ci].Property.ToLower() == metaItem.Property.ToLower())
                            ok = false;
                    }
                    if (ok)
                        retMeta.Add(metaItem);
                }
            }
            return retMeta;
        }

    /// <summary>
    /// Returns null unless the URL contains "/data.". The handler class is the lower-cased first
    /// segment after "//", cut at its first dot, and the extension is the text between "data." and
    /// "?". For host segment "abc.d", page "data.htm" and query "contentid=5", the result has
    /// handler "abc", extension "htm" and contentid 5.
    /// </summary>
    public static SecurityItem GetSecurityItemFromURL(string itemUrl)
    {
        if (!itemUrl.Contains("/data.")) return null;
        var si = new SecurityItem
        {
            originalURL = itemUrl
        };
        var sideIndex = itemUrl.IndexOf("//") + 2; //Start of the first segment
        var dbIndex = itemUrl.IndexOf("/", sideIndex); //End of the first segment
        // The added 4 points at the dot of "data.", so the page name below starts one character
        // after it.
        var pageSide = itemUrl.IndexOf("data.", dbIndex) + 4; //End of the "data" segment
        var argSide = itemUrl.IndexOf("?", dbIndex); //We separate arguments from the URL here
        // A '?' must follow the first segment; otherwise argSide is -1 and Substring throws.
        var pageName = itemUrl.Substring(pageSide + 1, argSide - pageSide - 1); //Substring with the requested HTML page
        var args = itemUrl.Substring(argSide + 1);

        // Keys are case-insensitive. Each non-empty pair needs an '=' and a key unique ignoring
        // case, or the indexing or Add call throws.
        var cons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var argParts = args.Split('&');
        foreach (var argKeyValue in argParts.Where(t => !string.IsNullOrEmpty(t)).Select(t => t.Split('=')))
        {
            cons.Add(HttpUtility.UrlDecode(argKeyValue[0]), HttpUtility.UrlDecode(argKeyValue[1]));
        }

        si.handlerClass = itemUrl.Substring(sideIndex, dbIndex - sideIndex).ToLower();

        if (si.handlerClass.Contains("."))
        {
            si.handlerClass = si.handlerClass.Substring(0, si.handlerClass.IndexOf("."));
        }

        // contentid is required and must be an integer. Every other field falls back to "" when
        // its key is absent.
        si.contentid = int.Parse(cons["contentid"]);
        si.id = cons.ContainsKey("id") ? MyToString(cons["id"]) : string.Empty;
        si.subid = cons.ContainsKey("subid") ? MyToString(cons["subid"]) : string.Empty;
        si.path = cons.ContainsKey("site") ? MyToString(cons["site"]) : string.Empty;
        si.folderid = cons.ContainsKey("fid") ? MyToString(cons["fid"]) : string.Empty;
        si.foldersubid = cons.ContainsKey("fsubid") ? MyToString(cons["fsubid"]) : string.Empty;
        si.extension = pageName;

        // Only the value "true", in any case, triggers decoding. All four id fields then pass
        // through CommonFunctions.DecodeID, including empty ones.
        var e = cons.ContainsKey("encoded") && MyToString(cons["encoded"]).ToLower() == "true";
        if (e)
        {
            si.id = CommonFunctions.DecodeID(si.id);
            si.subid = CommonFunctions.DecodeID(si.subid);
            si.folderid = CommonFunctions.DecodeID(si.folderid);
            si.foldersubid = CommonFunctions.DecodeID(si.foldersubid);
        }

        return si;
    }

    public static string GetHandlerClass(string typestring)
    {
        return CommonFunctions.GetHandlerClass(typestring);
    }

    public static int GetLevel(string grpID)
    {
        return !HasLevel(grpID) ? 0 : int.Parse(grpID.Split(new[] { '@' })[1]);
    }
    public static bool HasLevel(string grpID)
    {
        return grpID.StartsWith("!!@");
    }
    public static string StripLevel(string grpID)
    {
        // Keeps the text after the first "@!!", so "!!@3@!!G1" becomes "G1"; untagged ids come
        // back unchanged.
        return !HasLevel(grpID) ? grpID : grpID.Substring(grpID.IndexOf("@!!", StringComparison.Ordinal) + 3);
    }
    public static string GetLevelString(string grpID, int lvl)
    {
        // Ids that are already tagged, or a level of 0, come back unchanged, so a tag is never
        // nested.
        return grpID.StartsWith("!!@") || lvl == 0 ? grpID : string.Format(SECURITY_LVL_FORMAT, lvl, grpID);
    }

    /// <summary>
    /// Timeout in milliseconds. The default 3,000,000 is 50 × 60,000, and the registry value is
    /// read in minutes.
    /// </summary>
    public static int GetConnectorServiceTimeout()
    {
        // default to 50 minutes
        var timeout = 3000000;
        const string keyName = @"SOFTWARE\Upland RallaRen\Connectivity Hub";
        var regKey = Registry.LocalMachine.OpenSubKey(keyName);
        if (regKey != null)
        {
            var mins = regKey.GetValue("ConnectorServiceTimeout");
            // Only a DWORD value, which is boxed as int, is accepted, and only when minutes ×
            // 60,000 fits in an int. That allows at most 35,791 minutes, because 35,792 × 60,000
            // exceeds Int32.MaxValue. Any other value keeps the default.
            if (mins is int && !((long)(int)mins * 60000 > int.MaxValue))
            {
                timeout = (int)mins * 60000;
            }
        }
        
        return timeout;
    }

    /// <summary>
    /// Same registry rules as GetConnectorServiceTimeout, with a default of 10,800,000 ms, which is
    /// 180 × 60,000 or 3 hours.
    /// </summary>
    public static int GetConnectorServiceJobsTimeout()
    {
        // default to 3 hours
        var timeout = 10800000;
        const string keyName = @"SOFTWARE\Upland RallaRen\Connectivity Hub";
        var regKey = Registry.LocalMachine.OpenSubKey(keyName);
        if (regKey != null)
        {
            var mins = regKey.GetValue("ConnectorServiceJobsTimeout");
            if (mins is int && !((long)(int)mins * 60000 > int.MaxValue))
            {
                timeout = (int)mins * 60000;
            }
        }
        return timeout;
    }

    /// <summary>
    /// Walks the exception and each InnerException in turn. It returns true when any SqlException
    /// carries SQL Server error 2627 or 2601, the numbers for a unique constraint or unique index
    /// violation.
    /// </summary>
    public static bool IsDuplicateKey(Exception ex)
    {
        for (var exp = ex; exp != null; exp = exp.InnerException)
        {
            var sqlEx = exp as SqlException;
            if (sqlEx != null && sqlEx.Errors.Cast<SqlError>().Any(err => err.Number == 2627 || err.Number == 2601))
            {
                return true;
            }
        }
        return false;
    }
	
    /// <summary>
    /// Used only by GenMeta to log skipped byte-array columns.
    /// </summary>
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(CommonMethods));
}
}

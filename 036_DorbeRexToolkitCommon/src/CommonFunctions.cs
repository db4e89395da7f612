using System;
using System.Collections;
using System.Data;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Linq;
using System.Text.RegularExpressions;
using DorbeRex.Search.Logging;
using DorbeRex.Search.DataAccess;
using System.IO.Hashing;

namespace DorbeRex.Toolkit.Common
{
    public static class CommonFunctions
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(CommonFunctions));

        /// <summary>
        /// Prefixes each uppercase letter with "+" and doubles literal "+" first, so case survives
        /// a lowercasing store. Example: "aB+c" becomes "a+B++c". Null input throws.
        /// </summary>
        public static string EncodeID(string id)
        {
            // Must run before the loop, or the "+" added for uppercase letters would be doubled
            // too.
            id = id.Replace("+", "++");
            char[] chars = id.ToCharArray();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Char.IsUpper(chars[i]))
                    sb.Append("+");
                sb.Append(chars[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reverses EncodeID: "++" gives "+", and "+x" gives "X". A trailing lone "+" throws
        /// because Substring reads past the end.
        /// </summary>
        public static string DecodeID(string id)
        {
            System.Text.StringBuilder sb = new StringBuilder();
            for (int i = 0; i < id.Length; i++)
            {
                if (id.Substring(i, 1) == "+")
                {
                    if (id.Substring(i + 1, 1) == "+")
                        sb.Append("+");
                    else
                        sb.Append(id.Substring(i + 1, 1).ToUpper());
                    // Skips the character just consumed after the "+" marker.
                    i++;
                }
                else
                    sb.Append(id.Substring(i, 1));
            }
            return sb.ToString();
        }

        public static string GenItemURL(
            string contentTypeName,
            string dorberexSite,
            string id,
            string subid,
            string folderid,
            string foldersubid,
            string ext,
            int contentSourceID,
            string type,
            bool encode)
        {
            if (encode)
            {
                id = CommonFunctions.EncodeID(id);
                subid = CommonFunctions.EncodeID(subid);
                folderid = CommonFunctions.EncodeID(folderid);
                foldersubid = CommonFunctions.EncodeID(foldersubid);
            }

            // Spaces in the content type name become "_x0020_", which matches the
            // "sql_x0020_content" style keys accepted by GetHandlerClass.
            string url = "dorberex://" + contentTypeName.Replace(" ", "_x0020_")
                + "/data." + ext + "?contentid=" + contentSourceID
                + "&id=" + HttpUtility.UrlEncode(id)
                + "&subid=" + HttpUtility.UrlEncode(subid)
                + "&fid=" + HttpUtility.UrlEncode(folderid)
                + "&fsubid=" + HttpUtility.UrlEncode(foldersubid)
                + "&encoded=" + encode.ToString()
                + "&site=" + HttpUtility.UrlEncode(dorberexSite)
                + "&csid=0"
                + (String.IsNullOrWhiteSpace(type) ? String.Empty : "&stype=" + type);

            return url;
        }

        /// <summary>
        /// Null and DBNull both give an empty string. Other values are trimmed.
        /// </summary>
        public static string MyToString(object obj)
        {
            if (obj == null)
                return String.Empty;
            else if (obj == DBNull.Value)
                return String.Empty;
            else
                return obj.ToString().Trim();
        }

        public static string[] BreakoutParams(this string instr)
        {
            ArrayList afields = new ArrayList();
            Hashtable paramMatcher = new Hashtable();

            if (instr.Contains("@"))
            {
                // Splits on operators, whitespace and parentheses, so a parameter like "@I_X)" is
                // still seen as "@I_X".
                Regex oper = new Regex(@"([\,\>\<\s\=\+\*\(\)\^\\])");
                string[] toks = oper.Split(instr);
                string tok;
                for (int i = 0; i < toks.Length; i++)
                {
                    tok = toks[i].Trim();
                    if (tok.StartsWith("@I_") || tok.StartsWith("@S_"))
                    {
                        if (!paramMatcher.ContainsKey(tok))
                        {
                            paramMatcher.Add(tok, true);
                            afields.Add(tok);
                        }
                    }
                }
            }

            // Every piece before a "]" must hold a "[". The last piece must not hold an unmatched
            // "[". Input with no "]" returns just the parameters.
            string[] brackToks = instr.Split("]".ToCharArray());
            if (brackToks.Length < 2)
                return (string[])afields.ToArray(typeof(string));

            for (int i = 0; i < brackToks.Length; i++)
            {
                if (i < brackToks.Length - 1)
                {
                    if (!brackToks[i].Contains("["))
                        throw new ApplicationException("Invalid format format. Missing opending [");

                    // Keeps text from the first "[" of the piece. In "[[a]", the token is "[[a]".
                    string tok = brackToks[i].Substring(brackToks[i].IndexOf("[")) + "]";
                    if (!paramMatcher.ContainsKey(tok))
                    {
                        paramMatcher.Add(tok, true);
                        afields.Add(tok);
                    }
                }
                else
                {
                    if (brackToks[i].Contains("["))
                        throw new ApplicationException("Invalid parameter format. Missing closing ]");
                }
            }
            return (string[])afields.ToArray(typeof(string));
        }

        /// <summary>
        /// Drops the sub-second ticks but keeps Kind, so dates differing only in milliseconds
        /// compare equal while paging.
        /// </summary>
        public static DateTime RoundDateToSecond(this DateTime dateTime)
        {
            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Kind);
        }

        /// <summary>
        /// Copies at most about maxReturns rows from the reader into table "table" and sets
        /// moreExist when rows remain. When supportsIncremental is set, rows must carry non-null
        /// dates in ascending order. dateField1 and dateField2 are compared against upper-cased
        /// column names, so callers must pass them in uppercase.
        /// </summary>
        public static DataSet ConvertDataReaderToDataSet(IDataReader reader, int maxReturns, ref bool moreExist, string dateField1, string dateField2, bool supportsIncremental)
        {
            _logger.Debug("convertDataReaderToDataSet called: IDataReader.RecordsAffected={0}, maxReturns={1}, dateField1={2}, dateField2={3}, supportsIncremental={4}."
                            , reader.RecordsAffected, maxReturns, dateField1, dateField2, supportsIncremental);
            DataSet dataSet = new DataSet();
            int rows = 0;
            string dateField = "";
            DataTable schemaTable = reader.GetSchemaTable();
            DataTable sourceTable = new DataTable("table");
            if (schemaTable != null)
            {
                // define the table
                Collection<string> fields = new Collection<string>();
                Hashtable fieldMatcher = new Hashtable();
                foreach (DataRow row in schemaTable.Rows)
                {
                    string columnName = (string)row["ColumnName"];

                    //  Some Databases can return multiple columns with same name.
                    //  We handle this by ignoreing the latter ones(just use the first)

                    if (fieldMatcher.ContainsKey(columnName))
                        continue;

                    if ((columnName.ToUpper() == dateField1))
                        dateField = dateField1;
                    // If both date columns are present, dateField2 wins because it is checked
                    // second.
                    if ((columnName.ToUpper() == dateField2))
                        dateField = dateField2;
                    fieldMatcher[columnName] = true;

                    // Column order in the table follows the fields collection, which
                    // AddRowFromDataReader2Table depends on.
                    DataColumn column = new DataColumn(columnName, (Type)row["DataType"]);
                    sourceTable.Columns.Add(column);
                    fields.Add(columnName);
                }

                if (supportsIncremental == true && dateField == "")
                    throw new ApplicationException("Paging failed because unable to find SPW_LASTUPDATE or SPW_LASTUPDATEUTC in dataset schema");

                dataSet.Tables.Add(sourceTable);

                // Reset here so a caller's leftover true cannot survive into a page with no more
                // rows.
                moreExist = false;
                DateTime modDate = DateTime.MinValue;
                int numberOfRecordsHavingCurrentModificationDates = 0;

                while (reader.Read())
                {
                    // note that there is no data before the first Read()
                    rows++;
                    DateTime date = DateTime.MinValue;

                    // Incremental process uses 'pages' of responses to update the index (One page per query request)
                    // Update dates = date of first update since data was most recently modified.
                    // However, items that have the identical modification dates that happen to fall on page-boundary need more care:
                    // For example: only 2 pages can process request up to date 12/2/2012
                    // - 10 items have last-modified dates identical to 12/1/2012. Last-modified dates of all items had further values up to the millisecond as well.
                    //   -> set update date for next page to 12/1/2012  -> no data need to be specified as the client will automatically request data with later modified dates.
                    // - 15 items have last-modified dates identical to 12/2/2012 but their last modified dates are different up-to-the millisecond value. 10 items out of the 15 can be processed during
                    // the next query. 5 items remain so next query will still need to be done. 
                    //  -> set update date for next page at 12/2/2012 -> specifiy update data 12/2/2012 to process the remaining 5 items.
                    //  NOTE : if all 15 items have actually the exact same modification dates, we should rely on web services programmers to properly round the dates or provide ids
                    //  so that we can handle same time items correctly.

                    // Analyze new record
                    if (dateField != "")
                    {
                        if (!(reader[dateField] == null || reader[dateField].Equals(DBNull.Value)))
                        {
                            date = RoundDateToSecond((DateTime)reader[dateField]);
                        }
                    }

                    // Analyze previous record update date
                    if (modDate == date)
                    {
                        numberOfRecordsHavingCurrentModificationDates++;
                    }

                    // If trying to get more than maxReturns, we determine there are more records because date has changed or because we have used all cache space, otherwise
                    // we're done.
                    if (rows > maxReturns)
                    {

                        // Stop when the date has changed
                        // BUT must handle items which are already cached, have the same date, but also are at the page boundary
                        // if the page contains exactly all the items that have the current modification date, we omit these items and just request them again
                        // into the next next query (meaning we don't add the current row and wind up with the correct number of records
                        // that are necessary to resume at the following query that starts at a later date after the one below.
                        // Since return values are in ascending (by modification date) order, 
                        // we need to make sure we eliminate all items with the next in ascending order date as we will fetch items starting at that date in the following query until
                        // all needed items are fetched. That's why when dealing with items having the same modification dates only some of which can fit a page, we need to omit them
                        // entirely at the next query can catch up with all of them and add them to the index (only when all of them fit the page)
                        if (date > modDate)
                        {
                            _logger.Debug("convertDataReaderToDataSet: Stop reading from IDataReader, setting moreExist to true.");
                            moreExist = true;

                            // The boundary row is added only when the current date group has
                            // already filled a whole page. Example: maxReturns 10 with 10 rows
                            // sharing one date adds the next row, so the next query starts from a
                            // later date and does not loop.
                            if (!(numberOfRecordsHavingCurrentModificationDates < maxReturns))
                            {
                                AddRowFromDataReader2Table(reader, sourceTable, fields);
                            }
                            break;
                        }
                    }

                    // The counter restarts at 1 because the current row is the first of the new
                    // date group.
                    if (modDate != date)
                    {
                        // if we changed the current modification date, need to restart counter
                        numberOfRecordsHavingCurrentModificationDates = 1;
                    }

                    // Incremental Repository Web services requires the Modified Date.
                    if (supportsIncremental == true && date == DateTime.MinValue)
                    {
                        throw new ApplicationException("Paging failure because of missing modified date values in the retrieved data. Check for null modified date values in your database.");
                    }

                    // Incremental Repository Web services requires the items be listed in Ascending date order.
                    if (supportsIncremental == true && date < modDate)
                    {
                        throw new ApplicationException("Paging failure because one or more modified date values are not in ascending order. Make sure order your enumerated items correctly.");
                    }

                    modDate = date;
                    AddRowFromDataReader2Table(reader, sourceTable, fields);

                }
            }
            _logger.Debug("convertDataReaderToDataSet: resuling data set contains {0} tables.", dataSet.Tables.Count);
            for (int i=0;i<dataSet.Tables.Count;i++)
            {
                _logger.Debug("convertDataReaderToDataSet: table #{0} in resuling data set contains {1} rows.", i, dataSet.Tables[i].Rows.Count);
            }
            return dataSet;
        }

        static void AddRowFromDataReader2Table(IDataReader dataReader, DataTable dataTable, Collection<string> fields)
        {
            // Indexes by position, which assumes fields and the table's columns were added in the
            // same order.
            DataRow row = dataTable.NewRow();
            for (int i = 0; i < fields.Count; i++)
                row[i] = dataReader[fields[i]];
            dataTable.Rows.Add(row);

        }
        /// <summary>
        /// Resolves relative names against the current directory and creates the directory if it is
        /// missing. Returns the full path.
        /// </summary>
        public static string EnsureDirectory(string subname)
        {
            string path = Path.GetFullPath(subname);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// Serialize an object into an xml string
        /// </summary>
        public static string Serialize(object obj)
        {
            return SerializationHelpers.Serialize(obj);
        }

        /// <summary>
        /// Desirialize an object encoded as xml
        /// </summary>
        public static object DeSerialize(string xmldef, Type objtype)
        {
            return SerializationHelpers.Deserialize(xmldef, objtype);
        }

        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = MD5.Create();
            // UTF-16 bytes are hashed, so these hex values differ from an MD5 over UTF-8 text.
            // Stored hashes depend on this encoding.
            byte[] inputBytes = System.Text.Encoding.Unicode.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // Uppercase hex, 32 characters.
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <returns>the folder hash key - CalculateMD5Hash(folderId + "!!" + folderSubId + "!!");</returns>
        public static string CalculateFolderHash(string folderId, string folderSubId)
        {
            return CommonFunctions.CalculateMD5Hash(folderId + "!!" + folderSubId + "!!");
        }

        /// <returns>the folder/non-folder hash key - CalculateMD5Hash(id + "!!" + subId + "!!" + folderId + "!!" + folderSubId + "!!" + (isFolder ? "1" : "0")); an item unless isFolder is given</returns>
        public static string CalculateUniqueHash(string id, string subId, string folderId, string folderSubId, bool isFolder = false)
        {
            // The "!!" separators keep different field splits apart, so ("ab","c") and ("a","bc")
            // hash differently.
            return CommonFunctions.CalculateMD5Hash(id + "!!" + subId + "!!" + folderId + "!!" + folderSubId + "!!" + (isFolder ? "1" : "0"));
        }

        /// <summary>ensure that path always ends in a terminating "\" for directories</summary>
        public static string FixPath(this string p)
        {
            // Null gives an empty string, not "\".
            if (p == null)
                return "";

            p = p.Trim();
            if (p.EndsWith(@"\"))
                return p;
            return p + @"\";
        }

        /// <summary>
        /// Turns a pass-by-reference method call on a single object or array 
        /// into typed array equivalent.
        /// If the input is array it'll sent true to isArray
        /// </summary>
        public static T[] RefsCast<T>(object o, out bool isArray) where T : class
        {
            // Anything that is neither T nor T[] returns null with isArray false.
            if (o is T[])
            {
                isArray = true;
                return o as T[];
            }
            if (o is T)
            {
                isArray = false;
                return new T[] { o as T };
            }
            isArray = false;
            return null;
        }


        /// <summary>
        /// Turns a pass-by-reference method call on a single object or array 
        /// into typed array equivalent.
        /// If the input is array it'll sent true to isArray
        /// </summary>
        public static T[] ValuesCast<T>(object o, out bool isArray)
        {
            // Any Array is cast element-wise. An element that is not T throws InvalidCastException
            // on enumeration.
            if (o is Array)
            {
                isArray = true;
                return ((Array)o).Cast<T>().ToArray();
            }
            T t1;

            if (o is T)
            {
                t1 = (T)o;
            }
            else
            {
                isArray = false;
                return null;
            }

            isArray = false;
            return new T[] { t1 };
        }

        public static string GetHandlerClass(string typestring)
        {
            // Drops everything after the first ".", so "Sql Content.x" maps as "Sql Content".
            if (typestring.Contains("."))
            {
                typestring = typestring.Substring(0, typestring.IndexOf("."));
            }

            string handler;
            switch (typestring)
            {
                ///////////////////////////////////////////////////////////////////////
                // Database Connection
                ///////////////////////////////////////////////////////////////////////
                case "Database Connection":
                case "Sql Content":
                case "sql_x0020_content":
                    handler = "DorbeRex.Search.Common.SQLSource";
                    break;

                ///////////////////////////////////////////////////////////////////////
                // Exchange Connection
                ///////////////////////////////////////////////////////////////////////
                case "Exchange Connection":
                    handler = "DorbeRex.Search.Exchange.ExchangeSource3";
                    break;


                ///////////////////////////////////////////////////////////////////////
                // WebService Connection
                ///////////////////////////////////////////////////////////////////////
                case "WebService Connection":
                case "WebService Content":
                case "webservice_x0020_content":
                    handler = "DorbeRex.Search.Service.ServiceSource";
                    break;

                ///////////////////////////////////////////////////////////////////////
                // DatasetJDBC Connection
                ///////////////////////////////////////////////////////////////////////
                case "Dataset SQL Connection":
                case "Sql Dataset":
                    handler = "DorbeRex.Search.Common.SQLDataSet";
                    break;

                ///////////////////////////////////////////////////////////////////////
                // DatasetService Connection
                ///////////////////////////////////////////////////////////////////////
                case "WebService Dataset Connection":
                case "WebService Dataset":
                    handler = "DorbeRex.Search.Service.DSServiceSource";
                    break;

                default:
                    throw new ApplicationException("Content type '" + typestring + "' is not supported");
            }
            return handler;
        }

        /// <summary>
        /// Computes CRC-32 hash of the given string, returned as an integer
        /// </summary>
        /// <param name="input">String to compute hash for</param>
        /// <returns>CRC-32 value, returned as an integer</returns>
        public static int ComputeCrc32Hash(string input)
        {
            // Note that for larger strings and/or heavy use, we'd want to use some kind of pooling scheme to
            // reduce the number of allocations (reduce GC pressure). We could pool the Hasher objects, as well
            // as pool the input byte arrays themselves using a pooling strategy based on string length. That might
            // make sense, though in most cases probably not, these strings would be fairly short and infrequent.
            var inputBytes = Encoding.UTF8.GetBytes(input);
            // The unsigned CRC is reinterpreted as int, so values of 2^31 and above come back
            // negative, for example 0xFFFFFFFF gives -1.
            var hashUInt32 = Crc32.HashToUInt32(inputBytes);
            return (int)hashUInt32;
        }

        /// <summary>
        /// Whether adding an access rule failed because the ACL outgrew its binary size limit
        /// (64 KB); the framework reports that as an OverflowException.
        /// </summary>
        public static bool IsACLExceededLengthException(Exception e)
        {
            return e is OverflowException;
        }
    }
}

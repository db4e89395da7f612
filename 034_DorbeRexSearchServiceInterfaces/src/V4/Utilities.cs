/*
 * Static helpers for a search-service connector that fetch, clean, package and cache crawl data.
 * They open Oracle, SQL Server or DB2 connections, map MIME types to file extensions from an
 * embedded list, strip characters outside the XML ranges from strings and metadata, zip files,
 * serialize objects to XML and fetch URLs with several kinds of credentials. A per-key VistaDB
 * cache holds crawl points and cached items. The shared state is mimeHT under mimeHTLock, open
 * cache connections in cacheDBHT under cacheDBLock, and cacheDBQueryLock, which serializes the
 * single-row cache queries. A caller first gets a connection from GetCacheDBConnection2 and then
 * passes it to the crawl-point and cache methods, which store and match dates through
 * RoundDateToSecond.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using Devart.Data.Oracle;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Data.OleDb;

using System.Data.Common;
using System.Web.Services;
using VistaDB;
using VistaDB.Provider;

using System.Web.Hosting;
using ICSharpCode.SharpZipLib.Zip;
using System.Security.Cryptography;
using DorbeRex.Search.Logging;
using System.Web;
using System.Diagnostics;
using System.Web.Configuration;

namespace DorbeRex.Search.Service.Interfaces.V4
{
    public static class Utilities
    {
        /// <summary>
        /// Logger used by GetDataDirectory and SecureConnectionString.
        /// </summary>
        private static readonly ILogger log = LogManager.GetLogger(typeof(Utilities));

        /// <summary>
        /// Maps a lower-cased MIME type to an extension with its dots trimmed. GetExtensionFromMime
        /// fills it lazily from the embedded list the first time the table is found empty.
        /// </summary>
        public  static Hashtable mimeHT = new Hashtable();
        /// <summary>
        /// Guards both the lookup and the one-time fill of mimeHT, so two first calls cannot both
        /// load the list.
        /// </summary>
        public static object mimeHTLock = new object();
        internal static string GetConnectorVersion(Type customType)
        {
            // Reads the ProductVersion stamped on the file the type's assembly was loaded from, so
            // it depends on Assembly.Location pointing to a real file.
            return FileVersionInfo.GetVersionInfo(customType.Assembly.Location).ProductVersion;
        }
        
        /// <summary>
        /// Returns an already opened connection that the caller owns and must dispose. Oracle is
        /// built directly so its Direct flag can be set, while the other types go through
        /// DbProviderFactories by invariant name.
        /// </summary>
        public static IDbConnection OpenDBConnection(string connString, OpenDBTypes dbtype, HttpServerUtility Server)
        {
            // Any OpenDBTypes value other than the three handled below leaves this empty, and the
            // factory lookup is then given an empty name.
            string providerStr = "";
            if (dbtype == OpenDBTypes.Oracle)
            {
                providerStr = "Devart.Data.Oracle";

                OracleConnection conn = new OracleConnection();
                conn.ConnectionString = connString;

                //if we find "Direct=false" then we must choose to not use direct mode.
                //use direct mode is the default setting since we want to crawl from the OS level for security purposes.
                if (connString.ToLower().Contains("direct=false"))
                {
                    // The match is a case-insensitive substring, so "Direct=False" or
                    // "DIRECT=FALSE" turns direct mode off, but "Direct = false" with spaces does
                    // not match and leaves it on.
                    conn.Direct = false;
                }
                else
                {
                    conn.Direct = true;
                }

                conn.Open();
                return conn;
            }
            else if(dbtype == OpenDBTypes.SQLServer)
            {
                providerStr = "System.Data.SqlClient";
            }
            else if (dbtype == OpenDBTypes.DB2Native)
            {
                providerStr = "IBM.Data.DB2";
            }

            // The invariant name must be registered as a data provider for this process, or
            // GetFactory throws before any connection is made.
            DbConnection conn2 = DbProviderFactories.GetFactory(providerStr).CreateConnection();
            conn2.ConnectionString = connString;
            conn2.Open();
            return conn2;
        }

        /// <summary>
        /// Returns the extension for a MIME type, or "" for blank input or an unknown type. The
        /// lookup ignores case because both the stored keys and the probe are lower-cased.
        /// </summary>
        public static string GetExtensionFromMime(string mime)
        {
            if (MyToString(mime).Trim() == "")
            {
                return "";
            }

           
            lock (Utilities.mimeHTLock)
            {
                // A non-empty table means the list is loaded. If the resource yields no usable
                // lines, the table stays empty and the list is read again on the next call.
                if (Utilities.mimeHT.Count > 0)
                {
                    return MyToString(Utilities.mimeHT[mime.ToLower()]);
                }
           
                // The resource is looked up by its full manifest name; if it is missing, the
                // stream is null and the Length access below throws.
                Stream stm = typeof(Utilities).Assembly.GetManifestResourceStream("DorbeRex.Search.Service.Interfaces.mimes.txt");
                byte[] data = new byte[stm.Length];
                stm.Read(data, 0, ((int)stm.Length));
                // The list is decoded as ASCII, so any byte above 0x7F becomes '?'.
                String content = System.Text.ASCIIEncoding.ASCII.GetString(data);
                stm.Close();

                System.IO.StringReader reader = new System.IO.StringReader(content);
                string line = reader.ReadLine();

                while (line != null)
                {
                    if (line.Trim() != "")
                    {
                        // Each line is an extension followed by a MIME type, separated by one
                        // space. For example ".txt text/plain" yields key "text/plain" and value
                        // "txt". A line holding a single token has no second part and throws here.
                        string[] parts = line.Trim().Split(" ".ToCharArray());
                        // The first line for a MIME type wins. With ".jpeg image/jpeg" listed
                        // before ".jpg image/jpeg", the value kept is "jpeg".
                        if (!Utilities.mimeHT.ContainsKey(parts[1].ToLower().Trim()))
                        {
                            Utilities.mimeHT[parts[1].ToLower().Trim()] = parts[0].ToLower().Trim(".".ToCharArray());
                        }
                    }

                    line = reader.ReadLine();
                }
                reader.Close();

                // For an unknown type the Hashtable indexer returns null, which MyToString turns
                // into "".
                return MyToString(Utilities.mimeHT[mime.ToLower()]);
            }
        }

        /// <summary>
        /// Builds a key-to-value table from the pairs. An empty key is skipped, a later pair with
        /// the same key overwrites an earlier one, and a null array gives an empty table.
        /// </summary>
        internal static System.Collections.Hashtable HTFromParams(CustomPair[] customparams)
        {
            Hashtable col = new Hashtable();

            if (customparams == null)
            {
                return col;
            }

            for (int i = 0; i < customparams.Length; i++)
            {
                if (customparams[i].key != "")
                {
                    col[customparams[i].key] = customparams[i].value;
                }
            }

            return col;
        }

        /// <summary>
        /// Builds a lower-cased set (every value is true) so callers can test membership by
        /// ContainsKey with a lower-cased probe. Duplicates that differ only in case collapse to
        /// one key, and a null element throws at ToLower.
        /// </summary>
        internal static Hashtable HTFromStrings(string[] vals)
        {
            Hashtable col = new Hashtable();

            if (vals == null)
            {
                return col;
            }

            for (int i = 0; i < vals.Length; i++)
            {
                col[vals[i].ToLower()] = true;
            }

            return col;
        }

        /// <summary>
        /// Keeps tab, CR and LF and drops every other character that fails IsLegalXmlChar, with
        /// nothing put in its place.
        /// </summary>
        public static string CleanString(string instr)
        {
            return CleanString(instr,true,"");
        }

        /// <summary>
        /// Cleans the array in place and returns the same array instance; null is passed straight
        /// back.
        /// </summary>
        public static string[] CleanString(string[] instr)
        {
            if (instr == null)
            {
                return instr;
            }

            for(int i=0;i<instr.Length;i++)
            {
                instr[i] = CleanString(instr[i],true,"");
            }

            return instr;
        }

        public static string CleanString(string instr,bool keepCRLF,string replaceWIth)
        {
            if (MyToString(instr) == "")
            {
                return "";
            }
            StringBuilder b = new StringBuilder(instr.Length);

            // in lue of XMLConvert.IsXMLChar, which doesn't exist in
            // the .NET Compact Framework!
            foreach (char ch in instr)
            {
                if (IsLegalXmlChar(ch,keepCRLF))
                {
                    b.Append(ch);
                }
                else if (replaceWIth != "")
                {
                    b.Append(replaceWIth);
                }
            }

            return b.ToString();
        }

        /// <summary>
        /// Walks a metadata row and cleans string values, whether single or multi-valued, then
        /// recurses into SubValues to any depth. It returns the same array it was given, and a null
        /// row or element throws.
        /// </summary>
        public static MetaDataValue[] CleanMetaDataValue(MetaDataValue[] dataRow)
        {
            for (int i = 0; i < dataRow.Length; i++)
            {
                MetaDataValue ch = dataRow[i];
                // Values of other data types are left as they are, but their SubValues are still
                // cleaned below.
                if (ch.DataType == MetaDataTypeEnum.String)
                {
                    if (!ch.IsMultiValue)
                    {
                        ch.Value = CleanString(ch.Value as string);

                    }
                    else
                    {
                        // Test if it is a List<string> or string[]
                        if (ch.Value.GetType() == typeof(List<string>))
                        {
                            ch.Value = CleanString(((List<string>)ch.Value).ToArray());
                        }
                        else
                        {
                            ch.Value = CleanString(ch.Value as string[]);
                        }
                    }
                }
                if (ch.SubValues != null)
                {
                    ch.SubValues = CleanMetaDataValue(ch.SubValues);
                }
            }

            return dataRow;
        }

        /// <summary>
        /// Applies the XML character ranges to a single UTF-16 char widened to int. Tab always
        /// passes, while LF and CR pass only when keepCR is set.
        /// </summary>
        private static bool IsLegalXmlChar(int character,bool keepCR)
        {
            //TAB,0x0A=10=Line feed,0x0D=13=Carriage return
            if (character == 0x9 /* == '\t' == 9 */ ||
                (keepCR && character == 0xA) /* == '\n' == 10 */ ||
                (keepCR && character == 0xD) /* == '\r' == 13 */
                )
            {
                return true;
            }

            // Example: 0x01 fails every branch and is rejected, while 0x20 (space) is accepted
            // here.
            if (character >= 0x20 && character <= 0xD7FF)
                return true;
            if (character >= 0xE000 && character <= 0xFFFD)
                return true;
            if (character >= 0x10000 && character <= 0x10FFFF)
                return true;
            return false;
        }

        /// <summary>
        /// Turns null and DBNull into "", so database values and Hashtable misses can be compared
        /// with "" without null checks.
        /// </summary>
        public static string MyToString(object obj)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return "";
            }
            else
            {
                return obj.ToString();
            }
        }

        /// <summary>
        /// Only null or DBNull yields the default: MyToString(DBNull.Value, "n/a") gives "n/a", but
        /// an object whose ToString returns "" still gives "".
        /// </summary>
        public static string MyToString(object obj,string defaultValue)
        {
            if (obj == null || obj == DBNull.Value)
            {
                return defaultValue;
            }
            else
            {
                return obj.ToString();
            }

        }

        /// <summary>
        /// Zips the given files into a new archive under path with a GUID name and returns its full
        /// path. Entries are flat file names, and a name already used (ignoring case) gets "_" plus
        /// the array index. For "C:\a\x.txt" then "C:\b\X.TXT" the entries are "x.txt" and
        /// "X_1.TXT".
        /// </summary>
        public static string CreateZIPFile(string path,string[] files)
        {
            // A backslash is appended so the GUID file name is joined to the folder rather than
            // glued onto its last segment.
            if (!path.EndsWith("\\"))
            {
                path = path+"\\";
            }

            string zipeName = path + Guid.NewGuid().ToString() + ".zip";
            // Any failure, including a missing input file, surfaces as ApplicationException
            // carrying only the inner message; the original exception type and stack are not kept.
            try
            {
                using (FileStream fs = File.OpenWrite(zipeName))
                using (ZipOutputStream s = new ZipOutputStream(fs))
                {
                    // 0 - store only to 9 - means best compression
                    s.SetLevel(9);
                    Hashtable fileNames = new Hashtable();
                    for(int i=0;i<files.Length;i++)
                    {
                        // Existence is checked just before each file is added, so a missing later
                        // file aborts the archive after earlier entries were already written.
                        if (!File.Exists(files[i]))
                        {
                            throw new FileNotFoundException(files[i]);
                        }

                        string fileName = Path.GetFileName(files[i]);
                        if (fileNames.ContainsKey(fileName.ToLower()))
                        {
                            string name = Path.GetFileNameWithoutExtension(files[i]);
                            string ext = Path.GetExtension(files[i]);
                            fileName = name + "_" + i.ToString()+ext;
                        }

                        fileNames[fileName.ToLower()] = true;

                        ZipEntry entry = new ZipEntry(fileName);
                        FileInfo f = new FileInfo(files[i]);
                        // The entry takes the time of zipping, not the source file's modification
                        // time.
                        entry.DateTime = DateTime.Now;
                        entry.Size = f.Length;
                        s.PutNextEntry(entry);

                        // The file content is copied into the entry in 4 KB chunks.
                        byte[] buffer = new byte[4096];
                        using (FileStream streamReader = File.OpenRead(files[i]))
                        {
                            int count;
                            while ((count = streamReader.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                s.Write(buffer, 0, count);
                            }
                        }

                        s.Flush();
                    }
                    // Finish writes the archive's central directory; without it the archive could
                    // not be read as a zip.
                    s.Finish();
                    s.Close();
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failure writing to zip file:" + ex.Message);
            }
            return zipeName;
        }

        /// <summary>
        /// Works like the other overload, but entry names come from fileNames, a parallel array
        /// with one name per file. On a duplicate name the fallback is built from the source path,
        /// not the given name: names {"r.txt","r.txt"} for "C:\a.doc" and "C:\b.doc" give "r.txt"
        /// and "b_1.doc".
        /// </summary>
        public static string CreateZIPFile(string path,string[] files,string[] fileNames)
        {
            if (!path.EndsWith("\\"))
            {
                path = path+"\\";
            }

            string zipeName = path + Guid.NewGuid().ToString() + ".zip";
            try
            {
                using (FileStream fs = File.OpenWrite(zipeName))
                using (ZipOutputStream s = new ZipOutputStream(fs))
                {
                    // 0 - store only to 9 - means best compression
                    s.SetLevel(9);
                    Hashtable hashFileNames = new Hashtable();
                    for(int i=0;i<files.Length;i++)
                    {
                        if (!File.Exists(files[i]))
                        {
                            throw new FileNotFoundException(files[i]);
                        }

                        // A fileNames array shorter than files throws here, and the exception is
                        // wrapped like any other failure.
                        string fileName = fileNames[i];
                        if (hashFileNames.ContainsKey(fileName.ToLower()))
                        {
                            string name = Path.GetFileNameWithoutExtension(files[i]);
                            string ext = Path.GetExtension(files[i]);
                            fileName = name + "_" + i.ToString()+ext;
                        }

                        hashFileNames[fileName.ToLower()] = true;

                        ZipEntry entry = new ZipEntry(fileName);
                        FileInfo f = new FileInfo(files[i]);
                        entry.DateTime = DateTime.Now;
                        entry.Size = f.Length;
                        s.PutNextEntry(entry);

                        byte[] buffer = new byte[4096];
                        using (FileStream streamReader = File.OpenRead(files[i]))
                        {
                            int count;
                            while ((count = streamReader.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                s.Write(buffer, 0, count);
                            }
                        }

                        s.Flush();
                    }
                    s.Finish();
                    s.Close();
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failure writing to zip file:" + ex.Message);
            }
            return zipeName;
        }

        /// <summary>
        /// Uses the TempDirectory app setting, or the system temp path when it is blank, and always
        /// ends the result with a backslash. The folder is neither created nor checked.
        /// </summary>
        public static string GetTempDirectory()
        {
            string tempDir;
            tempDir = MyToString(WebConfigurationManager.AppSettings["TempDirectory"]);
            if (tempDir == "")
            {
                tempDir = Path.GetTempPath();
            }

            if (!tempDir.EndsWith("\\"))
            {
                tempDir += "\\";
            }

            return tempDir;
        }

        /// <summary>
        /// Resolves the DataDirectory app setting, falls back to GetDefaultStoreLocation, and maps
        /// "~" paths under the web host. It returns a backslash-terminated path, or null when the
        /// result is empty or no such folder exists.
        /// </summary>
        public static string GetDataDirectory()
        {
            var dataDirectory = MyToString(WebConfigurationManager.AppSettings["DataDirectory"]);
            
            if (string.IsNullOrEmpty(dataDirectory))
            {
                dataDirectory = GetDefaultStoreLocation();
            }
            
            if(dataDirectory.StartsWith("~"))
            {
                // Outside an ASP.NET host this mapping can give null, and the check below then
                // returns null.
                dataDirectory = System.Web.Hosting.HostingEnvironment.MapPath(dataDirectory);
            }

            if(string.IsNullOrEmpty(dataDirectory) || !System.IO.Directory.Exists(dataDirectory))
            {
                log.Info("[GetDataDirectory] Invalid storage directory provided via web.config. Value: {0}. Will use instead ~/Data path", dataDirectory);
                // The caller receives null here and must pick its own fallback folder.
                return null;
            }
            
            if (!dataDirectory.EndsWith("\\"))
            {
                dataDirectory += "\\";
            }
            
            return dataDirectory;
        }
        /// <summary>
        /// Format arguments are crawl id, datastore id and content id, in that order.
        /// </summary>
        public const String FILENAME = "SPW_CACHE_{0}_{1}_{2}";
        /// <summary>
        /// Builds a cache file path from the formatted key. Separators become "_" before hashing,
        /// so datastore "a/b" and "a_b" give the same file. Example: crawl 7, datastore "a/b",
        /// content 3 becomes "SPW_CACHE_7_a_b_3", which is hashed into a 64-character hex name.
        /// </summary>
        private static string GetCustomPagingFilePath(String datastoreID, Int32 crawlID, Int32 contentID, Boolean useCurrentFolder)
        {
            var cacheFilepath = String.Format(FILENAME, 
                                                crawlID, 
                                                datastoreID, 
                                                contentID).Replace("\\", "_").Replace("/","_").Replace("|","_").Replace(":", "_");

            cacheFilepath = ComputeSha256Hash(cacheFilepath);

            if (cacheFilepath.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidOperationException("Paging file name is invalid");

            // With useCurrentFolder set, the bare hash is returned, relative to the process's
            // current directory; otherwise it is placed under the mapped ~/Data folder.
            return Path.Combine(useCurrentFolder ? "" : HostingEnvironment.MapPath("~/Data"), cacheFilepath);
        }
        /// <summary>
        /// Returns "" for null or empty input. Otherwise it hashes the UTF-8 bytes and returns 64
        /// uppercase hex characters, since BitConverter gives "AB-CD-..." and the dashes are
        /// removed.
        /// </summary>
        internal static String ComputeSha256Hash(String input)
        {
            if (String.IsNullOrEmpty(input)) return String.Empty;
            using (var sha256Hash = new SHA256Managed())
            {
                var bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
                return BitConverter.ToString(bytes).Replace("-", "");
            }
        }
        /// <summary>
        /// Comparison delegate for List.Sort that orders items by LastUpdate ascending, oldest
        /// first.
        /// </summary>
        internal static int SortByDate(CrawlReturnItem object1, CrawlReturnItem object2)
        {
            return object1.LastUpdate.CompareTo(object2.LastUpdate);
        }
        /// <summary>
        /// Writes obj as XML using its runtime type, in UTF-8 at the stream's current position. It
        /// always returns true, and serializer errors propagate to the caller.
        /// </summary>
        public static bool Serialize(object obj,FileStream fs)
        {
            XmlSerializer xs = new XmlSerializer(obj.GetType());
            XmlTextWriter xtw = new XmlTextWriter(fs,Encoding.UTF8);

            xs.Serialize(xtw,obj);
            return true;
        }

        /// <summary>
        /// Serializes into memory with a UTF-8 writer and decodes the written bytes back to a
        /// string with UTF-8.
        /// </summary>
        public static string SerializeToString(object pObject,System.Type objType)
        {
            MemoryStream memoryStream = new MemoryStream();
            XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(objType);
            XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
            xs.Serialize(xmlTextWriter, pObject);
            return UTF8ByteArrayToString(((System.IO.MemoryStream)(xmlTextWriter.BaseStream)).ToArray());
        }

        /// <summary>
        /// Setting XmlResolver to null stops the reader from fetching external resources that the
        /// XML refers to.
        /// </summary>
        public static object DeserializeFromString(string pXmlizedString,System.Type objType)
        {
            XmlSerializer xs = new XmlSerializer(objType);
            XmlTextReader reader2 = new XmlTextReader(new StringReader(pXmlizedString));
            reader2.XmlResolver = null;
            return xs.Deserialize(reader2);
        }

        /// <summary>
        /// Reads from the stream's current position and leaves the stream open for the caller.
        /// </summary>
        public static object DeSerialize(FileStream fs, Type objtype)
        {
            XmlSerializer xs = new XmlSerializer(objtype);
            return xs.Deserialize(fs);
        }

        static string UTF8ByteArrayToString(byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetString(characters);
        }

        static byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetBytes(pXmlString);
        }

        /// <summary>
        /// Reads a stream to its end when the length is not known in advance, doubling the buffer
        /// as needed. With initialLength 4 and a 5-byte stream, the buffer fills, the probe byte
        /// makes it 8 long with read = 5, the next Read returns 0, and a 5-byte copy is returned.
        /// </summary>
        public static byte[] ReadFully(Stream stream, int initialLength)
        {
            // If we've been passed an unhelpful initial length, just
            // use 32K.
            if (initialLength < 1)
            {
                initialLength = 32768;
            }

            byte[] buffer = new byte[initialLength];
            int read = 0;

            int chunk;
            // Each Read asks only for the free space left, so a short read just loops again.
            while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += chunk;

                // If we've reached the end of our buffer, check to see if there's
                // any more information
                if (read == buffer.Length)
                {
                    // The one-byte probe separates "buffer exactly full at end of stream" from
                    // "more data". A stream of exactly initialLength bytes returns the buffer
                    // itself with no reallocation.
                    int nextByte = stream.ReadByte();

                    // End of stream? If so, we're done
                    if (nextByte == -1)
                    {
                        return buffer;
                    }

                    // Nope. Resize the buffer, put in the byte we've just
                    // read, and continue
                    byte[] newBuffer = new byte[buffer.Length * 2];
                    Array.Copy(buffer, newBuffer, buffer.Length);
                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                }
            }
            // Buffer is now too big. Shrink it.
            byte[] ret = new byte[read];
            Array.Copy(buffer, ret, read);
            return ret;
        }

        /// <summary>
        /// Issues a GET and returns the whole body. A blank user sends no explicit credentials, and
        /// UseDefaultCredentials false keeps the process identity from being sent. A non-success
        /// status makes GetResponse throw WebException.
        /// </summary>
        public static byte[] RunByteRequest(string user, string pass, string url)
        {
            // Create a request for the URL.        
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            //if user is not blank then crawl with useranme and password
            if (user != "")
            {
                request.Credentials = new NetworkCredential(user, pass);
            }
            request.UseDefaultCredentials = false;

            byte[] data = null;
            // Get the response.
            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                // The initial buffer is 327680 bytes (320 KB); ReadFully doubles it for larger
                // bodies and trims the result to the bytes read.
                data = ReadFully(response.GetResponseStream(), 327680);
            }
            return data;
        }

        public static byte[] RunByteRequest(ConnectionInfo conn, string url)
        {
            // Create a request for the URL.        
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            
            // Credentials are set from conn even when the account is blank.
            request.Credentials = new NetworkCredential(conn.Account, conn.Password);


            byte[] data = null;
            // Get the response.
            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                data = ReadFully(response.GetResponseStream(), 327680);
            }
            return data;
        }

        /// <summary>
        /// Returns the body as text; StreamReader picks the encoding from a byte-order mark, else
        /// UTF-8, and does not look at the response's charset header.
        /// </summary>
        public static string RunStringRequest(string user, string pass, string url)
        {
            // Create a request for the URL.        
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            //if user is not blank then crawl with useranme and password
            if (user != "")
            {
                request.Credentials = new NetworkCredential(user, pass);
            }
            request.UseDefaultCredentials = false;
          
            string data = "";
            // Get the response.
            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                data = new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            return data;
        }

        /// <summary>
        /// Sends Basic credentials on the first request rather than waiting for a challenge. For
        /// user "u" and password "p" the header is "Basic dTpw", the Base64 of the UTF-8 bytes of
        /// "u:p".
        /// </summary>
        public static string RunStringRequestBasic(string user, string pass, string url)
        {
            // Create a request for the URL.        
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

            request.UseDefaultCredentials = false;
            string strcred = string.Format("{0}:{1}", user, pass);
            string Base64String = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(strcred));
            string headerAuth = "Basic " + Base64String;
            request.Headers["Authorization"] = headerAuth;
            string data = "";
            // Get the response.
            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                data = new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            return data;
        }

        /// <summary>
        /// The cookie string goes out as a raw Cookie header when it is not blank.
        /// UseDefaultCredentials true lets the process identity answer an authentication challenge.
        /// </summary>
        public static string RunStringRequest(string cookie, string url)
        {
            // Create a request for the URL.        
            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            if (cookie != "")
            {
                request.Headers.Add("Cookie",cookie);
            }
            request.UseDefaultCredentials = true;

            string data = "";
            // Get the response.
            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                data = new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            return data;
        }

        /// <summary>
        /// Holds one open cache connection per key for the life of the process. Every caller using
        /// the same key shares that connection.
        /// </summary>
        private static Hashtable cacheDBHT = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// Makes the check-copy-open sequence in GetCacheDBConnection2 atomic, so one key never
        /// gets two files copied or two connections opened.
        /// </summary>
        private static object cacheDBLock = new object();
        /// <summary>
        /// Serializes the single-row insert, update, read and purge methods across all connections.
        /// SetCrawlPoint, GetCrawlPoint and the batch InsertCacheData do not take it.
        /// </summary>
        private static object cacheDBQueryLock = new object();
        public static VistaDBConnection GetCacheDBConnection2(WebService ws,string key)
        {
            // The "data" folder is mapped relative to the web service's current request.
            return GetCacheDBConnection2(ws.Server.MapPath("data"),key);
        }

        /// <summary>
        /// Returns the shared connection for key, or creates the per-key database by copying the
        /// template newdb.db and opens it. Key "site/a.b" becomes "cachesitea_b.db", so keys that
        /// differ only by slashes map to the same file.
        /// </summary>
        public static VistaDBConnection GetCacheDBConnection2(string dbPath,string key)
        {
            lock (cacheDBLock)
            {
                if (cacheDBHT.ContainsKey(key))
                {
                    return (VistaDBConnection) cacheDBHT[key];
                }

                string globalDBPath = dbPath+"\\newdb.db";
                string crawlDBPath = dbPath+"\\cache"+key.Replace("/","").Replace("\\","").Replace(".","_")+".db";

                // An existing per-key file is reused with its data. Otherwise the template is
                // copied, and Normal clears attributes such as read-only carried over from the
                // template.
                if (!File.Exists(crawlDBPath))
                {
                    File.Copy(globalDBPath,crawlDBPath);
                    File.SetAttributes(crawlDBPath,FileAttributes.Normal);
                }
                // A dbPath ending in a backslash would produce a doubled separator; this collapses
                // "\\" pairs to one.
                crawlDBPath = crawlDBPath.Replace("\\\\","\\");

                // The opened connection is stored and handed to later callers, so disposing it in
                // one caller would affect every later user of this key.
                VistaDBConnection conn = new VistaDBConnection("Data Source='"+crawlDBPath+"'");
                conn.Open();
                 
                cacheDBHT[key] = conn;
                return conn;
            }
        }

        /// <summary>
        /// Stores one crawl point per crawler, folder, subfolder and content id by deleting any
        /// existing row and inserting the new one. It returns true unless a statement throws.
        /// </summary>
        public static bool SetCrawlPoint(VistaDBConnection conn,string crawler, int contentID, string datastoreid,string foldersubid,DateTime cpdate,string syncData)
        {
            VistaDBCommand cmd = new VistaDBCommand("delete from CrawlPoints where crawler=@CRAWLER and folderid=@FOLDERID and foldersubid = @FOLDERSUBID and contentid=@CONTENTID",conn);
            cmd.CommandTimeout = 100;        
            cmd.Parameters.Add("@CRAWLER",VistaDBType.Text).Value = crawler;
            cmd.Parameters.Add("@CONTENTID",VistaDBType.Int).Value = contentID;
            cmd.Parameters.Add("@FOLDERID",VistaDBType.Text).Value = datastoreid;
            cmd.Parameters.Add("@FOLDERSUBID",VistaDBType.Text).Value = foldersubid;
            cmd.ExecuteNonQuery();

            VistaDBCommand cmd2 = new VistaDBCommand("insert into CrawlPoints (crawler,contentid,folderid,foldersubid,datepoint,data) values ( @CRAWLER,@CONTENTID,@FOLDERID,@FOLDERSUBID,@DATEPOINT,@DATA)",conn);
            cmd2.CommandTimeout = 100;        
            cmd2.Parameters.Add("@CRAWLER",VistaDBType.Text).Value = crawler;
            cmd2.Parameters.Add("@CONTENTID",DbType.Int32).Value = contentID;
            cmd2.Parameters.Add("@FOLDERID",VistaDBType.Text).Value = datastoreid;
            cmd2.Parameters.Add("@FOLDERSUBID",VistaDBType.Text).Value = foldersubid;
            // The date is stored truncated to the second in UTC, because GetCrawlPoint matches
            // datepoint exactly and runs the caller's date through the same rounding.
            cmd2.Parameters.Add("@DATEPOINT",DbType.DateTime).Value = RoundDateToSecond(cpdate);
            cmd2.Parameters.Add("@DATA",DbType.String).Value = syncData;
            cmd2.ExecuteNonQuery();

            return true;
        }

        /// <summary>
        /// Returns the data of the crawl point whose rounded date equals cpdate, and throws
        /// ApplicationException when no row matches. A DBNull data column yields "" rather than the
        /// exception.
        /// </summary>
        public static string GetCrawlPoint(VistaDBConnection conn, string crawler, int contentID, string datastoreid, string foldersubid,DateTime cpdate)
        {
            VistaDBCommand cmd = new VistaDBCommand("select data from CrawlPoints where crawler=@CRAWLER and folderid=@FOLDERID and foldersubid = @FOLDERSUBID and contentid=@CONTENTID and datepoint=@DATEPOINT",conn);
            cmd.CommandTimeout = 100;        
            cmd.Parameters.Add("@CRAWLER",VistaDBType.Text).Value = crawler;
            cmd.Parameters.Add("@CONTENTID",DbType.Int32).Value = contentID;
            cmd.Parameters.Add("@FOLDERID",VistaDBType.Text).Value = datastoreid;
            cmd.Parameters.Add("@FOLDERSUBID",VistaDBType.Text).Value = foldersubid;
            cmd.Parameters.Add("@DATEPOINT",DbType.DateTime).Value = RoundDateToSecond(cpdate);
            cmd.ExecuteNonQuery();

            IDataReader reader = cmd.ExecuteReader();
            string data = null;
            if (reader.Read())
            {
                data = reader[0].ToString();
            }
            reader.Close();

            if (data == null)
            {
                throw new ApplicationException("Crawl Point data not found");
            }

            return data;
        }

        /// <summary>
        /// Adds one cache row whose lastUpdate is set by the database's getdate(). No existing row
        /// is checked, so inserting the same item twice leaves two rows. It returns the affected
        /// row count.
        /// </summary>
        public static int InsertCacheData(VistaDBConnection conn,int contentId, string datastoreid, string foldersubid, CacheData item)
        {
            lock (cacheDBQueryLock)
            {
                VistaDBCommand cmd = new VistaDBCommand("insert into CrawlCache (contentid,id,subid,folderid,foldersubid,crawlid,extension,data,itemlastupdate, lastUpdate) values( @contentid,@id,@subid,@folderid,@foldersubid,@crawlid,@ext,@data,@itemlastupdate,getdate())",conn);
                cmd.CommandTimeout = 100;        
                cmd.Parameters.Add("@id",VistaDBType.Text).Value = MyToString(item.Id);
                cmd.Parameters.Add("@subid",VistaDBType.Text).Value = MyToString(item.SubId);
                cmd.Parameters.Add("@folderid",VistaDBType.Text).Value = MyToString(datastoreid);
                cmd.Parameters.Add("@foldersubid",VistaDBType.Text).Value = MyToString(foldersubid);
                cmd.Parameters.Add("@contentid",VistaDBType.Int).Value = contentId;
            
                cmd.Parameters.Add("@ext",VistaDBType.Text).Value = MyToString(item.Extension);
                cmd.Parameters.Add("@crawlid",DbType.Int32).Value = item.CrawlId;

                // Data is passed as given here, whereas the batch overload maps null Data to "".
                cmd.Parameters.Add("@data",DbType.String).Value = item.Data;
                cmd.Parameters.Add("@itemlastupdate",DbType.DateTime).Value = RoundDateToSecond(item.LastUpdate);

                return cmd.ExecuteNonQuery();
            }
        }

        // doesn't insert
        public static int UpdateCacheData(VistaDBConnection conn, int contentId, string datastoreid, string foldersubid, CacheData item)
        {
            lock (cacheDBQueryLock)
            {
            VistaDBCommand cmd = new VistaDBCommand("update CrawlCache set data=@data,itemlastupdate=@itemlastupdate where crawlid = @crawlid and id = @id and subid = @subid and folderid=@folderid and foldersubid=@foldersubid and contentID = @contentid",conn);
            cmd.CommandTimeout = 100;        
            cmd.Parameters.Add("@id",VistaDBType.Text).Value = MyToString(item.Id);
            cmd.Parameters.Add("@subid",VistaDBType.Text).Value = MyToString(item.SubId);
            cmd.Parameters.Add("@folderid",VistaDBType.Text).Value = MyToString(datastoreid);
            cmd.Parameters.Add("@foldersubid",VistaDBType.Text).Value = MyToString(foldersubid);
            cmd.Parameters.Add("@contentid",VistaDBType.Int).Value = contentId;
            
            cmd.Parameters.Add("@ext",VistaDBType.Text).Value = MyToString(item.Extension);
            cmd.Parameters.Add("@crawlid",DbType.Int32).Value = item.CrawlId;

            cmd.Parameters.Add("@data",DbType.String).Value = item.Data;
            cmd.Parameters.Add("@itemlastupdate",DbType.DateTime).Value = RoundDateToSecond(item.LastUpdate);

            return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts all items in one transaction with one reused command, so either every row is
        /// written or none is. It returns items.Length rather than a count from the database, and
        /// an empty array returns 0 without starting a transaction.
        /// </summary>
        public static int InsertCacheData(VistaDBConnection conn,int contentId,string datastoreid, string foldersubid, CacheData[] items)
        {
            if (items.Length == 0)
            {
                return 0;
            }

            using(VistaDBTransaction trans = conn.BeginTransaction())
            {
                using(VistaDBCommand cmd = conn.CreateCommand())
                {
                    try
                    {
                        cmd.CommandText = "insert into CrawlCache (contentid,id,subid,folderid,foldersubid,crawlid,extension,data,itemlastupdate, lastUpdate) values( @contentid,@id,@subid,@folderid,@foldersubid,@crawlid,@ext,@data,@itemlastupdate,getdate())";
                        // Parameters are declared once, and only their values are reset for each
                        // item in the loop below.
                        cmd.Parameters.Add("@id",VistaDBType.Text);
                        cmd.Parameters.Add("@subid",VistaDBType.Text);
                        cmd.Parameters.Add("@folderid",VistaDBType.Text);
                        cmd.Parameters.Add("@foldersubid",VistaDBType.Text);
                        cmd.Parameters.Add("@contentid",VistaDBType.Int);
            
                        cmd.Parameters.Add("@ext",VistaDBType.Text);
                        cmd.Parameters.Add("@crawlid",DbType.Int32);

                        cmd.Parameters.Add("@data",DbType.String);
                        cmd.Parameters.Add("@itemlastupdate",DbType.DateTime);

                        for(int i=0;i<items.Length;i++)
                        {
                            CacheData item = items[i];
                            cmd.Parameters["@id"].Value = MyToString(item.Id);
                            cmd.Parameters["@subid"].Value = MyToString(item.SubId);
                            cmd.Parameters["@folderid"].Value = datastoreid;
                            cmd.Parameters["@foldersubid"].Value = foldersubid;
                            cmd.Parameters["@contentid"].Value = contentId;

                            cmd.Parameters["@data"].Value = MyToString(item.Data);
                            cmd.Parameters["@ext"].Value = MyToString(item.Extension);
                            cmd.Parameters["@crawlid"].Value = item.CrawlId;
                            cmd.Parameters["@itemlastupdate"].Value = RoundDateToSecond(item.LastUpdate);

                            cmd.ExecuteNonQuery();
                        }
                        trans.Commit();
                    }
                    catch(Exception)
                    {
                        // The rollback discards every row inserted so far, and throw rethrows the
                        // original exception with its stack.
                        trans.Rollback();
                        throw;
                    }
                }
            }

            return items.Length;
        }

        /// <summary>
        /// Looks up one cached item, and returns null when no row matches. Id and SubId on the
        /// result are the caller's arguments, and CrawlId is not filled. A stored data value
        /// starting with "?" loses that one character, so "?abc" becomes "abc".
        /// </summary>
        public static CacheData GetCacheData(VistaDBConnection conn,string id, string subid, string datastoreid,string foldersubid, int contentid, int crawlid)
        {
            lock (cacheDBQueryLock)
            {
                VistaDBCommand cmd = new VistaDBCommand("select * from (select * from crawlCache where crawlid = @crawlid ) WHERE contentID = @contentid and id = @id and subid = @subid and folderid=@folderid and foldersubid=@foldersubid",conn);
                cmd.Parameters.Add("@id",VistaDBType.Text).Value = MyToString(id);
                cmd.Parameters.Add("@subid",VistaDBType.Text).Value = MyToString(subid);
                cmd.Parameters.Add("@folderid",VistaDBType.Text).Value = MyToString(datastoreid);
                cmd.Parameters.Add("@foldersubid",VistaDBType.Text).Value = MyToString(foldersubid);
                cmd.Parameters.Add("@contentid",VistaDBType.Int).Value = contentid;
                cmd.Parameters.Add("@crawlid",DbType.Int32).Value = crawlid;

                IDataReader reader = cmd.ExecuteReader();
                CacheData ret = null;
                if (reader.Read())
                {
                    ret = new CacheData();
                    ret.Id = id;
                    ret.SubId = subid;
                    ret.Extension = reader["extension"].ToString();
                    // SpecifyKind marks the stored time as UTC without shifting it, which matches
                    // the UTC values RoundDateToSecond wrote.
                    ret.LastUpdate = RoundDateToSecond(DateTime.SpecifyKind((DateTime)reader["itemlastupdate"], DateTimeKind.Utc));

                    ret.Data = reader["data"].ToString();

                    if (ret.Data.StartsWith("?"))
                    {
                        ret.Data = ret.Data.Substring(1);
                    }
                }
                reader.Close();

                return ret;
            }
        }

        /// <summary>
        /// Deletes the content's rows from every crawl except crawlid, keeping only the current
        /// crawl. With crawlid 5, rows from crawls 3 and 4 are removed. It returns the number of
        /// rows deleted.
        /// </summary>
        public static int PurgeCacheData(VistaDBConnection conn, int contentid, int crawlid)
        {
            lock (cacheDBQueryLock)
            {
                VistaDBCommand cmd = new VistaDBCommand("delete from crawlCache  WHERE contentID = @contentid and crawlID <> @crawlid",conn);
                cmd.Parameters.Add("@contentid",VistaDBType.Int).Value = contentid;
                cmd.Parameters.Add("@crawlid",DbType.Int32).Value = crawlid;

                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes every row for the item id within the content, whatever its subid, folder or
        /// crawl.
        /// </summary>
        public static int PurgeCacheItem(VistaDBConnection conn, int contentid, string id)
        {
            lock (cacheDBQueryLock)
            {
                VistaDBCommand cmd = new VistaDBCommand("delete from crawlCache WHERE contentID = @contentid and id = @id",conn);
                cmd.Parameters.Add("@contentid",VistaDBType.Int).Value = contentid;
                cmd.Parameters.Add("@id",VistaDBType.Text).Value = MyToString(id);

                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Drops the fraction of a second (truncates, not rounds) and returns UTC. Unspecified kind
        /// is treated as local. Local 10:15:30.900 in a UTC+2 zone becomes 08:15:30 UTC.
        /// </summary>
        public static DateTime RoundDateToSecond(DateTime inDate)
        {
            if (inDate.Kind == DateTimeKind.Local)
            {
                return new DateTime(inDate.Year,inDate.Month,inDate.Day,inDate.Hour,inDate.Minute,inDate.Second,DateTimeKind.Local).ToUniversalTime();
            }
            else if (inDate.Kind == DateTimeKind.Utc)
            {
                return new DateTime(inDate.Year,inDate.Month,inDate.Day,inDate.Hour,inDate.Minute,inDate.Second,DateTimeKind.Utc);
            }
            else
            {
                return new DateTime(inDate.Year,inDate.Month,inDate.Day,inDate.Hour,inDate.Minute,inDate.Second,DateTimeKind.Local).ToUniversalTime();
            }
        }

        public static string SetSecurityLevel(string secid,int lvl)
        {
            if (secid.StartsWith("!!@"))
            {
                return secid;
            }
            return string.Format("!!@{0}@!!{1}",lvl.ToString(),secid);
        }

        //the default store location is the Data folder in the current running folder
        //typically it is either in the nt service folder or in the wwroot\service\420\data 
        private static string GetDefaultStoreLocation()
        {
            // Outside an ASP.NET host this is the executing assembly's own folder, not a Data
            // subfolder beneath it.
            if (!HostingEnvironment.IsHosted)
                return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            return HostingEnvironment.MapPath("~/Data");
        }

        /// <summary>
        /// This method will try to insert the account and password provided onto the first 
        /// occurrence of [USERID] and [PASSWORD] placeholders respectively on the connection string.
        /// If no placeholders are found then connString is return as is
        /// </summary>
        public static string SecureConnectionString(ConnectionInfo conn, string connString, DInfo discoberyInfo)
        {
            // The connection string changes only when login is on and the mode is not
            // password-only.
            if (!discoberyInfo.Login || discoberyInfo.LoginPasswordOnly)
                return connString;

            // Either placeholder is enough to proceed; one that is absent is simply not replaced.
            if (!connString.Contains("[USERID]") && !connString.Contains("[PASSWORD]"))
                return connString;

            var account = conn.Account;
            var password = conn.Password;
            if (discoberyInfo.MultiLoginEnabled)
            {
                // The account and password are split on any character of the delimiter, and the
                // second part is used. With "|", account "dom|user|x" gives "user" and password
                // "p1|p2" gives "p2". Fewer than two parts throws.
                var accountSplitted = account.Split(discoberyInfo.MultiLoginDelimiter.ToCharArray());
                if (accountSplitted.Length < 2)
                {
                    log.Error("Invalid account, delimiter for multiple logins missing");
                    throw new ApplicationException("Invalid account, delimiter for multiple logins missing");
                }

                var passwordSplitted = password.Split(discoberyInfo.MultiLoginDelimiter.ToCharArray());
                if (passwordSplitted.Length < 2)
                {
                    log.Error("Invalid password, delimiter for multiple logins missing");
                    throw new ApplicationException("Invalid password, delimiter for multiple logins missing");
                }

                log.Trace("Multi part login enabled");
                account = accountSplitted[1];
                password = passwordSplitted[1];
            }

            // String.Replace substitutes every occurrence of each placeholder, not just the first.
            return connString.Replace("[USERID]", account)
                             .Replace("[PASSWORD]", password);
        }
    }
}

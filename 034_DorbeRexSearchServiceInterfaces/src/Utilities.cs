/*
 * Shared helpers for the search service connectors: opening database connections, mapping MIME
 * types to file extensions, removing characters that XML does not allow from metadata, building
 * ZIP archives, making HTTP requests and XML serialization. A crawl result larger than one page
 * goes to CustomFullCrawlFix, which returns the first page and writes the rest to a hashed paging
 * file; CustomPaging reads that file on later calls and deletes it once nothing remains.
 * GetCacheDBConnection2 opens a VistaDB cache database once per key and keeps it in a static
 * table, so every caller using that key shares one connection. The CrawlPoints and CrawlCache
 * helpers run parameterized commands on that connection, and most single-row helpers take a common
 * lock. Item and crawl-point dates written to these tables pass through RoundDateToSecond, so they
 * are whole-second UTC values that exact-equality lookups can match.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Common;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.Services;
using System.Web.Services.Discovery;
using ICSharpCode.SharpZipLib.Zip;
using System.Reflection;
using DorbeRex.Search.Logging;
using System.Xml;
using System.Xml.Serialization;
using System.Data.Odbc;
using VistaDB.Provider;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using Devart.Data.Oracle;
using System.Web.Hosting;

namespace DorbeRex.Search.Service.Interfaces
{
  public static class Utilities
  {
    /// <summary>
    /// Logger shared by every static method here.
    /// </summary>
    static ILogger log = LogManager.GetLogger(typeof(Utilities));
    /// <summary>
    /// Paging file name template: {0} is the crawl ID, {1} the datastore ID and {2} the content ID.
    /// The formatted name is hashed before it is used as a file name.
    /// </summary>
    public const string FILENAME = "SPW_CACHE_{0}_{1}_{2}";

    /// <summary>
    /// Returns the ProductVersion of the assembly file that contains the given type, so a connector
    /// can report the build of its own DLL.
    /// </summary>
    internal static string GetConnectorVersion(Type customType)
    {
      var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetAssembly(customType).Location);
      return fileVersionInfo.ProductVersion;
    }

    /// <summary>
    /// Returns an opened connection that the caller owns and must close. Oracle is handled by the
    /// Devart provider directly. SQL Server and DB2 go through DbProviderFactories, selected by the
    /// provider's invariant name.
    /// </summary>
    public static IDbConnection OpenDBConnection(string connString, OpenDBTypes dbtype, HttpServerUtility Server)
    {
      string drivername = "";
      if (dbtype == OpenDBTypes.Oracle)
      { 
        drivername = "Devart.Data.Oracle";

        var conn = new OracleConnection();
        conn.ConnectionString = connString;
        // Direct mode is on unless the connection string contains the exact text "direct=false",
        // compared without regard to case. Variants with spaces, such as "direct = false", leave
        // it on.
        if (connString.ToLower().Contains("direct=false"))
        {
          conn.Direct = false;
        }
        else
        {
          conn.Direct = true;
        }
        conn.Open();
        return conn;
      }

      if (dbtype == OpenDBTypes.SQLServer)
        drivername = "System.Data.SqlClient";
      else if (dbtype == OpenDBTypes.DB2Native)
      {
        drivername = "IBM.Data.DB2";
      }
      var factory = DbProviderFactories.GetFactory(drivername);

      var dbc = factory.CreateConnection();
      dbc.ConnectionString = connString;
      dbc.Open();
      return dbc;
    }

    /// <summary>
    /// Maps a MIME type to a bare extension, such as "application/pdf" to "pdf". Blank input
    /// returns "" and so does an unknown type, because a missing Hashtable key gives null and
    /// MyToString turns null into "".
    /// </summary>
    public static string GetExtensionFromMime(string mime)
    {
      if (MyToString(mime).Trim() == "") return "";
      // The lock covers both lookup and the one-time load, so no caller can read a half-filled
      // table. A table that is still empty after loading is reloaded on every call.
      lock (mimeHTLock)
      {
        if (mimeHT.Count > 0) return MyToString(mimeHT[mime.ToLower()]);
        // The table is filled from the embedded mimes.txt resource, read as ASCII.
        Stream s1 = typeof(Utilities).Assembly.GetManifestResourceStream("DorbeRex.Search.Service.Interfaces.mimes.txt");

        var arr = new byte[s1.Length];
        s1.Read(arr, 0, (int)s1.Length);

        string allText = System.Text.Encoding.ASCII.GetString(arr);
        s1.Close();
        var reader = new StringReader(allText);

        var line = reader.ReadLine();
        while (line != null)
        {
          var trimmed = line.Trim();
          if (trimmed != "")
          {
            // Each line is "extension mime" separated by a single space. If a MIME type appears
            // more than once, the first line wins. The extension is lowercased and its dots are
            // trimmed, so ".PDF application/pdf" stores "pdf" under "application/pdf".
            string[] tmp = trimmed.Split(' ');
            if (!mimeHT.ContainsKey(tmp[1].ToLower().Trim())) mimeHT[tmp[1].ToLower().Trim()] = tmp[0].ToLower().Trim('.');
          }
          line = reader.ReadLine();
        }
        reader.Close();
        return MyToString(mimeHT[mime.ToLower()]);
      }
    }

    /// <summary>
    /// Builds a key-to-value table from custom parameters. A null array gives an empty table,
    /// entries with an empty key are skipped, and a repeated key keeps its last value.
    /// </summary>
    internal static Hashtable HTFromParams( CustomPair[] customparams )
    {
      var ht = new Hashtable();
      if( customparams == null ) return ht;
      for( var x = 0; x < customparams.Length; ++x )
      {
        if( customparams[ x ].key != "" )
          ht[ customparams[ x ].key ] = customparams[ x ].value;
      }
      return ht;
    }

    /// <summary>
    /// Builds a lowercased lookup set in which every value is true, so callers can test membership
    /// with ContainsKey without regard to case.
    /// </summary>
    internal static Hashtable HTFromStrings( string[] vals )
    {
      var ht = new Hashtable();
      if( vals == null ) return ht;
      for( var x = 0; x < vals.Length; ++x )
      {
        ht[ vals[ x ].ToLower() ] = true;
      }
      return ht;
    }

    /// <summary>
    /// Removes characters that XML does not allow, keeping CR and LF and inserting nothing in their
    /// place.
    /// </summary>
    public static string CleanString(string instr)
    {
      return CleanString(instr, true, "");
    }

    /// <summary>
    /// Cleans the array in place and returns the same array instance. A null array is returned as
    /// null.
    /// </summary>
    public static string[] CleanString(string[] instr)
    {
      if (instr == null) return instr;
      for (var x = 0; x < instr.Length; ++x)
      {
        instr[x] = CleanString(instr[x], true, "");
      }
      return instr;
    }

    public static string CleanString(string instr, bool keepCRLF, string replaceWIth)
    {
      if (MyToString(instr) == "") return "";
      var sb = new StringBuilder(instr.Length);
      foreach (char c in instr)
      {
        if (IsLegalXmlChar(c, keepCRLF))
        {
          sb.Append(c);
        }
        else
        {
          if (replaceWIth != "") sb.Append(replaceWIth);
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Cleans string metadata in place, recursing into SubValues, and returns the same array.
    /// Single values are cleaned as strings. Multi-values held as List&lt;string&gt; are replaced
    /// by a cleaned string[], so the stored type changes.
    /// </summary>
    public static MetaDataValue[] CleanMetaDataValue(MetaDataValue[] dataRow )
    {
      foreach( var val in dataRow )
      {
        if (val.DataType == MetaDataTypeEnum.String)
        {
          if (val.IsMultiValue != true) val.Value = CleanString(val.Value as string);
          else
          {
            if (val.Value.GetType() == typeof(List<string>))
              val.Value = CleanString(((List<string>)val.Value).ToArray());
            else
              val.Value = CleanString(val.Value as string[]);
          }
        }
        if (val.SubValues != null)
        {
          val.SubValues = CleanMetaDataValue(val.SubValues);
        }
      }
      return dataRow;
    }

    /// <summary>
    /// The ranges are XML 1.0's legal characters: tab; LF and CR only when keepCR is true; 32
    /// through 55295; 57344 through 65533; and 65536 upward. The surrogate block and the values
    /// 65534 and 65535 are excluded. Each negated-OR clause is equivalent to "character is 10 (or
    /// 13) and keepCR".
    /// </summary>
    private static bool IsLegalXmlChar(int character, bool keepCR)
    {
      return
          (
               character == 9    // == '\t' == 9   
            || (!(character != 10 || !keepCR))
            || (!(character != 13 || !keepCR))
            || character >= 32 && character <= 55295
            || character >= 57344 && character <= 65533
            || character >= 65536 && character <= 1114111
          );
    }

    /// <summary>
    /// Null and DBNull both become "", so callers can compare with "" instead of checking for null.
    /// </summary>
    public static string MyToString(object obj)
    {
      if (obj == null || obj == Convert.DBNull) return "";
      return obj.ToString();
    }

    /// <summary>
    /// Same as above, but null and DBNull give the supplied default.
    /// </summary>
    public static string MyToString(object obj, string defaultValue)
    {
      if (obj == null || obj == Convert.DBNull) return defaultValue;
      return obj.ToString();
    }


    /// <summary>
    /// Writes every file into a new GUID-named .zip inside path at the highest compression level
    /// (9) and returns the archive's full path. Entries are flat file names. Any failure, including
    /// a missing file, is rethrown as an ApplicationException that carries only the original
    /// message.
    /// </summary>
    public static string CreateZIPFile(string path, string[] files)
    {
      // A trailing backslash is appended so the GUID name joins the path correctly.
      if (!path.EndsWith(@"\")) path += @"\";
      var zipname = path + Guid.NewGuid().ToString() + ".zip";
      FileStream fs = null;
      ZipOutputStream s = null;
      try
      {
        fs = File.OpenWrite(zipname);
        s = new ZipOutputStream(fs);
        s.SetLevel(9);

        var usednames = new Hashtable();

        for (var i = 0; i < files.Length; i++)
        {
          string file = files[i];

          if (!File.Exists(file)) throw new FileNotFoundException(file);
          string entryName = Path.GetFileName(file);

          ZipEntry entry;
          FileInfo fi;
          byte[] buffer;
          FileStream streamReader;
          int sourceBytes;

          // Entry names are compared without regard to case. A clashing name gets the file's index
          // appended: "C:\x\a.txt" then "C:\y\a.txt" become "a.txt" and "a_1.txt".
          if (usednames.ContainsKey(entryName.ToLower()))
          {
            var nofn = Path.GetFileNameWithoutExtension(file);
            var ext = Path.GetExtension(file);
            entryName = nofn + "_" + i.ToString() + ext;
          }
          usednames[entryName.ToLower()] = true;
          entry = new ZipEntry(entryName);
          fi = new FileInfo(file);
          entry.DateTime = DateTime.Now;
          // The entry size is set from the file on disk before its bytes are copied in 4 KB
          // chunks.
          entry.Size = fi.Length;
          s.PutNextEntry(entry);
          buffer = new byte[4096];
          streamReader = File.OpenRead(file);

          while ((sourceBytes = streamReader.Read(buffer, 0, buffer.Length)) > 0)
          {
            s.Write(buffer, 0, sourceBytes);
          }
          streamReader.Close();
          s.Flush();
        }
        s.Finish();
        s.Close();
        fs.Close();
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Failure writing to zip file:" + ex.Message);
      }
      return zipname;
    }

    /// <summary>
    /// Same as the overload above, but each entry is named from fileNames[i], which must run
    /// parallel to files.
    /// </summary>
    public static string CreateZIPFile(string path, string[] files, string[] fileNames)
    {
      if (!path.EndsWith(@"\"))
        path += @"\";
      string zipname = path + Guid.NewGuid().ToString() + ".zip";
      FileStream fs = null;
      ZipOutputStream s = null;
      try
      {
        fs = File.OpenWrite(zipname);
        s = new ZipOutputStream(fs);
        s.SetLevel(9);

        var usednames = new Hashtable();

        for (var i = 0; i < files.Length; i++)
        {
          string file = files[i];

          if (!File.Exists(file))
            throw new FileNotFoundException(file);
          string entryName = fileNames[i];

          ZipEntry entry;
          FileInfo fi;
          byte[] buffer;
          FileStream streamReader;
          int sourceBytes;

          // On a clash the new name comes from the source file, not from the supplied name:
          // fileNames ["r.txt","r.txt"] with files ["c:\a\x.doc","c:\b\y.doc"] give "r.txt" and
          // "y_1.doc".
          if (usednames.ContainsKey(entryName.ToLower()))
          {
            string nofn = Path.GetFileNameWithoutExtension(file);
            string ext = Path.GetExtension(file);
            entryName = nofn + "_" + i.ToString() + ext;
          }
          usednames[entryName.ToLower()] = true;
          entry = new ZipEntry(entryName);
          fi = new FileInfo(file);
          entry.DateTime = DateTime.Now;
          entry.Size = fi.Length;
          s.PutNextEntry(entry);
          buffer = new byte[4096];
          streamReader = File.OpenRead(file);

          while ((sourceBytes = streamReader.Read(buffer, 0, buffer.Length)) > 0)
          {
            s.Write(buffer, 0, sourceBytes);
          }
          streamReader.Close();
          s.Flush();
        }
        s.Finish();
        s.Close();
        fs.Close();
      }
      catch (Exception ex)
      {
        throw new ApplicationException("Failure writing to zip file:" + ex.Message);
      }
      return zipname;
    }


    /// <summary>
    /// Uses the TempDirectory app setting, or the system temp path when that setting is missing or
    /// empty. The result always ends in a backslash.
    /// </summary>
    public static string GetTempDirectory()
    {
      string ret = MyToString(WebConfigurationManager.AppSettings["TempDirectory"]);
      if (ret == "") ret = Path.GetTempPath();
      if (!ret.EndsWith("\\")) ret += "\\";
      return ret;
    }

    /// <summary>
    /// Uses the DataDirectory app setting, or GetDefaultStoreLocation when that is empty. A leading
    /// "~" is resolved through the hosting environment. Returns null, after logging, when the
    /// resolved folder does not exist.
    /// </summary>
    public static string GetDataDirectory()
    {
      string ret = MyToString(WebConfigurationManager.AppSettings["DataDirectory"]);

      if (string.IsNullOrEmpty(ret))
      {
        ret = GetDefaultStoreLocation();
      }

      if (ret.StartsWith("~"))
      {
        ret = HostingEnvironment.MapPath(ret);
      }

      if (string.IsNullOrEmpty(ret) || !Directory.Exists(ret))
      {
        log.Info("[GetDataDirectory] Invalid storage directory provided via web.config. Value: {0}. Will use instead ~/Data path", ret);
        return null;
      }

      if (!ret.EndsWith("\\"))
        ret += "\\";

      return ret;
    }

    /// <summary>
    /// Splits a full crawl result into one page plus a paging file. Items are sorted by lastUpdate,
    /// and the first maxReturns are returned along with any further items that share the last
    /// returned date, so one timestamp is never split across pages. Everything else is written to
    /// the paging file that CustomPaging reads.
    /// </summary>
    public static CrawlReturn CustomFullCrawlFix(CrawlReturn cr, string datastoreID, int crawlID, int contentID, int maxReturns)
    {
      if (cr == null)
        return null;

      // A null items array means there is nothing to page, so the input is returned unchanged.
      var crLessThanMax = cr.items == null;
      if (crLessThanMax)
        return cr;

      var ret = new CrawlReturn();
      var paging = new CrawlReturn();

      ret.error = cr.error;
      ret.errorMsg = cr.errorMsg;
      ret.traceInfo = cr.traceInfo;
      var retList = new ArrayList(maxReturns);
      var pagingList = new ArrayList(cr.items.Length);
      if (cr.items.Length != 0)
      {
        var list = new List<CrawlReturnItem>();
        list.AddRange(cr.items);

        list.Sort(SortByDate);

        log.Debug("First Item Date:" + list[0].lastUpdate + list[0].lastUpdate.Kind, new object[] { });
        log.Debug("Last Item Date:" + list[list.Count - 1].lastUpdate + list[list.Count - 1].lastUpdate.Kind, new object[] { });
        var lastDate = DateTime.MinValue;
        var toCache = false;
        // The list is sorted ascending, so once an item after the cutoff has a new date, every
        // later item differs too and goes to paging. For example, with maxReturns 2 and dates
        // A,B,B,C, the result is A,B,B and the paging file holds C.
        foreach (var r in list)
        {
          toCache = false;
          if (retList.Count >= maxReturns)
          {
            if (lastDate == r.lastUpdate)
            {
              toCache = true;
            }
            else
            {
              toCache = false;
              pagingList.Add(r);
            }
          }
          else
          {
            toCache = true;
          }

          if (toCache)
          {
            lastDate = r.lastUpdate;
            retList.Add(r);
          }
        }

        // lastUpdateDate is the date of the last returned item here. When nothing remains, it is
        // replaced below with the crawl's own lastUpdateDate.
        ret.lastUpdateDate = lastDate;
        ret.moreExist = retList.Count != list.Count;
      }

      if (pagingList.Count > 0)
      {
        // The paging file keeps the original crawl's lastUpdateDate, so the final CustomPaging
        // page can hand it back once the file is drained.
        paging.lastUpdateDate = cr.lastUpdateDate;
        paging.items = (CrawlReturnItem[])pagingList.ToArray(typeof(CrawlReturnItem));

        // The file path is derived from datastoreID, crawlID and contentID, so CustomPaging must
        // be called with the same three values to find this file.
        var fs = File.OpenWrite(GetCustomPagingFilePath(datastoreID, crawlID, contentID, false));
        Serialize(paging, fs);
        fs.Close();
      }

      //add remaining items to return
      ret.items = (CrawlReturnItem[])retList.ToArray(typeof(CrawlReturnItem));

      if (!ret.moreExist)
      {
        //consume lastUpdateDate if more items are not to be returned
        ret.lastUpdateDate = cr.lastUpdateDate;
      }

      return ret;
    }

    /// <summary>
    /// Overload for callers without a content ID; content ID 0 is used in the paging file name.
    /// </summary>
    public static CrawlReturn CustomFullCrawlFix(CrawlReturn cr, string datastoreID, int crawlID, int maxReturns)
    {
      return CustomFullCrawlFix(cr, datastoreID, crawlID, 0, maxReturns);
    }

    /// <summary>
    /// Overload with content ID 0, matching the four-argument CustomFullCrawlFix.
    /// </summary>
    internal static CrawlReturn CustomPaging(DateTime lastUpdate, string datastoreID, int crawlID, int maxReturns)
    {
      return CustomPaging(lastUpdate, datastoreID, crawlID, 0, maxReturns);
    }

    internal static CrawlReturn CustomPaging(DateTime lastUpdate, string datastoreID, int crawlID, int contentID, int maxReturns)
    {
      return CustomPagingImpl(lastUpdate, datastoreID, crawlID, contentID, maxReturns, useCurrentFolder: false);
    }

    [Obsolete("This method is only used by one connector (SAP Connector) and will eventually be removed. Consider setting UseCustomPagingFix flag in the connector instead.")]
    public static CrawlReturn CustomPaging(DateTime lastUpdate, string datastoreID, int crawlID, int contentID, int maxReturns, string pagingPathIgnored)
    {
      return CustomPagingImpl(lastUpdate, datastoreID, crawlID, contentID, maxReturns, useCurrentFolder: true);
    }

    /// <summary>
    /// Returns the next page from the paging file, or null when no paging file exists. Items dated
    /// before lastUpdate (compared in UTC) are skipped. Paging stops only at a date boundary once
    /// maxReturns is reached.
    /// </summary>
    private static CrawlReturn CustomPagingImpl(DateTime lastUpdate, string datastoreID, int crawlID, int contentID, int maxReturns, bool useCurrentFolder)
    {
      var ret = new CrawlReturn();
      var paging = new CrawlReturn();
      var retList = new ArrayList(maxReturns);

      var pFile = GetCustomPagingFilePath(datastoreID, crawlID, contentID, useCurrentFolder);

      if ( ! File.Exists( pFile ) )
      {
        log.Debug( "CustomPaging:Paging file not found:" + pFile, new object[] { } );
        return null;
      }

      log.Debug("CustomPaging:Paging file deserializing:" + DateTime.Now.ToLongTimeString(), new object[] { });
      var fs = File.OpenRead(pFile);
      paging = (CrawlReturn)DeSerialize(fs, typeof(CrawlReturn));
      fs.Close();

      DateTime lastDate = DateTime.MinValue;
      log.Debug("CustomPaging:Paging file found:" + DateTime.Now.ToLongTimeString() + ":" + pFile + ":items=" + paging.items.Length, new object[] { });
      for (var x = 0; x < paging.items.Length; ++x)
      {
        if (!(paging.items[x].lastUpdate.ToUniversalTime() < lastUpdate))
        {
          // For example, with maxReturns 2 and stored dates A,B,C, this returns A,B, sets
          // moreExist and sets lastDate to C, the first item not returned. The next call passes C,
          // and because the filter above keeps dates equal to lastUpdate, C comes back.
          if (retList.Count >= maxReturns && lastDate != paging.items[x].lastUpdate)
          {
            lastDate = paging.items[x].lastUpdate;
            ret.moreExist = true;
            break;
          }
          lastDate = paging.items[x].lastUpdate;
          retList.Add(paging.items[x]);
        }
      }

      // The file is removed once it is drained. With crawl ID 0 it is removed after this single
      // read even when more items exist.
      if (!ret.moreExist || crawlID == 0)
      {
        File.Delete(pFile);
      }

      // The last page returns the original crawl date saved in the file; other pages return the
      // date at which the next page starts.
      if (!ret.moreExist)
      {
        ret.lastUpdateDate = paging.lastUpdateDate;
      }
      else
      {
        ret.lastUpdateDate = lastDate;
      }

      ret.items = (CrawlReturnItem[])retList.ToArray(typeof(CrawlReturnItem));
      return ret;
    }
    
    /// <summary>
    /// The path is built from the formatted FILENAME, with path separators, pipes and colons
    /// replaced by underscores, then SHA-256 hashed to a 64-character hex name. It is placed in
    /// ~/Data, or left relative (resolved against the process's current directory) when
    /// useCurrentFolder is true.
    /// </summary>
    private static string GetCustomPagingFilePath(string datastoreID, int crawlID, int contentID, bool useCurrentFolder)
    {
      var cpstring = string.Format(FILENAME, crawlID, datastoreID, contentID);
      cpstring = cpstring.Replace(@"\", "_").Replace("/", "_").Replace("|", "_").Replace(":", "_");
      cpstring = ComputeSha256Hash(cpstring);
      if( cpstring.IndexOfAny( Path.GetInvalidFileNameChars() ) >= 0 )
        throw new InvalidOperationException("Paging file name is invalid");
      return Path.Combine( useCurrentFolder ? "" : HostingEnvironment.MapPath("~/Data"), cpstring );
    }

    /// <summary>
    /// Returns the SHA-256 of the input's UTF-8 bytes as uppercase hex with the dashes that
    /// BitConverter inserts removed. Empty or null input gives "".
    /// </summary>
    internal static string ComputeSha256Hash(string input)
    {
      if (string.IsNullOrEmpty(input))
        return string.Empty;
      using (var sha = new SHA256CryptoServiceProvider())
      {
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "");
      }
    }

    /// <summary>
    /// Comparison delegate for List.Sort that orders items by lastUpdate, oldest first.
    /// </summary>
    internal static int SortByDate(CrawlReturnItem object1, CrawlReturnItem object2)
    {
      return object1.lastUpdate.CompareTo(object2.lastUpdate);
    }

    /// <summary>
    /// Writes obj as UTF-8 XML using the serializer for its runtime type and always returns true.
    /// The caller owns the stream and closes it.
    /// </summary>
    public static bool Serialize(object obj, FileStream fs)
    {
      var xs = new XmlSerializer(obj.GetType());
      var xw = new XmlTextWriter(fs, Encoding.UTF8);
      xs.Serialize(xw, obj);
      return true;
    }

    /// <summary>
    /// Serializes into memory and decodes the bytes as UTF-8, so the returned string is the
    /// complete XML document.
    /// </summary>
    public static string SerializeToString(object pObject, Type objType)
    {
      var memoryStream = new MemoryStream();
      var xs = new XmlSerializer(objType);
      var xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
      xs.Serialize(xmlTextWriter, pObject);
      return UTF8ByteArrayToString((xmlTextWriter.BaseStream as MemoryStream).ToArray());
    }

    public static object DeserializeFromString(string pXmlizedString, Type objType)
    {
      var xs = new XmlSerializer(objType);
      var xmlTextReader = new XmlTextReader(new StringReader(pXmlizedString));
      // With no resolver, external references in the XML are not fetched while it is read.
      xmlTextReader.XmlResolver = null;
      return xs.Deserialize(xmlTextReader);
    }

    /// <summary>
    /// Reads one object of objtype from the stream's current position. The caller owns and closes
    /// the stream.
    /// </summary>
    public static object DeSerialize(FileStream fs, Type objtype)
    {
      var xs = new XmlSerializer(objtype);
      return xs.Deserialize(fs);
    }

    private static string UTF8ByteArrayToString(Byte[] characters)
    {
      var encoding = new UTF8Encoding();
      return (encoding.GetString(characters));
    }

    private static Byte[] StringToUTF8ByteArray(string pXmlString)
    {
      var encoding = new UTF8Encoding();
      return encoding.GetBytes(pXmlString);
    }

    /// <summary>
    /// Reads a stream of unknown length into an exact-size array. When the buffer fills, one extra
    /// byte is probed: end of stream returns the full buffer as is, otherwise the buffer doubles.
    /// For example, with initialLength 4 and 5 bytes, the first 4 fill it, the probe gets the 5th,
    /// the buffer grows to 8, and the result is trimmed to 5.
    /// </summary>
    public static byte[] ReadFully(Stream stream, int initialLength)
    {
      // If we've been passed an unhelpful initial length, just
      // use 32K.
      if (initialLength < 1)
      {
        initialLength = 32768;
      }

      var buffer = new byte[initialLength];
      int read = 0;

      int chunk;
      while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
      {
        read += chunk;

        // If we've reached the end of our buffer, check to see if there's
        // any more information
        if (read == buffer.Length)
        {
          int nextByte = stream.ReadByte();

          // End of stream? If so, we're done
          if (nextByte == -1)
          {
            return buffer;
          }

          // Nope. Resize the buffer, put in the byte we've just
          // read, and continue
          var newBuffer = new byte[buffer.Length * 2];
          Array.Copy(buffer, newBuffer, buffer.Length);
          newBuffer[read] = (byte)nextByte;
          buffer = newBuffer;
          read++;
        }
      }
      // Buffer is now too big. Shrink it.
      var ret = new byte[read];
      Array.Copy(buffer, ret, read);
      return ret;
    }

    /// <summary>
    /// Downloads the response body as bytes, starting with a 320 KB buffer. Credentials are
    /// attached only when user is non-empty, and the process identity is not used.
    /// </summary>
    public static byte[] RunByteRequest(string user, string pass, string url)
    {
      var nreq = WebRequest.Create(url) as HttpWebRequest;

      if (user != "")
      {
        nreq.Credentials = new NetworkCredential(user, pass);
      }

      nreq.UseDefaultCredentials = false;

      byte[] ret = null;
      using (var httpres = nreq.GetResponse() as HttpWebResponse)
      {
        ret = ReadFully(httpres.GetResponseStream(), 320 * 1024);
      }
      return ret;
    }

    /// <summary>
    /// Uses the connection's account and password for the request.
    /// </summary>
    public static byte[] RunByteRequest(ConnectionInfo conn, string url)
    {
      var nreq = WebRequest.Create(url) as HttpWebRequest;

      nreq.Credentials = new NetworkCredential(conn.account, conn.password);

      byte[] ret = null;
      using (var httpres = nreq.GetResponse() as HttpWebResponse)
      {
        ret = ReadFully(httpres.GetResponseStream(), 320 * 1024);
      }
      return ret;
    }

    /// <summary>
    /// Returns the response body as text. Credentials are attached only when user is non-empty, and
    /// the process identity is not used.
    /// </summary>
    public static string RunStringRequest(string user, string pass, string url)
    {
      var nreq = WebRequest.Create(url) as HttpWebRequest;

      if (user != "")
      {
        nreq.Credentials = new NetworkCredential(user, pass);
      }

      nreq.UseDefaultCredentials = false;

      string ret = "";

      using (var httpres = nreq.GetResponse() as HttpWebResponse)
      {
        var reader = new StreamReader(httpres.GetResponseStream());
        ret = reader.ReadToEnd();
      }

      return ret;
    }

    /// <summary>
    /// Builds the Basic header by hand from base64 of "user:pass" in UTF-8, so it goes out on the
    /// first request. The Credentials property, by contrast, is only used after a server's
    /// authentication challenge.
    /// </summary>
    public static string RunStringRequestBasic(string user, string pass, string url)
    {
      var nreq = WebRequest.Create(url) as HttpWebRequest;

      nreq.UseDefaultCredentials = false;

      var authInfo = string.Format("{0}:{1}", user, pass);
      var encodedAuthInfo = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(authInfo));
      string basicAuthHeader = "Basic " + encodedAuthInfo; // case sensitive
      nreq.Headers["Authorization"] = basicAuthHeader;

      string ret = "";

      using (var httpres = nreq.GetResponse() as HttpWebResponse)
      {
        var reader = new StreamReader(httpres.GetResponseStream());
        ret = reader.ReadToEnd();
      }
      return ret;
    }

    /// <summary>
    /// Sends the raw cookie string when it is non-empty and authenticates as the process's default
    /// identity.
    /// </summary>
    public static string RunStringRequest(string cookie, string url)
    {
      var nreq = WebRequest.Create(url) as HttpWebRequest;

      if (cookie != "")
      {
        nreq.Headers.Add("Cookie", cookie);
      }

      nreq.UseDefaultCredentials = true;

      string ret = "";

      using (var httpres = nreq.GetResponse() as HttpWebResponse)
      {
        var reader = new StreamReader(httpres.GetResponseStream());
        ret = reader.ReadToEnd();
      }

      return ret;
    }

    /// <summary>
    /// Resolves the "data" folder relative to the web service and delegates to the path overload.
    /// </summary>
    public static VistaDBConnection GetCacheDBConnection2(WebService ws, string key)
    {
      return GetCacheDBConnection2(ws.Server.MapPath("data"), key);
    }

    /// <summary>
    /// Open cache connections by key. They stay open for the life of the process and are shared by
    /// every caller using the same key.
    /// </summary>
    static Hashtable cacheDBHT = Hashtable.Synchronized(new Hashtable());

    /// <summary>
    /// cacheDBLock serializes creating connections; cacheDBQueryLock serializes the single-row
    /// queries that run on the shared connections.
    /// </summary>
    static object cacheDBLock = new object();
    static object cacheDBQueryLock = new object();
    /// <summary>
    /// Returns the cached connection for key, or creates one. A missing database file is first
    /// created by copying newdb.db in dbPath.
    /// </summary>
    public static VistaDBConnection GetCacheDBConnection2(string dbPath, string key)
    {
      //its possible a race condition might occur if cache db file has not been completely flushed to disk and is not accessed again for some time and then another call comes in
      lock (cacheDBLock)
      {
        if (cacheDBHT.ContainsKey(key))
          return (VistaDBConnection)cacheDBHT[key];
        var template = dbPath + "\\newdb.db";
        // The key is made into part of a file name by removing slashes and backslashes and turning
        // dots into underscores, so "a/b.c" becomes "cacheab_c.db".
        string filePath = dbPath + "\\cache" + key.Replace("/", "").Replace("\\", "").Replace(".", "_") + ".db";
        if (!File.Exists(filePath))
        {
          File.Copy(template, filePath);
          File.SetAttributes(filePath, FileAttributes.Normal);
        }

        // Collapses the doubled backslash produced when dbPath already ends with one.
        filePath = filePath.Replace("\\\\", "\\");


        var conn = new VistaDBConnection("Data Source='" + filePath + "'");
        conn.Open();
        cacheDBHT[key] = conn;
        return conn;
      }

    }

    /// <summary>
    /// Replaces the crawl point for this crawler, datastore, subfolder and content ID: any matching
    /// row is deleted, then the new row is inserted. The date is rounded to whole-second UTC so
    /// GetCrawlPoint can match it exactly.
    /// </summary>
    public static bool SetCrawlPoint(
      VistaDBConnection conn,
      string crawler,
      int contentID,
      string datastoreid,
      string foldersubid,
      DateTime cpdate,
      string syncData
      )
    {
      //remove previous crawlpoint matching arguments to replace with this data
      var cmd = new VistaDBCommand("delete from CrawlPoints where crawler=@CRAWLER and folderid=@FOLDERID and foldersubid = @FOLDERSUBID and contentid=@CONTENTID", conn);
      cmd.CommandTimeout = 100;
      cmd.Parameters.Add("@CRAWLER", VistaDBType.NVarChar).Value = crawler;
      cmd.Parameters.Add("@CONTENTID", VistaDBType.Int).Value = contentID;
      cmd.Parameters.Add("@FOLDERID", VistaDBType.NVarChar).Value = datastoreid;
      cmd.Parameters.Add("@FOLDERSUBID", VistaDBType.NVarChar).Value = foldersubid;
      cmd.ExecuteNonQuery();

      //add new entry
      cmd = new VistaDBCommand("insert into CrawlPoints (crawler,contentid,folderid,foldersubid,datepoint,data) values ( @CRAWLER,@CONTENTID,@FOLDERID,@FOLDERSUBID,@DATEPOINT,@DATA)", conn);
      cmd.CommandTimeout = 100;
      cmd.Parameters.Add("@CRAWLER", VistaDBType.NVarChar).Value = crawler;
      cmd.Parameters.Add("@CONTENTID", DbType.Int32).Value = contentID;
      cmd.Parameters.Add("@FOLDERID", VistaDBType.NVarChar).Value = datastoreid;
      cmd.Parameters.Add("@FOLDERSUBID", VistaDBType.NVarChar).Value = foldersubid;
      cmd.Parameters.Add("@DATEPOINT", DbType.DateTime).Value = RoundDateToSecond(cpdate);
      cmd.Parameters.Add("@DATA", DbType.String).Value = syncData;

      cmd.ExecuteNonQuery();

      return true;
    }

    public static string GetCrawlPoint(
      VistaDBConnection conn,
      string crawler,
      int contentID,
      string datastoreid,
      string foldersubid,
      DateTime cpdate)
    {
      // The date must match the stored point exactly; it is rounded the same way as in
      // SetCrawlPoint.
      var cmd = new VistaDBCommand("select data from CrawlPoints where crawler=@CRAWLER and folderid=@FOLDERID and foldersubid = @FOLDERSUBID and contentid=@CONTENTID and datepoint=@DATEPOINT", conn);
      cmd.CommandTimeout = 100;
      cmd.Parameters.Add("@CRAWLER", VistaDBType.NVarChar).Value = crawler;
      cmd.Parameters.Add("@CONTENTID", DbType.Int32).Value = contentID;
      cmd.Parameters.Add("@FOLDERID", VistaDBType.NVarChar).Value = datastoreid;
      cmd.Parameters.Add("@FOLDERSUBID", VistaDBType.NVarChar).Value = foldersubid;
      cmd.Parameters.Add("@DATEPOINT", DbType.DateTime).Value = RoundDateToSecond(cpdate);
      cmd.ExecuteNonQuery();

      var reader = cmd.ExecuteReader();

      string ret = null;
      if (reader.Read())
      {
        ret = reader[0].ToString();
      }
      reader.Close();
      // A missing crawl point is an error, not a null result.
      if (ret == null) throw new ApplicationException("Crawl Point data not found");
      return ret;
    }

    /// <summary>
    /// Inserts one cache row. The lastUpdate column is stamped by the database's getdate(), and
    /// itemlastupdate stores the item's own date rounded to whole-second UTC. Returns the number of
    /// rows affected.
    /// </summary>
    public static int InsertCacheData(VistaDBConnection conn, int contentId, string datastoreid, string foldersubid, cacheData item)
    {
      lock (cacheDBQueryLock)
      {
        var cmd = new VistaDBCommand("insert into CrawlCache (contentid,id,subid,folderid,foldersubid,crawlid,extension,data,itemlastupdate, lastUpdate) values( @contentid,@id,@subid,@folderid,@foldersubid,@crawlid,@ext,@data,@itemlastupdate,getdate())", conn);
        cmd.CommandTimeout = 100;
        cmd.Parameters.Add("@id", VistaDBType.NVarChar).Value = MyToString(item.id);
        cmd.Parameters.Add("@subid", VistaDBType.NVarChar).Value = MyToString(item.subid);
        cmd.Parameters.Add("@folderid", VistaDBType.NVarChar).Value = MyToString(datastoreid);
        cmd.Parameters.Add("@foldersubid", VistaDBType.NVarChar).Value = MyToString(foldersubid);
        cmd.Parameters.Add("@contentid", VistaDBType.Int).Value = contentId;
        cmd.Parameters.Add("@ext", VistaDBType.NVarChar).Value = MyToString(item.extension);
        cmd.Parameters.Add("@crawlid", DbType.Int32).Value = item.crawlId;
        cmd.Parameters.Add("@data", DbType.String).Value = item.data;
        cmd.Parameters.Add("@itemlastupdate", DbType.DateTime).Value = RoundDateToSecond(item.lastUpdate);
        var ret = cmd.ExecuteNonQuery();
        return ret;
      }
    }

    /// <summary>
    /// Updates data and itemlastupdate for the row identified by crawl ID, item ID, sub ID, folder,
    /// subfolder and content ID. Returns the number of rows affected, which is 0 when no such row
    /// exists.
    /// </summary>
    public static int UpdateCacheData(VistaDBConnection conn, int contentId, string datastoreid, string foldersubid, cacheData item)
    {
      lock (cacheDBQueryLock)
      {
      var cmd = new VistaDBCommand(
      "update CrawlCache set data=@data,itemlastupdate=@itemlastupdate where crawlid = @crawlid and id = @id and subid = @subid and folderid=@folderid and foldersubid=@foldersubid and contentID = @contentid",
       conn);
      cmd.CommandTimeout = 100;

      cmd.Parameters.Add("@id", VistaDBType.NVarChar).Value = MyToString(item.id);
      cmd.Parameters.Add("@subid", VistaDBType.NVarChar).Value = MyToString(item.subid);
      cmd.Parameters.Add("@folderid", VistaDBType.NVarChar).Value = MyToString(datastoreid);
      cmd.Parameters.Add("@foldersubid", VistaDBType.NVarChar).Value = MyToString(foldersubid);
      cmd.Parameters.Add("@contentid", VistaDBType.Int).Value = contentId;
      cmd.Parameters.Add("@ext", VistaDBType.NVarChar).Value = MyToString(item.extension);
      cmd.Parameters.Add("@crawlid", DbType.Int32).Value = item.crawlId;
      cmd.Parameters.Add("@data", DbType.String).Value = item.data;
      cmd.Parameters.Add("@itemlastupdate", DbType.DateTime).Value = RoundDateToSecond(item.lastUpdate);
      var ret = cmd.ExecuteNonQuery();
      return ret;
      }
    }
    /// <summary>
    /// Inserts all items in one transaction with one prepared command whose parameter values are
    /// reset for each item. Any failure rolls back the whole batch and rethrows. An empty array
    /// returns 0 without starting a transaction; otherwise the return value is the number of items.
    /// </summary>
    public static int InsertCacheData(VistaDBConnection conn, int contentId, string datastoreid, string foldersubid, cacheData[] items)
    {
      if(items.Length == 0) return 0;
      using (var t = conn.BeginTransaction())
      {
        using (var cmd = conn.CreateCommand())
        {
          try
          {
              cmd.CommandText =
                "insert into CrawlCache (contentid,id,subid,folderid,foldersubid,crawlid,extension,data,itemlastupdate, lastUpdate) values( @contentid,@id,@subid,@folderid,@foldersubid,@crawlid,@ext,@data,@itemlastupdate,getdate())";
              cmd.Parameters.Add("@id", VistaDBType.NVarChar);
              cmd.Parameters.Add("@subid", VistaDBType.NVarChar);
              cmd.Parameters.Add("@folderid", VistaDBType.NVarChar);
              cmd.Parameters.Add("@foldersubid", VistaDBType.NVarChar);
              cmd.Parameters.Add("@contentid", VistaDBType.Int);
              cmd.Parameters.Add("@ext", VistaDBType.NVarChar);
              cmd.Parameters.Add("@crawlid", DbType.Int32);
              cmd.Parameters.Add("@data", DbType.String);
              cmd.Parameters.Add("@itemlastupdate", DbType.DateTime);


            for (var i = 0; i < items.Length; i++)
            {
              var item = items[i];
              cmd.Parameters["@id"].Value = MyToString(item.id);
              cmd.Parameters["@subid"].Value = MyToString(item.subid);
              cmd.Parameters["@folderid"].Value = datastoreid;
              cmd.Parameters["@foldersubid"].Value = foldersubid;
              cmd.Parameters["@contentid"].Value = contentId;
              cmd.Parameters["@data"].Value = MyToString(item.data);
              cmd.Parameters["@ext"].Value = MyToString(item.extension);
              cmd.Parameters["@crawlid"].Value = item.crawlId;
              cmd.Parameters["@itemlastupdate"].Value = RoundDateToSecond(item.lastUpdate);
              cmd.ExecuteNonQuery();
            }
            t.Commit();
          }
          catch (Exception)
          {
            t.Rollback();
            throw;
          }
        }
      }
      return items.Length;
    }
    /// <summary>
    /// Returns the cached row for this item in this crawl, or null when none matches. The stored
    /// date is read as UTC and rounded to whole seconds.
    /// </summary>
    public static cacheData GetCacheData(VistaDBConnection conn, string id, string subid, string datastoreid, string foldersubid, int contentid, int crawlid)
    {
      lock (cacheDBQueryLock)
      {
        var cmd =
           new VistaDBCommand("select * from (select * from crawlCache where crawlid = @crawlid ) WHERE contentID = @contentid and id = @id and subid = @subid and folderid=@folderid and foldersubid=@foldersubid", conn);
        cmd.Parameters.Add("@id", VistaDBType.NVarChar).Value = MyToString(id);
        cmd.Parameters.Add("@subid", VistaDBType.NVarChar).Value = MyToString(subid);
        cmd.Parameters.Add("@folderid", VistaDBType.NVarChar).Value = MyToString(datastoreid);
        cmd.Parameters.Add("@foldersubid", VistaDBType.NVarChar).Value = MyToString(foldersubid);
        cmd.Parameters.Add("@contentid", VistaDBType.Int).Value = contentid;
        cmd.Parameters.Add("@crawlid", DbType.Int32).Value = crawlid;
        var reader = cmd.ExecuteReader();
        cacheData ret = null;
        if (reader.Read())
        {
          ret = new cacheData();
          ret.id = id;
          ret.subid = subid;
          ret.extension = reader["extension"].ToString();
          ret.lastUpdate = RoundDateToSecond(DateTime.SpecifyKind((DateTime)reader["itemlastupdate"], DateTimeKind.Utc));
          ret.data = reader["data"].ToString();
          // A single leading '?' in the stored data is removed before it is returned.
          if (ret.data.StartsWith("?"))
          {
            ret.data = ret.data.Substring(1);
          }
        }
        reader.Close();
        return ret;
      }

    }

    /// <summary>
    /// Lists cached items dated strictly after itemLastUpdate, oldest first. Item data is not
    /// loaded.
    /// </summary>
    public static CrawlReturn EnumCacheData(VistaDBConnection conn, string datastoreid, string foldersubid, int contentid, int crawlid, DateTime itemLastUpdate, int maxReturns)
    {
      var ret = new CrawlReturn();
      var cmd =
        new VistaDBCommand( "select * from (select id,subid,folderid,foldersubid,extension,itemlastupdate, contentid from crawlCache where crawlid = @crawlid) WHERE folderid=@folderid and foldersubid=@foldersubid and contentID = @contentid and itemlastupdate > @itemlastupdate order by itemlastupdate asc", conn );

      cmd.Parameters.Add( "@folderid", VistaDBType.NVarChar ).Value = MyToString( datastoreid );
      cmd.Parameters.Add( "@foldersubid", VistaDBType.NVarChar ).Value = MyToString( foldersubid );
      cmd.Parameters.Add( "@contentid", VistaDBType.Int ).Value = contentid;
      cmd.Parameters.Add( "@crawlid", DbType.Int32 ).Value = crawlid;
      cmd.Parameters.Add( "@itemlastupdate", DbType.DateTime ).Value = itemLastUpdate;
      var reader = cmd.ExecuteReader();

      var arr = new List<CrawlReturnItem>();
      DateTime lastCrawlDate = itemLastUpdate;
      while ( reader.Read() )
      {
        var item = new CrawlReturnItem();
        item.id = reader["id"].ToString();
        item.subid = reader["subid"].ToString();
        item.foldersubid = reader[ "foldersubid" ].ToString();
        item.extension = reader["extension"].ToString();
        item.lastUpdate = RoundDateToSecond(DateTime.SpecifyKind((DateTime)reader["itemlastupdate"], DateTimeKind.Utc));
        // Paging stops only when the date changes. For example, with maxReturns 2 and dates
        // t1,t2,t2,t3, this returns t1,t2,t2, sets moreExist, and reports t2, so the next call
        // starts after t2 at t3.
        if (lastCrawlDate < item.lastUpdate)
        {
          if (arr.Count >= maxReturns && item.lastUpdate != lastCrawlDate)
          {
            ret.moreExist = true;
            break;
          }
          lastCrawlDate = item.lastUpdate;
        }

        arr.Add( item );
      }
      // With no rows, this is the passed-in date converted to UTC.
      ret.lastUpdateDate = lastCrawlDate.ToUniversalTime();
      reader.Close();
      ret.items = arr.ToArray();
      return ret;
    }


    /// <summary>
    /// Deletes every cache row for the content ID that belongs to a crawl other than crawlid,
    /// keeping only the current crawl's rows.
    /// </summary>
    public static int PurgeCacheData(VistaDBConnection conn, int contentid, int crawlid)
    {
      lock (cacheDBQueryLock)
      {
        var cmd = new VistaDBCommand("delete from crawlCache  WHERE contentID = @contentid and crawlID <> @crawlid", conn);
        cmd.Parameters.Add("@contentid", VistaDBType.Int).Value = contentid;
        cmd.Parameters.Add("@crawlid", DbType.Int32).Value = crawlid;
        return cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Deletes all rows for this item ID under the content ID, whatever their sub ID, folder or
    /// crawl.
    /// </summary>
    public static int PurgeCacheItem(VistaDBConnection conn, int contentid, string id)
    {
      lock (cacheDBQueryLock)
      {
        var cmd = new VistaDBCommand("delete from crawlCache WHERE contentID = @contentid and id = @id", conn);
        cmd.Parameters.Add("@contentid", VistaDBType.Int).Value = contentid;
        cmd.Parameters.Add("@id", VistaDBType.NVarChar).Value = MyToString(id);
        return cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Drops the fractional seconds and returns UTC. Local and Unspecified values are both treated
    /// as local time and converted. For example, 10:15:30.750 UTC becomes 10:15:30 UTC.
    /// </summary>
    public static DateTime RoundDateToSecond(DateTime inDate)
    {
      if ( inDate.Kind == DateTimeKind.Local )
        return new DateTime( inDate.Year, inDate.Month, inDate.Day, inDate.Hour, inDate.Minute, inDate.Second, DateTimeKind.Local ).ToUniversalTime();
      else if ( inDate.Kind == DateTimeKind.Utc )
        return new DateTime( inDate.Year, inDate.Month, inDate.Day, inDate.Hour, inDate.Minute, inDate.Second, DateTimeKind.Utc );
      else
        return new DateTime( inDate.Year, inDate.Month, inDate.Day, inDate.Hour, inDate.Minute, inDate.Second, DateTimeKind.Local ).ToUniversalTime();
    }

    public static string SetSecurityLevel(string secid, int lvl)
    {
      if (secid.StartsWith("!!@")) return secid;
      else
      {
        return "!!@" + lvl.ToString() + "@!!" + secid;
      }
    }

    /// <summary>
    /// Uses ~/Data when running under ASP.NET hosting, otherwise the folder of the executing
    /// assembly.
    /// </summary>
    static string GetDefaultStoreLocation()
    {
      if (HostingEnvironment.IsHosted)
        return HostingEnvironment.MapPath("~/Data");
      else
        return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
    }

    /// <summary>
    /// Fills the [USERID] and [PASSWORD] placeholders with the connection's account and password.
    /// The string is returned unchanged when discovery does not use login, uses a password-only
    /// login, or contains neither placeholder.
    /// </summary>
    public static string SecureConnectionString(ConnectionInfo conn, string connString, DInfo discoberyInfo)
    {
      if (!discoberyInfo.Login || discoberyInfo.LoginPasswordOnly) return connString;

      if (!(connString.Contains("[USERID]") || connString.Contains("[PASSWORD]"))) return connString;

      var account = conn.account;
      var password = conn.password;

      // With multi-login, account and password must each split into at least two parts on any
      // character of the delimiter, and the second part is used: delimiter "|" and account "a|b"
      // give "b".
      if (discoberyInfo.MultiLoginEnabled)
      {
        if(account.Split((discoberyInfo.MultiLoginDelimiter.ToCharArray())).Length < 2)
        {
          log.Error("Invalid account, delimiter for multiple logins missing");
          throw new ApplicationException("Invalid account, delimiter for multiple logins missing");
        }

        if(password.Split((discoberyInfo.MultiLoginDelimiter.ToCharArray())).Length < 2)
        {
          log.Error("Invalid password, delimiter for multiple logins missing");
          throw new ApplicationException("Invalid password, delimiter for multiple logins missing");
        }

        log.Trace("Multi part login enabled");

        account = account.Split((discoberyInfo.MultiLoginDelimiter.ToCharArray()))[1];
        password = password.Split((discoberyInfo.MultiLoginDelimiter.ToCharArray()))[1];
      }

      return ReplaceConnectionStringValues(connString, account, password);
    }

    /// <summary>
    /// Replaces the placeholders inside each parsed value. The keys are copied to a list first
    /// because assigning builder[key] during enumeration would change the collection. The result is
    /// the builder's rebuilt string, not the input text edited in place.
    /// </summary>
    private static string ReplaceConnectionStringValues(string connString, string account, string password)
    {
      var builder = new DbConnectionStringBuilder();
      builder.ConnectionString = connString;
      foreach (var key in builder.Keys.Cast<string>().ToList())
      {
        var value = MyToString(builder[key]);
        if (value.Contains("[USERID]") || value.Contains("[PASSWORD]"))
          builder[key] = value.Replace("[USERID]", account).Replace("[PASSWORD]", password);
      }
      return builder.ConnectionString;
    }

    /// <summary>
    /// MIME type to extension table, loaded lazily by GetExtensionFromMime; mimeHTLock guards both
    /// loading and lookup.
    /// </summary>
    public static Hashtable mimeHT = new Hashtable();
    public static object mimeHTLock = new object();
  }
}

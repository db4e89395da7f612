/*
 * Exposes the current crawled item to compiled scripts: its identifiers, file extension, crawl
 * URL, and column values from the DataSet `ds`, plus named sub-datasets, raw granted and denied
 * ACL entries, and a zip stream for extra files. Callers fill the public fields before a script
 * runs. Readers that take no row argument read row `currDSRow` of the first table containing the
 * column. Most readers return an empty string or empty array when a column or value is absent.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using DorbeRex.Toolkit.Common;
using DorbeRex.Security.Common;
using ICSharpCode.SharpZipLib.Zip;
using RallaRen.Search.Security;
using RallaRen.Search.Security.Interfaces;
using HtmlAgilityPack;

namespace DorbeRex.Search.Common
{
	/// <summary>
	/// Script host
	/// </summary>
	public class ScriptHost : ScriptBaseHost, IHost
	{
		public String id = "";
		public String subid = "";
		public String folderid = "";
		public String foldersubid = "";
		public DataSet ds = null;
		public Hashtable dsht = null;
		public Hashtable rawSecurityInfo = null;
		/// <summary>
		/// Row index shared by every column reader without a row argument; it must be a valid row
		/// in each table those readers reach.
		/// </summary>
		public int currDSRow = 0;
		public String fileExt = "";
		public string grantedAclHashtableKey = "rawitemaclgranted"; //same string as used in NativeSecurity.RawItemAclGrantedKey, but this assembly can't import that RallaRen.Search.Security.NativeSecurity class because it introduces a circular dependency
		public string deniedAclHashtableKey = "rawitemacldenied"; //same string as used in NativeSecurity.RawItemAclDeniedKey
		public string fullCrawlURL = "";
		/// <summary>
		/// AddFile and AddBlob each start a new entry on this stream with PutNextEntry; nothing in
		/// this class finishes or closes it.
		/// </summary>
		public ZipOutputStream fs; //needs to set from outside - binary access so not on generic scripting interface


		public string GetID()
		{
			return id;
		}

		public string GetSubID()
		{
			return subid;
		}

		public string GetFolderID()
		{
			return folderid;
		}

		public string GetFolderSubID()
		{
			return foldersubid;
		}

		/// <summary>
		/// Linear scan of table `tableIndx`. The row key is trimmed and lower-cased, but
		/// `keycolval` is only lower-cased, so a row key " Title " matches "title". Returns the
		/// `valcol` cell of the first match, or null when no row matches.
		/// </summary>
		public object GetValue(int tableIndx, string keycolname, string keycolval, string valcol)
		{
			for (int h = 0; h <= ds.Tables[tableIndx].Rows.Count - 1; h++)
			{
				if (MyToString(ds.Tables[tableIndx].Rows[h][keycolname]).Trim().ToLower() == keycolval.ToLower())
				{
					return ds.Tables[tableIndx].Rows[h][valcol];
				}
			}
			return null;
		}

		public string GetStringValue(int tableIndx, string keycolname, string keycolval, string valcol)
		{
			Object v = GetValue(tableIndx, keycolname, keycolval, valcol);
			// Null and DBNull both become "". For an array cell only element 0 is returned, so
			// {"a","b"} gives "a" and an empty array gives "".
			if (Convert.IsDBNull(v) || v == null) return "";
			else if (v.GetType().IsArray)
			{
				Array arr = v as Array;
				if (arr != null && arr.Length > 0)
				{
					return MyToString(arr.GetValue(0));
				}
				else return "";
			}
			else return MyToString(v);
		}


		/// <summary>
		/// Tables are searched in order. A missing column yields "" rather than null, which
		/// GetStringValues and CleanupHtmlTags depend on.
		/// </summary>
		public object GetValue(string colname)
		{
			for (int h = 0; h <= ds.Tables.Count - 1; h++)
			{
				if (ds.Tables[h].Columns[colname] != null)
				{
					return ds.Tables[h].Rows[currDSRow][colname];
				}
			}

			return "";
		}

		public object GetValueFromDataset(DataSet dataset, string colname)
		{
			// Same lookup as GetValue(string), but over a caller-supplied dataset; it still uses
			// `currDSRow`.
			if (dataset == null || dataset.Tables.Count == 0) return string.Empty;
			for (int h = 0; h <= dataset.Tables.Count - 1; h++)
			{
				if (dataset.Tables[h].Columns[colname] != null)
				{
					return dataset.Tables[h].Rows[currDSRow][colname];
				}
			}

			return string.Empty;
		}
		public string GetStringValue(string colname)
		{
			// Upper-casing before the replace lets "$spw_id" become "SPW_ID". Any other name
			// reaches the default branch in upper case.
			colname = colname.ToUpper().Replace("$SPW_", "SPW_"); //strip leading $ if already existing
			string res = "";
			switch (colname.ToUpper())
			{
				case "SPW_ID":
					return GetID();
				case "SPW_SUBID":
					return GetSubID();
				case "SPW_EXTENSION":
					return fileExt;
				case "SPW_FOLDERID":
					return folderid;
				case "SPW_FOLDERSUBID":
					return foldersubid;
				case "SPW_SITE":
					return "SITE PATH not available yet";
				case "SPW_CRAWLURL":
					return fullCrawlURL; // current path
				default:
					// Any non-reserved name is read from row `currDSRow` of the first table that
					// has the column. For array columns only element 0 is used. Exceptions are
					// traced and the result becomes "".
					try
					{
						res = ds.Tables[0].TableName;
						for (int h = 0; h <= ds.Tables.Count - 1; h++)
						{
							if (ds.Tables[h].Columns[colname] != null)
							{
								if (ds.Tables[h].Columns[colname].DataType.IsArray)
								{
									Array arr = ds.Tables[h].Rows[currDSRow][colname] as Array;
									if (!Convert.IsDBNull(arr))
									{
										return arr.GetValue(0).ToString();
									}
								}
								else
								{
									return MyToString(ds.Tables[h].Rows[currDSRow][colname]);
								}
							}
						}

						return "";
					}
					catch (Exception Ex)
					{
						this.WriteTrace("Failed to read value for column: " + colname + "; message: " + Ex.Message + ".");
					}

					return "";
			}
		}

		/// <summary>
		/// Flattens every row of one table into trimmed, non-empty strings. For example, rows "a",
		/// {" b ",""} and "" give ["a","b"].
		/// </summary>
		public string[] GetDSStringValues(int tableIndx, string colname)
		{
			var a = new ArrayList();
			for (int h = 0; h <= ds.Tables[tableIndx].Rows.Count - 1; h++)
			{
				object v = ds.Tables[tableIndx].Rows[h][colname];
				if (!Convert.IsDBNull(v) && v != null && v.GetType().IsArray)
				{
					Array arr = v as Array;
					for (int i = 0; i <= arr.Length - 1; i++)
					{
						if (!String.IsNullOrEmpty(MyToString(arr.GetValue(i)).Trim())) a.Add(MyToString(arr.GetValue(i)).Trim());
					}
				}
				else if (!string.IsNullOrEmpty(MyToString(ds.Tables[tableIndx].Rows[h][colname]).Trim())) a.Add(MyToString(ds.Tables[tableIndx].Rows[h][colname]).Trim());
			}
			return (string[])a.ToArray(typeof(string));
		}
		/// <summary>
		/// Keeps raw objects rather than strings. For array columns the emptiness test is made on
		/// the whole cell, so empty elements inside a non-empty array are kept.
		/// </summary>
		public Object[] GetDSValues(int tableIndx, string colname)
		{
			var a = new ArrayList();
			for (int h = 0; h <= ds.Tables[tableIndx].Rows.Count - 1; h++)
			{
				if (ds.Tables[tableIndx].Columns[colname].DataType.IsArray)
				{
					Array arr = ds.Tables[tableIndx].Rows[h][colname] as Array;
					if (arr != null)
					{
						for (int i = 0; i <= arr.Length - 1; i++)
						{
							if (!String.IsNullOrEmpty(MyToString(ds.Tables[tableIndx].Rows[h][colname]).Trim()))
							{
								a.Add(arr.GetValue(i));
							}
						}
					}
				}
				else if (!string.IsNullOrEmpty(MyToString(ds.Tables[tableIndx].Rows[h][colname]).Trim())) a.Add(ds.Tables[tableIndx].Rows[h][colname]);
			}
			return (object[])a.ToArray(typeof(object));
		}
		/// <summary>
		/// Only table 0 is consulted.
		/// </summary>
		public bool IsMulti(string colname)
		{
			if (ds.Tables[0] != null && ds.Tables[0].Columns.Contains(colname.Trim()) && ds.Tables[0].Columns[colname].DataType.IsArray) return true;
			return false;
		}
		/// <summary>
		/// Reads row `currDSRow` of table 0 only. A non-array value is added even when it is
		/// DBNull, so that case always yields exactly one element.
		/// </summary>
		public Object[] GetValues(string colname)
		{
			var a = new ArrayList();
			if (ds.Tables[0].Columns[colname].DataType.IsArray)
			{
				Array arr = ds.Tables[0].Rows[currDSRow][colname] as Array;
				if (arr != null)
				{
					for (int i = 0; i <= arr.Length - 1; i++)
					{
						if (!String.IsNullOrEmpty(MyToString(ds.Tables[0].Rows[currDSRow][colname]).Trim()))
						{
							a.Add(arr.GetValue(i));
						}
					}
				}
			}
			else
			{
				a.Add(ds.Tables[0].Rows[currDSRow][colname]);
			}
			return (object[])a.ToArray(typeof(object));
		}
		/// <summary>
		/// A non-array value is kept only when its string form is non-empty, while every array
		/// element is added unfiltered.
		/// </summary>
		public string[] GetStringValues(string colname)
		{
			Object v = GetValue(colname);
			var a = new ArrayList();
			if (v.GetType().IsArray)
			{
				if (!Convert.IsDBNull(v))
				{
					Array arr = v as Array;
					for (int i = 0; i <= arr.Length - 1; i++)
					{
						a.Add(MyToString(arr.GetValue(i)));
					}
				}

			}
			else
			{
				if (!string.IsNullOrEmpty(MyToString(v))) a.Add(MyToString(v));
			}
			return (string[])a.ToArray(typeof(string));
		}

		/// <summary>
		/// Copies the array stored under `grantedAclHashtableKey` into a new array. The result is
		/// empty when `rawSecurityInfo` or that entry is null, and the cast throws if the entry
		/// holds another type.
		/// </summary>
		public SecurityLevelIdentityInfoCollection[] GetGrantedSecurityInfo()
		{
			var a = new ArrayList();
			if (rawSecurityInfo != null)
			{
				SecurityLevelIdentityInfoCollection[] sc = (SecurityLevelIdentityInfoCollection[])rawSecurityInfo[grantedAclHashtableKey]; //we need to use a string here rather than referencing NativeSecurity.RawItemAclGrantedKey because otherwise we create a circular dependency!
				if (sc != null)
				{
					for (int i = 0; i <= sc.Length - 1; i++)
					{
						if (MyToString(rawSecurityInfo[grantedAclHashtableKey]).Trim() != "") a.Add(sc[i]);
					}
				}
			}
			return (SecurityLevelIdentityInfoCollection[])a.ToArray(typeof(SecurityLevelIdentityInfoCollection));
		}

		/// <summary>
		/// Mirrors GetGrantedSecurityInfo, using `deniedAclHashtableKey`.
		/// </summary>
		public SecurityLevelIdentityInfoCollection[] GetDeniedSecurityInfo()
		{
			var a = new ArrayList();
			if (rawSecurityInfo != null)
			{
				SecurityLevelIdentityInfoCollection[] sc = (SecurityLevelIdentityInfoCollection[])rawSecurityInfo[deniedAclHashtableKey]; //we need to use a string here rather than referencing NativeSecurity.RawItemAclDeniedKey because otherwise we create a circular dependency!
				if (sc != null)
				{
					for (int i = 0; i <= sc.Length - 1; i++)
					{
						if (MyToString(rawSecurityInfo[deniedAclHashtableKey]).Trim() != "") a.Add(sc[i]);
					}
				}
			}
			return (SecurityLevelIdentityInfoCollection[])a.ToArray(typeof(SecurityLevelIdentityInfoCollection));
		}

		public DataSet GetDataSet()
		{
			return ds;
		}

		/// <summary>
		/// The title is lower-cased with the invariant culture before lookup, so `dsht` must be
		/// keyed in lower case. Unknown titles give null.
		/// </summary>
		public DataSet GetSubDataSet(string title)
		{
			if (dsht.Count != 0 && dsht.ContainsKey(title.ToLowerInvariant()))
				return (DataSet)dsht[title.ToLowerInvariant()];
			return null;
		}
		/// <summary>
		/// An empty name falls back to the file name of `fullpath`. The whole file is read into
		/// memory and written as one zip entry dated now. A missing file is traced and gives false.
		/// </summary>
		public bool AddFile(string fullpath, string name)
		{
			if (string.IsNullOrEmpty(MyToString(name)))
			{
				name=System.IO.Path.GetFileName(fullpath);
			}

			// Check the file exists in the filesystem.
			if (File.Exists(fullpath))
			{

				// Use the sharpziplib library to create the entry.
				ZipEntry entry = new ZipEntry(name);
				entry.DateTime = DateTime.Now;

				// Open the file and read it into a byte array.
				FileStream fstream = File.OpenRead(fullpath);
				byte[] data = new byte[fstream.Length];
				fstream.Read(data, 0, data.Length);
				entry.Size = fstream.Length;
				fstream.Close();

				fs.PutNextEntry(entry);
				fs.Write(data, 0, data.Length);

				return true;
			}
			else WriteTrace("File Not Found:" + fullpath);
			return false;
		}
		/// <summary>
		/// Writes `data` as one zip entry named `name` and always returns true.
		/// </summary>
		public bool AddBlob(byte[] data, string name)
		{
			// Use the sharpziplib library to create the entry.
			ZipEntry entry = new ZipEntry(name);
			entry.DateTime = DateTime.Now;
			entry.Size = data.Length;

			fs.PutNextEntry(entry);
			fs.Write(data, 0, data.Length);
			return true;
		}

		public String GetFileExtension()
		{
			return fileExt;
		}

		/// <summary>
		/// The extension keeps its leading dot, so "c:\a\b.pdf" gives ".pdf" while "readme" gives
		/// `defaultext`.
		/// </summary>
		public String GetExtensionFromPath(String fpath, String defaultext)
		{
			string ext=System.IO.Path.GetExtension(fpath);
			if (string.IsNullOrEmpty(ext)) return defaultext;
			return ext;
		}
		/// <summary>
		/// The stored value is what GetFileExtension and the SPW_EXTENSION column return.
		/// </summary>
		public bool SetFileExtension(String ext)
		{
			fileExt = ext;
			return true;
		}

		/// <summary>
		/// Parses the column value as HTML and joins the text of childless nodes with single
		/// spaces. For example, "&lt;p&gt;Hi &lt;b&gt;there&lt;/b&gt;&lt;/p&gt;" yields "Hi " and
		/// "there", joined as "Hi  there". A missing column arrives as "" rather than null.
		/// </summary>
		public string CleanupHtmlTags(string columnName)
		{
			object target = GetValue(columnName);
			if (target == null) return null;

			var stringTarget = target.ToString();
			var doc = new HtmlDocument();
			doc.LoadHtml(stringTarget);

			return string.Join(" ", doc.DocumentNode.Descendants().Where(n => !n.HasChildNodes && !string.IsNullOrWhiteSpace(n.InnerText)).Select(n => n.InnerText));
		}
	}
}

/*
 * Holds search configuration: script, error-page, real-time, application and hybrid settings, plus
 * a table of database connection descriptors keyed by integer index. CacheDB creates a descriptor
 * the first time an index is asked for, and GetConnection builds on it to open a SqlConnection.
 * Static and instance helpers load an embedded SQL script template for a content ID and query
 * sys.objects for a per-content items table.
 */
using System;
using System.Text;
using System.Collections;
using Microsoft.Data.SqlClient;
using System.IO;
using System.Reflection;

using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;
using System.Data;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// Config setting database descriptor.
    /// </summary>
	public class ConfigSettings : IConfigSettings
	{
        public const string CONFIG_LIST = "config" ;

        public ConfigurationItem ActiveConfig ;

        public const string SETTING_SCRIPT = "ExtraScripting" ;
        public const string DOWNLOAD_ERRORPAGE = "DownLoadErrorPage" ;
        public const string REALTIME_FLAG = "RealTimeFlag";
        public const string SETTING_APPLICATION = "ServiceApplication";
        public const string IS_HYBRID = "IsHybrid";

        public const string AUTHENTICATIONTYPE_IMPERSONATE = "Impersonate";
        public const string AUTHENTICATIONTYPE_SERVICE = "Service";

        #region Version Constants

        /// <summary>
        /// The public version constants. Should be changed for version releases.
        /// </summary>
        public const int CurrentMajorVersion = 11;
        public const int CurrentMinorVersion = 0;
        #endregion

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ConfigSettings));

        /// <summary>
        /// Keys are boxed int indexes and values are DatabaseConnectionItem instances, added on
        /// demand by CacheDB.
        /// </summary>
        private Hashtable m_cacheDBs = new Hashtable();
        private string m_script = "";
        private string m_downloaderrorpage = "";
        private bool m_realTimeTrimmer;
        private string m_application = "";
        private bool _isHybridEnabled;

		public string ExtraScript
		{
			get
			{
				return m_script ;
			}
			set
			{
				m_script = value ;
			}
		}

        public Hashtable cacheDBs
        {
            get
            {
                return m_cacheDBs ;
            }
        }

		public string DownLoadErrorPage
		{
			get
			{
				return m_downloaderrorpage ;
			}
			set
			{
				m_downloaderrorpage = value ;
			}
		}

        public bool RealTimeTrimmer
        {
            get
            {
                return m_realTimeTrimmer;
            }
            set
            {
                m_realTimeTrimmer = value;
            }
        }

        public string SearchApplication
        {
            get
            {
                return m_application;
            }
            set
            {
                m_application = value;
            }
        }

        public bool IsHybrid
        {
            get
            {
                return _isHybridEnabled;
            }
            set
            {
                _isHybridEnabled = value;
            }
        }

        /// <summary>
        /// A SearchApplication of "-1", null or empty counts as generic; any other value means a
        /// specific application is set.
        /// </summary>
        public bool IsGeneric()
        {
            if (SearchApplication == "-1" | string.IsNullOrEmpty(SearchApplication))
                return true;
            else return false;
        }

        /// <summary>
        /// Repeated calls with the same index return the same instance, so changes made to it are
        /// kept; e.g. index 3 first stores a new empty item under 3 and later calls get that item
        /// back.
        /// </summary>
        public DatabaseConnectionItem CacheDB(int indx)
        {
            // If we don't yet support a connection for the group, then
            // create it for the hash table.
            if (! m_cacheDBs.ContainsKey(indx))
                m_cacheDBs[indx] = new DatabaseConnectionItem() ;
            
            return (DatabaseConnectionItem) m_cacheDBs[indx] ;
        }

        /// <summary>
        /// Because CacheDB fills gaps, an index never configured still yields a descriptor, just an
        /// empty one; opening it is left to CacheDbConnectionHelper.
        /// </summary>
        public SqlConnection GetConnection(int indx)
        {
            DatabaseConnectionItem cnItem = CacheDB(indx);
            return CacheDbConnectionHelper.OpenConnection(cnItem);
        }

        /// <summary>
        /// The index is whatever remains after removing baseVal; e.g. val "config2" with baseVal
        /// "config" gives "2", so 2, and val equal to baseVal gives 0. A non-numeric remainder
        /// makes int.Parse throw FormatException.
        /// </summary>
        private int ExtractIndx(string val, string baseVal)
        {
            if (val == baseVal)
                return 0 ;
            else
                return int.Parse(val.Replace(baseVal, "") ) ;
        }

        #region static methods and variables
        /// <summary>
        /// When the embedded resource is not found the result is an empty string; otherwise the
        /// whole resource is decoded as UTF-8 and each CONTENTID token is replaced, e.g. contentID
        /// 42 puts "42" in every such place.
        /// </summary>
        public static string GetItemScriptSource(int contentID)
        {
            string sql = "";
            Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("DorbeRex.Search.Common.dbscriptitem.txt");
            if (st == null)
                return sql.Replace("CONTENTID", contentID.ToString());
            // The buffer is sized to the full stream length so the script is read in one Read
            // call.
            byte[] res = new byte[Convert.ToInt32(st.Length)];
            st.Read(res, 0, Convert.ToInt32(st.Length));
            sql += Encoding.UTF8.GetString(res);
            st.Close();
            return sql.Replace("CONTENTID", contentID.ToString());
        }

        public bool CheckItemDBExists(SqlConnection conn, int contentID)
        {
            // Looks for a user table (type U) named dbo.items_<contentID>, e.g. dbo.items_7 for 7;
            // the result is true when the query returns at least one row.
            string sql = "SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[items_" + contentID.ToString() + "]') AND type in (N'U')";
            SqlCommand cmd1 = new SqlCommand(sql, conn);
            SqlDataReader rdr = cmd1.ExecuteReader();
            bool ret = rdr.Read();
            rdr.Close();
            return ret;
        }

        /// <summary>
        /// Runs the same existence query as CheckItemDBExists and returns its result.
        /// </summary>
        public bool CreateItemDB(SqlConnection conn, int contentID)
        {
            string sql1 = "SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[items_" + contentID.ToString() + "]') AND type in (N'U')";
            SqlCommand cmd1 = new SqlCommand(sql1, conn);
            SqlDataReader rdr = cmd1.ExecuteReader();
            bool ret = rdr.Read();
            rdr.Close();
            return ret;
        }

        #endregion
}
}

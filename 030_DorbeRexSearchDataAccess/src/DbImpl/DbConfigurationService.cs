/*
 * Loads and stores site-wide settings kept as name/value rows in the ConfigurationSettings table,
 * where each row holds its value in one of several typed columns (TextValue, BoolValue,
 * DateTimeValue, IntValue, DoubleValue). Get opens a connection and reads every row, and a switch
 * on each row's Name copies the matching typed column into one ConfigurationItem. Save writes the
 * item back one setting at a time inside a single transaction, and each write is an UPDATE that
 * falls back to an INSERT when no row has that name. Two narrower readers fetch a single setting
 * by name without building the whole item.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    public class DbConfigurationService : IConfigurationService
    {
        /// <summary>
        /// Each public method opens a new connection from this string, and no connection is kept
        /// between calls.
        /// </summary>
        private readonly string _connectionString;

        public DbConfigurationService(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Protected entry point for filling a ConfigurationItem from an open reader; it forwards
        /// to the static implementation, so the whole row loop runs inside this call.
        /// </summary>
        protected void UpdateDataObjectFromDatabaseItem(ConfigurationItem dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            UpdateDataObjectFromDatabaseItemImpl(dataObject, dbItem, dataReaderColumns);
        }

        /// <summary>
        /// Reads the reader to its end. Each row is one setting, and the switch on its Name picks
        /// both the property that receives it and the typed column the value is read from. Names
        /// not listed are skipped, and if two rows share a Name the later row overwrites the
        /// earlier value. These Name strings must match the ones Save writes exactly, including the
        /// lower-case r in LastrestoreJob, or a saved setting is never read back.
        /// </summary>
        private static void UpdateDataObjectFromDatabaseItemImpl(ConfigurationItem dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            while (dbItem.Read())
            {
                switch (dbItem["Name"].ToString())
                {
                    case "BasePropertyPrefix":
                        // Direct casts such as this one throw InvalidCastException when the column
                        // holds a database NULL, because the reader returns DBNull.Value rather
                        // than null. The cases below that use Convert.ToString instead give an
                        // empty string for NULL.
                        dataObject.BasePropertyPrefix = (string)dbItem["TextValue"];
                        break;
                    case "IconPath":
                        dataObject.IconPath = (string)dbItem["TextValue"];
                        break;
                    case "MetaCode":
                        dataObject.MetaCode = (string) dbItem["TextValue"];
                        break;
                    case "HelpFilePath":
                        dataObject.HelpFilePath = (string)dbItem["TextValue"];
                        break;
                    case "SitePath":
                        dataObject.SitePath = (string) dbItem["TextValue"];
                        break;
                    case "TemplateService":
                        dataObject.TemplateService = (string)dbItem["TextValue"];
                        break;
                    case "PercentComplete":
                        dataObject.RestoreProgress = Convert.ToDouble(dbItem["DoubleValue"]);
                        break;
                    case "IsSiteHealthWarningAccepted":
                        dataObject.IsSiteHealthWarningAccepted = (bool) dbItem["BoolValue"];
                        break;
                    case "SiteStatus":
                        // Save stores the enum's ToString name, so EnumHelper.Parse turns that
                        // name back into the member.
                        dataObject.SiteStatus = dbItem["TextValue"] != null ? EnumHelper.Parse<SiteStatus>((string) dbItem["TextValue"]) : SiteStatus.Initializing;
                        break;
                    case "SiteHealthStatus":
                        dataObject.SiteHealthStatus = dbItem["TextValue"] != null ? EnumHelper.Parse<SiteHealthStatus>((string) dbItem["TextValue"]) : SiteHealthStatus.NotVerified;
                        break;
                    case "LastJobServer":
                        Guid g;
                        // The server id is kept as text. If the text is not a valid Guid, TryParse
                        // fails and LastJobServerId keeps its previous value, so no exception is
                        // thrown.
                        if (dbItem["TextValue"] != null && Guid.TryParse(dbItem["TextValue"].ToString(), out g))
                        {
                            dataObject.LastJobServerId = g;
                        }
                        break;
                    case "LastrestoreJob":
                        dataObject.LastRestoreJobId = (int)dbItem["IntValue"];
                        break;
                    case "AllowEvents":
                        dataObject.AllowEvents = (bool)dbItem["BoolValue"];
                        break;
                    case "CommonScriptLibrary":
                        dataObject.CommonScriptLibrary = Convert.ToString(dbItem["TextValue"]);
                        break;
                    case "CustomErrorPage":
                        dataObject.CustomErrorPage =  Convert.ToString(dbItem["TextValue"]);
                        break;
                    case "SmartHubAddress":
                        dataObject.SmartHubAddress = Convert.ToString(dbItem["TextValue"]);
                        break;
                    case "SmartHubAuth":
                        dataObject.SmartHubAuth = Convert.ToString(dbItem["TextValue"]);
                        break;
                    case "SmtpServerAddress":
                        dataObject.SmtpServerAddress = Convert.ToString(dbItem["TextValue"]);
                        break;
                    case "SmtpEmailAddress":
                        dataObject.SmtpEmailAddress = Convert.ToString(dbItem["TextValue"]);
                        break;
                    case "SmtpEmailPassword":
                        dataObject.SmtpEmailPassword = Convert.ToString(dbItem["TextValue"]);
                        break;
                    case "SmtpSecuredConnection":
                        dataObject.SmtpSecuredConnection = (bool)dbItem["BoolValue"];
                        break;
                    case "DefaultAlertRecipients":
                        dataObject.DefaultAlertRecipients = Convert.ToString(dbItem["TextValue"]);
                        break;
                    case "AdminSitePublicUrl":
                        dataObject.AdminSitePublicUrl = Convert.ToString(dbItem["TextValue"]);
                        break;
                    case "AlertLevel":
                        dataObject.AlertLevel = dbItem["TextValue"] == null ? AlertLevel.Error : EnumHelper.Parse<AlertLevel>((string) dbItem["TextValue"]);
                        break;
                    case "TargetDirectoryType":
                        // Requires dataObject.TargetDirectory to be non-null; these cases set its
                        // members and never replace the object itself.
                        dataObject.TargetDirectory.Type = Convert.ToString(dbItem["TextValue"]);
                        break;
                    case "TargetDirectoryContentOwner":
                        dataObject.TargetDirectory.ContentOwner = Convert.ToString(dbItem["TextValue"]);
                        break;
                    case "TargetDirectoryLogin":
                        dataObject.TargetDirectory.Login = Convert.ToString(dbItem["TextValue"]);
                        break;
                    case "TargetDirectoryPassword":
                        dataObject.TargetDirectory.Password = Convert.ToString(dbItem["TextValue"]);
                        break;
                    case "TargetDirectorySettings":
                        // The settings dictionary is stored as JSON text, in the same form Save
                        // produces with JsonConvert.SerializeObject, so the two sides must stay in
                        // step.
                        dataObject.TargetDirectory.AdditionalSettings = JsonConvert.DeserializeObject<Dictionary<string, string>>(Convert.ToString(dbItem["TextValue"]));
                        break;
                    case "LoadBalancedUrl":
                        var loadBalancedUrl = dbItem["TextValue"];
                        // Unlike most text cases, this one compares with DBNull.Value, so a NULL
                        // row leaves LoadBalancedUrl at its prior value instead of failing on the
                        // cast.
                        if (loadBalancedUrl != DBNull.Value)
                            dataObject.LoadBalancedUrl = (string)loadBalancedUrl;
                        break;
                    case "EnableAuditLogging":
                        dataObject.EnableAuditLogging = (bool)dbItem["BoolValue"];
                        break;
                    case "AuditCacheDatabaseConnectionId":
                        dataObject.AuditCacheDatabaseConnectionId = (int)dbItem["IntValue"];
                        break;
                }
            }
        }

        /// <summary>
        /// Builds a new ConfigurationItem and fills it from all ConfigurationSettings rows.
        /// Properties with no matching row keep whatever value the new item started with. The
        /// connection is disposed at the end of the using block, after the reader has been read to
        /// its end.
        /// </summary>
        public ConfigurationItem Get()
        {
            var dataObject = new ConfigurationItem();
            using (var dbConn = new SqlConnection())
            {
                dbConn.ConnectionString = _connectionString;
                dbConn.OpenWithRetry();
                var dbCommand = new SqlCommand
                {
                    CommandText = DbQueryStringProvider.GetGetQuery("ConfigurationSettings"),
                    CommandType = CommandType.Text,
                    Connection = dbConn
                };
                var dbItem = dbCommand.ExecuteReader();
                var dataReaderColumns = DBUtilities.GetDataReaderColumns(dbItem);
                UpdateDataObjectFromDatabaseItem(dataObject, dbItem, dataReaderColumns);
            }
            return dataObject;
        }

        /// <summary>
        /// Writes one setting as update-then-insert: the UPDATE runs first, and an INSERT with the
        /// same parameters is issued only when the UPDATE matches no row. The type argument picks
        /// the single value column that receives value, and every other value column is set to
        /// NULL, so changing a setting's type clears its old value. Example: ("AllowEvents",
        /// typeof(bool), true) sets BoolValue to 1 and TextValue, DateTimeValue, IntValue and
        /// DoubleValue to NULL. The caller owns cmd, which already carries the connection and
        /// transaction.
        /// </summary>
        private void UpdateOrInsertSetting(string name, SqlCommand cmd, Type type, object value)
        {
            cmd.CommandText = "UPDATE ConfigurationSettings SET TextValue = @textval, BoolValue = @boolval, DateTimeValue = @dateval, IntValue = @intval, DoubleValue = @doubleval WHERE Name = @name";
            // Save reuses the same command for every setting, so the previous call's parameters
            // must be removed first, or the same names would be declared twice.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@name", SqlDbType.VarChar).Value = name;
            // Size -1 maps to NVARCHAR(MAX). A null string is sent as DBNull.Value because a
            // parameter whose Value is null counts as not supplied.
            cmd.Parameters.Add("@textval", SqlDbType.NVarChar, -1).Value = type == typeof(string) && value != null ? value : DBNull.Value;
            cmd.Parameters.Add("@boolval", SqlDbType.Bit).Value = type == typeof(bool) ? value : DBNull.Value;
            cmd.Parameters.Add("@dateval", SqlDbType.DateTime).Value = type == typeof(DateTime) ? value : DBNull.Value;
            cmd.Parameters.Add("@intval", SqlDbType.Int).Value = type == typeof(int) ? value : DBNull.Value;
            cmd.Parameters.Add("@doubleval", SqlDbType.Real).Value = type == typeof(double) ? value : DBNull.Value;

            var rowsAffected = cmd.ExecuteNonQuery();
            // Zero rows means no setting with this name exists yet. The parameters set above stay
            // on the command, so only the command text changes for the INSERT.
            if (rowsAffected == 0)
            {
                cmd.CommandText = "INSERT INTO ConfigurationSettings (Name, TextValue, BoolValue, DateTimeValue, IntValue, DoubleValue) VALUES (@name, @textval, @boolval, @dateval, @intval, @doubleval)";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes every setting of item in one transaction. If any UpdateOrInsertSetting call
        /// throws, Commit is never reached, and disposing the transaction rolls back all writes
        /// made so far. The six strings from BasePropertyPrefix to TemplateService are written only
        /// when non-null, so a null there keeps the stored value. The later string settings are
        /// always written, and a null among them becomes a NULL TextValue.
        /// </summary>
        public void Save(ConfigurationItem item)
        {
            using (var dbConn = new SqlConnection())
            {
                dbConn.ConnectionString = _connectionString;
                dbConn.OpenWithRetry();

                using (var dbTransaction = dbConn.BeginTransaction())
                {
                    var dbCommand = new SqlCommand
                    {
                        CommandType = CommandType.Text,
                        Connection = dbConn,
                        Transaction = dbTransaction
                    };
                    UpdateOrInsertSetting("AllowEvents", dbCommand, typeof(bool), item.AllowEvents);

                    if (item.BasePropertyPrefix != null)
                    {
                        UpdateOrInsertSetting("BasePropertyPrefix", dbCommand, typeof(string), item.BasePropertyPrefix);
                    }

                    if (item.HelpFilePath != null)
                    {
                        UpdateOrInsertSetting("HelpFilePath", dbCommand, typeof(string), item.HelpFilePath);
                    }

                    if (item.IconPath != null)
                    {
                        UpdateOrInsertSetting("IconPath", dbCommand, typeof(string), item.IconPath);
                    }

                    if (item.MetaCode != null)
                    {
                        UpdateOrInsertSetting("MetaCode", dbCommand, typeof(string), item.MetaCode);
                    }

                    if (item.SitePath != null)
                    {
                        UpdateOrInsertSetting("SitePath", dbCommand, typeof(string), item.SitePath);
                    }

                    if (item.TemplateService != null)
                    {
                        UpdateOrInsertSetting("TemplateService", dbCommand, typeof(string), item.TemplateService);
                    }

                    UpdateOrInsertSetting("IsSiteHealthWarningAccepted", dbCommand, typeof(bool), item.IsSiteHealthWarningAccepted);

                    if (item.LastJobServerId != null)
                    {
                        // The Guid is saved as text, which the LastJobServer case of the reader
                        // parses back with Guid.TryParse.
                        UpdateOrInsertSetting("LastJobServer", dbCommand, typeof(string), item.LastJobServerId.ToString());
                    }

                    UpdateOrInsertSetting("LastrestoreJob", dbCommand, typeof(int), item.LastRestoreJobId);
                    UpdateOrInsertSetting("PercentComplete", dbCommand, typeof(double), item.RestoreProgress);
                    // Enum settings are stored as member names via ToString and parsed back by
                    // name on read, so renaming an enum member stops earlier rows from parsing.
                    UpdateOrInsertSetting("SiteHealthStatus", dbCommand, typeof(string), item.SiteHealthStatus.ToString());
                    UpdateOrInsertSetting("SiteStatus", dbCommand, typeof(string), item.SiteStatus.ToString());
                    UpdateOrInsertSetting("CommonScriptLibrary", dbCommand, typeof(string), item.CommonScriptLibrary);
                    UpdateOrInsertSetting("CustomErrorPage", dbCommand, typeof(string), item.CustomErrorPage);
                    UpdateOrInsertSetting("SmartHubAddress", dbCommand, typeof(string), item.SmartHubAddress);
                    UpdateOrInsertSetting("SmartHubAuth", dbCommand, typeof(string), item.SmartHubAuth);
                    UpdateOrInsertSetting("SmtpServerAddress", dbCommand, typeof(string), item.SmtpServerAddress);
                    UpdateOrInsertSetting("SmtpEmailAddress", dbCommand, typeof(string), item.SmtpEmailAddress);
                    UpdateOrInsertSetting("SmtpEmailPassword", dbCommand, typeof(string), item.SmtpEmailPassword);
                    UpdateOrInsertSetting("SmtpSecuredConnection", dbCommand, typeof(bool), item.SmtpSecuredConnection);
                    UpdateOrInsertSetting("AdminSitePublicUrl", dbCommand, typeof(string), item.AdminSitePublicUrl);
                    UpdateOrInsertSetting("AlertLevel", dbCommand, typeof(string), item.AlertLevel.ToString());
                    UpdateOrInsertSetting("DefaultAlertRecipients", dbCommand, typeof(string), item.DefaultAlertRecipients);
                    // TargetDirectory must be non-null here, and calling ToString on Type also
                    // requires Type to be non-null.
                    UpdateOrInsertSetting("TargetDirectoryType", dbCommand, typeof(string), item.TargetDirectory.Type.ToString());
                    UpdateOrInsertSetting("TargetDirectoryContentOwner", dbCommand, typeof(string), item.TargetDirectory.ContentOwner);
                    // Stored as JSON text, which the reader deserializes back into a string
                    // dictionary.
                    UpdateOrInsertSetting("TargetDirectorySettings", dbCommand, typeof(string), JsonConvert.SerializeObject(item.TargetDirectory.AdditionalSettings));
                    UpdateOrInsertSetting("TargetDirectoryLogin", dbCommand, typeof(string), item.TargetDirectory.Login);
                    UpdateOrInsertSetting("TargetDirectoryPassword", dbCommand, typeof(string), item.TargetDirectory.Password);
                    UpdateOrInsertSetting("LoadBalancedUrl", dbCommand, typeof(string), item.LoadBalancedUrl);
                    UpdateOrInsertSetting("EnableAuditLogging", dbCommand, typeof(bool), item.EnableAuditLogging);
                    UpdateOrInsertSetting("AuditCacheDatabaseConnectionId", dbCommand, typeof(int), item.AuditCacheDatabaseConnectionId);
                    

                    // Other connections see none of the writes until this commit.
                    dbTransaction.Commit();
                }
            }
        }

        /// <summary>
        /// Reads only the LoadBalancedUrl row. ExecuteScalar yields null when no row matches and
        /// DBNull.Value when the row's TextValue is NULL. Both cases return null: a null result
        /// passes the comparison and casts to a null string, and DBNull.Value is caught by the
        /// comparison.
        /// </summary>
        public string GetLoadBalancedUrl()
        {
            using (var dbConn = new SqlConnection(_connectionString))
            {
                dbConn.OpenWithRetry();

                using (var dbCommand = new SqlCommand { 
                    Connection = dbConn, 
                    CommandText = "SELECT TextValue FROM ConfigurationSettings WHERE Name = 'LoadBalancedUrl'" 
                })
                {
                    var result = dbCommand.ExecuteScalar();
                    return result != DBNull.Value ? (string)result : null;
                }
            }
        }

        /// <summary>
        /// Reads the QuartzServiceClientSecret text, drops its first two characters and converts
        /// the rest from hex, two digits per byte. Example: a value of "ab0A1F" leaves "0A1F";
        /// indexes 0 and 2 select "0A" and "1F", which give the bytes 10 and 31. The row must exist
        /// with non-NULL text of at least two characters followed by an even number of hex digits;
        /// otherwise the cast, Substring or Convert.ToByte throws.
        /// </summary>
        public byte[] GetQuartzServiceClientSecret()
        {
            using (var dbConn = new SqlConnection(_connectionString))
            {
                dbConn.OpenWithRetry();

                using (var dbCommand = new SqlCommand
                {
                    Connection = dbConn,
                    CommandText = "SELECT TextValue FROM ConfigurationSettings WHERE Name = 'QuartzServiceClientSecret'"
                })
                {
                    var hexString = ((string)dbCommand.ExecuteScalar()).Substring(2);
                    // Only even start indexes are kept, so each Substring(x, 2) takes one
                    // non-overlapping pair of hex digits.
                    return Enumerable.Range(0, hexString.Length)
                    .Where(x => x % 2 == 0)
                    .Select(x => Convert.ToByte(hexString.Substring(x, 2), 16))
                    .ToArray();
                }
            }
        }

        /// <summary>
        /// Names of the settings as stored in the Name column. The reader's switch and the calls in
        /// Save spell the same names as literals, so changing a name here alone affects neither
        /// path.
        /// </summary>
        private class DbConfigurationPropertyNames
        {
            public const string ColumnSitePath = "SitePath";
            public const string ColumnIconPath = "IconPath";
            public const string ColumnHelpFilePath = "HelpFilePath";
            public const string ColumnBasePropertyPrefix = "BasePropertyPrefix";
            public const string ColumnTemplateService = "TemplateService";
            public const string ColumnMetaCode = "MetaCode";
            public const string SiteHealthStatusColumnName = "SiteHealthStatus";
            public const string IsSiteHealthWarningAcceptedColumnName = "IsSiteHealthWarningAccepted";
            public const string SitePercentCompleteColumnName = "PercentComplete";
            public const string SiteStatusColumnName = "SiteStatus";
            public const string AllowEventsColumnName = "AllowEvents";
            public const string LastRestoreJobColumnName = "LastrestoreJob";
            public const string LastJobServerIdColumnName = "LastJobServer";
            public const string CommonScriptLibrary = "CommonScriptLibrary";
            public const string CustomErrorPage = "CustomErrorPage";
            public const string SmartHubAddress = "SmartHubAddress";
            public const string SmartHubAuth = "SmartHubAuth";
            public const string SmtpServerAddress = "SmtpServerAddress";
            public const string SmtpEmailAddress = "SmtpEmailAddress";
            public const string SmtpEmailPassword = "SmtpEmailPassword";
            public const string SmtpSecuredConnection = "SmtpSecuredConnection";
            public const string AdminSitePublicUrl = "AdminSitePublicUrl";
            public const string AlertLevel = "AlertLevel";
            public const string DefaultAlertRecipients = "DefaultAlertRecipients";
            public const string TargetDirectoryType = "TargetDirectoryType";
            public const string TargetDirectoryContentOwner = "TargetDirectoryContentOwner";
            public const string TargetDirectoryLogin = "TargetDirectoryLogin";
            public const string TargetDirectoryPassword = "TargetDirectoryPassword";
            public const string TargetDirectorySettings = "TargetDirectorySettings";
            public const string LoadBalancedUrl = "LoadBalancedUrl";
            public const string AuditCacheDatabaseConnectionId = "AuditCacheDatabaseConnectionId";
            public const string EnableAuditLogging = "EnableAuditLogging";
        }
    }
}

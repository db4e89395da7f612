/*
 * Holds the settings for one SQL Server connection and turns them into a SqlClient connection
 * string. In Basic mode the string is built from the stored server and database names. In Advanced
 * mode the user's own AdvancedConnectionString is parsed, and the name and encryption properties
 * are read back from it. ConnectionString then adds a command timeout where needed and applies
 * authentication last. GetAuthenticationTypeFromConnectionStringForADD picks a method, preferring
 * an Active Directory keyword already in the string. SetAuthenticationType then calls one helper
 * per method, which sets or strips credential keys on the builder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.Data.SqlClient;
using System.Linq;

namespace DorbeRex.Search.DataAccess
{
    public class DatabaseConnectionItem : ItemBase
    {
        /// <summary>
        /// Backing values for ServerName and DatabaseName. The setters store them in either mode,
        /// but the getters return them only in Basic mode.
        /// </summary>
        string _serverName;
        string _databaseName;
        /// <summary>
        /// Key text searched for in the raw advanced string to see whether the user already set a
        /// timeout. The match is case-sensitive, so only this exact spelling keeps the user's
        /// value.
        /// </summary>
        private const string COMMAND_TIMEOUT = "Command Timeout";
        public DatabaseConnectionItem()
        {          
            // Defaults give a new item Basic mode and Service authentication. The empty strings
            // keep the getters and the Contains call in ConnectionString from meeting null on a
            // fresh item.
            DatabaseConnectionMode = DatabaseConnectionMode.Basic;
            DatabaseAuthenticationType = DatabaseAuthenticationType.Service;

            UserId = "";
            Password = "";

            ServerName = "";
            DatabaseName = "";

            AdvancedConnectionString = "";
        }

        public string Title
        {
            get
            {
                // Example: database Sales on sql01 gives "Sales at sql01"; with Impersonate and
                // UserId svc it becomes "Sales at sql01 (as svc)". Both parts come from the
                // Display properties, so in Advanced mode the title shows what the advanced string
                // holds.
                var t = DisplayDatabaseName + " at " + DisplayServerName;
                if (DatabaseAuthenticationType == DatabaseAuthenticationType.Impersonate)
                    t = t + " (as " + UserId + ")";
                return t;
            }
        }

        public string DisplayServerName
        {
            get
            {
                var serverName = ServerName;

                // Advanced mode ignores the stored name and reads Data Source from
                // AdvancedConnectionString, which is parsed anew on every get. A malformed string
                // makes SqlConnectionStringBuilder throw here.
                if (DatabaseConnectionMode == DatabaseConnectionMode.Advanced)
                {
                    var csBuilder = new SqlConnectionStringBuilder(AdvancedConnectionString);
                    serverName = csBuilder.DataSource;
                }

                return serverName;
            }
        }

        public string DisplayDatabaseName
        {
            get
            {
                var databaseName = DatabaseName;

                // Same approach as DisplayServerName, but it reads Initial Catalog.
                if (DatabaseConnectionMode == DatabaseConnectionMode.Advanced)
                {
                    var csBuilder = new SqlConnectionStringBuilder(AdvancedConnectionString);
                    databaseName = csBuilder.InitialCatalog;
                }

                return databaseName;
            }
        }

        public bool Encryption
        {
            get
            {
                // Basic mode reports encryption as on without looking at any built string.
                // Advanced mode reports the Encrypt value parsed from the advanced string.
                var result = true;
                if (DatabaseConnectionMode == DatabaseConnectionMode.Advanced)
                {
                    var csBuilder = new SqlConnectionStringBuilder(AdvancedConnectionString);
                    result = (bool)csBuilder.Encrypt;
                }
                return result;                
            }
        }

        public string ConnectionString
        {
            get
            {
                SqlConnectionStringBuilder csBuilder;
                // Basic mode starts from an empty builder, so the only keys are server, database
                // and the timeout from DbHelper.GetCommandTimeout until authentication keys are
                // added below.
                if (DatabaseConnectionMode == DatabaseConnectionMode.Basic)
                {
                    csBuilder = new SqlConnectionStringBuilder()
                    {
                        DataSource = ServerName,
                        InitialCatalog = DatabaseName,
                        CommandTimeout = DbImpl.DbHelper.GetCommandTimeout()
                    };
                }
                else
                {
                    csBuilder = new SqlConnectionStringBuilder(AdvancedConnectionString);
                    // The user's own timeout wins. A string ending in ";Command Timeout=120" keeps
                    // 120, while a string without the key gets the DbHelper value.
                    if (!AdvancedConnectionString.Contains(COMMAND_TIMEOUT))
                        csBuilder.CommandTimeout = DbImpl.DbHelper.GetCommandTimeout();
                }

                // Authentication is applied after the mode branch, so its keyword check sees the
                // finished builder, including any Authentication setting from an advanced string.
                SetAuthenticationType(csBuilder);

                // The builder writes keys in its own normalized form, not in the user's original
                // text.
                return csBuilder.ToString();

            }
        }

        public string AdvancedConnectionString { get; set; }

        /// <summary>
        /// In Advanced mode the getter returns the parsed Data Source rather than the value last
        /// set, so a set value only shows again after switching back to Basic.
        /// </summary>
        public string ServerName
        {
            get
            {
                if (DatabaseConnectionMode == DatabaseConnectionMode.Basic)
                    return _serverName;
                else
                    return new SqlConnectionStringBuilder(AdvancedConnectionString).DataSource;
            }

            set { _serverName = value; }
        }

        /// <summary>
        /// Works the same way as ServerName, using Initial Catalog in Advanced mode.
        /// </summary>
        public string DatabaseName
        {
            get
            {
                if (DatabaseConnectionMode == DatabaseConnectionMode.Basic)
                    return _databaseName;
                else
                    return new SqlConnectionStringBuilder(AdvancedConnectionString).InitialCatalog;
            }

            set { _databaseName = value; }
        }

        public DatabaseAuthenticationType DatabaseAuthenticationType { get; set; }
        public DatabaseConnectionMode DatabaseConnectionMode { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
        public bool IsLatestVersion { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public string UsedBy { get; set; }
        public DatabaseConnectionType Type { get; set; }
        public int Version { get; set; }

        /// <summary>
        /// Dispatches on the method chosen from the string or property. Service turns on Integrated
        /// Security, and the password and service principal methods copy UserId and Password onto
        /// the builder. The integrated, managed identity and MSI methods set Authentication and
        /// strip credential keys. Any other value, such as Impersonate, only copies UserId and
        /// Password and leaves Authentication as it was.
        /// </summary>
        private void SetAuthenticationType(SqlConnectionStringBuilder builder)
        {
            var authType = GetAuthenticationTypeFromConnectionStringForADD(builder);
            switch (authType)
            {
                case DatabaseAuthenticationType.Service:
                    // Only this key is set; in this case keys carried over from an advanced string
                    // are not removed.
                    builder.IntegratedSecurity = true;
                    break;
                case DatabaseAuthenticationType.ActiveDirectoryIntegrated:
                    SetActiveDirectoryIntegrated(builder);
                    break;
                case DatabaseAuthenticationType.ActiveDirectoryServicePrincipal:
                    SetActiveDirectoryServicePrincipal(builder);
                    break;
                case DatabaseAuthenticationType.ActiveDirectoryManagedIdentity:
                    SetActiveDirectoryManagedIdentity(builder);
                    break;
                case DatabaseAuthenticationType.ActiveDirectoryMSI:
                    SetActiveDirectoryMSI(builder);
                    break;
                case DatabaseAuthenticationType.ActiveDirectoryPassword:
                    SetActiveDirectoryPassword(builder);
                    break;
                default:
                    SetDefaultAuthentication(builder);
                    break;
            }
        }

        /// <summary>
        /// Removes Integrated Security, User Id and Password, so the Authentication keyword alone
        /// selects how the connection signs in. The managed identity and MSI helpers repeat the
        /// same removal.
        /// </summary>
        private void SetActiveDirectoryIntegrated(SqlConnectionStringBuilder builder)
        {
            builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryIntegrated;
            builder.Remove("Integrated Security");
            builder.Remove("User Id");
            builder.Remove("Password");
        }

        /// <summary>
        /// The stored UserId and Password overwrite whatever the advanced string held, so these
        /// properties are the credentials sent.
        /// </summary>
        private void SetActiveDirectoryServicePrincipal(SqlConnectionStringBuilder builder)
        {
            builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryServicePrincipal;
            builder.UserID = UserId;
            builder.Password = Password;
        }

        private void SetActiveDirectoryManagedIdentity(SqlConnectionStringBuilder builder)
        {
            builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryManagedIdentity;
            builder.Remove("Integrated Security");
            builder.Remove("User Id");
            builder.Remove("Password");
        }

        private void SetActiveDirectoryMSI(SqlConnectionStringBuilder builder)
        {
            builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryMSI;
            builder.Remove("Integrated Security");
            builder.Remove("User Id");
            builder.Remove("Password");
        }

        private void SetActiveDirectoryPassword(SqlConnectionStringBuilder builder)
        {
            builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryPassword;
            builder.UserID = UserId;
            builder.Password = Password;
        }

        /// <summary>
        /// Fallback for methods without their own case. Credentials come from the properties, and
        /// any Authentication value already in the builder is left unchanged.
        /// </summary>
        private void SetDefaultAuthentication(SqlConnectionStringBuilder builder)
        {
            builder.UserID = UserId;
            builder.Password = Password;
        }

        private DatabaseAuthenticationType GetAuthenticationTypeFromConnectionStringForADD(SqlConnectionStringBuilder builder)
        {
            // Removing spaces and lowercasing lets the keywords match the builder's spelled-out
            // form. For example, "Authentication=Active Directory Integrated" becomes
            // "authentication=activedirectoryintegrated" and returns ActiveDirectoryIntegrated.
            var connectionString = builder.ConnectionString.Replace(" ", string.Empty).ToLower();
            // The checks run in this order and the first hit wins. The whole string is searched,
            // not only the Authentication key.
            if (connectionString.Contains("activedirectorypassword"))
            {
                return DatabaseAuthenticationType.ActiveDirectoryPassword; 
            }
            else if (connectionString.Contains("activedirectoryintegrated"))
            {
                return DatabaseAuthenticationType.ActiveDirectoryIntegrated;
            }
            else if (connectionString.Contains("activedirectoryserviceprincipal"))
            {
                return DatabaseAuthenticationType.ActiveDirectoryServicePrincipal;
            }
            else if (connectionString.Contains("activedirectorymanagedidentity"))
            {
                return DatabaseAuthenticationType.ActiveDirectoryManagedIdentity;
            }
            else if (connectionString.Contains("activedirectorymsi"))
            {
                return DatabaseAuthenticationType.ActiveDirectoryMSI;
            }
            else
            {
                // With no keyword found, the stored property decides, which is the usual case in
                // Basic mode.
                return DatabaseAuthenticationType;
            }
        }
    }
}

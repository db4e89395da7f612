/*
 * Wraps a SqlConnection behind DbConnection so that connection strings can carry an encrypted
 * password. The constructor and the ConnectionString setter decrypt the Password value before the
 * inner connection sees it. Other members forward to the inner connection, CreateDbCommand gives
 * SecuredSqlCommand, and InnerConnection lets those commands reach the SqlConnection.
 */
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

using DorbeRex.Search.Logging;
using DorbeRex.Search.DataAccess;
using System;

namespace RallaRen.Search.Jobs.Quartz.Server
{
    public class SecuredSqlConnection : DbConnection
    {
        private SqlConnection _innerConnection;

        public SqlConnection InnerConnection { get { return _innerConnection; } }

        /// <summary>
        /// This form leaves the connection string empty. It has to be set through ConnectionString,
        /// which decrypts it.
        /// </summary>
        public SecuredSqlConnection()
        {
            _innerConnection = new SqlConnection();
        }

        public SecuredSqlConnection(string connectionString)
        {
            _innerConnection = new SqlConnection(DecryptPassword(connectionString));
        }

        public override void Close()
        {
            _innerConnection.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _innerConnection.Dispose();
            base.Dispose(disposing);
        }

        public override void Open()
        {
            // Synchronous opening goes through OpenWithRetry, while OpenAsync below calls the
            // inner OpenAsync directly.
            _innerConnection.OpenWithRetry();
        }

        public override void ChangeDatabase(string databaseName)
        {
            _innerConnection.ChangeDatabase(databaseName);
        }

        protected override DbCommand CreateDbCommand()
        {
            // The new command is not tied to this connection, so its Connection must be set before
            // it runs.
            return new SecuredSqlCommand();
        }

        public override string ConnectionString
        {
            get
            {
                // Returns the string held by the inner connection, which is the decrypted form
                // rather than the value that was set.
                return _innerConnection.ConnectionString;
            }
            set
            {
                _innerConnection.ConnectionString = DecryptPassword(value);
            }
        }

        public override string Database
        {
            get
            {
                return _innerConnection.Database;
            }
        }

        public override string DataSource
        {
            get
            {
                return _innerConnection.DataSource;
            }
        }

        public override string ServerVersion
        {
            get
            {
                return _innerConnection.ServerVersion;
            }
        }

        public override System.Data.ConnectionState State
        {
            get
            {
                return _innerConnection.State;
            }
        }

        /// <summary>
        /// Parses the string with the generic builder and replaces a non-empty Password value with
        /// its decrypted form, so "Server=s;Password=X" comes back with X decrypted. A string with
        /// no Password, or an empty one, is returned as the builder rewrites it. Any exception from
        /// parsing or decrypting returns the input unchanged.
        /// </summary>
        private static string DecryptPassword(string connectionString)
        {
            try
            {
                // The database is keeping an eye on monitoring, which means that crawl admins doesn't 
                // have rights to write to that database - This creates problems for the monitoring 
                // since the connection classes are trying to encrypt the password once the monitoring 
                // database settings are changed.

                var builder = new DbConnectionStringBuilder();
                builder.ConnectionString = connectionString;

                // security credentials
                if (builder.ContainsKey("Password"))
                {
                    var encryptedPassword = builder["Password"].ToString();
                    if (!String.IsNullOrEmpty(encryptedPassword))
                        builder["Password"] = PasswordEncryption.Decrypt(encryptedPassword);
                }

                return builder.ConnectionString;
            }
            catch
            {
                // This happens if the password isn't encrypted to begin with.
                _logger.Debug("The password wasn't encrypted on the first place. Moving on.");
                return connectionString;
            }
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // Returns a SqlTransaction, the only kind that SecuredSqlCommand's Transaction setter
            // keeps.
            return _innerConnection.BeginTransaction(isolationLevel);
        }

        public override DataTable GetSchema()
        {
            return _innerConnection.GetSchema();
        }

        public override DataTable GetSchema(string collectionName)
        {
            return _innerConnection.GetSchema(collectionName);
        }

        public override DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            return _innerConnection.GetSchema(collectionName, restrictionValues);
        }

        public override void EnlistTransaction(System.Transactions.Transaction transaction)
        {
            _innerConnection.EnlistTransaction(transaction);
        }

        public async override Task OpenAsync(CancellationToken cancellationToken)
        {
            await _innerConnection.OpenAsync(cancellationToken);
        }

        /// <summary>
        /// Used only by the catch in DecryptPassword.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(SecuredSqlConnection));
    }
}

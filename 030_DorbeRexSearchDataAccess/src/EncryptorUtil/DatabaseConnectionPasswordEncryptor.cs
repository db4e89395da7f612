/*
 * Encrypts and decrypts the password of a database connection. It works either on a
 * DatabaseConnectionItem's Password field or inside a SQL Server connection string parsed with
 * SqlConnectionStringBuilder. A null item password and an empty connection-string password are
 * left unchanged. Only the string encryption catches errors; it logs a warning and returns the
 * input as given.
 */
using System;
using Microsoft.Data.SqlClient;
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.DataAccess.EncryptorUtil
{
    public class DatabaseConnectionPasswordEncryptor
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(DatabaseConnectionPasswordEncryptor));

        /// <summary>
        /// Changes the item in place; dbInfo itself must not be null.
        /// </summary>
        public void EncryptDatabaseConnection(DatabaseConnectionItem dbInfo)
        {
            if (dbInfo.Password == null)
                return;
            dbInfo.Password = PasswordEncryption.Encrypt(dbInfo.Password);
        }

        public void DecryptDatabaseConnection(DatabaseConnectionItem dbInfo)
        {
            if (dbInfo.Password == null)
                return;
            dbInfo.Password = PasswordEncryption.TryDecrypt(dbInfo.Password);
        }

        public string DecryptDatabaseConnectionString(string connectionString)
        {
            // Has no catch, so a connection string the builder cannot parse throws here, unlike in
            // EncryptDatabaseConnectionString.
            var sqlConnectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
            if (string.IsNullOrEmpty(sqlConnectionStringBuilder.Password))
                return connectionString;
            sqlConnectionStringBuilder.Password = PasswordEncryption.TryDecrypt(sqlConnectionStringBuilder.Password);
            // The rebuilt string comes from the builder, so keyword spelling and order can differ
            // from the input, not only the password.
            return sqlConnectionStringBuilder.ConnectionString;
        }

        public string EncryptDatabaseConnectionString(string connectionString)
        {
            try
            {
                var sqlConnectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
                if (string.IsNullOrEmpty(sqlConnectionStringBuilder.Password))
                    return connectionString;
                sqlConnectionStringBuilder.Password = PasswordEncryption.Encrypt(sqlConnectionStringBuilder.Password);
                return sqlConnectionStringBuilder.ConnectionString;
            }
            catch (Exception ex)
            {
                _logger.Warn("Cannot encrypt database password. Original exception : {0}", ex);
                return connectionString;
            }
        }
    }
}

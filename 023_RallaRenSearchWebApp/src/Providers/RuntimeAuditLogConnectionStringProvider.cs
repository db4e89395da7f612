/*
 * Keeps the audit-log connection string in memory, seeded from the
 * ConfigurationDatabaseConnectionString app setting and replaceable at run time, with one lock
 * guarding every read and write.
 */
using System.Configuration;
using System;

namespace RallaRen.Search.WebApp.Providers
{
    public class RuntimeAuditLogConnectionStringProvider : IConnectionStringProvider
    {
        private string _currentConnectionString;
        private readonly object _lock = new object();

        public RuntimeAuditLogConnectionStringProvider()
        {
            _currentConnectionString = ConfigurationManager.AppSettings["ConfigurationDatabaseConnectionString"];
        }

        public string GetAuditLogConnectionString()
        {
            lock (_lock)
            {
                // A null or empty value falls back to reading the app setting again, so a setting
                // missing at construction can still be picked up later.
                if (String.IsNullOrEmpty(_currentConnectionString))
                    _currentConnectionString = ConfigurationManager.AppSettings["ConfigurationDatabaseConnectionString"];
                return _currentConnectionString;
            }
        }

        public void SetConnectionString(string connectionString)
        {
            if (String.IsNullOrEmpty(connectionString))
                throw new ArgumentException("Connection string cannot be empty.", nameof(connectionString));

            lock (_lock)
            {
                _currentConnectionString = connectionString;
            }
        }
    }

}

// Stand-in for Devart.Data.Oracle.OracleConnection (Devart dotConnect for Oracle, a commercial
// provider no registry serves, and no served package talks to Oracle from .NET Framework 4.8).
// It keeps the connection string and the Direct switch the callers set; opening it fails cleanly,
// since this build holds no Oracle client.
using System;
using System.Data;
using System.Data.Common;

namespace Devart.Data.Oracle
{
    public class OracleConnection : DbConnection
    {
        private ConnectionState _state = ConnectionState.Closed;

        public override string ConnectionString { get; set; }

        /// <summary>
        /// Direct mode talks to the server without an Oracle client installed.
        /// </summary>
        public bool Direct { get; set; }

        public override string Database => string.Empty;
        public override string DataSource => string.Empty;
        public override string ServerVersion => string.Empty;
        public override ConnectionState State => _state;

        public override void Open()
        {
            throw new NotSupportedException("No Oracle provider is part of this build; Devart.Data.Oracle is a stand-in.");
        }

        public override void Close()
        {
            _state = ConnectionState.Closed;
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException("No Oracle provider is part of this build.");
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException("No Oracle provider is part of this build.");
        }

        protected override DbCommand CreateDbCommand()
        {
            throw new NotSupportedException("No Oracle provider is part of this build.");
        }
    }
}

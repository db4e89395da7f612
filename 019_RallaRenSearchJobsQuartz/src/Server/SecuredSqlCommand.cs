/*
 * Wraps a SqlCommand behind DbCommand so that SecuredSqlConnection can hand out commands. Every
 * member forwards to the inner command, and the connection and transaction setters unwrap the
 * values they are given. Parameters, readers and transactions handed back are the SqlClient types.
 */
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
namespace RallaRen.Search.Jobs.Quartz.Server
{
    public class SecuredSqlCommand : DbCommand
    {
        private SqlCommand _innerCommand;

        public SecuredSqlCommand()
        {
            // Starts with no connection, so one must be set through Connection before executing.
            _innerCommand = new SqlCommand();
        }

        public override string CommandText
        {
            get
            {
                return _innerCommand.CommandText;
            }
            set
            {
                _innerCommand.CommandText = value;
            }
        }

        public override int CommandTimeout
        {
            get
            {
                return _innerCommand.CommandTimeout;
            }
            set
            {
                _innerCommand.CommandTimeout = value;
            }
        }

        public override CommandType CommandType
        {
            get
            {
                return _innerCommand.CommandType;
            }
            set
            {
                _innerCommand.CommandType = value;
            }
        }

        public override bool DesignTimeVisible
        {
            get
            {
                return _innerCommand.DesignTimeVisible;
            }
            set
            {
                _innerCommand.DesignTimeVisible = value;
            }
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get
            {
                return _innerCommand.UpdatedRowSource;
            }
            set
            {
                _innerCommand.UpdatedRowSource = value;
            }
        }

        protected override DbConnection DbConnection
        {
            get
            {
                // The getter returns the inner SqlConnection, not the SecuredSqlConnection that
                // was assigned.
                return _innerCommand.Connection;
            }
            set
            {
                // Only a SecuredSqlConnection is accepted. With any other connection, or null, the
                // cast yields null and the setter throws.
                _innerCommand.Connection = (value as SecuredSqlConnection).InnerConnection;
            }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get
            {
                // Parameters go straight into the inner SqlCommand's collection, and
                // CreateDbParameter below returns SqlParameter objects for it.
                return _innerCommand.Parameters;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get
            {
                return _innerCommand.Transaction;
            }
            set
            {
                // The transaction must be a SqlTransaction, which is what
                // SecuredSqlConnection.BeginDbTransaction returns. Any other type is stored as
                // null.
                _innerCommand.Transaction = value as SqlTransaction;
            }
        }

        public override void Cancel()
        {
            _innerCommand.Cancel();
        }

        public override int ExecuteNonQuery()
        {
            return _innerCommand.ExecuteNonQuery();
        }

        public async override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
        {
            // The async forms await the inner command's own async calls with the same cancellation
            // token.
            int result = await _innerCommand.ExecuteNonQueryAsync(cancellationToken);
            return result;
        }

        public override object ExecuteScalar()
        {
            return _innerCommand.ExecuteScalar();
        }

        public async override Task<object> ExecuteScalarAsync(CancellationToken cancellationToken)
        {
            object result = await _innerCommand.ExecuteScalarAsync(cancellationToken);
            return result;
        }

        public override void Prepare()
        {
            _innerCommand.Prepare();
        }

        protected override DbParameter CreateDbParameter()
        {
            return _innerCommand.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // The reader returned is the inner command's SqlDataReader.
            return _innerCommand.ExecuteReader(behavior);
        }

        protected async override Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
        {
            return await _innerCommand.ExecuteReaderAsync(behavior, cancellationToken);
        }
    }
}

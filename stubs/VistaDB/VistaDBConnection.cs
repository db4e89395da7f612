// Stand-in for the VistaDB.Provider ADO.NET classes of the VistaDB embedded database engine
// (commercial, served by no registry). It hands every call on to SQLite through Mono's
// Mono.Data.Sqlite (native libsqlite3): a database file is a SQLite file, and the one piece of
// VistaDB's T-SQL the callers use that SQLite lacks, "SELECT TOP n", is turned into LIMIT n and
// GETDATE() into SQLite's local time. A DateTimeOffset column (declared DATETIMEOFFSET) keeps
// its values as round-trip text and reads back as DateTimeOffset.
// Only the members the callers use are here.
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace VistaDB.Provider
{
    public enum VistaDBType
    {
        Int,
        NVarChar,
        Text
    }

    public class VistaDBConnection : IDisposable
    {
        internal readonly SqliteConnection Inner = new SqliteConnection();
        private string _connectionString;

        public VistaDBConnection() { }

        public VistaDBConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// VistaDB's form, such as "Data Source='c:\data\cache.vdb5'"; the quotes are dropped for
        /// SQLite.
        /// </summary>
        public string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                _connectionString = value;
                Inner.ConnectionString = (value ?? string.Empty).Replace("'", string.Empty);
            }
        }

        public ConnectionState State => Inner.State;

        public void Open() => Inner.Open();

        public void Close() => Inner.Close();

        public VistaDBTransaction BeginTransaction() => new VistaDBTransaction(Inner.BeginTransaction());

        public VistaDBCommand CreateCommand() => new VistaDBCommand { Connection = this };

        /// <summary>
        /// Reclaims the space of deleted rows.
        /// </summary>
        public void PackDatabase()
        {
            using (var command = new SqliteCommand("VACUUM", Inner))
            {
                command.ExecuteNonQuery();
            }
        }

        public void Dispose() => Inner.Dispose();
    }

    public class VistaDBTransaction : IDisposable
    {
        internal readonly SqliteTransaction Inner;

        internal VistaDBTransaction(SqliteTransaction inner)
        {
            Inner = inner;
        }

        public void Commit() => Inner.Commit();

        public void Rollback() => Inner.Rollback();

        public void Dispose() => Inner.Dispose();
    }

    public class VistaDBParameter
    {
        internal readonly SqliteParameter Inner;

        internal VistaDBParameter(SqliteParameter inner)
        {
            Inner = inner;
        }

        public object Value
        {
            get { return Inner.Value; }
            set { Inner.Value = value ?? DBNull.Value; }
        }
    }

    public class VistaDBParameterCollection
    {
        private readonly SqliteCommand _command;

        internal VistaDBParameterCollection(SqliteCommand command)
        {
            _command = command;
        }

        public VistaDBParameter Add(string parameterName, VistaDBType type)
        {
            var parameter = new SqliteParameter(parameterName, type == VistaDBType.Int ? DbType.Int32 : DbType.String);
            _command.Parameters.Add(parameter);
            return new VistaDBParameter(parameter);
        }

        public VistaDBParameter Add(string parameterName, DbType type)
        {
            var parameter = new SqliteParameter(parameterName, type);
            _command.Parameters.Add(parameter);
            return new VistaDBParameter(parameter);
        }

        public VistaDBParameter Add(string parameterName, object value)
        {
            if (value is DateTime date)
            {
                value = new DateTimeOffset(date).ToString("o", CultureInfo.InvariantCulture);
            }
            var parameter = new SqliteParameter(parameterName, value ?? DBNull.Value);
            _command.Parameters.Add(parameter);
            return new VistaDBParameter(parameter);
        }

        public VistaDBParameter this[string parameterName] => new VistaDBParameter(_command.Parameters[parameterName]);

        public void Clear() => _command.Parameters.Clear();
    }

    public class VistaDBCommand : IDisposable
    {
        private static readonly Regex SelectTop = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex GetDate = new Regex(@"\bgetdate\(\)", RegexOptions.IgnoreCase);

        private readonly SqliteCommand _inner = new SqliteCommand();
        private VistaDBConnection _connection;
        private VistaDBTransaction _transaction;

        public VistaDBCommand()
        {
            Parameters = new VistaDBParameterCollection(_inner);
        }

        public VistaDBCommand(string commandText, VistaDBConnection connection) : this()
        {
            CommandText = commandText;
            Connection = connection;
        }

        public VistaDBParameterCollection Parameters { get; }

        public string CommandText { get; set; }

        /// <summary>
        /// Seconds; SQLite waits at most this long for a locked file.
        /// </summary>
        public int CommandTimeout
        {
            get { return _inner.CommandTimeout; }
            set { _inner.CommandTimeout = value; }
        }

        public VistaDBConnection Connection
        {
            get { return _connection; }
            set { _connection = value; _inner.Connection = value?.Inner; }
        }

        public VistaDBTransaction Transaction
        {
            get { return _transaction; }
            set { _transaction = value; _inner.Transaction = value?.Inner; }
        }

        public void Prepare()
        {
            Sync();
            _inner.Prepare();
        }

        public int ExecuteNonQuery()
        {
            Sync();
            return _inner.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            Sync();
            return _inner.ExecuteScalar();
        }

        public VistaDBDataReader ExecuteReader()
        {
            Sync();
            return new VistaDBDataReader(_inner.ExecuteReader());
        }

        private void Sync()
        {
            var text = GetDate.Replace(CommandText ?? string.Empty, "datetime('now','localtime')");
            var match = SelectTop.Match(text);
            _inner.CommandText = match.Success
                ? "SELECT " + match.Groups[2].Value.TrimEnd().TrimEnd(';') + " LIMIT " + match.Groups[1].Value
                : text;
        }

        public void Dispose() => _inner.Dispose();
    }

    /// <summary>
    /// The rows a command read, handed on from SQLite.
    /// </summary>
    public class VistaDBDataReader : DbDataReader
    {
        private readonly SqliteDataReader _inner;

        internal VistaDBDataReader(SqliteDataReader inner)
        {
            _inner = inner;
        }

        public override bool Read() => _inner.Read();
        public override object this[string name] => GetValue(_inner.GetOrdinal(name));
        public override object this[int ordinal] => GetValue(ordinal);
        public override void Close() => _inner.Close();
        public override int Depth => _inner.Depth;
        public override int FieldCount => _inner.FieldCount;
        public override bool HasRows => _inner.HasRows;
        public override bool IsClosed => _inner.IsClosed;
        public override int RecordsAffected => _inner.RecordsAffected;
        public override bool NextResult() => _inner.NextResult();
        public override bool GetBoolean(int ordinal) => _inner.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => _inner.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _inner.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => _inner.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => _inner.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _inner.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _inner.GetDouble(ordinal);
        public override Type GetFieldType(int ordinal) => _inner.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => _inner.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => _inner.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => _inner.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => _inner.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => _inner.GetInt64(ordinal);
        public override string GetName(int ordinal) => _inner.GetName(ordinal);
        public override int GetOrdinal(string name) => _inner.GetOrdinal(name);
        public override string GetString(int ordinal) => _inner.GetString(ordinal);
        public override object GetValue(int ordinal)
        {
            var value = _inner.GetValue(ordinal);
            return value is string text && string.Equals(_inner.GetDataTypeName(ordinal), "DATETIMEOFFSET", StringComparison.OrdinalIgnoreCase)
                ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : value;
        }
        public override int GetValues(object[] values) => _inner.GetValues(values);
        public override bool IsDBNull(int ordinal) => _inner.IsDBNull(ordinal);
        public override DataTable GetSchemaTable() => _inner.GetSchemaTable();
        public override System.Collections.IEnumerator GetEnumerator() => _inner.GetEnumerator();
    }
}

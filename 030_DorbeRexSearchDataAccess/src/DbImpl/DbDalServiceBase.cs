using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// Row access for one table over ADO.NET: subclasses list the columns an item writes
    /// (CreateColumnValuesFromDataObject) and fill an item from a row (UpdateDataObjectFromDatabaseItem).
    /// Every value goes to SQL as a parameter; filters are WHERE clauses with their own parameters.
    /// </summary>
    public abstract class DbDalServiceBase<T> : IDalService<T> where T : ItemBase
    {
        private static readonly ILogger m_Logger = LogManager.GetLogger(typeof(DbDalServiceBase<>));

        protected readonly string _connectionString;
        protected readonly string _tableName;

        protected DbDalServiceBase(string connectionString, string tableName)
        {
            _connectionString = connectionString;
            _tableName = tableName;
        }

        public abstract T Create();

        public virtual T Get(int id)
        {
            return GetByFilter("WHERE Id = @Id", new SqlParameter("@Id", id)).FirstOrDefault();
        }

        public virtual ICollection<T> GetAll()
        {
            return GetByFilter(string.Empty);
        }

        /// <summary>
        /// Inserts a new item (and sets its Id from the table's identity) or updates an existing one by Id.
        /// </summary>
        public virtual void Save(T item)
        {
            var columnValues = CreateColumnValuesFromDataObject(item);
            using (var connection = OpenConnection(_connectionString))
            using (var command = item.IsNew ? CreateInsertCommand(columnValues) : CreateUpdateCommand(columnValues))
            {
                command.Connection = connection;
                command.CommandTimeout = DbHelper.GetCommandTimeout();
                if (item.IsNew)
                {
                    item.Id = Convert.ToInt32(command.ExecuteScalar());
                }
                else
                {
                    command.Parameters.AddWithValue("@Id", item.Id);
                    DbHelper.ExecuteCommand(command, m_Logger);
                }
            }
        }

        public virtual void Delete(int id)
        {
            DeleteByFilter("WHERE Id = @Id", new SqlParameter("@Id", id));
        }

        /// <summary>
        /// The shared columns every save writes: ModifiedAt (CreatedAt takes the table's default on insert).
        /// </summary>
        protected virtual List<ColumnValueBase> CreateColumnValuesFromDataObject(T dataObject)
        {
            return new List<ColumnValueBase> { CommonColumns.ModifiedAt.CreateColumnValue(DateTime.UtcNow) };
        }

        protected virtual SqlCommand CreateInsertCommand(IEnumerable<ColumnValueBase> columnValues)
        {
            var command = new SqlCommand();
            command.CommandText = string.Format("INSERT INTO {0} ({1}) OUTPUT INSERTED.Id VALUES ({2})", _tableName,
                string.Join(", ", columnValues.Select(x => x.Column.Name)),
                string.Join(", ", columnValues.Select(x => "@" + x.Column.Name)));
            FillCommandParameters(command, columnValues);
            return command;
        }

        protected virtual SqlCommand CreateUpdateCommand(IEnumerable<ColumnValueBase> columnValues)
        {
            var command = new SqlCommand();
            command.CommandText = string.Format("UPDATE {0} SET {1} WHERE Id = @Id", _tableName,
                string.Join(", ", columnValues.Select(x => x.Column.Name + " = @" + x.Column.Name)));
            FillCommandParameters(command, columnValues);
            return command;
        }

        protected void FillCommandParameters(SqlCommand command, IEnumerable<ColumnValueBase> columnValues)
        {
            foreach (var columnValue in columnValues)
                command.Parameters.Add(columnValue.CreateParameter());
        }

        protected virtual T CreateDataObjectFromDbItem(SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            var dataObject = Create();
            UpdateDataObjectFromDatabaseItem(dataObject, dbItem, dataReaderColumns);
            return dataObject;
        }

        protected T CreateDataObjectFromDbItem(SqlDataReader dbItem)
        {
            return CreateDataObjectFromDbItem(dbItem, DBUtilities.GetDataReaderColumns(dbItem));
        }

        protected virtual void UpdateDataObjectFromDatabaseItem(T dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            UpdateDataObjectFromDatabaseItem(dataObject, dbItem);
        }

        protected virtual void UpdateDataObjectFromDatabaseItem(T dataObject, SqlDataReader dbItem)
        {
        }

        /// <summary>
        /// Reads one column of the current row (columns keyed by lower-case name, as DBUtilities gives
        /// them); a column the query did not select gives the type's default.
        /// </summary>
        protected TValue ReadColumnValue<TValue>(Column<TValue> column, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            if (!dataReaderColumns.TryGetValue(column.Name.ToLower(), out int ordinal))
                return default(TValue);
            return column.FromDbValue(dbItem.GetValue(ordinal));
        }

        protected TValue ReadColumnValue<TValue>(Column<TValue> column, SqlDataReader dbItem)
        {
            return ReadColumnValue(column, dbItem, DBUtilities.GetDataReaderColumns(dbItem));
        }

        protected ICollection<T> GetByFilter(string filter, params SqlParameter[] parameters)
        {
            return Query(DbQueryStringProvider.GetGetByFilterQuery(_tableName, filter), parameters);
        }

        protected ICollection<T> GetByFilter(string filter, IEnumerable<SqlParameter> parameters)
        {
            return Query(DbQueryStringProvider.GetGetByFilterQuery(_tableName, filter), parameters);
        }

        protected ICollection<T> GetByFilter(int top, string filter, params SqlParameter[] parameters)
        {
            return Query(DbQueryStringProvider.GetGetTopByFilterQuery(top, _tableName, filter), parameters);
        }

        protected ICollection<T> GetSelectedColumnsByFilter(IEnumerable<string> columns, string filter = "", IEnumerable<SqlParameter> parameters = null)
        {
            return Query(DbQueryStringProvider.GetGetByFilterQuery(_tableName, columns, filter), parameters);
        }

        protected int DeleteByFilter(string filter, params SqlParameter[] parameters)
        {
            return Execute("DELETE FROM " + _tableName + " " + filter, parameters);
        }

        /// <summary>
        /// The dictionary maps column names to SQL expressions (a parameter name or a literal such as NULL).
        /// </summary>
        protected int UpdateByFilter(Dictionary<string, string> values, string whereClause, params SqlParameter[] parameters)
        {
            return Execute(DbQueryStringProvider.GetUpdateQueryByFilter(_tableName, values, whereClause), parameters);
        }

        protected SqlConnection OpenConfiguredConnection()
        {
            return OpenConnection(_connectionString);
        }

        protected static SqlConnection OpenConnection(string connectionString)
        {
            var connection = new SqlConnection(connectionString);
            try
            {
                connection.OpenWithRetry();
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            return connection;
        }

        private ICollection<T> Query(string query, IEnumerable<SqlParameter> parameters)
        {
            var result = new List<T>();
            using (var connection = OpenConnection(_connectionString))
            using (var command = new SqlCommand(query, connection) { CommandTimeout = DbHelper.GetCommandTimeout() })
            {
                if (parameters != null)
                    command.Parameters.AddRange(parameters.ToArray());
                using (var reader = command.ExecuteReader())
                {
                    var columns = DBUtilities.GetDataReaderColumns(reader);
                    while (reader.Read())
                        result.Add(CreateDataObjectFromDbItem(reader, columns));
                }
                command.Parameters.Clear();
            }
            return result;
        }

        private int Execute(string query, SqlParameter[] parameters)
        {
            using (var connection = OpenConnection(_connectionString))
            using (var command = new SqlCommand(query, connection) { CommandTimeout = DbHelper.GetCommandTimeout() })
            {
                command.Parameters.AddRange(parameters);
                var result = DbHelper.ExecuteCommand(command, m_Logger);
                command.Parameters.Clear();
                return result;
            }
        }
    }
}

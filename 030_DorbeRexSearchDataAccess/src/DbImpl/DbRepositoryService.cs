/*
 * Maps Repository objects to rows of the Repositories table through the DAL base class. Reads fill
 * an object from a reader row, writes build a list of column values, and two helpers read or
 * delete all repositories of a connection using a ConnectionId parameter.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System;
using System.Data;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Data.SqlClient;
namespace DorbeRex.Search.DataAccess.DbImpl
{
    public class DbRepositoryService : DbDalServiceBase<Repository>, IRepositoryService
    {
        public DbRepositoryService(string connectionString) : base(connectionString, "Repositories")
        {
        }

        /// <summary>
        /// CreatedAt is declared here and used for writes, while reads use CommonColumns.CreatedAt.
        /// </summary>
        private static class Columns
        {
            public static readonly Column<int> ConnectionId = new Column<int>("ConnectionId", SqlDbType.Int);
            public static readonly Column<string> SourceId = new Column<string>("SourceId", SqlDbType.NVarChar);
            public static readonly Column<string> Name = new Column<string>("Name", SqlDbType.NVarChar);

            public static readonly Column<DateTime> CreatedAt = new Column<DateTime>("CreatedAt", SqlDbType.DateTime);
        }

        public override Repository Create()
        {
            return new Repository();
        }

        public void DeleteByConnectionId(int connectionId)
        {
            // Deletes every repository row of the connection at once.
            DeleteByFilter("WHERE ConnectionId = @connectionId", new SqlParameter("@connectionId", connectionId));
        }

        public ICollection<Repository> GetByConnectionId(int connectionId)
        {
            return GetByFilter("WHERE ConnectionId = @connectionId", new SqlParameter("@connectionId", connectionId));
        }

        #region DbDalServiceBase Implementation

        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(Repository dataObject)
        {
            // The base list comes first. This override adds CreatedAt from the object but no
            // ModifiedAt column.
            var columnValues = base.CreateColumnValuesFromDataObject(dataObject);
            columnValues.Add(Columns.ConnectionId.CreateColumnValue(dataObject.ConnectionId));
            columnValues.Add(Columns.Name.CreateColumnValue(dataObject.Name));
            columnValues.Add(Columns.SourceId.CreateColumnValue(dataObject.SourceId));
            columnValues.Add(Columns.CreatedAt.CreateColumnValue(dataObject.CreatedAt));
            return columnValues;
        }

        protected override void UpdateDataObjectFromDatabaseItem(Repository dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            // The Id column fills NullableId. Reads also take ModifiedAt, which this class does
            // not add to the write list.
            dataObject.NullableId = ReadColumnValue(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.ConnectionId = ReadColumnValue(Columns.ConnectionId, dbItem, dataReaderColumns);
            dataObject.CreatedAt = ReadColumnValue(CommonColumns.CreatedAt, dbItem, dataReaderColumns);
            dataObject.ModifiedAt = ReadColumnValue(CommonColumns.ModifiedAt, dbItem, dataReaderColumns);
            dataObject.SourceId = ReadColumnValue(Columns.SourceId, dbItem, dataReaderColumns);
            dataObject.Name = ReadColumnValue(Columns.Name, dbItem, dataReaderColumns);
        }

        #endregion
    }

}

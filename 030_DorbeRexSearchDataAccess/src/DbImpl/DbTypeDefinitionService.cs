/*
 * Stores and queries type definitions in the TypeDefinitions table through the shared DAL base
 * class, scoped by connection id. The three public operations pass a WHERE clause to the base
 * filter methods, and values reach SQL only as SqlParameter objects. The two overrides map a
 * TypeDefinition to and from the table's columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using DorbeRex.Search.Service.Interfaces;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    public class DbTypeDefinitionService : DbDalServiceBase<TypeDefinition>, ITypeDefinitionService
    {
        public DbTypeDefinitionService(string connectionString)
            : base(connectionString, "TypeDefinitions")
        { }

        public override TypeDefinition Create()
        {
            return new TypeDefinition();
        }

        /// <summary>
        /// Removes every type definition of one connection in a single filtered delete.
        /// </summary>
        public void DeleteByConnectionId(int connectionId)
        {
            DeleteByFilter("WHERE ConnectionId = @connectionId", new SqlParameter("@connectionId", connectionId));
        }

        /// <summary>
        /// The repository id is matched together with the connection id, so the same repository id
        /// under another connection is not returned.
        /// </summary>
        public ICollection<TypeDefinition> GetByRepositoryId(int connectionId, string repositoryId)
        {
            return GetByFilter("WHERE RepositoryId = @repositoryId AND ConnectionId = @connectionId",
                new SqlParameter("@repositoryId", repositoryId),
                new SqlParameter("@connectionId", connectionId));
        }

        public ICollection<TypeDefinition> GetByConnectionId(int connectionId)
        {
            return GetByFilter("WHERE ConnectionId = @connectionId", new SqlParameter("@connectionId", connectionId));
        }

        /// <summary>
        /// Adds ConnectionId, RepositoryId, Name, SourceId, ParentTypeId and CreatedAt on top of
        /// the base list; Id and ModifiedAt are not added by this override.
        /// </summary>
        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(TypeDefinition dataObject)
        {
            var columnValues = base.CreateColumnValuesFromDataObject(dataObject);

            columnValues.Add(Columns.ConnectionId.CreateColumnValue(dataObject.ConnectionId));
            columnValues.Add(Columns.RepositoryId.CreateColumnValue(dataObject.RepositoryId));
            columnValues.Add(Columns.Name.CreateColumnValue(dataObject.Name));
            columnValues.Add(Columns.SourceId.CreateColumnValue(dataObject.SourceId));
            columnValues.Add(Columns.ParentTypeId.CreateColumnValue(dataObject.ParentTypeId));
            columnValues.Add(Columns.CreatedAt.CreateColumnValue(dataObject.CreatedAt));

            return columnValues;
        }

        /// <summary>
        /// Id is read into NullableId, and CreatedAt and ModifiedAt are read through CommonColumns,
        /// while CreatedAt is written through Columns.CreatedAt. Both must name the same column for
        /// a saved value to read back.
        /// </summary>
        protected override void UpdateDataObjectFromDatabaseItem(TypeDefinition dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            dataObject.NullableId = ReadColumnValue(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.ConnectionId = ReadColumnValue(Columns.ConnectionId, dbItem, dataReaderColumns);
            dataObject.RepositoryId = ReadColumnValue(Columns.RepositoryId, dbItem, dataReaderColumns);
            dataObject.CreatedAt = ReadColumnValue(CommonColumns.CreatedAt, dbItem, dataReaderColumns);
            dataObject.ModifiedAt = ReadColumnValue(CommonColumns.ModifiedAt, dbItem, dataReaderColumns);
            dataObject.SourceId = ReadColumnValue(Columns.SourceId, dbItem, dataReaderColumns);
            dataObject.Name = ReadColumnValue(Columns.Name, dbItem, dataReaderColumns);
            dataObject.ParentTypeId = ReadColumnValue(Columns.ParentTypeId, dbItem, dataReaderColumns);
        }

        /// <summary>
        /// Column names and SQL types for this table; SourceId and ParentTypeId are stored as
        /// NVarChar strings, not numbers.
        /// </summary>
        static class Columns
        {
            public static readonly Column<int> ConnectionId = new Column<int>("ConnectionId", SqlDbType.Int);
            public static readonly Column<string> RepositoryId = new Column<string>("RepositoryId", SqlDbType.NVarChar);
            public static readonly Column<string> SourceId = new Column<string>("SourceId", SqlDbType.NVarChar);
            public static readonly Column<string> Name = new Column<string>("Name", SqlDbType.NVarChar);
            public static readonly Column<string> ParentTypeId = new Column<string>("ParentTypeId", SqlDbType.NVarChar);
            public static readonly Column<DateTime> CreatedAt = new Column<DateTime>("CreatedAt", SqlDbType.DateTime);
        }
    }
}

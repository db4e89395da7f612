/*
 * Stores and reads metadata definitions in the MetadataDefinitions table. Single items go through
 * the base class's column mapping, with CreateColumnValuesFromDataObject and
 * UpdateDataObjectFromDatabaseItem translating between objects and columns. Bulk saves split the
 * input into chunks, copy each chunk into an in-memory DataTable and send it as one table-valued
 * parameter to the MergeMetadataDefinition stored procedure. The DataTable key is ConnectionId,
 * RepositoryId, TypeId and Name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.Data;
using DorbeRex.Search.Service.Interfaces.V4;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    public class DbMetadataDefinitionService : DbDalServiceBase<MetadataDefinition>, IMetadataDefinitionService
    {

        #region Columns

        /// <summary>
        /// Column definitions that pair each name with its SQL type, used to build and read column
        /// values on the single-item path.
        /// </summary>
        private static class Columns
        {
            public static readonly Column<string> RepositoryId = new Column<string>("RepositoryId", SqlDbType.NVarChar);
            public static readonly Column<string> Name = new Column<string>("Name", SqlDbType.NVarChar);
            public static readonly Column<int> ConnectionId = new Column<int>("ConnectionId", SqlDbType.Int);
            public static readonly Column<string> DataType = new Column<string>("DataType", SqlDbType.NVarChar);
            public static readonly Column<bool> IsMultivalue = new Column<bool>("IsMultivalue", SqlDbType.Bit);
            public static readonly Column<string> TypeId = new Column<string>("TypeId", SqlDbType.NVarChar);
            public static readonly Column<DateTime> CreatedAt = new Column<DateTime>("CreatedAt", SqlDbType.DateTime);
            public static readonly Column<string> Description = new Column<string>("Description", SqlDbType.NVarChar);
        }

        #endregion

        public DbMetadataDefinitionService(string connectionString) : base(connectionString, "MetadataDefinitions")
        {

        }

        public override MetadataDefinition Create()
        {
            return new MetadataDefinition();
        }

        /// <summary>
        /// Deletes every definition for one repository under one connection; parameters are bound
        /// by name, so their order in the call does not matter.
        /// </summary>
        public void DeleteByRepositoryIdAndConnectionId(int connectionId, string repositoryId)
        {
            DeleteByFilter("WHERE ConnectionId = @connectionId And RepositoryId = @repositoryId",new SqlParameter("@connectionId",connectionId), new SqlParameter("@repositoryId", repositoryId));
        }

        /// <summary>
        /// Filters on the DataTable key without Name, so it returns every definition of one type;
        /// the SqlParameters are matched by name, not by their order.
        /// </summary>
        public ICollection<MetadataDefinition> GetByTypeId(int connectionId, string repositoryId, string typeId)
        {
            return GetByFilter("WHERE ConnectionId = @connectionId AND RepositoryId = @repositoryId AND TypeId=@typeId", new SqlParameter("@repositoryId", repositoryId),
                    new SqlParameter("@connectionId", connectionId), new SqlParameter("@typeId", typeId));
        }

        /// <summary>
        /// Null or empty input returns without opening a connection. Each chunk gets its own
        /// DataTable and its own stored-procedure call, so a failure in a later chunk leaves the
        /// earlier chunks already merged.
        /// </summary>
        public void Save(IEnumerable<MetadataDefinition> metadataDefinition)
        {
            if (metadataDefinition == null || !metadataDefinition.Any())
                return;

            var chunks = metadataDefinition.ToChunks(1000);
            foreach (var toSave in chunks)
            {
                var metadataDataTable = BuildMetadataDefCollection(toSave);
                MergeItems(metadataDataTable);
            }
        }

        /// <summary>
        /// Opens a connection per call and passes the whole table as one Structured parameter,
        /// whose shape must match what MergeMetadataDefinition expects.
        /// </summary>
        private void MergeItems(DataTable itemsTable)
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                conn.OpenWithRetry();
                using (var cmd = new SqlCommand("MergeMetadataDefinition"))
                {
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.StoredProcedure;
                    var param = cmd.Parameters.AddWithValue("@items", itemsTable);
                    param.SqlDbType = SqlDbType.Structured;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// SQL Server matches a DataTable passed as a table-valued parameter to the table type by
        /// column position, so this column order matters. The primary key makes Rows.Add throw
        /// ConstraintException when one chunk holds two items with the same ConnectionId,
        /// RepositoryId, TypeId and Name.
        /// </summary>
        private DataTable CreateMetadataTypeDefTableType()
        {
            var metadataTed = new DataTable();
            metadataTed.Columns.Add("ConnectionId", typeof(int));
            metadataTed.Columns.Add("RepositoryId", typeof(string));
            metadataTed.Columns.Add("TypeId", typeof(string));
            metadataTed.Columns.Add("Name", typeof(string));
            metadataTed.Columns.Add("DataType", typeof(string));
            metadataTed.Columns.Add("ModifiedAt", typeof(DateTime));
            metadataTed.Columns.Add("CreatedAt", typeof(DateTime));
            metadataTed.Columns.Add("IsMultivalue", typeof(bool));        
            metadataTed.Columns.Add("Description", typeof(string));

            metadataTed.PrimaryKey = new DataColumn[] { 
                metadataTed.Columns["ConnectionId"],
                metadataTed.Columns["RepositoryId"],
                metadataTed.Columns["TypeId"],
                metadataTed.Columns["Name"],
            };
            return metadataTed;
        }

        private DataTable BuildMetadataDefCollection(IEnumerable<MetadataDefinition> queue)
        {
            
            var metadataDataTable = CreateMetadataTypeDefTableType();    

            foreach (var item in queue)
            {
                BuildItemRow(metadataDataTable, item);
            }
            return metadataDataTable;
        }

        /// <summary>
        /// ModifiedAt and CreatedAt are set to the build time in UTC, not taken from the item, and
        /// two separate UtcNow reads can differ by a few ticks.
        /// </summary>
        private void BuildItemRow(DataTable metadata, MetadataDefinition item)
        {
            var row = metadata.NewRow();
            row["ConnectionId"] = item.ConnectionId;
            row["RepositoryId"] = item.RepositoryId;
            row["TypeId"] = item.TypeDefinitionId;
            row["Name"] = item.Name;
            row["DataType"] = item.DataType;
            row["ModifiedAt"] = DateTime.UtcNow;
            row["CreatedAt"] = DateTime.UtcNow;
            row["IsMultivalue"] = item.IsMultivalue;         
            row["Description"] = item.Description;
            metadata.Rows.Add(row);
        }

        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(MetadataDefinition dataObject)
        {
            var result = base.CreateColumnValuesFromDataObject(dataObject);

            result.Add(Columns.RepositoryId.CreateColumnValue(dataObject.RepositoryId));
            result.Add(Columns.Name.CreateColumnValue(dataObject.Name));
            // DataType is written as its enum name, the form that UpdateDataObjectFromDatabaseItem
            // parses back.
            result.Add(Columns.DataType.CreateColumnValue(dataObject.DataType.ToString()));
            result.Add(Columns.TypeId.CreateColumnValue(dataObject.TypeDefinitionId));
            result.Add(Columns.IsMultivalue.CreateColumnValue(dataObject.IsMultivalue));         
            result.Add(Columns.ConnectionId.CreateColumnValue(dataObject.ConnectionId));           
            result.Add(Columns.CreatedAt.CreateColumnValue(dataObject.CreatedAt));
            result.Add(Columns.Description.CreateColumnValue(dataObject.Description));
            return result;
        }

        protected override void UpdateDataObjectFromDatabaseItem(MetadataDefinition dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            dataObject.NullableId = ReadColumnValue(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.RepositoryId = ReadColumnValue(Columns.RepositoryId, dbItem, dataReaderColumns);
            dataObject.CreatedAt = ReadColumnValue(CommonColumns.CreatedAt, dbItem, dataReaderColumns);
            dataObject.ModifiedAt = ReadColumnValue(CommonColumns.ModifiedAt, dbItem, dataReaderColumns);
            // If the stored text is not a MetaDataTypeEnum name, DataType keeps the value the
            // object had from Create().
            MetaDataTypeEnum dataType;
            if (Enum.TryParse(ReadColumnValue(Columns.DataType, dbItem, dataReaderColumns), out dataType))
                dataObject.DataType = dataType;
            dataObject.TypeDefinitionId = ReadColumnValue(Columns.TypeId, dbItem, dataReaderColumns);
            dataObject.ConnectionId = ReadColumnValue(Columns.ConnectionId, dbItem, dataReaderColumns);
            dataObject.Name = ReadColumnValue(Columns.Name, dbItem, dataReaderColumns);
            dataObject.Description = ReadColumnValue(Columns.Description, dbItem, dataReaderColumns);
            dataObject.IsMultivalue = ReadColumnValue(Columns.IsMultivalue, dbItem, dataReaderColumns);
        }
    }
}

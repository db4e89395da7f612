/*
 * Maps rows of the Connections table to ConnectionItem objects of the kind recorded in each row's
 * Type column. A row's Type picks a mapper from the dictionary below. On read, the mapper creates
 * the concrete item and fills its type-specific part from the TypeSpecificData column; on write,
 * it serializes that part back. Common columns and the security and group-sync settings are read
 * and written here directly. The query helpers build filters and column lists and pass them to the
 * base class's filter-based readers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    public class DbConnectionService<T> : DbDalServiceBase<T>, IConnectionService<T> where T : ConnectionItem, new()
    { 
        /// <summary>
        /// Keyed by the exact text of the Type column. A Type missing from this dictionary makes
        /// the lookup throw KeyNotFoundException, both when writing and in
        /// CreateDataObjectFromDbItem.
        /// </summary>
        private readonly IDictionary<string, IMapper<ConnectionItem>> _mappers = new Dictionary<string, IMapper<ConnectionItem>>
        {
            { "WebService Connection", new WsConnectionMapper() },
            { "Database Connection",  new SqlConnectionMapper()}
        };

        public DbConnectionService(string connectionString)
            : base(connectionString, "Connections")
        {
        }

        /// <summary>
        /// Rejects a null or empty Title before anything else, then appends these columns to the
        /// base class's list. A MasterSecurityConnectionId of 0 is written as NULL, and the reader
        /// turns NULL back into 0, so 0 round-trips. AdDynamicGroupNameTemplate is always written
        /// as an empty string, whatever the item holds.
        /// </summary>
        protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(T item)
        {
            if (string.IsNullOrEmpty(item.Title))
            {
                throw new ArgumentNullException("Title", "Cannot insert null Title");
            }

            var connectionColumnValues = new ColumnValueBase[]
            {
                CommonColumns.Title.CreateColumnValue(item.Title),
                CommonColumns.Type.CreateColumnValue(item.Type),
                CommonColumns.TypeSpecificData.CreateColumnValue(_mappers[item.Type].SerializeTypeSpecificData(item)),
                Columns.MasterSecurityConnectionId.CreateColumnValue(item.MasterSecurityConnectionId != 0 ? item.MasterSecurityConnectionId: (int?)null),
                Columns.AdGroupCreationMode.CreateColumnValue(item.GroupCreationMode),
                Columns.ExpandedGroupChangeHandling.CreateColumnValue(item.ExpandedGroupChangeHandling),
                Columns.AdDelayedGroupSync.CreateColumnValue(item.DelayedGroupSync),
                Columns.AdUsersOnlySync.CreateColumnValue(item.ADUsersOnlySync),
                Columns.AdGroupExpansionThreshold.CreateColumnValue(Convert.ToInt32(item.ADGroupThreshold)),
                Columns.AdDynamicGroupNameTemplate.CreateColumnValue(""),
                Columns.AdCreateAllUsersGroup.CreateColumnValue(item.AllUsersGroup),
                Columns.ChangeLogPattern.CreateColumnValue(item.ChangeLogPattern)
            };

            var columnValues = base.CreateColumnValuesFromDataObject(item);
            columnValues.AddRange(connectionColumnValues);
            return columnValues;
        }

        /// <summary>
        /// Column definitions specific to the Connections table; each pairs a column name and SQL
        /// type with the value type given to Column.
        /// </summary>
        private static class Columns
        {
            public static readonly Column<int?> MasterSecurityConnectionId =
                new Column<int?>("MasterSecurityConnectionId", SqlDbType.Int);

            public static readonly Column<TargetGroupCreationMode> AdGroupCreationMode =
                new Column<TargetGroupCreationMode>("AdGroupCreationMode", SqlDbType.NVarChar);

            public static readonly Column<bool> ExpandedGroupChangeHandling =
                new Column<bool>("ExpandedGroupChangeHandling", SqlDbType.Bit);

            public static readonly Column<bool> AdDelayedGroupSync =
                new Column<bool>("AdDelayedGroupSync", SqlDbType.Bit);

            public static readonly Column<bool> AdUsersOnlySync =
                new Column<bool>("AdUsersOnlySync", SqlDbType.Bit);

            public static readonly Column<int> AdGroupExpansionThreshold =
                new Column<int>("AdGroupExpansionThreshold", SqlDbType.Int);

            public static readonly Column<string> AdDynamicGroupNameTemplate =
                new Column<string>("AdDynamicGroupNameTemplate", SqlDbType.NVarChar);

            public static readonly Column<bool> AdCreateAllUsersGroup =
                new Column<bool>("AdCreateAllUsersGroup", SqlDbType.Bit);

            public static readonly Column<string> ChangeLogPattern =
                new Column<string>("ChangeLogPattern", SqlDbType.NVarChar);
        }

        /// <summary>
        /// Returns a plain T, not the mapper-specific subtype that rows read from the database
        /// become.
        /// </summary>
        public override T Create()
        {
            return new T();
        }

        /// <summary>
        /// The Type column is read first because it picks the mapper that builds the empty entity.
        /// The entity is then cast to T, so each mapper's entity must be a T for this service's T.
        /// </summary>
        protected override T CreateDataObjectFromDbItem(SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            var type = this.ReadColumnValue(CommonColumns.Type, dbItem, dataReaderColumns);
            var result = _mappers[type].CreateEmptyEntity();
            UpdateDataObjectFromDatabaseItem((T) result, dbItem, dataReaderColumns);
            return (T) result;
        }

        /// <summary>
        /// Type-specific data is applied only when both Type and TypeSpecificData are non-empty, so
        /// a row missing either still gets its common columns. It is applied before the column
        /// assignments below, so if the mapper sets any of those properties, the column values win.
        /// </summary>
        protected override void UpdateDataObjectFromDatabaseItem(T dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            var type = this.ReadColumnValue(CommonColumns.Type, dbItem, dataReaderColumns);
            var connectionTypeSpecificData = this.ReadColumnValue(CommonColumns.TypeSpecificData, dbItem, dataReaderColumns);

            if (!string.IsNullOrEmpty(connectionTypeSpecificData) && !string.IsNullOrEmpty(type))
                _mappers[type].DeserializeTypeSpecificData(connectionTypeSpecificData, dataObject);  

            dataObject.NullableId = this.ReadColumnValue(CommonColumns.Id, dbItem, dataReaderColumns);
            dataObject.Title = this.ReadColumnValue(CommonColumns.Title, dbItem, dataReaderColumns);
            dataObject.CreatedAt = this.ReadColumnValue(CommonColumns.CreatedAt, dbItem, dataReaderColumns);
            dataObject.ModifiedAt = this.ReadColumnValue(CommonColumns.ModifiedAt, dbItem, dataReaderColumns);
            dataObject.Type = this.ReadColumnValue(CommonColumns.Type, dbItem, dataReaderColumns);
            dataObject.MasterSecurityConnectionId = this.ReadColumnValue(Columns.MasterSecurityConnectionId, dbItem, dataReaderColumns) ?? 0;
            dataObject.GroupCreationMode = this.ReadColumnValue(Columns.AdGroupCreationMode, dbItem, dataReaderColumns);
            dataObject.ExpandedGroupChangeHandling = this.ReadColumnValue(Columns.ExpandedGroupChangeHandling, dbItem, dataReaderColumns);
            dataObject.DelayedGroupSync = this.ReadColumnValue(Columns.AdDelayedGroupSync, dbItem, dataReaderColumns);
            dataObject.ADUsersOnlySync = this.ReadColumnValue(Columns.AdUsersOnlySync, dbItem, dataReaderColumns);
            dataObject.ADGroupThreshold = this.ReadColumnValue(Columns.AdGroupExpansionThreshold, dbItem, dataReaderColumns);
            dataObject.AllUsersGroup = this.ReadColumnValue(Columns.AdCreateAllUsersGroup, dbItem, dataReaderColumns);
            dataObject.ChangeLogPattern = this.ReadColumnValue(Columns.ChangeLogPattern, dbItem, dataReaderColumns);
        }

        /// <summary>
        /// A null title is sent as an empty string. When several rows share the title, the first
        /// one returned is used, and no match gives null.
        /// </summary>
        public T GetByTitle(string title)
        {
            var filter = "WHERE Title = @title";
            return GetByFilter(filter, new SqlParameter("@title", title ?? string.Empty)).FirstOrDefault();
        }

        /// <summary>
        /// For each requested id, returns the id of its master security connection when
        /// MasterSecurityConnectionId is greater than 0, and otherwise the id itself; DISTINCT
        /// removes repeats. Example: for ids 5 and 7, where row 5 has master 2 and row 7 has master
        /// 0, the result is 2 and 7. The early return for empty input avoids an empty IN () list,
        /// which is invalid SQL.
        /// </summary>
        public IEnumerable<int> GetSecurityConnectionIds(IEnumerable<int> connectionIds)
        {
            if (!connectionIds.Any())
            {
                return new List<int>();
            }

            var columns = new List<string>
            {
                "DISTINCT CASE WHEN " + Columns.MasterSecurityConnectionId.Name + " > 0 THEN " + Columns.MasterSecurityConnectionId.Name + " ELSE " + CommonColumns.Id.Name + " END AS ID",
                CommonColumns.Type.Name
            };

            // The ids are passed as SQL parameters, and the parameter names form the IN list.
            var (parameterNames, parameters) = connectionIds.ToSqlParameters();
            var filter = "WHERE ID IN (" + string.Join(",", parameterNames) + ")";

            var connections = GetSelectedColumnsByFilter(columns, filter, parameters);
            return connections.Select(c => c.Id);
        }

        /// <summary>
        /// Maps each connection's Id to its ModifiedAt, reading only those columns plus Type; the
        /// empty filter selects all rows. Dictionary.Add throws ArgumentException if an Id comes
        /// back twice.
        /// </summary>
        public Dictionary<int, DateTime> GetModifiedDates()
        {
            var result = new Dictionary<int, DateTime>();
            var columns = new[] { CommonColumns.Id.Name, CommonColumns.ModifiedAt.Name, CommonColumns.Type.Name };
            var connections = GetSelectedColumnsByFilter(columns, "");
            foreach (var connection in connections)
            {
                var item = (ConnectionItem)connection;
                result.Add(item.Id, item.ModifiedAt);
            }

            return result;
        }
    }
}

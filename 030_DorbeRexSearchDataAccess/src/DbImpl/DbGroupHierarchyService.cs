/*
 * Expands a set of group ids into their parent group hierarchy by passing the groups and
 * connection ids as two table-valued parameters to the stored procedure
 * dbo.GetParentGroupHierarchy. Each result row becomes a UserGroupItem with its connection, group
 * and trimmed level text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.DataAccess.DbImpl
{
	internal class DbGroupHierarchyService : IGroupHierarchyService
	{
		private static ILogger _logger = LogManager.GetLogger(typeof(DbUserGroupService));
		private readonly string _connectionString;

		public DbGroupHierarchyService(string connectionString)
		{
			_connectionString = connectionString;
		}

		public IEnumerable<UserGroupItem> GetParentGroupHierarchy(IEnumerable<int> connections, IEnumerable<int> initialGroupList)
		{
			List<UserGroupItem> ret = new List<UserGroupItem>();

			// Both tables use a single column named "Item", added without a type, so each id is
			// stored as its string form. Empty inputs still send an empty table.
			DataTable input = new DataTable();
			input.Columns.Add("Item");
			foreach (int id in initialGroupList)
			{
				DataRow row = input.NewRow();
				row["Item"] = id;
				input.Rows.Add(row);
			}

			DataTable conn = new DataTable();
			conn.Columns.Add("Item");
			foreach (int id in connections)
			{
				DataRow row = conn.NewRow();
				row["Item"] = id;
				conn.Rows.Add(row);
			}

			using (SqlConnection sqlConnection = new SqlConnection(_connectionString))
			{
				sqlConnection.OpenWithRetry();

				SqlCommand cmd = new SqlCommand();
				cmd.CommandText =
					@"dbo.GetParentGroupHierarchy";
				cmd.Connection = sqlConnection;
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.Parameters.Add(new SqlParameter("@groupParam", SqlDbType.Structured) { Value = input });
				cmd.Parameters.Add(new SqlParameter("@connectionIds", SqlDbType.Structured) { Value = conn });

				// The procedure is executed here and then again by ExecuteReader. Only the
				// reader's rows are returned.
				cmd.ExecuteNonQuery();
				SqlDataReader reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					ret.Add(new UserGroupItem
					{
						ConnectionId = (int)reader["connection_id"],
						GroupId = (int)reader["group_id"],
						GroupLevels = (DbHelper.MyToString(reader["grouplevels"])).Trim()
					});
				}
			}
			return ret;
		}
	}
}

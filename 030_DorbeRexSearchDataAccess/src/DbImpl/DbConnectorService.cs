/*
 * Saves and loads connector records in the Connectors table through the generic base service. Save
 * turns the item's Title, Enabled and Handler values into insert or update text and runs it on a
 * connection from configuration for the constructor's database index.
 * UpdateDataObjectFromDatabaseItem maps a row back onto an item, and GetByTitle filters on a title
 * parameter.
 */
using Microsoft.Data.SqlClient;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DorbeRex.Search.DataAccess.DbImpl
{
	public class DbConnectorService : DbDalServiceBase<ConnectorItem>, IConnectorService, IDalService<ConnectorItem>
	{
		public DbConnectorService(string tableName, int databaseIndex, IConfigSettings configuration) : base(tableName, databaseIndex, configuration)
		{
		}

		public override void Save(ConnectorItem item)
		{
			string tableColumns = GetTableColumns();
			// The dictionary is filled from the same column list used for the insert column text,
			// so each value lines up with its named column.
			Dictionary<string, string> values = DbHelper.PopulateValuesDictionary(item, tableColumns.Split(',').ToList<string>());
			using (SqlConnection connection = m_Configuration.GetConnection(m_DatabaseIndex))
			{
				SqlCommand c = new SqlCommand();
				// IsNew picks an insert; otherwise the existing row is updated by item.Id.
				if (item.IsNew)
				{
					c.CommandText = DbQueryStringProvider.GetInsertQuery("Connectors", tableColumns, string.Format("({0})", string.Join(",", values.Values)));
				}
				else
				{
					c.CommandText = DbQueryStringProvider.GetUpdateQuery("Connectors", values, item.Id);
				}
				c.CommandType = CommandType.Text;
				c.Connection = connection;

				c.ExecuteReader();
			}
		}

		public override ConnectorItem Create()
		{
			return new ConnectorItem();
		}

		protected override void UpdateDataObjectFromDatabaseItem(ConnectorItem dataObject, SqlDataReader dbItem)
		{
			DbConnectorService.UpdateDataObjectFromDatabaseItemImpl(dataObject, dbItem);
		}

		/// <summary>
		/// Static, so the row mapping can be reused without a service instance; the string casts
		/// throw if a column holds DBNull.
		/// </summary>
		public static void UpdateDataObjectFromDatabaseItemImpl(ConnectorItem dataObject, SqlDataReader dbItem)
		{
			dataObject.Title = (string)dbItem["Title"];
			dataObject.Enabled = Convert.ToBoolean(dbItem["Enabled"]);
			dataObject.Handler = (string)dbItem["Handler"];
			dataObject.NullableId = new int?(Convert.ToInt32(dbItem["ID"]));
		}

		public override string GetTableColumns()
		{
			return "Title,Enabled,Handler";
		}

		public ConnectorItem GetByTitle(string title)
		{
			string filter = "WHERE Title = @Title";
			// A null title is sent as an empty string; FirstOrDefault gives the default when no
			// row matches.
			return GetByFilter(filter, new SqlParameter[] { new SqlParameter("@Title", (object)title ?? string.Empty) }).FirstOrDefault<ConnectorItem>();
		}
	}
}

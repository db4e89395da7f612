/*
 * Saves and loads content type records in the ContentTypes table through the generic base service.
 * Save builds insert or update text from Title, Usage and Connector, chosen by IsNew, and runs it
 * on a connection from configuration for the given database index. Rows are mapped back onto items
 * by UpdateDataObjectFromDatabaseItem, which hands off to a public instance method. GetByTitle
 * narrows reads with a parameterized title filter.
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
	public class DbContentTypeService : DbDalServiceBase<ContentTypeItem>, IContentTypeService, IDalService<ContentTypeItem>
	{
		public DbContentTypeService(string tableName, int databaseIndex, IConfigSettings configuration) : base(tableName, databaseIndex, configuration)
		{
		}

		public override void Save(ContentTypeItem item)
		{
			string tableColumns = GetTableColumns();
			// Values are keyed by the column names split from GetTableColumns, giving three
			// entries for Title, Usage and Connector.
			Dictionary<string, string> values = DbHelper.PopulateValuesDictionary(item, tableColumns.Split(',').ToList<string>());
			using (SqlConnection connection = m_Configuration.GetConnection(m_DatabaseIndex))
			{
				SqlCommand c = new SqlCommand();
				// New items are inserted; existing ones are updated by their Id.
				if (item.IsNew)
				{
					c.CommandText = DbQueryStringProvider.GetInsertQuery("ContentTypes", tableColumns, string.Format("({0})", string.Join(",", values.Values)));
				}
				else
				{
					c.CommandText = DbQueryStringProvider.GetUpdateQuery("ContentTypes", values, item.Id);
				}
				c.CommandType = CommandType.Text;
				c.Connection = connection;

				c.ExecuteReader();
			}
		}

		public override ContentTypeItem Create()
		{
			return new ContentTypeItem();
		}

		protected override void UpdateDataObjectFromDatabaseItem(ContentTypeItem dataObject, SqlDataReader dbItem)
		{
			this.UpdateDataObjectFromDatabaseItemImpl(dataObject, dbItem);
		}

		public void UpdateDataObjectFromDatabaseItemImpl(ContentTypeItem dataObject, SqlDataReader dbItem)
		{
			// A direct string cast throws on a DBNull column, so Title, Usage and Connector are
			// expected to be filled.
			dataObject.Title = (string)dbItem["Title"];
			dataObject.Usage = (string)dbItem["Usage"];
			dataObject.Connector = (string)dbItem["Connector"];
			dataObject.NullableId = new int?(Convert.ToInt32(dbItem["ID"]));
		}

		public override string GetTableColumns()
		{
			return "Title,Usage,Connector";
		}

		public ContentTypeItem GetByTitle(string title)
		{
			string filter = "WHERE Title = @Title";
			// Null is replaced by an empty string so the parameter always carries a value.
			return GetByFilter(filter, new SqlParameter[] { new SqlParameter("@Title", (object)title ?? string.Empty) }).FirstOrDefault<ContentTypeItem>();
		}
	}
}

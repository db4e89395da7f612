/*
 * Saves and loads crawl records for the table name passed to the base constructor, fixed as
 * Crawls. Save builds insert or update text from ContentId, CrawlNumber, LastCrawl and Title,
 * chosen by IsNew, using that stored table name. Rows are mapped back by converting each column to
 * its item type. Items can be looked up by title or listed per content id, highest crawl number
 * first.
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
	public class DbCrawlService : DbDalServiceBase<CrawlsItem>, ICrawlService, IDalService<CrawlsItem>
	{
		/// <summary>
		/// Unlike the sibling services, this takes a connection string and fixes the table name to
		/// Crawls.
		/// </summary>
		public DbCrawlService(string connectionString) : base(connectionString, "Crawls")
		{
		}

		public override void Save(CrawlsItem item)
		{
			string tableColumns = GetTableColumns();
			Dictionary<string, string> values = DbHelper.PopulateValuesDictionary(item, tableColumns.Split(',').ToList<string>());
			using (SqlConnection connection = m_Configuration.GetConnection(m_DatabaseIndex))
			{
				SqlCommand c = new SqlCommand();
				if (item.IsNew)
				{
					c.CommandText = DbQueryStringProvider.GetInsertQuery(_tableName, tableColumns, string.Format("({0})", string.Join(",", values.Values)));
				}
				else
				{
					c.CommandText = DbQueryStringProvider.GetUpdateQuery(_tableName, values, item.Id);
				}
				c.CommandType = CommandType.Text;
				c.Connection = connection;

				c.ExecuteReader();
			}
		}

		public override CrawlsItem Create()
		{
			return new CrawlsItem();
		}

		protected override void UpdateDataObjectFromDatabaseItem(CrawlsItem dataObject, SqlDataReader dbItem)
		{
			this.UpdateDataObjectFromDatabaseItemImpl(dataObject, dbItem);
		}

		public void UpdateDataObjectFromDatabaseItemImpl(CrawlsItem dataObject, SqlDataReader dbItem)
		{
			dataObject.ContentId = Convert.ToInt32(dbItem["ContentId"]);
			// CrawlNumber is read as a double, so fractional crawl numbers keep their value.
			dataObject.CrawlNumber = Convert.ToDouble(dbItem["CrawlNumber"]);
			dataObject.LastCrawl = Convert.ToDateTime(dbItem["LastCrawl"]);
			dataObject.Title = (string)dbItem["Title"];
			dataObject.NullableId = new int?(Convert.ToInt32(dbItem["ID"]));
		}

		public override string GetTableColumns()
		{
			return "ContentId,CrawlNumber,LastCrawl,Title";
		}

		public CrawlsItem GetByTitle(string title)
		{
			string filter = "WHERE Title = @Title";
			// A null title becomes an empty string; the first match or the default is returned.
			return GetByFilter(filter, new SqlParameter[] { new SqlParameter("@Title", (object)title ?? string.Empty) }).FirstOrDefault<CrawlsItem>();
		}

		public ICollection<CrawlsItem> GetCrawlsByContentSourceId(int contentId)
		{
			// The integer is formatted straight into the filter, so 7 gives "WHERE ContentId = 7
			// ORDER BY CrawlNumber DESC" and no parameters are needed.
			string filter = string.Format("WHERE ContentId = {0} ORDER BY CrawlNumber DESC", contentId);
			return GetByFilter(filter, Array.Empty<SqlParameter>());
		}
	}
}

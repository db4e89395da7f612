/*
 * Stores plugin definitions in the "Plugins" table on top of DbQueryableDalServiceBase. The
 * Columns definitions drive the SqlClient read and write path: CreateColumnValuesFromDataObject
 * turns a PluginItem into column values, and UpdateDataObjectFromDatabaseItem fills one from a
 * reader row. The Entity Framework mapping in PluginItemMap covers the same table but ignores
 * Parameters. The Parameters dictionary travels only through the serialized column.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.DataAccess
{
	internal class DbPluginService : DbQueryableDalServiceBase<PluginItem>, IPluginService
	{
		private static readonly ILogger _logger = LogManager.GetLogger(typeof(DbPluginService));

		/// <summary>
		/// Each entry pairs a table column name with its SQL type. PluginType is an enum held in an
		/// NVarChar column.
		/// </summary>
		private static class Columns
		{
			public static readonly Column<string> AssemblyName = new Column<string>("AssemblyName", SqlDbType.NVarChar);
			public static readonly Column<string> ClassName = new Column<string>("ClassName", SqlDbType.NVarChar);
			public static readonly Column<string> Title = new Column<string>("Title", SqlDbType.NVarChar);
			public static readonly Column<PluginType> PluginType = new Column<PluginType>("PluginType", SqlDbType.NVarChar);
			public static readonly Column<string> Parameters = new Column<string>("Parameters", SqlDbType.NVarChar);
		}

		public DbPluginService(string connectionString)
			: base(connectionString, "Plugins")
		{
		}

		protected override IEntityTypeConfiguration<PluginItem> CreateEntityMapping()
		{
			return new PluginItemMap();
		}

		public override PluginItem Create()
		{
			return new PluginItem();
		}

		public PluginItem GetByTitle(string title)
		{
			string filter = "WHERE Title = @Title";

			// A null title is sent as an empty string, so it matches rows with an empty Title
			// rather than none. If several rows share a title, only the first one returned is
			// used, and no match gives null.
			return GetByFilter(filter, new SqlParameter("@Title", title ?? string.Empty)).FirstOrDefault();
		}

		protected override List<ColumnValueBase> CreateColumnValuesFromDataObject(PluginItem dataObject)
		{
			// Columns from the base class come first, then the plugin-specific ones are added.
			List<ColumnValueBase> columns = base.CreateColumnValuesFromDataObject(dataObject);

			columns.Add(Columns.AssemblyName.CreateColumnValue(dataObject.AssemblyName));
			columns.Add(Columns.ClassName.CreateColumnValue(dataObject.ClassName));
			columns.Add(Columns.Title.CreateColumnValue(dataObject.Title));
			columns.Add(Columns.PluginType.CreateColumnValue(dataObject.PluginType));
			// The dictionary is serialized into one string column.
			// UpdateDataObjectFromDatabaseItem reverses this as a Dictionary<string, object>.
			columns.Add(Columns.Parameters.CreateColumnValue(DbHelper.SerializeProperty(dataObject.Parameters)));

			return columns;
		}

		protected override void UpdateDataObjectFromDatabaseItem(PluginItem dataObject, SqlDataReader dbItem)
		{
			dataObject.AssemblyName = ReadColumnValue(Columns.AssemblyName, dbItem);
			dataObject.ClassName = ReadColumnValue(Columns.ClassName, dbItem);
			dataObject.Title = ReadColumnValue(Columns.Title, dbItem);
			dataObject.PluginType = ReadColumnValue(Columns.PluginType, dbItem);
			dataObject.Parameters = DbHelper.DeserializeProperty<Dictionary<string, object>>(ReadColumnValue(Columns.Parameters, dbItem));
		}

		private class PluginItemMap : IEntityTypeConfiguration<PluginItem>
		{
			public void Configure(EntityTypeBuilder<PluginItem> builder)
			{
				builder.ToTable("Plugins");

				// Primary key of item
				builder.HasKey(x => x.Id);
				builder.Property(x => x.Id).HasColumnName("Id");

				builder.Property(x => x.AssemblyName).HasColumnName("AssemblyName");
				builder.Property(x => x.ClassName).HasColumnName("ClassName");
				builder.Property(x => x.Title).HasColumnName("Title");
				builder.Property(x => x.PluginType).HasColumnName("PluginType");

				// Parameters is left out of the Entity Framework model, since it has no mapped
				// column of its own and is kept only in serialized form.
				builder.Ignore(x => x.Parameters);
			}
		}
	}
}

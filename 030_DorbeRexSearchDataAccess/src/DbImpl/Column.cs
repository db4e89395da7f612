using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// A table column: its name and SQL type.
    /// </summary>
    public abstract class Column
    {
        protected Column(string name, SqlDbType dbType)
        {
            Name = name;
            DbType = dbType;
        }

        public string Name { get; }

        public SqlDbType DbType { get; }

        internal bool IsTextColumn => DbType == SqlDbType.NVarChar || DbType == SqlDbType.VarChar || DbType == SqlDbType.NChar
            || DbType == SqlDbType.Char || DbType == SqlDbType.NText || DbType == SqlDbType.Text;
    }

    /// <summary>
    /// A typed column. Enums in text columns are stored by member name, in number columns by
    /// value; null becomes DBNull.
    /// </summary>
    public class Column<T> : Column
    {
        public Column(string name, SqlDbType dbType) : base(name, dbType)
        {
        }

        public ColumnValueBase CreateColumnValue(T value)
        {
            return new ColumnValue(this, ToDbValue(value));
        }

        internal object ToDbValue(T value)
        {
            if (value == null)
                return DBNull.Value;
            if (value is Enum)
                return IsTextColumn ? (object)value.ToString() : Convert.ToInt32(value);
            return value;
        }

        internal T FromDbValue(object value)
        {
            if (value == null || value is DBNull)
                return default(T);
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum)
                return (T)(value is string text ? Enum.Parse(type, text, true) : Enum.ToObject(type, value));
            if (type.IsInstanceOfType(value))
                return (T)value;
            return (T)Convert.ChangeType(value, type);
        }
    }

    /// <summary>
    /// A column together with the value to write into it.
    /// </summary>
    public abstract class ColumnValueBase
    {
        protected ColumnValueBase(Column column)
        {
            Column = column;
        }

        public Column Column { get; }

        public abstract object Value { get; }

        public SqlParameter CreateParameter()
        {
            return new SqlParameter("@" + Column.Name, Column.DbType) { Value = Value };
        }
    }

    internal class ColumnValue : ColumnValueBase
    {
        private readonly object _value;

        public ColumnValue(Column column, object value) : base(column)
        {
            _value = value;
        }

        public override object Value => _value;
    }

    /// <summary>
    /// Columns that most configuration tables share.
    /// </summary>
    public static class CommonColumns
    {
        public static readonly Column<int> Id = new Column<int>("Id", SqlDbType.Int);
        public static readonly Column<string> Type = new Column<string>("Type", SqlDbType.NVarChar);
        public static readonly Column<string> Title = new Column<string>("Title", SqlDbType.NVarChar);
        public static readonly Column<DateTime> CreatedAt = new Column<DateTime>("CreatedAt", SqlDbType.DateTime);
        public static readonly Column<DateTime> ModifiedAt = new Column<DateTime>("ModifiedAt", SqlDbType.DateTime);
        public static readonly Column<string> TypeSpecificData = new Column<string>("TypeSpecificData", SqlDbType.NVarChar);
    }
}

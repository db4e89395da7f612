/*
 * Database providers, each carrying its provider invariant name as a Description.
 */
using System.ComponentModel;

namespace DorbeRex.Search.DataAccess
{
    public enum DbProviderType
    {
        [Description("Microsoft.Data.SqlClient")]
        SqlServer = 0,

        [Description("System.Data.Odbc")]
        ODBC = 1
    }
}

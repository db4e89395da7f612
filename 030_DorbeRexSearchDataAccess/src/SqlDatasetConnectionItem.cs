/*
 * Describes a dataset connection to SQL Server: server, database, login, connection string, data
 * provider and connectivity mode. The constructor tags the item with DATASET_SQL_CONNECTION and
 * sets an empty LoginInformation so DBLogin starts non-null. NotMapped keeps Entity Framework from
 * mapping the class.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace DorbeRex.Search.DataAccess
{
    [NotMapped]
    public class SqlDatasetConnectionItem : DsConnectionItem
    {
        public SqlDatasetConnectionItem()
        {
            Type = DATASET_SQL_CONNECTION;
            DBLogin = new LoginInformation();
        }

        public string SQLServer { get; set; }

        public string DatabaseName { get; set; }

        public LoginInformation DBLogin { get; set; }

        public string ConnectionString { get; set; }

        public string DataProvider { get; set; }

        public ConnectivityMode ConnectionMode { get; set; }

        public static string DATASET_SQL_CONNECTION = "Dataset SQL Connection";
       
    }
}

using System;
using System.Data;
using System.Data.Common;

namespace DorbeRex.Search.Common.Interfaces
{
    /// <summary>
    /// Represents an contract that describes database provider specific methods.
    /// </summary>
    public interface IDbProvider
    {
        /// <summary>
        /// Sets the Security Id parameter on a command instance.
        /// </summary>
        /// <param name="comd"></param>
        /// <param name="groupId"></param>
        void SetSecurityIdParam(IDbCommand comd, string groupId);

        /// <summary>
        /// Sets the Id/Sub Id parameters on a command instance.
        /// </summary>
        /// <param name="comd"></param>
        /// <param name="id"></param>
        /// <param name="subid"></param>
        void SetIdParams(IDbCommand comd, string id, string subid);

        /// <summary>
        /// Sets the last updated date parameter on a command instance.
        /// </summary>
        /// <param name="comd"></param>
        /// <param name="lastUpdateDate"></param>
        /// <param name="alternateDateFormat"></param>
        void SetLastUpdateParam(IDbCommand comd, DateTime lastUpdateDate,
            string alternateDateFormat);

        /// <summary>
        /// Sets a database connection on a DbConnectionStringBuilder instance.
        /// </summary>
        /// <remarks>
        /// This method is used by the Management UI to validate connectivity without having a 
        /// connection handle to the database.
        /// </remarks>
        /// <param name="csb"></param>
        /// <param name="connInfo"></param>
        void SetConnectionString(DbConnectionStringBuilder csb, ConnectionInformation connInfo);

    }
}

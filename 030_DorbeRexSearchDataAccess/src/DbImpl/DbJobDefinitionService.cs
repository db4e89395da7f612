/*
 * Reads job definitions from the JobDefinitions table through the shared base service, which runs
 * the SQL and calls UpdateDataObjectFromDatabaseItem to fill one JobDefinitionItem per reader row.
 * The lookup methods only build a WHERE clause with SqlParameter values and pass it to
 * GetByFilter, so caller values are sent as parameters rather than written into the SQL text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DorbeRex.Search.Logging;
using Microsoft.Data.SqlClient;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    public class DbJobDefinitionService : DbDalServiceBase<JobDefinitionItem>, IJobDefinitionService
    {
        public DbJobDefinitionService(string connectionString) : base(connectionString, "JobDefinitions")
        { }

        public override JobDefinitionItem Create()
        {
            return new JobDefinitionItem();
        }

        protected override void UpdateDataObjectFromDatabaseItem(JobDefinitionItem dataObject, SqlDataReader dbItem, Dictionary<string, int> dataReaderColumns)
        {
            dataObject.NullableId = Convert.ToInt32(dbItem["Id"]);
            dataObject.Title = Convert.ToString(dbItem["Title"]);
            dataObject.Type = ReadColumnValue<JobType>(Columns.Type, dbItem, dataReaderColumns);
            dataObject.Handler = Convert.ToString(dbItem["Handler"]);
            dataObject.Description = Convert.ToString(dbItem["Description"]);
            dataObject.IsAllowSchedule = ReadColumnValue<bool>(Columns.AllowSchedule, dbItem, dataReaderColumns);
            dataObject.Recoverable = ReadColumnValue<bool>(Columns.Recoverable, dbItem, dataReaderColumns);
            dataObject.Pausable = ReadColumnValue<bool>(Columns.Pausable, dbItem, dataReaderColumns);
        }        

        public ICollection<JobDefinitionItem> GetByType(JobType type)
        {
            // The enum is matched by its name text, since the Type column is NVarChar.
            return GetByFilter(
                "WHERE Type = @type",
                new SqlParameter("@type", type.ToString())).ToList();
        }

        public JobDefinitionItem GetByTitle(string title)
        {
            // First throws when no row has this title instead of returning null.
            return GetByFilter(
                "WHERE Title = @title",
                new SqlParameter("@title", title)).First();
        }

        public ICollection<JobDefinitionItem> GetByTitle(IEnumerable<string> titles)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            StringBuilder sbParameters = new StringBuilder();
            // Each title gets its own numbered parameter, so the titles "A" and "B" produce "WHERE
            // Title IN (@title0, @title1)".
            int index = 0;
            foreach (var title in titles)
            {
                string parameterName = "@title" + index.ToString();

                parameters.Add(new SqlParameter(parameterName, title));

                if (sbParameters.Length > 0)
                {
                    sbParameters.Append(", ");
                }
                sbParameters.Append(parameterName);
                index++;
            }

            // An empty sequence returns an empty list without querying, because an empty IN list
            // is not valid SQL.
            if (parameters.Count > 0)
            {
                return GetByFilter($"WHERE Title IN ({sbParameters})", parameters.ToArray()).ToList();
            }
            else
                return new List<JobDefinitionItem>();
        }

        /// <summary>
        /// Pairs each column name with its CLR type and SQL type for typed reads through
        /// ReadColumnValue.
        /// </summary>
        static class Columns
        {
            public static readonly Column<JobType> Type = new Column<JobType>("Type", System.Data.SqlDbType.NVarChar);
            public static readonly Column<bool> AllowSchedule = new Column<bool>("AllowSchedule", System.Data.SqlDbType.Bit);
            public static readonly Column<bool> Recoverable = new Column<bool>("Recoverable", System.Data.SqlDbType.Bit);
            public static readonly Column<bool> Pausable = new Column<bool>("Pausable", System.Data.SqlDbType.Bit);
        }
    }
}

/*
 * Checks user-written SQL for search configuration and returns either the columns it yields or the
 * error messages it raised. A POST to run normalizes the casing of both query texts and then
 * branches on the query mode. Additional-changes and metadata-generation queries are only checked
 * as text. Enumeration and item queries are resolved against a stored SQL connection to extract
 * their column names. Each check reports failure by throwing; Run catches it, logs it and returns
 * the message in CompilationErrors rather than failing the HTTP request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Http;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Providers;
using RallaRen.Search.WebApp.Models;
using DorbeRex.Toolkit.Common;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/sqlqueries")]
    public class SqlQueriesController : ApiController
    {
        private readonly IDalServiceFactory _dalServiceFactory;
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(SqlQueriesController));
        /// <summary>
        /// Format template whose {0} is the missing column name, e.g. "SPW_ID is a required column
        /// and is missing from your query...".
        /// </summary>
        private readonly string _missingRequredColumnError = "{0} is a required column and is missing from your query. Please check the example and type a valid query to be validated against the database.";


        public SqlQueriesController(IDalServiceFactory dalServiceFactory)
        {
            _dalServiceFactory = dalServiceFactory;
        }

        [HttpPost]
        [Route("run")]
        public TestQueryResponse Run([FromBody]SqlQueryRequest request)
        {
            // Both lists start empty, so modes that fill nothing still return empty lists rather
            // than nulls.
            var response = new TestQueryResponse
            {
                Metadata = new List<string>(),
                CompilationErrors = new List<string>()
            };

            try
            {
                // The chained assignment echoes the normalized text back in the response and also
                // uses it for every check below, so the caller sees the exact text that was
                // validated.
                response.QueryText = request.QueryText = SqlQueryProcessor.FixParamAndColumnCasing(request.QueryText);

                request.RelatedQuery = SqlQueryProcessor.FixParamAndColumnCasing(request.RelatedQuery);


                // A QueryMode not named in the cases skips all checks and returns empty Metadata
                // with no errors.
                switch (request.QueryMode)
                {
                    case SqlQueryRequest.QueryType.AdditionalChanges:
                        TestAdditionalChangesSql(request.QueryText);
                        break;
                    case SqlQueryRequest.QueryType.MetadataGeneration:
                        TestMetadataGenerationQuery(request.QueryText);
                        break;
                    case SqlQueryRequest.QueryType.Enumeration:
                    case SqlQueryRequest.QueryType.Item:
                        var connectionService = _dalServiceFactory.GetSqlConnectionService();

                        // Enumeration and item modes need a real database, looked up by the
                        // request's ConnectionId.
                        var connection = connectionService.Get(request.ConnectionId);

                        response.Metadata = ExtractColumns(request.QueryMode, request.QueryText, request.RelatedQuery, connection).ToList();
                        break;
                }


                return response;
            }
            catch (Exception ex)
            {
                // Only ex.Message reaches the client; the full exception goes to the log.
                _logger.Debug("An error occured during script compilation. Exception: ", ex);

                response.CompilationErrors.Add(ex.Message);
                return response;
            }

        }

        private IEnumerable<string> ExtractColumns(SqlQueryRequest.QueryType queryType, string query, string relatedQuery, SqlConnectionItem connection)
        {
            // Any mode other than Enumeration takes the item path; Run calls this only for
            // Enumeration or Item.
            return queryType == SqlQueryRequest.QueryType.Enumeration ? TestEnumSqlAndExtractColumns(query, connection) : TestItemSqlAndExtractcolumns(query, relatedQuery, connection);
        }

        private IEnumerable<string> TestEnumSqlAndExtractColumns(string query, SqlConnectionItem connection)
        {
            var columns = new List<string>();

            if (string.IsNullOrWhiteSpace(query))
                throw new Exception("Received an empty query. Please check the example and type a valid query to be validated against the database.");

            // This is a case-insensitive substring test, so SPW_ID anywhere in the text passes,
            // including inside a longer identifier.
            if (query.IndexOf("SPW_ID", StringComparison.OrdinalIgnoreCase) == -1)
                throw new Exception(string.Format(_missingRequredColumnError, "SPW_ID"));

            try
            {
                using IDbConnection conn = SQLSource.GetConnection(connection);

                using var command = conn.CreateCommand();

                command.CommandType = CommandType.Text;

                command.CommandText = query;

                var providerFactory = new DbProviderFactoriesWrapper(connection.DataProvider);

                // Before the command runs, the provider wrapper sets a last-update value of twenty
                // years before the current time on it.
                providerFactory.SetLastUpdateParam(command, DateTime.Now.AddYears(-20), null);

                // The query is executed for real. Its schema table has one row per result column,
                // and each row's ColumnName is collected below.
                using var reader = command.ExecuteReader();

                var schemaTable = reader.GetSchemaTable();

                if (schemaTable != null)
                {
                    for (var i = 0; i < schemaTable.Rows.Count; i++)
                    {
                        var dataRow = schemaTable.Rows[i];

                        columns.Add((string)dataRow["ColumnName"]);
                    }
                }

                reader.Close();

            }
            catch (Exception ex)
            {
                _logger.Error("[TestEnumerationQuery] failed. Exception: ", ex);

                // The original message is appended so the client can see why the database rejected
                // the query.
                throw new Exception("Failed to test the enumeration query against the configured database." +
                    "Please check the exception trace for more details." +
                    "ExceptionTrace:" + ex.Message);
            }

            // If the schema gave no columns, the SQL text is parsed instead. Qualified names keep
            // the part after the first dot, e.g. "t.SPW_ID" becomes "SPW_ID".
            if (!columns.Any())
                columns.AddRange(SqlQueryProcessor.ParseSQLAndExtractColumns(query).Select(field => field.Contains(".") ? field.Split('.')[1] : field));

            return columns;
        }

        /// <summary>
        /// The enumeration query arrives here as the request's RelatedQuery and must be non-empty,
        /// because SQLSource uses it together with the item query to extract columns.
        /// </summary>
        private IEnumerable<string> TestItemSqlAndExtractcolumns(string itemQuery, string enumerationQuery, SqlConnectionItem connection)
        {
            if (string.IsNullOrWhiteSpace(itemQuery))
                throw new Exception("The item query is empty." +
                    "Please check the example and type a valid query to be validated against the database.");

            if (string.IsNullOrWhiteSpace(enumerationQuery))
                throw new Exception("The enumeration query is empty. The enumeration query is required to properly" +
                    " validate the item definition query. Please check the example and type a valid " +
                    "query to be validated against the database.");


            // Either the @I_ or @S_ form of the id parameter satisfies the check, matched
            // case-insensitively as a substring.
            if (itemQuery.IndexOf("@I_SPW_ID", StringComparison.OrdinalIgnoreCase) == -1 && itemQuery.IndexOf("@S_SPW_ID", StringComparison.OrdinalIgnoreCase) == -1)
                throw new Exception("@I_SPW_ID or @S_SPW_ID parameter is missing");

            return SQLSource.ExtractColumnFromQuery(itemQuery, enumerationQuery, connection);
        }

        private void TestAdditionalChangesSql(string query)
        {
            // An empty query is accepted silently here, unlike the enumeration and item checks,
            // where empty input throws.
            if (string.IsNullOrWhiteSpace(query)) return;

            if (query.IndexOf("SPW_ID", StringComparison.OrdinalIgnoreCase) == -1)
                throw new Exception(string.Format(_missingRequredColumnError, "SPW_ID"));

            if (query.IndexOf("@SPW_LASTUPDATE", StringComparison.OrdinalIgnoreCase) == -1 && query.IndexOf("@SPW_LASTUPDATEUTC", StringComparison.OrdinalIgnoreCase) == -1)
                throw new Exception("@SPW_LASTUPDATE or @SPW_LASTUPDATEUTC parameter is missing");
        }

        private void TestMetadataGenerationQuery(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return;

            // Columns come from parsing the text only, with no database call; qualified names are
            // reduced as in the enumeration fallback.
            var columns = SqlQueryProcessor.ParseSQLAndExtractColumns(query).Select(field => field.Contains(".") ? field.Split('.')[1] : field);

            // Contains uses case-sensitive default string equality, so these names are matched as
            // left by the casing normalization in Run. The three checks run in order, and only the
            // first missing column is reported.
            if (!columns.Contains("SPW_PROPERTY"))
                throw new Exception(string.Format(_missingRequredColumnError, "SPW_PROPERTY"));

            if (!columns.Contains("SPW_COLUMN"))
                throw new Exception(string.Format(_missingRequredColumnError, "SPW_COLUMN"));

            if (!columns.Contains("SPW_COLTYPE"))
                throw new Exception(string.Format(_missingRequredColumnError, "SPW_COLTYPE"));
        }
    }
}

/*
 * Reads crawl results from SQL Server tables (items, CrawlMessages, ItemQueue, PermanentChangelog)
 * and turns them into summaries, statistics and per-item logs, and marks items for another crawl.
 * A JSON filter is either a group with logic and filters or a leaf with field, operator and value.
 * BuildSqlFilter walks it recursively and calls MapField on each leaf, which yields a SQL fragment
 * plus named parameters that the query methods append to their WHERE clauses. The paged queries
 * send the page query and a COUNT query in one batch and read the total from the second result set
 * into the out parameter. Each public method opens its own connections from the stored connection
 * string, so instances hold only that string and a static logger.
 */
using Azure.Search.Documents.Models;
using DorbeRex.Search.Logging;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using DorbeRex.Search.DataAccess.Filtering;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace DorbeRex.Search.DataAccess.DbImpl
{
	public class DbCrawlLogService : ICrawlLogService
	{
		/// <summary>
		/// Only the connection string is kept; each method opens and disposes its own
		/// SqlConnection, so no connection is shared between calls.
		/// </summary>
		private readonly string connectionString;
		private static readonly ILogger _logger = LogManager.GetLogger(typeof(DbCrawlLogService));

		public DbCrawlLogService(string connectionString)
		{
			this.connectionString = connectionString;
		}

		/// <summary>
		/// Groups the messages of one target and content (and of one crawl when jobHistoryId &gt;
		/// 0) by folder flag, type, hash and source, counts each group and attaches one sample
		/// message text. Groups are ordered errors first, then warnings, then others, folder groups
		/// ahead of document groups, and smaller counts first. The total is the number of groups
		/// before paging.
		/// </summary>
		public List<CrawlLogSummaryItem> GetCrawlLogSummaryItems(
			int targetId,
			int contentId,
			int jobHistoryId,
			string filter,
			int take,
			int skip,
			out int total)
		{
			List<CrawlLogSummaryItem> list = new List<CrawlLogSummaryItem>();
			SqlFilterInfo sqlFilterInfo = new SqlFilterInfo();
			if (!string.IsNullOrEmpty(filter))
			{
				sqlFilterInfo = BuildSqlFilter(JObject.Parse(filter));
				_logger.Trace("[GetCrawlLogSummaryItems] Applying received filter on crawl log summary items query " + sqlFilterInfo.SqlFilter);
			}

			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				connection.OpenWithRetry();
				using (SqlCommand sqlCommand = new SqlCommand())
				{
					sqlCommand.Connection = connection;
					// A jobHistoryId of 0 or less drops the crawl condition and covers all crawls;
					// @CrawlId is still added below but is then unused.
					string str1 = jobHistoryId > 0 ? "AND CrawlId = @CrawlId" : "";
					string str2 = "TargetId = @TargetId AND ContentId = @ContentId " + str1;
					// The filter is applied only inside the subquery that picks the sample
					// message, not to the grouping. A group's ItemCount therefore counts all of
					// its messages, and the filter only decides whether the group appears, through
					// "Message IS NOT NULL".
					string str3 = !string.IsNullOrEmpty(sqlFilterInfo.SqlFilter) ? "AND " + sqlFilterInfo.SqlFilter : "";

					sqlCommand.CommandText = @"
                     SELECT * FROM (
                      SELECT A.*, (SELECT TOP 1 Message FROM CrawlMessages B WITH (NOLOCK) WHERE " + str2 + @" AND A.MessageHash = B.MessageHash " + str3 + @") AS Message FROM (
                       SELECT IsFolderRelated, MessageType, MessageHash, Source, COUNT(*) AS ItemCount					   
                        FROM CrawlMessages A WITH (NOLOCK)
                        WHERE " + str2 + @"
                        GROUP BY IsFolderRelated, MessageType, MessageHash, Source
                       ) A
                      ) C WHERE Message IS NOT NULL
                      ORDER BY MessageType ASC, IsFolderRelated DESC, ItemCount";
					
					// With take <= 0 no OFFSET is added, so every group is returned and skip is
					// ignored. With skip 20 and take 10, rows 21 to 30 are returned.
					if (take > 0)
						sqlCommand.CommandText += string.Format(" OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY", skip, take);
					
					// Repeats the grouped query without ORDER BY or paging, so the count covers
					// every group that survives the filter.
					sqlCommand.CommandText += ";SELECT COUNT(*) FROM (\r\n                      SELECT A.*, (SELECT TOP 1 Message FROM CrawlMessages B WITH(NOLOCK) WHERE " + str2 + "\r\n                    AND A.MessageHash = B.MessageHash " + str3 + ") AS Message FROM(\r\n                       SELECT IsFolderRelated, MessageType, MessageHash, Source, COUNT(*) AS ItemCount\r\n                        FROM CrawlMessages A WITH(NOLOCK)\r\n                        WHERE " + str2 + "\r\n                    GROUP BY IsFolderRelated, MessageType, MessageHash, Source\r\n                       ) A\r\n                      ) C WHERE Message IS NOT NULL";

					sqlCommand.Parameters.AddWithValue("@TargetId", targetId);
					sqlCommand.Parameters.AddWithValue("@ContentId", contentId);
					sqlCommand.Parameters.AddWithValue("@CrawlId", jobHistoryId);
					
					foreach (var parameterPair in sqlFilterInfo.ParametersList)
						sqlCommand.Parameters.AddWithValue(parameterPair.Key, parameterPair.Value);

					using (SqlDataReader sqlDataReader = sqlCommand.ExecuteReader())
					{
						while (sqlDataReader.Read())
							list.Add(new CrawlLogSummaryItem()
									{
										IsFolderRelated = (bool)sqlDataReader["IsFolderRelated"],
										Message = (string)sqlDataReader["Message"] + " [" + (string)sqlDataReader["Source"] + "]",
										MessageHash = (int)sqlDataReader["MessageHash"],
										MessageType = ParseMessageType((string)sqlDataReader["MessageType"]),
										Count = (int)sqlDataReader["ItemCount"],
									});
						
						// Moves to the second result set of the batch, which is the single-row
						// COUNT. This is the only place total is assigned.
						sqlDataReader.NextResult();
						sqlDataReader.Read();
						total = (int)sqlDataReader[0];
					}
				}
			}
			return list;
		}

		/// <summary>
		/// The comparison ignores case. Any code other than E or W, including an empty string, maps
		/// to Success, and a null string throws from ToUpper.
		/// </summary>
		private CrawlLogSummaryMessageType ParseMessageType(string s)
		{
			switch (s.ToUpper())
			{
				case "E":
					return CrawlLogSummaryMessageType.Error;
				case "W":
					return CrawlLogSummaryMessageType.Warning;
				default:
					return CrawlLogSummaryMessageType.Success;
			}
		}

		/// <summary>
		/// Counts the documents of one target and content by status, then counts the crawl's queue
		/// entries on the same connection. The first reader is closed by its using block before the
		/// second command runs.
		/// </summary>
		public CrawlStatistics GetCrawlStatistics(int targetId, int contentId, int jobHistoryId)
		{
			CrawlStatistics statistics = new CrawlStatistics();

			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				connection.OpenWithRetry();

				using (SqlCommand command = new SqlCommand())
				{
					command.Connection = connection;

					string sqlCrawlWhere = jobHistoryId > 0 ? "AND lastsync_id = @CrawlId" : "";
					// When jobHistoryId is 0, rows with change type D are excluded. For a specific
					// crawl they are counted. A negative id adds neither clause, so all crawls and
					// deleted rows are counted.
					string sqlIsDeleted = jobHistoryId == 0 ? "AND ChangeType != 'D'" : "";

					// Items
					command.CommandText = $@"SELECT status, COUNT(*) AS itemCount FROM items WITH (NOLOCK) WHERE dest_id = @TargetId AND contentId = @ContentId " + sqlCrawlWhere + " " + sqlIsDeleted + " GROUP BY status";

					command.Parameters.AddWithValue("@TargetId", targetId);
					command.Parameters.AddWithValue("@ContentId", contentId);
					command.Parameters.AddWithValue("@CrawlId", jobHistoryId);

					using (SqlDataReader reader = command.ExecuteReader())
						while (reader.Read())
						{
							string status = (string)reader["status"];
							int count = (int)reader["itemCount"];
							// GROUP BY status yields one row per status, so each property is
							// assigned once, not accumulated. Statuses other than S, W and E are
							// ignored.
							switch (status)
							{
								case "S":
									statistics.DocumentsWithoutMessages = count;
									continue;
								case "W":
									statistics.DocumentsWithWarnings = count;
									continue;
								case "E":
									statistics.DocumentsWithErrors = count;
									continue;
								default:
									continue;
							}
						}
				}

				using (SqlCommand command = new SqlCommand())
				{
					command.Connection = connection;
					// The queue count is keyed on JobHistoryId alone, without target or content,
					// and skips cleanup entries.
					command.CommandText = $@"SELECT status, COUNT(*) AS itemCount FROM ItemQueue WITH (NOLOCK) WHERE JobHistoryId=@CrawlId AND IsCleanUp = 0 GROUP BY status";

					command.Parameters.AddWithValue("@CrawlId", jobHistoryId);

					using (SqlDataReader reader = command.ExecuteReader())
						while (reader.Read())
						{
							string status = (string)reader["status"];
							int itemCount = (int)reader["itemCount"];

							// Every status adds to the total, but only Finished and Failed,
							// compared by enum name, add to the processed count. For example, rows
							// Finished 3, Failed 2 and one other status with 5 give a total of 10
							// and 5 processed.
							statistics.TotalItemsInQueue = statistics.TotalItemsInQueue + itemCount;

							if (status == CrawlItemStatus.Finished.ToString() || status == CrawlItemStatus.Failed.ToString())
								statistics.ProcessedItemsInQueue = statistics.ProcessedItemsInQueue + itemCount;
						}
				}
			}
			return statistics;
		}

		/// <summary>
		/// Same item statistics as the overload above, but across all targets and contents. No
		/// queue query runs here, so the queue properties stay at their defaults.
		/// </summary>
		public CrawlStatistics GetCrawlStatistics(int jobHistoryId)
		{
			CrawlStatistics statistics = new CrawlStatistics();

			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				connection.OpenWithRetry();

				using (SqlCommand command = new SqlCommand())
				{
					command.Connection = connection;

					// "1 = 1" keeps the WHERE clause valid when there is no crawl condition,
					// because the deleted-row clause starts with AND.
					string sqlCrawlWhere = jobHistoryId > 0 ? "lastsync_id = @CrawlId" : "1 = 1";
					string sqlIsDeleted = jobHistoryId == 0 ? "AND ChangeType != 'D'" : "";

					// Items
					command.CommandText = $@"SELECT status, COUNT(*) AS itemCount FROM items WITH (NOLOCK) WHERE " + sqlCrawlWhere + " " + sqlIsDeleted + " GROUP BY status";
					
					command.Parameters.AddWithValue("@CrawlId", jobHistoryId);

					using (SqlDataReader reader = command.ExecuteReader())
						while (reader.Read())
						{
							string status = (string)reader["status"];
							int count = (int)reader["itemCount"];
							switch (status)
							{
								case "S":
									statistics.DocumentsWithoutMessages = count;
									continue;
								case "W":
									statistics.DocumentsWithWarnings = count;
									continue;
								case "E":
									statistics.DocumentsWithErrors = count;
									continue;
								default:
									continue;
							}
						}
				}
			}
			return statistics;
		}

		/// <summary>
		/// Works in three steps: page items from the items table, attach their CrawlMessages rows,
		/// then add document recrawl notes enriched from PermanentChangelog. The result holds one
		/// entry per unique hash, with messages sorted by type.
		/// </summary>
		public List<CrawlLogItem> GetCrawlLogItems(
			int targetId,
			int contentId,
			int jobHistoryId,
			string filter,
			string orderBy,
			int take,
			int skip,
			int? messageHash,
			out int total)
		{
			// Keyed by uniqueHash. When the join returns the same item more than once, the first
			// row's object is kept.
			Dictionary<string, CrawlLogItem> crawlItemsMap = new Dictionary<string, CrawlLogItem>();//To handle 2 messages returning for a single item.
			SqlFilterInfo sqlFilterInfo = new SqlFilterInfo();

			if (!string.IsNullOrEmpty(filter))
				sqlFilterInfo = BuildSqlFilter(JObject.Parse(filter));

			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				connection.OpenWithRetry();

				using (SqlCommand command = new SqlCommand())
				{
					command.Connection = connection;

					string sqlCrawlWhere = jobHistoryId > 0 ? "AND lastsync_id = @CrawlId" : "";
					string sqlIsDeleted = jobHistoryId == 0 ? "AND ChangeType != 'D'" : "";
					string sqlFilterWhere = "dest_id = @TargetId AND items.ContentId = @ContentId " + sqlCrawlWhere;
					string sqlJoinMessages = "";

					// When a message hash is given, only items that have that message are
					// returned, and the count query uses the same join.
					if (messageHash.HasValue)
						sqlJoinMessages = " INNER JOIN CrawlMessages WITH (NOLOCK) ON CrawlMessages.ContentId = @ContentId AND CrawlMessages.ItemUniqueHash = items.uniqueHash AND MessageHash = @MessageHash ";

					if (!string.IsNullOrEmpty(sqlFilterInfo.SqlFilter))
					{
						_logger.Trace("[GetCrawlLogItems] Applying received filter on crawl log items query " + sqlFilterInfo.SqlFilter);
						sqlFilterWhere = sqlFilterWhere + " AND " + sqlFilterInfo.SqlFilter;
					}

					// orderBy is kept only if it contains letters, digits, underscores, dots,
					// whitespace and commas; otherwise it is dropped. It becomes a secondary key,
					// so "status desc" gives "ORDER BY lastsync_id DESC , status desc, url".
					if (!string.IsNullOrEmpty(orderBy) && !Regex.IsMatch(orderBy, @"^[A-Za-z0-9_\.\s,]+$"))
						orderBy = "";

					if (!string.IsNullOrEmpty(orderBy))
						orderBy = ", " + orderBy;

					// OFFSET is always present because FETCH needs it. With take <= 0 every row
					// from skip onward is returned.
					command.CommandText = $@"SELECT status, lastUpdate_d, isFolder, url, changeType, items.uniqueHash, processingTime, failedPage FROM items WITH (NOLOCK) {sqlJoinMessages} WHERE {sqlFilterWhere} {sqlIsDeleted} ORDER BY lastsync_id DESC {orderBy}, url OFFSET {skip} ROWS" + (take > 0 ? $" FETCH NEXT {take} ROWS ONLY" : "");
					command.CommandText = command.CommandText + ";SELECT COUNT(*) FROM items WITH (NOLOCK) " + sqlJoinMessages + " WHERE " + sqlFilterWhere + " " + sqlIsDeleted;

					command.Parameters.AddWithValue("@TargetId", targetId);
					command.Parameters.AddWithValue("@ContentId", contentId);
					command.Parameters.AddWithValue("@CrawlId", jobHistoryId);

					foreach (var parameter in sqlFilterInfo.ParametersList)
						command.Parameters.AddWithValue(parameter.Key, parameter.Value);

					if (messageHash.HasValue)
						command.Parameters.AddWithValue("@MessageHash", messageHash.Value);

					using (SqlDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							CrawlLogItem crawlLogItem = new CrawlLogItem();
							// A status other than S, W or E leaves Status at its default value.
							switch ((string)reader["status"])
							{
								case "S":
									crawlLogItem.Status = CrawlLogItemStatus.Success;
									break;
								case "W":
									crawlLogItem.Status = CrawlLogItemStatus.Warning;
									break;
								case "E":
									crawlLogItem.Status = CrawlLogItemStatus.Error;
									break;
							}

							// ToLocalTime treats a value of unspecified kind as UTC, so the stored
							// time is taken to be UTC.
							crawlLogItem.LastUpdate = ((DateTime)reader["lastUpdate_d"]).ToLocalTime();
							crawlLogItem.Type = (bool)reader["isFolder"] ? CrawlLogItemType.Folder : CrawlLogItemType.Document;
							object obj1 = reader["url"];
							crawlLogItem.Url = obj1 == DBNull.Value ? "" : (string)obj1;

							switch ((string)reader["changeType"])
							{
								case "A":
									crawlLogItem.ChangeType = CrawlLogItemChangeType.Add;
									break;
								case "U":
									crawlLogItem.ChangeType = CrawlLogItemChangeType.Update;
									break;
								case "D":
									crawlLogItem.ChangeType = CrawlLogItemChangeType.Delete;
									break;
							}

							crawlLogItem.ItemUniqueHash = (string)reader["uniqueHash"];
							// The stored value is in milliseconds, so 1500 becomes 1.5 seconds.
							crawlLogItem.ProcessingTime = (int)reader["processingTime"] / 1000f;

							if (!crawlItemsMap.ContainsKey(crawlLogItem.ItemUniqueHash))
								crawlItemsMap.Add(crawlLogItem.ItemUniqueHash, crawlLogItem);

							object obj2 = reader["failedPage"];
							// Folders get a recrawl note. An empty failedPage gives the plain
							// text, a non-empty one gives the "from the page it failed" text, and
							// NULL gives the plain text hidden.
							if (crawlLogItem.Type == CrawlLogItemType.Folder)
							{                                
								string text = (obj2 as string ?? "") == "" ? "Folder will be reprocessed on next incremental crawl. [Connectivity Hub]" : "Folder will be reprocessed on next incremental crawl from the page it failed. [Connectivity Hub]";
								crawlLogItem.Messages.Add(new CrawlLogItem.Message()
								{
									Type = CrawlLogItemStatus.Success,
									Text = text,
									IsRecrawlMessage = true,
									IsHidden = obj2 == DBNull.Value
								});
							}
						}
						
						reader.NextResult();
						reader.Read();
						total = (int)reader[0];
					}
				}
			}
				
			// The enrichment queries run only when the page returned at least one item, which also
			// avoids an empty IN list.
			if (crawlItemsMap.Count > 0)
			{
				// Hashes are embedded as quoted literals with single quotes doubled, so ab'c
				// becomes 'ab''c'. The same list serves both follow-up queries.
				string crawlItemsSql = string.Join(", ", crawlItemsMap.Values.Select(r => "'" + r.ItemUniqueHash.Replace("'", "''") + "'"));
				
				using (SqlConnection connection = new SqlConnection(connectionString))
				{
					connection.OpenWithRetry();

					using (SqlCommand command = new SqlCommand())
					{
						command.Connection = connection;
					
						string sqlCrawlWhere = jobHistoryId > 0 ? "AND CrawlId = @CrawlId" : "";
					
						command.CommandText = "SELECT ItemUniqueHash, MessageType, Message, Parameters, Source, MessageHash FROM CrawlMessages WITH (NOLOCK) WHERE TargetId = @TargetId AND ContentId = @ContentId " + sqlCrawlWhere + " AND ItemUniqueHash IN (" + crawlItemsSql + ")";
						command.Parameters.AddWithValue("@TargetId", targetId);
						command.Parameters.AddWithValue("@ContentId", contentId);
						command.Parameters.AddWithValue("@CrawlId", jobHistoryId);

						using (SqlDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								string itemUniqueHash = (string)reader["ItemUniqueHash"];
								string msg = (string)reader["Message"];
								int messageHashCode = (int)reader["MessageHash"];
								string source = (string)reader["Source"];
								CrawlLogItemStatus type = CrawlLogItemStatus.Success;

								switch ((string)reader["MessageType"])
								{
									case "W":
										type = CrawlLogItemStatus.Warning;
										break;
									case "E":
										type = CrawlLogItemStatus.Error;
										break;
								}

								string parameters = null;

								object parametersObject = reader["Parameters"];
								if (!(parametersObject == DBNull.Value))
									parameters = (string)parametersObject;

								// Non-empty parameters are added in parentheses. Message "Access
								// denied" with parameters "x" from source S becomes "Access denied
								// ( x ) [S]".
								if (!string.IsNullOrEmpty(parameters))
									msg = msg + " ( " + parameters + " )";

								// The IN list limits the rows to hashes collected above, which the
								// indexer looks up in the map.
								crawlItemsMap[itemUniqueHash].Messages.Add(new CrawlLogItem.Message()
								{
									Type = type,
									Text = msg + " [" + source + "]",
									MessageHash = messageHashCode
								});
							}
						}
					}
				}


				using (SqlConnection connection = new SqlConnection(connectionString))
				{
					connection.OpenWithRetry();

					using (SqlCommand command = new SqlCommand())
					{
						command.Connection = connection;
						command.CommandText = "SELECT uniqueHash, errorCount FROM PermanentChangelog WITH (NOLOCK) WHERE ContentId = @ContentId AND uniqueHash IN (" + crawlItemsSql + ")";
						command.Parameters.AddWithValue("@ContentId", contentId);

						// The hidden note is added to every document before PermanentChangelog is
						// read, so it is each document's last message. Documents found in that
						// table have it made visible below.
						foreach (CrawlLogItem crawlLogItem in crawlItemsMap.Values)
							if (crawlLogItem.Type == CrawlLogItemType.Document)
								crawlLogItem.Messages.Add(new CrawlLogItem.Message()
								{
									Type = CrawlLogItemStatus.Success,
									Text = "Document will be reprocessed on next incremental crawl.",
									IsRecrawlMessage = true,
									IsHidden = true
								});

						using (SqlDataReader reader = command.ExecuteReader())
							while (reader.Read())
							{
								string uniqueHash = (string)reader["uniqueHash"];
								int errorCount = (int)reader["errorCount"];
								CrawlLogItem.Message message = crawlItemsMap[uniqueHash].Messages.Last<CrawlLogItem.Message>();

								// An errorCount of 3 adds "(It was retried 2 times already.)". A
								// count of 1 adds nothing.
								if (errorCount > 1)
									message.Text += $" (It was retried {errorCount - 1} times already.)";

								message.IsHidden = false;
							}

						// The source suffix is added after any retry text, to every document's
						// note, whether hidden or not.
						foreach (CrawlLogItem crawlLogItem in crawlItemsMap.Values)
							if (crawlLogItem.Type == CrawlLogItemType.Document)
								crawlLogItem.Messages.Last<CrawlLogItem.Message>().Text += " [Connectivity Hub]";
					}
				}

				// Orders messages by the numeric value of their Type. List.Sort is not stable, so
				// messages of the same type may change order.
				foreach (CrawlLogItem crawlLogItem in crawlItemsMap.Values)
					crawlLogItem.Messages.Sort((a, b) => (int)a.Type < (int)b.Type ? -1 : 1);
			}

			return crawlItemsMap.Values.ToList<CrawlLogItem>();
		}

		/// <summary>
		/// Deletes items with change type D whose lastupdate_d is older than maxAge, in batches of
		/// 1000, until a batch deletes fewer rows. The total is returned; for example, 2500
		/// matching rows give batches of 1000, 1000 and 500 and return 2500. The cutoff is computed
		/// once, before the loop.
		/// </summary>
		public int RemoveOldEntries(TimeSpan maxAge)
		{
			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				connection.OpenWithRetry();

				using (SqlCommand command = new SqlCommand())
				{
					command.Connection = connection;
					command.CommandText = "DELETE TOP (1000) FROM items WHERE changeType = 'D' AND lastupdate_d < @startDate";
					command.Parameters.AddWithValue("@startDate", DateTime.UtcNow - maxAge);

					int result = 0;
					int rows = 1000;
					while (rows == 1000)
					{                       
						rows = command.ExecuteNonQuery();
						result += rows;
						if (rows < 1000)
						{
							break;
						}
					}

					return result;
				}
			}
		}

		private SqlFilterInfo BuildSqlFilter(dynamic filter)
		{
			SqlFilterInfo sqlFilterInfo = new SqlFilterInfo();

			if (filter.logic != null)
			{
				List<string> stringList = new List<string>();
				string str = filter.logic.ToString().ToUpper();
				if (str != "OR")
					str = "AND";

				foreach (dynamic filter1 in filter.filters)
				{
					SqlFilterInfo sqlFilter = BuildSqlFilter(filter1);
					stringList.Add(sqlFilter.SqlFilter);

					foreach (var parameter in sqlFilter.ParametersList)
						sqlFilterInfo.ParametersList.Add(parameter.Key, parameter.Value);
				}

				string str1 = string.Join(" " + str + " ", stringList);

				if (str == "OR")
					sqlFilterInfo.SqlFilter = "(" + str1 + ")";
				else
					sqlFilterInfo.SqlFilter = str1;
			}
			else
			{
				// A leaf is read through the dynamic JSON object. The operator is read through the
				// indexer because operator is a C# keyword.
				FilterMappingInfo filterMappingInfo = MapField(new FilterMappingInfo
				{
					FieldValue = filter.value.ToString(),
					FieldName = filter.field.ToString(),
					Operator = filter["operator"].ToString()
				});
				sqlFilterInfo.SqlFilter = filterMappingInfo.FieldName + " " + filterMappingInfo.Operator + " " + filterMappingInfo.ParameterName;
				sqlFilterInfo.ParametersList.Add(filterMappingInfo.ParameterName, filterMappingInfo.FieldValue);
			}
			return sqlFilterInfo;
		}

		/// <summary>
		/// Translates a filter leaf's field name, value and operator into a column, a stored value
		/// and a SQL operator, then checks the field against an identifier pattern and the operator
		/// against a fixed list, throwing ArgumentException on failure. Unlisted field names pass
		/// through unchanged if they match the pattern. Unlisted operator strings must already be
		/// SQL, so "&lt;&gt;" is accepted and "neq" is rejected.
		/// </summary>
		public FilterMappingInfo MapField(FilterMappingInfo filterMappingInfo)
		{
			string FieldName = filterMappingInfo.FieldName;
			string FieldValue = filterMappingInfo.FieldValue;
			string Operator = filterMappingInfo.Operator;

			switch (FieldName)
			{
				case "status":
				case "changeType":
					// Only the first character is kept, so "Error" becomes "E". An empty value
					// throws from Substring.
					FieldValue = FieldValue.Substring(0, 1);
					break;
				case "timestamp":
					FieldName = "lastupdate_d";
					break;
				case "type":
					FieldName = "isFolder";
					// Any value other than exactly "Folder" maps to 0, meaning a document.
					FieldValue = !(FieldValue == "Folder") ? "0" : "1";
					break;
				case "url":
					FieldName = "url";
					break;
				case "processingTime":
					// Seconds become whole milliseconds by truncation, so "1.5" becomes "1500".
					// float.Parse uses the current culture.
					FieldValue = ((int)(float.Parse(FieldValue) * 1000f)).ToString();
					break;
			}

			switch (Operator)
			{
				case "eq":
					Operator = "=";
					break;
				case "lt":
					Operator = "<";
					break;
				case "gt":
					Operator = ">";
					break;
				case "startswith":
					Operator = "LIKE";
					FieldValue = FieldValue + "%";
					break;
				case "doesnotstartwith":
					Operator = "NOT LIKE";
					FieldValue = FieldValue + "%";
					break;
				case "contains":
					Operator = "LIKE";
					FieldValue = "%" + FieldValue + "%";
					break;
				case "doesnotcontain":
					Operator = "NOT LIKE";
					FieldValue = "%" + FieldValue + "%";
					break;
			}

			if (!Regex.IsMatch(FieldName ?? "", @"^[A-Za-z_][A-Za-z0-9_\.]*$") || !Regex.IsMatch(Operator ?? "", @"^(=|<|>|<=|>=|<>|!=|LIKE|NOT LIKE)$"))
				throw new ArgumentException("Unsupported filter field or operator.");

			if (FieldName != "isFolder" && FieldName != "processingTime")
				FieldValue = FieldValue ?? "";
			
			// The parameter name is the field with dots replaced by underscores plus a
			// 32-character GUID without hyphens. This keeps names unique when several leaves
			// filter the same field and their parameters are merged.
			filterMappingInfo.ParameterName = "@" + FieldName.Replace(".", "_") + Guid.NewGuid().ToString().Replace("-", "");
			filterMappingInfo.FieldValue = FieldValue;
			filterMappingInfo.FieldName = FieldName;
			filterMappingInfo.Operator = Operator;
			return filterMappingInfo;
		}

		#region Sets items to recrawl
		/// <summary>
		/// In one transaction, looks up the item by target, content and hash. For a document, it
		/// inserts a PermanentChangeLog row with errorCount 1 unless one exists; for a folder, it
		/// clears failedPage. A missing item throws, and the transaction is rolled back.
		/// </summary>
		public void SetItemToRecrawl(int targetId, int contentId, string uniqueHash)
		{
			using (SqlConnection sqlConnection = new SqlConnection(connectionString))
			{
				sqlConnection.OpenWithRetry();
				SqlTransaction sqlTransaction = sqlConnection.BeginTransaction();
				try
				{
					string itemId;
					string itemSubId;
					string folderId;
					string folderSubId;
					bool isFolder;

					using (SqlCommand sqlCommand = new SqlCommand()
					{
						Connection = sqlConnection,
						Transaction = sqlTransaction
					})
					{
						sqlCommand.CommandText = "SELECT itemid, itemsubid, folderid, foldersubid, isFolder FROM items WITH (NOLOCK) WHERE dest_id = @targetId AND contentId = @contentId AND uniqueHash = @uniqueHash";
						sqlCommand.Parameters.AddWithValue("@targetId", targetId);
						sqlCommand.Parameters.AddWithValue("@contentId", contentId);
						sqlCommand.Parameters.Add("@uniqueHash", System.Data.SqlDbType.VarChar, 50).Value = uniqueHash;
						using (SqlDataReader sqlDataReader = sqlCommand.ExecuteReader())
						{
							if (sqlDataReader.Read())
							{
								itemId = (string)sqlDataReader["itemid"];
								itemSubId = (string)sqlDataReader["itemsubid"];
								folderId = (string)sqlDataReader["folderid"];
								folderSubId = (string)sqlDataReader["foldersubid"];
								isFolder = (bool)sqlDataReader["isFolder"];
							}
							else
							{
								throw new System.ApplicationException("Item no longer exist");
							}
						}
					}
					// An existing PermanentChangeLog row is left untouched, so its error count is
					// not reset.
					if (!isFolder)
					{
						bool recordExists = false;
						using (SqlCommand sqlCommand = new SqlCommand()
						{
							Connection = sqlConnection,
							Transaction = sqlTransaction
						})
						{
							sqlCommand.CommandText = "SELECT COUNT(*) FROM PermanentChangeLog WITH (NOLOCK) WHERE contentId = @contentId AND uniqueHash = @uniqueHash";
							sqlCommand.Parameters.AddWithValue("@contentId", contentId);
							sqlCommand.Parameters.AddWithValue("@uniqueHash", uniqueHash);
							int num = (int)sqlCommand.ExecuteScalar();
							recordExists = num > 0;
						}
						if (!recordExists)
						{
							using (SqlCommand sqlCommand = new SqlCommand()
							{
								Connection = sqlConnection,
								Transaction = sqlTransaction
							})
							{
								DateTime utcNow = DateTime.UtcNow;
								// The same UTC timestamp fills the insert, last update and item
								// last update columns.
								sqlCommand.CommandText = "INSERT INTO PermanentChangeLog (contentid, itemid, itemsubid, folderid, foldersubid, error, insert_d, lastupdate_d, itemlastupdate_d, uniqueHash, status_c, errorCount) VALUES (@contentid, @itemid, @itemsubid, @folderid, @foldersubid, 'User Request', @utcNow, @utcNow, @utcNow, @uniqueHash, '', 1)";
								sqlCommand.Parameters.AddWithValue("@contentId", contentId);
								sqlCommand.Parameters.AddWithValue("@itemid", itemId);
								sqlCommand.Parameters.AddWithValue("@itemsubid", itemSubId);
								sqlCommand.Parameters.AddWithValue("@folderid", folderId);
								sqlCommand.Parameters.AddWithValue("@foldersubid", folderSubId);
								sqlCommand.Parameters.AddWithValue("@utcNow", utcNow);
								sqlCommand.Parameters.AddWithValue("@uniqueHash", uniqueHash);
								sqlCommand.ExecuteNonQuery();
							}
						}
					}
					else
					{
						using (SqlCommand sqlCommand = new SqlCommand()
						{
							Connection = sqlConnection,
							Transaction = sqlTransaction
						})
						{
							sqlCommand.CommandText = "UPDATE items SET failedPage = '' WHERE dest_id = @targetId AND contentId = @contentId AND uniqueHash = @uniqueHash";
							sqlCommand.Parameters.AddWithValue("@targetId", targetId);
							sqlCommand.Parameters.AddWithValue("@contentId", contentId);
							sqlCommand.Parameters.Add("@uniqueHash", System.Data.SqlDbType.VarChar, 50).Value = uniqueHash;
							sqlCommand.ExecuteNonQuery();
						}
					}
					sqlTransaction.Commit();
				}
				catch
				{
					// Any failure, including the missing-item exception, undoes the transaction
					// and is rethrown with its stack.
					sqlTransaction.Rollback();
					throw;
				}
			}
		}

		/// <summary>
		/// Marks every item carrying the given message hash in one target and content for recrawl.
		/// Documents get a PermanentChangeLog row and folders are reset. The two statements run
		/// without a transaction, so the first stays applied if the second fails.
		/// </summary>
		public void SetAllItemsToRecrawl(int targetId, int contentId, string messageHash)
		{
			using (SqlConnection sqlConnection = new SqlConnection(this.connectionString))
			{
				sqlConnection.OpenWithRetry();
				using (SqlCommand sqlCommand = new SqlCommand()
				{
					Connection = sqlConnection
				})
				{
					// Only documents (isFolder = 0) are merged, and only hashes without a row for
					// this content are inserted. Existing rows keep their error count.
					sqlCommand.CommandText = @"MERGE PermanentChangeLog AS T
                                             USING (SELECT itemid, itemsubId, folderid, foldersubid, uniqueHash, itemlastupdate_d FROM crawlMessages INNER JOIN items ON crawlMessages.ItemUniqueHash = items.uniqueHash AND items.dest_id = @targetId AND items.contentId = @contentId AND items.isFolder = 0 AND crawlMessages.TargetId = @targetId AND crawlMessages.ContentId = @contentId AND crawlMessages.MessageHash = @messageHash) S
                                              ON S.uniqueHash = T.UniqueHash AND T.contentId = @contentId
                                             WHEN NOT MATCHED THEN  
                                              INSERT (contentId, itemid, itemsubid, folderid, foldersubid, insert_d, lastupdate_d, errorCount, error, itemlastUpdate_d, uniqueHash, status_c)
                                               VALUES (@contentId, S.itemid, S.itemsubid, S.folderid, S.foldersubid, GETUTCDATE(), GETUTCDATE(), 1, 'User Request', GETUTCDATE(), S.uniqueHash, '');";
					sqlCommand.Parameters.AddWithValue("@targetId", targetId);
					sqlCommand.Parameters.AddWithValue("@contentId", contentId);
					sqlCommand.Parameters.AddWithValue("@messageHash", messageHash);
					sqlCommand.ExecuteNonQuery();
				}

				// First reset all the folders related to a message to failed page 0
				using (SqlCommand sqlCommand = new SqlCommand()
				{
					Connection = sqlConnection
				})
				{
					// Every matching folder is updated, whatever its current failedPage.
					sqlCommand.CommandText = @"UPDATE items
                                             SET failedPage = 0
                                            FROM items
                                             INNER JOIN CrawlMessages ON items.dest_id = @targetId AND items.contentId = @contentId AND items.isFolder = 1 AND items.uniqueHash = CrawlMessages.ItemUniqueHash AND CrawlMessages.TargetId = @targetId AND CrawlMessages.ContentId = @contentId AND CrawlMessages.MessageHash = @messageHash";
					sqlCommand.Parameters.AddWithValue("@targetId", targetId);
					sqlCommand.Parameters.AddWithValue("@contentId", contentId);
					sqlCommand.Parameters.AddWithValue("@messageHash", messageHash);
					sqlCommand.ExecuteNonQuery();
				}		
			}
		}
		#endregion
	}
}

namespace DorbeRex.Toolkit.Common
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Data;
    using System.Text;
    using Microsoft.Data.SqlClient;
    using DorbeRex.Search.DataAccess.DbImpl;
    using DorbeRex.Search.DataAccess;
    using DorbeRex.Search.Logging;

    public static class ChangeLogHelper
    {
        private const int MaxPermanentChangeLogRetryCount = 5;
        private static ILogger _logger = LogManager.GetLogger(typeof(ChangeLogHelper));

        public static ChangeLogData? LoadChangeLog(int contentSourceId, int crawlId, String folderId, String folderSubId, SqlConnection sqlConn)
        {
            _logger.Debug("Loading last changelog");
            var ht = System.Collections.Hashtable.Synchronized(new System.Collections.Hashtable(StringComparer.InvariantCultureIgnoreCase));
            var clExists = false;
            var changeList = "";
            TimeSpan time;
            try
            {
                var comd = new SqlCommand();
                comd.Connection = sqlConn;
                comd.CommandType = System.Data.CommandType.Text;
                comd.CommandText = "SELECT changelog, update_d FROM  CrawlLog WITH (NOLOCK) where content_id = @contentSourceId and crawl_id = @crawlId and folder_id = @folder_id and folder_SubId = @folder_subid";


                comd.Parameters.Add(new SqlParameter("@contentSourceId", System.Data.SqlDbType.Int));
                comd.Parameters["@contentSourceId"].Value = contentSourceId;

                comd.Parameters.Add(new SqlParameter("@crawlId", System.Data.SqlDbType.Int));
                comd.Parameters["@crawlId"].Value = crawlId;

                comd.Parameters.Add(new SqlParameter("@folder_id", System.Data.SqlDbType.NVarChar, 200));
                comd.Parameters["@folder_id"].Value = folderId;

                comd.Parameters.Add(new SqlParameter("@folder_subid", System.Data.SqlDbType.NVarChar, 200));
                comd.Parameters["@folder_subid"].Value = folderSubId;

                _logger.Trace("Executing the following SQL: {0}.", comd.CommandText);
                time = TimingManager.TimeActionElapsed(() =>
                {
                    var dr = comd.ExecuteReader();
                    if (dr.Read())
                    {
                        clExists = true;
                        changeList = dr["changelog"].ToString();
                        _logger.Trace("ChangeLog DB entry exists. Serialized changelog length: {0}, update_d: {1}.", changeList.Length, dr["update_d"]);
                    }
                    else
                    {
                        _logger.Trace("ChangeLog SQL query returned 0 results.");
                    }

                    dr.Close();
                });

                _logger.Trace($"Load ChangeLog: SQL execution took {time}.");
            }
            catch (Exception ex)
            {
                _logger.Debug("Exception loading change log", ex);
                throw new ApplicationException("Failed read ChangeLog entry:" + ex.Message);
            }
            finally
            {
                //its a good habbit to close the connection anyway
                sqlConn.Close();
            }

            
            if (clExists == false)
            {
                return null;
            } // if no entry

            // get change log
            var clMaxTime = DateTime.MinValue;
            if (changeList.Length != 0)
            {
                var sr = new StringReader(changeList);
                string line;
                do
                {
                    line = sr.ReadLine();
                    if (string.IsNullOrEmpty(line))
                        continue;

                    var lineList = line.Split('|');
                    if (lineList.Length == 1)
                    {
                        return null;
                    }

                    var age = new DateTime(long.Parse(lineList[1]));
                    ht[lineList[0]] = age;
                    if (age > clMaxTime)
                        clMaxTime = (DateTime) age;
                } while (line != null);

                sr.Close();
            }

            return new ChangeLogData()
            {
                ChangeLog = ht,
                MaxLastUpdateTime = DateTime.SpecifyKind(clMaxTime, DateTimeKind.Utc)
            };
        }

        /// <summary>
        /// Save a completed change log
        /// </summary>
        public static bool SaveChangeLog(System.Collections.Hashtable fht, int contentSourceId, int crawlId, string folderId, string folderSubId, bool testBenchMode, SqlConnection sqlConn)
        {
            if (testBenchMode)
            {  // we don't save a change log for testbench mode
                return true;
            }

            var lastSql = "";
            try
            {
                var dberrors = 0;
                var sql = " insert into crawllog (content_id,crawl_id,folder_id,folder_subid,changelog) values("
                                 + contentSourceId.ToString() + "," + crawlId.ToString()
                                 + " ,@FOLDERID"
                                 + ",@FOLDERSUBID"
                                 + ",@CHANGELOG)";
                var comd = new SqlCommand(sql, sqlConn);
                comd.CommandType = System.Data.CommandType.Text;

                _logger.Debug("SaveChangeLog: SQL to write changelog is: {0}.", comd.CommandText);

                comd.Parameters.Add(new SqlParameter("@FOLDERID", System.Data.SqlDbType.NVarChar, 200));
                comd.Parameters["@FOLDERID"].Value = folderId;

                comd.Parameters.Add(new SqlParameter("@FOLDERSUBID", System.Data.SqlDbType.NVarChar, 200));
                comd.Parameters["@FOLDERSUBID"].Value = folderSubId;

                comd.Parameters.Add(new SqlParameter("@CHANGELOG", System.Data.SqlDbType.NVarChar, -1));

                if (fht == null)
                {
                    comd.Parameters["@CHANGELOG"].Value = "N/A";
                }
                else
                {
                    var sb = new StringBuilder();
                    foreach (System.Collections.DictionaryEntry textEntry in fht)
                    {
                        var age = (DateTime) textEntry.Value;
                        sb.AppendLine(textEntry.Key.ToString() + "|" + age.Ticks.ToString());
                    }

                    comd.Parameters["@CHANGELOG"].Value = sb.ToString();
                }

                lastSql = comd.CommandText;
                dberrors = DbHelper.ExecuteCommand(comd, _logger);

                comd = new SqlCommand();
                comd.Connection = sqlConn;
                comd.CommandType = System.Data.CommandType.Text;
                if (testBenchMode)
                {
                    comd.CommandText = " delete from crawllog where content_id = " + contentSourceId.ToString()
                                       + " and crawl_id > 50000000"
                                       + " and crawl_id < " + (crawlId - 1).ToString()
                                       + " AND changelog <> 'N/A'";
                }
                else
                {
                    comd.CommandText = " delete from crawllog where content_id = " + contentSourceId.ToString()
                                       + " and crawl_id < " + (crawlId - 1).ToString()
                                       + " AND changelog <> 'N/A'";
                }

                lastSql = comd.CommandText;
                dberrors = DbHelper.ExecuteCommand(comd, _logger);

                return true;
            }
            catch (SqlException ex)
            {
                if (ex.Number == 2601)
                {
                    _logger.Debug("Exception on saving changelog occured and handled, returning false. Exception details: ", ex);
                    return false;
                }

                throw;
            }
            finally
            {
                //its a good habbit to close the connection anyway

                sqlConn.Close();
            }
        }

        public static List<PermanentChangeLogItem> BuildPermanentChangeLog(int paddedContentSourceId, string folderId, string folderSubId, SqlConnection sqlConn)
        {
            _logger.Debug("Building permanentChangeLog...");

            var comd = new SqlCommand();

            comd.Connection = sqlConn;
            comd.CommandType = System.Data.CommandType.Text;
            comd.CommandText = "SELECT DISTINCT itemid, itemsubid, folderid, foldersubid, error, errorCount FROM PermanentChangelog WITH (NOLOCK) WHERE contentId = @CONTENTID AND folderid = @FOLDERID AND foldersubid = @FOLDERSUBID";

            comd.Parameters.Add("@CONTENTID", SqlDbType.Int);
            comd.Parameters.Add("@FOLDERID", SqlDbType.NVarChar, 200);
            comd.Parameters.Add("@FOLDERSUBID", SqlDbType.NVarChar, 200);

            comd.Parameters["@CONTENTID"].Value = paddedContentSourceId;
            comd.Parameters["@FOLDERID"].Value = folderId;
            comd.Parameters["@FOLDERSUBID"].Value = folderSubId;

            _logger.Trace("About to execute SQL query: {0}.", comd.CommandText);
            var result = new List<PermanentChangeLogItem>();

            var time = TimingManager.TimeActionElapsed(() =>
                                                       {
                                                           using (var dr = comd.ExecuteReader())
                                                           {
                                                               while (dr.Read())
                                                               {
                                                                   var documentId = new DocumentId(
                                                                       CommonFunctions.MyToString(dr["itemid"]),
                                                                       CommonFunctions.MyToString(dr["itemsubid"]),
                                                                       CommonFunctions.MyToString(dr["folderid"]),
                                                                       CommonFunctions.MyToString(dr["foldersubid"]));

                                                                   var actionType = PermanentChangeLogItemType.Security;
                                                                   Enum.TryParse(CommonFunctions.MyToString(dr["error"]), out actionType);
                                                                   var tries = Convert.ToInt32(dr["errorCount"]);

                                                                   result.Add(new PermanentChangeLogItem()
                                                                              {
                                                                                  DocumentId = documentId,
                                                                                  ItemType = actionType,
                                                                                  TriesCount = tries,
                                                                              });
                                                               }
                                                           }
                                                       });

            _logger.Debug($"Permanent change log SQL query execution took {time}.");

            return result;
        }

        public static string GetDisplayName(PermanentChangeLogItemType type)
        {
            switch (type)
            {
                case PermanentChangeLogItemType.Security:
                    return "Partially Resolved Security";
                case PermanentChangeLogItemType.Connector:
                    return "Connector Failure";
                case PermanentChangeLogItemType.Target:
                    return "Target Failure";
                case PermanentChangeLogItemType.Enrichment:
                    return "Content Enrichment Failure";
                default:
                    throw new ArgumentException($"Unsupported item type: {type}", "type");
            }
        }
    }
}

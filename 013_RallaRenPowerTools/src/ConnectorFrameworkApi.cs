using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.Providers;
using DorbeRex.Search.Service;
using DorbeRex.Search.Service.Interfaces;

namespace RallaRen.PowerTools
{
    /// <summary>
    /// Reads the web-service connections, content sources and data stores of the configuration
    /// database (appSetting ConfigurationDatabaseConnectionString, as the web app's data services
    /// use it) into the settings the diagnostics work with.
    /// </summary>
    public static class ConnectorFrameworkApi
    {
        private static IDalServiceFactory DalServiceFactory =>
            new SecuredDalServiceFactory(ConfigurationManager.AppSettings["ConfigurationDatabaseConnectionString"]);

        public static List<Connection> GetConnections()
        {
            return DalServiceFactory.GetWsConnectionService().GetAll()
                .Select(c => new Connection { Id = c.Id, Title = c.Title }).OrderBy(c => c.Title).ToList();
        }

        /// <summary>
        /// The connection with its four text, bool and choice parameters (enabled and prompted as
        /// the connector's discovery info says) and its data stores; the password comes decrypted.
        /// </summary>
        public static ConnectionSettings GetConnectionSettings(int connectionId)
        {
            WsConnectionItem connection = DalServiceFactory.GetWsConnectionService().Get(connectionId);
            DiscoveryInfo info = connection.DiscoveryInfo;
            var connectionInfo = CommonServiceMethods.GetConnectionInfo(connection);

            return new ConnectionSettings
            {
                ConnectionId = connection.Id,
                Title = connection.Title,
                WebServiceUrl = connection.ServicePath,
                LoginName = connectionInfo.Account,
                LoginPassword = connectionInfo.Password,
                AllUsersGroup = connection.AllUsersGroup,
                GroupCreationMode = connection.GroupCreationMode.ToString(),
                ExpandedGroupChangeHandling = connection.ExpandedGroupChangeHandling,
                SecurityMasterId = connection.MasterSecurityConnectionId,
                MailBoxes = info.MailBoxes,
                DataStores = info.DataStores,
                SupportsMaxPageSizeParameter = info.SupportsMaxPageSizeParameter,
                TextParameters = new List<ConnectionWsTextParameter>
                {
                    new ConnectionWsTextParameter { Enabled = info.ConnParam, Prompt = info.ConnParamPrompt, Value = connection.WSConnParamValue },
                    new ConnectionWsTextParameter { Enabled = info.ConnParam2, Prompt = info.ConnParamPrompt2, Value = connection.WSConnParamValue2 },
                    new ConnectionWsTextParameter { Enabled = info.ConnParam3, Prompt = info.ConnParamPrompt3, Value = connection.WSConnParamValue3 },
                    new ConnectionWsTextParameter { Enabled = info.ConnParam4, Prompt = info.ConnParamPrompt4, Value = connection.WSConnParamValue4 },
                },
                BoolParameters = new List<ConnectionWsBoolParameter>
                {
                    new ConnectionWsBoolParameter { Enabled = info.ConnBoolParam, Prompt = info.ConnBoolParamPrompt, Value = connection.WSConnBoolParamValue },
                    new ConnectionWsBoolParameter { Enabled = info.ConnBoolParam2, Prompt = info.ConnBoolParamPrompt2, Value = connection.WSConnBoolParamValue2 },
                    new ConnectionWsBoolParameter { Enabled = info.ConnBoolParam3, Prompt = info.ConnBoolParamPrompt3, Value = connection.WSConnBoolParamValue3 },
                    new ConnectionWsBoolParameter { Enabled = info.ConnBoolParam4, Prompt = info.ConnBoolParamPrompt4, Value = connection.WSConnBoolParamValue4 },
                },
                ChoiceParameters = new List<ConnectionWsTextParameter>
                {
                    new ConnectionWsTextParameter { Enabled = info.ConnChoiceParam, Prompt = info.ConnChoiceParamPrompt, Value = connection.WSChoiceValue },
                    new ConnectionWsTextParameter { Enabled = info.ConnChoiceParam2, Prompt = info.ConnChoiceParamPrompt2, Value = connection.WSChoiceValue2 },
                    new ConnectionWsTextParameter { Enabled = info.ConnChoiceParam3, Prompt = info.ConnChoiceParamPrompt3, Value = connection.WSChoiceValue3 },
                    new ConnectionWsTextParameter { Enabled = info.ConnChoiceParam4, Prompt = info.ConnChoiceParamPrompt4, Value = connection.WSChoiceValue4 },
                },
                DataStoreList = GetConnectionDatastores(connectionId),
            };
        }

        public static ContentSettings GetContentSettings(int contentId)
        {
            WsContentItem content = DalServiceFactory.GetWsContentService().Get(contentId);

            return new ContentSettings
            {
                ContentId = content.Id.ToString(),
                ConnectionId = content.ConnectionId,
                CrawlStartDate = content.CrawlStartDate,
                CustomFilter = content.WSCustomFilterValue,
                MaxFileSize = content.MaxFileSize,
                MaximumPageSize = content.MaxPageSize,
                TypeFilter = (content.ContentTypesFilterValue ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).ToList(),
                // Both enums count IncludeAll, Exclude, Include in the same order.
                TypeFilterMode = (TypeFilterMode)content.ContentTypesFilterType,
            };
        }

        /// <summary>
        /// The data stores of the content's connection that its data store filter keeps: the
        /// filter lists data store record ids, single or as ranges ("1, 4-5").
        /// </summary>
        public static List<DataStore> GetContentDatastores(int contentId)
        {
            WsContentItem content = DalServiceFactory.GetWsContentService().Get(contentId);
            var listed = new HashSet<int>();
            foreach (string part in (content.DatastoresFilterValue ?? "").Split(','))
            {
                string[] range = part.Split('-');
                if (range[0].Trim() == "" || range[range.Length - 1].Trim() == "")
                    continue;
                for (int id = int.Parse(range[0]); id <= int.Parse(range[range.Length - 1]); id++)
                    listed.Add(id);
            }

            return DalServiceFactory.GetDatastoreService().GetMailboxesByConnectionId(content.ConnectionId)
                .Where(d => content.DatastoresFilterType == DatastoresFilterType.IncludeAll
                    || listed.Contains(d.Id) == (content.DatastoresFilterType == DatastoresFilterType.IncludeSelected))
                .Select(ToDataStore).ToList();
        }

        public static List<DataStore> GetConnectionDatastores(int connectionId)
        {
            return DalServiceFactory.GetDatastoreService().GetMailboxesByConnectionId(connectionId).Select(ToDataStore).ToList();
        }

        /// <summary>The data store whose connector id is given (the fid of a crawl URL), as a crawl sends it; null when none has it.</summary>
        public static DorbeRex.Search.Service.Interfaces.V4.DataStoreInfo GetDataStoreInfo(string dataStoreId)
        {
            DatastoreItem d = DalServiceFactory.GetDatastoreService().GetAll().FirstOrDefault(m => m.SourceId == dataStoreId);
            return d == null ? null : new DorbeRex.Search.Service.Interfaces.V4.DataStoreInfo
            {
                Id = d.SourceId, Name = d.Title, Desc = d.Description, Owner = d.ContentOwner, Server = d.Url
            };
        }

        private static DataStore ToDataStore(DatastoreItem d) => new DataStore { Id = d.SourceId, Name = d.Title, Server = d.Url };
    }
}

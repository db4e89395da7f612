/*
 * Exposes the background jobs that belong to one connection. The connection's type string and
 * settings decide which job definition titles apply. Those titles are then resolved to stored
 * definitions, and each definition becomes a ConnnectionTask bound to the same connection and
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.Common;

namespace DorbeRex.Toolkit.SearchJobs
{
    public sealed class ConnectionJobProvider : JobProvider
    {
        private readonly ConnectionItem _connection;

        public ConnectionJobProvider(ISearchJobsContext context,ConnectionItem connection) : base(context)
        {
            _connection = connection;
        }

        public override ProviderType ProviderType
        {
            get
            {
                return ProviderType.Connection;
            }
        }

        public override string OwnerTitle
        {
            get
            {
                return _connection.Title;
            }
        }

        public override int? OwnerId
        {
            get
            {
                return _connection.Id;
            }
        }

        /// <summary>
        /// Collects the titles first and queries the definitions once at the end. Example: a web
        /// service connection whose discovery data has Types true, MailBoxes false, UserLoad true
        /// and MasterSecurityConnectionId 0 yields "Datastore Types Load", "Security Purge" and
        /// "Security Sync".
        /// </summary>
        public override List<JobDefinitionItem> GetJobDefinitions()
        {
            var titles = new List<String>( );
            switch (_connection.Type)
            {
                case "WebService Connection":
                    // A connection typed as a web service connection must be a WsConnectionItem,
                    // or this cast throws InvalidCastException.
                    var wsItem = (WsConnectionItem)_connection;
                    var discoveryInfo = (DiscoveryInfo)CommonFunctions.DeSerialize(wsItem.WsDiscoveryXml, typeof(DiscoveryInfo));
                    if (discoveryInfo.Types)
                        titles.Add("Datastore Types Load");
                    if (discoveryInfo.MailBoxes)
                        titles.Add("Datastores Load");
                    // Security jobs are offered only when MasterSecurityConnectionId is 0; any
                    // other value leaves them out.
                    if (_connection.MasterSecurityConnectionId == 0)
                    {
                        titles.Add("Security Purge");
                        if (discoveryInfo.UserLoad || discoveryInfo.GroupLoad)
                            titles.Add("Security Sync");
                    }
                    break;
                case "Database Connection":
                    if (_connection.MasterSecurityConnectionId == 0)
                    {
                        titles.Add("Security Sync");
                        titles.Add("Security Purge");
                    }
                    break;
                default:
                    // Any type string other than the two above, including null, ends here.
                    throw new InvalidOperationException(string.Format("Unsupported connection type '{0}'", _connection.Type));
            }
            return _context.DalServiceFactory.GetJobDefinitionService( ).GetByTitle( titles ).ToList( );
        }


        public override string BuildJobTitle(JobDefinitionItem jobDefinition)
        {
            return string.Format("{0} job for {1} connection", jobDefinition.Title, _connection.Title);
        }

        protected override IJob GetJobImpl(JobDefinitionItem jobDefinition)
        {
            return new ConnnectionTask(_connection,jobDefinition, _context);
        }
    }
}

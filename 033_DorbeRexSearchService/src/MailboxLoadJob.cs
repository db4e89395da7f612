/*
 * Synchronizes the datastores (mailboxes) of one web-service connection with what its connector
 * currently reports. Execute loads the connection named by the job's ParentItemId and checks that
 * its discovery data allows mailbox loading. It then runs LoadMailboxes, which saves new and
 * renamed datastores, flags renamed active ones for recrawl and resolves each owner in the target
 * directory. When subtractive sync is on, LoadMailboxes also deletes stored datastores the
 * connector no longer returns. The outcome goes to StatusMessage, and a failed load makes Execute
 * throw with it.
 */
using RallaRen.Search.JobFramework;
using RallaRen.Search.Security;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.Common;
using System;
using System.Linq;
using IConnector = DorbeRex.Search.Service.Interfaces.V4.IConnector;
using DiscoveryInfo = DorbeRex.Search.Service.Interfaces.V4.DiscoveryInfo;
using CustomPair = DorbeRex.Search.Service.Interfaces.V4.CustomPair;
using CommonRequestParameters = DorbeRex.Search.Service.Interfaces.V4.CommonRequestParameters;

namespace DorbeRex.Search.Service
{
  public class MailboxLoadJob : Job
  {
    private readonly ILogger _logger = LogManager.GetLogger(typeof(MailboxLoadJob));
    private WsConnectionItem _connectionItem;
    private DiscoveryInfo _discInfo;
    /// <summary>
    /// Either injected through the two-argument constructor or created in Execute from the
    /// connection's ServicePath.
    /// </summary>
    protected IConnector _connector;
    /// <summary>
    /// Loaded in Execute only while still null.
    /// </summary>
    private ServiceAdditionalConnectionFields _additionalFields = null;

    public string MSG = string.Empty;
    
    public MailboxLoadJob(IDalServiceFactory dalServiceFactory)
      : base(dalServiceFactory, true)
    {
    }

    // This format can be used for testing the job outside of the V3 architecture
    public MailboxLoadJob(IDalServiceFactory dalServiceFactory, IConnector connector)
      : base(dalServiceFactory, true)
    {
      _connector = connector;
    }

    /// <summary>
    /// The mail model holds the parent connection record, the job history record and a link to this
    /// run's log page under the admin site's public URL.
    /// </summary>
    public override void InfoEmail()
    {
      var jhService = _dalServiceFactory.GetJobHistoryService();
      var connectionservice = _dalServiceFactory.GetConnectionService();
      var configurationService = _dalServiceFactory.GetConfigurationService();

      var jheInfo = new
      {
        CrawlRecord = connectionservice.Get(JobData.StartOptions.ParentItemId.Value),
        HistoryRecord = jhService.Get((int)JobData.JobHistoryId),
        ViewResults = configurationService.Get().AdminSitePublicUrl + "#logs/Job-" + JobData.JobHistoryId
      };

      TemplateEmailSender.SendEmail("DatastoresSyncTemplate.cshtml", jheInfo, JobData.StartOptions.EmailAddresses);
    }

    public override void Execute()
    {
      var svc = _dalServiceFactory.GetWsConnectionService();
      // The cast throws if ParentItemId has no value.
      _connectionItem = svc.Get((int)JobData.StartOptions.ParentItemId);
      _discInfo = (DiscoveryInfo)CommonFunctions.DeSerialize(CommonMethods.MyToString(_connectionItem.WsDiscoveryXml), typeof(DiscoveryInfo));
      
      // An injected connector is kept; otherwise one is created against the service path with the
      // jobs timeout.
      if (_connector == null)
        _connector = ConnectorFactory.CreateConnector<IConnector>(_connectionItem.ServicePath, CommonMethods.GetConnectorServiceJobsTimeout());

      // Without mailbox support in the discovery data the job fails before any datastore is read
      // or changed.
      if (!_discInfo.MailBoxes)
      {
        throw new ApplicationException("Web service not configured for mailbox or datastore loading");
      }

      if (_additionalFields == null) _additionalFields = ServiceSource.GetAdditionalConnectionFields(_connectionItem);
      // A false result carries its reason in StatusMessage, which becomes the exception message.
      if (!LoadMailboxes())
        throw new ApplicationException(StatusMessage);
    }

    private bool LoadMailboxes()
    {
      try
      {
        _logger.Debug("LoadMailboxes method started.");

        // Keyed by SourceId; every id the connector returns is removed below, so what remains are
        // stored datastores no longer listed, the candidates for deletion.
        var datastoreDictionary = new System.Collections.Generic.Dictionary<string, DatastoreItem>();

        var datastoreService = _dalServiceFactory.GetDatastoreService();
        var contentService = _dalServiceFactory.GetContentService();

        var datastoreItemList = datastoreService.GetMailboxesByConnectionId(_connectionItem.Id);

        var contentItems = contentService.GetByConnection(_connectionItem.Id);
        // Deferred projections over the connection's content items, evaluated where the recrawl
        // step uses them.
        var cs_id_list = contentItems.Select(cs => cs.Id);
        var db_id_list = contentItems.Select(cs => cs.DestinationId);

        foreach (var item in datastoreItemList)
        {
          // Indexer assignment, so a duplicate SourceId keeps the last record instead of throwing.
          datastoreDictionary[item.SourceId] = item;
        }

        CustomPair[] cp = new CustomPair[] { };

        var connInfo = CommonServiceMethods.GetConnectionInfo(_connectionItem);
        var commonRequestParameters = new CommonRequestParameters { TraceLevel = ServiceSource.ChLogLevelToLogLevel(CurrentLogLevel) };

        var getMailboxesRet = _connector.GetAvailableDatastores(connInfo, cp, _connectionItem.WSMBFilter1Value, _connectionItem.WSMBFilter2Value, _connectionItem.WSMBFilter3Value, string.Empty, false, commonRequestParameters);
        _logger.Info("[LoadMailboxes] ws.GetAvailableDatastores: {0}", getMailboxesRet.TraceInfo);
        if (getMailboxesRet.Error)
        {
          // Thrown so the catch below turns the connector error into a failed status.
          throw new ApplicationException("GetAvailableDatastores:" + getMailboxesRet.ErrorMsg);
        }

        // A null list, unlike an empty one, ends the load as failed without touching stored
        // datastores.
        if (getMailboxesRet.DataStores == null)
        {
          _logger.Warn("[LoadMailboxes] No Mailboxes/Datastores returned");
          return false;
        }

        // Ids present both in the database and in the connector list whose stored Title differs
        // from the connector's Name, taken before the Owner fallback below. Duplicate or null
        // connector ids make this throw, which the catch turns into a failed load.
        var updatedDatastores = DatastoreListsComparer.GetUpdatedDatastoreIds(datastoreItemList, getMailboxesRet.DataStores);

        var targetDirectory = TargetDirectoryFactory.Create(_dalServiceFactory, _connectionItem);


        _logger.Info("[LoadMailboxes] Connector returned {0} datastores.", getMailboxesRet.DataStores.Length.ToString());
        int mailboxesLoaded = 0;
        int updated = 0;
        foreach (var content in getMailboxesRet.DataStores)
        {
          // Entries missing Id or Owner are skipped and not counted; a stored datastore whose
          // entry lacks an Owner stays in the dictionary and is deleted under subtractive sync.
          if (content != null && content.Id != null && content.Owner != null)
          {
            content.Desc = content.Desc ?? string.Empty;
            content.Server = content.Server ?? string.Empty;
            content.Name = content.Name ?? content.Owner;

            var datastoreItem = datastoreService.Create();
            var isExisting = datastoreDictionary.ContainsKey(content.Id);

            if (datastoreDictionary.ContainsKey(content.Id))
            {
              var existingItem = datastoreDictionary[content.Id];
              // Removed before the unchanged check, so unchanged datastores are kept out of the
              // deletion set too.
              datastoreDictionary.Remove(content.Id);

              //If datastores content did not change continue with next datastore
              if (!updatedDatastores.Contains(content.Id))
              {
                // Unchanged datastores are neither saved nor counted, so mailboxesLoaded counts
                // only new and updated ones.
                continue;
              }

              //Here we update the existing datastore object values to the connectors one
              datastoreItem.NullableId = Convert.ToInt32(existingItem.Id);
              datastoreItem.ModifiedAt = DateTime.UtcNow;
              datastoreItem.IsActive = existingItem.IsActive;

              _logger.Info("[LoadMailboxes] Setting datastore with id " + content.Id + " for recrawling on next incremental crawl.");
              if(existingItem.IsActive)
              {
                // Recrawl is requested only for active datastores and only when the connection has
                // content items; the hash is derived from the connector's datastore id alone.
                if (cs_id_list.Any())
                {
                  var connectorGenHash = CommonFunctions.CalculateUniqueHash(string.Empty, string.Empty, content.Id, string.Empty, true);
                  datastoreService.SetDatastoreForRecrawl(content.Id, connectorGenHash, cs_id_list, db_id_list);
                }
              }


              updated++;
            }

            datastoreItem.SourceId = content.Id;
            var ownerSid = string.Empty;
            // Stays valid unless the owner lookup fails; a blank Owner skips the lookup and leaves
            // an empty SID.
            datastoreItem.IsValid = true;
            try
            {
              if (!string.IsNullOrWhiteSpace(content.Owner))
              {
                var owner = targetDirectory.GetUserByDisplayIdentifier(content.Owner);
                if (owner != null)
                {
                  ownerSid = owner.InternalIdentifier;
                }
                else
                {
                  datastoreItem.IsValid = false;
                  datastoreItem.Alerts = "Owner '" + content.Owner + "' does not exist in target directory";

                  _logger.Warn("[LoadMailboxes] Owner not found in target directory: {0}", content.Owner);

                }
              }
            }
            catch (Exception ex)
            {
              // A lookup error marks the datastore invalid with the message as alert but stops
              // neither the save nor the loop.
              datastoreItem.IsValid = false;
              datastoreItem.Alerts = "Unable to resolve owner to AD:" + content.Owner + ":" + ex.Message;

              _logger.Warn("[LoadMailboxes] Failed to Resolve Owner: {0} Exception: {1}", content.Owner, ex.Message);

            }
            datastoreItem.Title = content.Name;
            datastoreItem.Url = content.Server;
            datastoreItem.ContentOwner = content.Owner;
            datastoreItem.Description = content.Desc;
            datastoreItem.ConnectionId = _connectionItem.Id;

            // Existing datastores keep their stored active flag; new ones are active if Create
            // already set it or the connection syncs new mailboxes.
            datastoreItem.IsActive = isExisting ? datastoreItem.IsActive : datastoreItem.IsActive || _connectionItem.SyncNewMailboxes;

            // Every saved datastore, new or updated, gets this fixed early date.
            datastoreItem.LastSynchronized = new DateTime(1980, 1, 1);
            datastoreItem.ContentOwnerSid = ownerSid;

            datastoreService.Save(datastoreItem);

            mailboxesLoaded++;
          }
          else
          {
            _logger.Warn("[LoadMailboxes] Data problem with mailbox {0}", content == null ? string.Empty : content.Id ?? string.Empty);
          }
        }

        // Example: 5 usable entries with 2 unchanged, 1 renamed and 2 new give mailboxesLoaded 3,
        // updated 1, added 2.
        int added = mailboxesLoaded - updated;
        if (_connectionItem.IsSubstractiveSyncEnabled)
        {
          _logger.Info("[LoadMailboxes] Found {0} Mailboxes/Datastores to remove.", datastoreDictionary.Count.ToString());
          // Works from the database list, so every stored record whose SourceId is left over is
          // deleted, duplicates included; the message counts dictionary keys.
          var toDelete = new System.Collections.Generic.List<DatastoreItem>(datastoreItemList.Where(x => datastoreDictionary.ContainsKey(x.SourceId)));
          foreach (var datastore in toDelete)
          {
            _logger.Info("[LoadMailboxes] Removing mailbox {0}.", datastore.SourceId);
            datastoreService.Delete(datastore.Id);
          }

          StatusMessage = $"Added {added} datastores, updated {updated} datastores, removed {datastoreDictionary.Count} datastores.";
        }
        else
        {
          _logger.Info("[LoadMailboxes] Subtractive sync is not configured, do not remove old Mailboxes/Datastores.");
          StatusMessage = $"Added {added} datastores, updated {updated} datastores.";
        }
        _logger.Info(this.MSG);
        return true;
      }
      catch (Exception ex)
      {
        // Any exception in the load ends here and returns false, so Execute throws with this
        // message.
        StatusMessage = "Error loading mailboxes: " + ex.Message + ". Check logs for more details.";
        _logger.Error("[LoadMailboxes] " + ex.Message);
        return false;
      }

    }


  }
}

/*
 * Rebuilds the stored repositories, type definitions and metadata definitions for one web service
 * connection from what its connector service reports, then regenerates metadata for each content
 * item on that connection. Execute loads the connection item, discovery info and connector, checks
 * prerequisites, and calls SyncSystems. SyncSystems clears the connection's repositories and type
 * definitions, then calls PopulateTypesAndMetadata for each selected data store, or once for a
 * default store when the service has no data stores. PopulateTypesAndMetadata asks the connector
 * for types, merges duplicates, and saves the types and their metadata. The connection info,
 * active data store ids and services that Execute sets are shared by these methods, so Execute
 * must run first.
 */
namespace DorbeRex.Search.Service
{
  using System;
  using System.Data;
  using System.Collections.Generic;
  using System.Linq;

  using RallaRen.Search.JobFramework;
  using RallaRen.Search.JobFramework.BackgroundTasks;

  using DorbeRex.Search.Logging;

  using DorbeRex.Search.Common;
  using DorbeRex.Search.DataAccess;
  using DorbeRex.Search.DataAccess.DbImpl;
  using System.Data.SqlClient;
  using DorbeRex.Toolkit.Common.Crawl;
  using RallaRen.Search.Security;
  using DorbeRex.Search.Service.Interfaces;
  using ConnectorServiceInterfaces = DorbeRex.Search.Service.Interfaces.V4;
  using DorbeRex.Search.Logging;

  public class TypeLoadJob : Job
  {
    private static ILogger _logger = LogManager.GetLogger(typeof(ServiceSource));
    /// <summary>
    /// These fields are set in Execute and read by SyncSystems and PopulateTypesAndMetadata.
    /// </summary>
    ConnectorServiceInterfaces.ConnectionInfo _connectionInfo;

    string _activeDatastoresIds;

    WsConnectionItem _connectionItem;
    ConnectorServiceInterfaces.DiscoveryInfo _discInfo = null;

    /// <summary>
    /// The connector is created in Execute with the jobs timeout. It is reached through
    /// GetProvider, so a subclass can supply another one.
    /// </summary>
    protected ConnectorServiceInterfaces.IConnector _connector;
    IRepositoryService _repositoryService;
    IMetadataDefinitionService _metadataDefinitionService;
    ITypeDefinitionService _typeDefinitionService;

    public TypeLoadJob(IDalServiceFactory dalServiceFactory)
      : base(dalServiceFactory, true)
    {
    }
    public override void Execute()
    {
      _logger.Info("Execute Starting");

      var connectionService = _dalServiceFactory.GetWsConnectionService();
      // ParentItemId is nullable, so .Value throws if the job was started without a parent
      // connection.
      _connectionItem = connectionService.Get(JobData.StartOptions.ParentItemId.Value);

      _metadataDefinitionService = _dalServiceFactory.GetMetadataDefinitionService();
      _repositoryService = _dalServiceFactory.GetRepositoryService();
      _typeDefinitionService = _dalServiceFactory.GetTypeDefinitionService();

      ServiceAdditionalConnectionFields advcreds = CommonServiceMethods.DeSerializeCustom(_connectionItem.CustomText4);

      string basicAuthPass = PasswordEncryption.Decrypt(advcreds.BasicAuthPass.MyToString());

      _logger.Info("DeSerialize Discovery");

      _discInfo = (ConnectorServiceInterfaces.DiscoveryInfo)DorbeRex.Toolkit.Common.CommonFunctions.DeSerialize(_connectionItem.WsDiscoveryXml.MyToString(), typeof(ConnectorServiceInterfaces.DiscoveryInfo));

      _connector = ConnectorFactory.CreateConnector<ConnectorServiceInterfaces.IConnector>(_connectionItem.ServicePath, CommonMethods.GetConnectorServiceJobsTimeout());

      // The service must report types or metadata by type. If both flags are false, the job fails
      // before any stored data is touched.
      if (_discInfo.Types == false && _discInfo.MetaDataByType == false)
      {
        throw new ApplicationException("Web Service Not configured for DataStore types");
      }

      var sourceFactory = new CrawlSourceFactory();
      var crawlSource = (ServiceSource)sourceFactory.Create(_connectionItem);
      crawlSource.DalFactory = _dalServiceFactory;

      string errorMsg;
      // A failed prerequisite check ends the job with a status message and no exception, leaving
      // the stored definitions unchanged.
      if (!crawlSource.ValidateTaskPrerequisites(typeof(TypeLoadJob), _connectionItem, out errorMsg))
      {
        _logger.Error("TypeLoad sync terminated. Reason: " + errorMsg);
        StatusMessage = "TypeLoad sync terminated. Reason: " + errorMsg;
        return;
      }

      _logger.Info("Getting Connection");

      _connectionInfo = CommonServiceMethods.GetConnectionInfo(_connectionItem);

      // The selected data store ids are read once here and sent with every type request as
      // SelectedDataStores.
      _activeDatastoresIds = crawlSource.GetDataStoreIds(_connectionItem);

      // The connection item is saved after the sync whether it succeeds or fails. A cancellation
      // returns at once, without saving and without the metadata update.
      try
      {
        SyncSystems();
        connectionService.Save(_connectionItem);
      }
      catch (JobCancelledException)
      {
        return;
      }
      catch (Exception ex)
      {
        StatusMessage = "Exception Syncing" + ex.Message;

        _logger.Error("Exception Syncing ", ex);

        connectionService.Save(_connectionItem);

        throw new ApplicationException("Syncing failed", ex);
      }

      _logger.Info("Updating content metadata");
      try
      {
        var contents = this._dalServiceFactory.GetContentService().GetByConnection(_connectionItem.Id);

        var tasksQueue = new List<BackgroundTask>();

        foreach (ContentItem contentItem in contents)
        {
          var taskFactory = new TaskFactory(_dalServiceFactory);
          // Each content item gets a metadata generation task that creates target system
          // properties under its own prefix and carries the current logging context.
          var task = taskFactory.GenerateMetadataTask(contentItem.Id, new DorbeRex.Search.Common.TargetSystems.TargetSystemMetadataGenerationSettings()
          {
            CreateTargetSystemProperties = true,
            TargetSystemPropertyPrefix = contentItem.PropertyPrefix,
            LoggingContext = LoggingContext.Current,
          });
          tasksQueue.Add(task);
        }

        var activeTasks = new List<BackgroundTask>();
        var thrownExceptions = new List<Exception>();

        // At most four tasks run at once. With ten tasks, four start, and each time one finishes
        // the inner loop refills up to four, until both the queue and the active list are empty.
        while (tasksQueue.Count > 0 || activeTasks.Count > 0)
        {

          while (tasksQueue.Count > 0 && activeTasks.Count < 4)
          {
            var nextPendingTask = tasksQueue[0];
            tasksQueue.RemoveAt(0);
            nextPendingTask.Start();
            activeTasks.Add(nextPendingTask);
          }

          // WaitAny returns the index of a signaled handle in an array built from activeTasks in
          // the same order, so that index selects the finished task.
          var waitIndex = System.Threading.WaitHandle.WaitAny(activeTasks.Select(t => t.TaskFinished).ToArray());

          //taskFinished
          var finishedTask = activeTasks[waitIndex];
          activeTasks.RemoveAt(waitIndex);

          // A task error does not stop the other tasks. Errors are collected and raised together
          // as an AggregateException once all tasks are done, and the catch below wraps it after
          // saving the connection.
          if (finishedTask.Error != null) thrownExceptions.Add(finishedTask.Error);
        }

        if (thrownExceptions.Count > 0)
          throw new AggregateException(thrownExceptions);
      }
      catch (Exception ex)
      {
        StatusMessage = "Errors while updating metadata on contents";

        _logger.Error("Errors while updating metadata on contents ", ex);

        connectionService.Save(_connectionItem);

        throw new ApplicationException("Errors while updating metadata on contents ", ex);

      }

      StatusMessage = "Completed TypeLoad Sync";
    }

    public void SyncSystems()
    {
      // Repositories and type definitions for the connection are removed first, so each run
      // rebuilds them from scratch.
      _repositoryService.DeleteByConnectionId(_connectionItem.Id);
      _typeDefinitionService.DeleteByConnectionId(_connectionItem.Id);

      // Without data store support, all types load under one synthetic store with Id 0.
      if (_discInfo.DataStores == false)
      {

        var defaultDatastoreOption = new ConnectorServiceInterfaces.DataStoreInfo();
        defaultDatastoreOption.Id = "0";
        defaultDatastoreOption.Name = "All Types";

        PopulateTypesAndMetadata(defaultDatastoreOption);

        return;
      }

      // we need to have this one.
      _logger.Info("DeSerialize repositories");
      // With data store support, the stores selected on the connection are required, and an empty
      // selection fails the job.
      ConnectorServiceInterfaces.DataStoreInfoReturn dret = (ConnectorServiceInterfaces.DataStoreInfoReturn)DorbeRex.Toolkit.Common.CommonFunctions.DeSerialize(_connectionItem.GetWSDataStoreValue().MyToString(), typeof(ConnectorServiceInterfaces.DataStoreInfoReturn));

      if (dret.DataStores == null || dret.DataStores.Length == 0)
        throw new ApplicationException("No datastores selected. Please pick one on the connection form.");

      for (int i = 0; i < dret.DataStores.Length; i++)
      {
        // The first store that fails stops the loop, and the stores after it are not loaded.
        try
        {
          PopulateTypesAndMetadata(dret.DataStores[i]);
        }
        catch (Exception ex)
        {
          throw new ApplicationException("Exception Syncing:" + dret.DataStores[i] + ":" + ex.ToString());
        }
      }
    }

    internal void PopulateTypesAndMetadata(ConnectorServiceInterfaces.DataStoreInfo dataStoreInfo)
    {
      // The repository record is saved before the types request, so it exists even if that request
      // fails.
      Repository repository = _repositoryService.Create();
      repository.ConnectionId = _connectionItem.Id;
      repository.SourceId = dataStoreInfo.Id;
      repository.Name = dataStoreInfo.Name;
      repository.ModifiedAt = DateTime.UtcNow;
      repository.CreatedAt = DateTime.UtcNow;
      _repositoryService.Save(repository);

      List<ConnectorServiceInterfaces.CustomPair> OtherParams = new List<ConnectorServiceInterfaces.CustomPair>();
      // The connector receives the string, bool and choice parameters from the connection info,
      // followed by the selected data store ids.
      OtherParams.AddRange(_connectionInfo.StringParameter);
      OtherParams.AddRange(_connectionInfo.BoolParameter);
      OtherParams.AddRange(_connectionInfo.ChoiceParameter);

      OtherParams.Add(new ConnectorServiceInterfaces.CustomPair("SelectedDataStores", _activeDatastoresIds));

      var commonRequestParameters = new ConnectorServiceInterfaces.CommonRequestParameters { TraceLevel = ServiceSource.ChLogLevelToLogLevel(this.CurrentLogLevel) };
      var dret = GetProvider().GetDatastoreTypes(_connectionInfo, OtherParams.ToArray(), dataStoreInfo, commonRequestParameters, System.Threading.CancellationToken.None);

      _logger.Info("ws.GetDatastoreTypes {0}", dret.TraceInfo);

      if (dret.Error == true)
        throw new ApplicationException("GetDatastoreTypes:" + dret.ErrorMsg);

      // delete all existing throughout all tasks, since we don't know whether 
      // some datastore/type/metazdatafiels are still valid
      _metadataDefinitionService.DeleteByRepositoryIdAndConnectionId(_connectionItem.Id, dataStoreInfo.Id);

      // Types are grouped by ParentId followed by Id, compared case-insensitively. A missing
      // TypeData becomes an empty array so that merging and iteration work.
      var distinctTypes = new Dictionary<string, ConnectorServiceInterfaces.DataStoreType>(StringComparer.OrdinalIgnoreCase);
      foreach (ConnectorServiceInterfaces.DataStoreType dataStoreType in dret.DataStoreTypes)
      {
        if (string.IsNullOrEmpty(dataStoreType.Id))
        {
          // Don't store empty types, not sure why this would ever happen;
          // Had it happen with the revision history connector
          continue;
        }

        dataStoreType.TypeData = dataStoreType.TypeData ?? new ConnectorServiceInterfaces.MetaData[0];

        string typeKey = dataStoreType.ParentId + dataStoreType.Id;
        if (distinctTypes.ContainsKey(typeKey))
        {
          _logger.Info($"Type definition {dataStoreType.Id}, parent type {dataStoreType.ParentId} was reported twice by the connector. Will merge its metadata.");
          // For a duplicate, the new entry's metadata comes first and the earlier entry's follows,
          // stored on the earlier object. For example, an earlier [Title] and a new [title] merge
          // to [title, Title].
          var mergedMetadata = new List<ConnectorServiceInterfaces.MetaData>(dataStoreType.TypeData);
          mergedMetadata.AddRange(distinctTypes[typeKey].TypeData);
          distinctTypes[typeKey].TypeData = mergedMetadata.ToArray();
        }
        else distinctTypes[typeKey] = dataStoreType;
      }

      // Each distinct type is saved before its metadata, which refers to it by the store Id and
      // the type's own Id, not its parent Id.
      foreach (ConnectorServiceInterfaces.DataStoreType dataStoreType in distinctTypes.Values)
      {

        TypeDefinition typedef = new TypeDefinition
        {
          CreatedAt = DateTime.UtcNow,
          ConnectionId = _connectionItem.Id,
          RepositoryId = dataStoreInfo.Id,
          ParentTypeId = dataStoreType.ParentId,
          SourceId = dataStoreType.Id, 
          Name = dataStoreType.Name,
          ModifiedAt = DateTime.UtcNow,
        };

        _typeDefinitionService.Save(typedef);

        // Property names are keyed case-insensitively and later entries overwrite earlier ones, so
        // in the merge example above the earlier-reported Title is kept.
        var metadata = new Dictionary<string, ConnectorServiceInterfaces.MetaData>(StringComparer.OrdinalIgnoreCase);

        foreach (ConnectorServiceInterfaces.MetaData existingMetaData in dataStoreType.TypeData)
        {
          // Some connectors send properties with very long names in custom fields that come back as metadata
          // fields. If the property name is too long we will fail to save the whole type
          if (existingMetaData.PropertyName.Length > 200)
          {
            _logger.Warn("Property name {0} is too long. It will be skipped.", existingMetaData.PropertyName);
            continue;
          }

          metadata[existingMetaData.PropertyName] = existingMetaData;
        }

        var metaDataTypes = BuildMetadataTypeCollection(metadata.Values, dataStoreInfo.Id, dataStoreType.Id);

        _metadataDefinitionService.Save(metaDataTypes);
      }
    }

    /// <summary>
    /// Maps each metadata entry to a definition for the given store and type and stamps the times
    /// in UTC. Saving is left to the caller.
    /// </summary>
    private IEnumerable<MetadataDefinition> BuildMetadataTypeCollection(System.Collections.Generic.IEnumerable<ConnectorServiceInterfaces.MetaData> metaData, string repositoryId, string typeId)
    {
      var result = new List<MetadataDefinition>();

      foreach (ConnectorServiceInterfaces.MetaData metaDataType in metaData)
      {
        result.Add(new MetadataDefinition
        {
          ConnectionId = _connectionItem.Id,
          RepositoryId = repositoryId,
          TypeDefinitionId = typeId,
          Name = metaDataType.PropertyName,
          DataType = metaDataType.DataType,
          IsMultivalue = metaDataType.IsMultiValue,
          ModifiedAt = DateTime.UtcNow,
          CreatedAt = DateTime.UtcNow,
        });
      }

      return result;
    }

    /// <summary>
    /// Returns the connector created in Execute, which is null until Execute has run.
    /// </summary>
    public virtual ConnectorServiceInterfaces.IConnector GetProvider()
    {
      return _connector;
    }
  }
}

/*
 * Backs up configuration records, shows what a backup would change, and restores it, all through
 * the DAL services supplied by the factory. BackupConfiguration reads every record group into one
 * Backup object and writes it as indented JSON. SelectBackup reads that JSON and counts, per
 * group, how many items match stored items by title. Restore runs two passes over the same text:
 * BuildRelations reads title references straight from the raw JSON, then the deserialized groups
 * are saved parents first. As each parent is saved, its Id is written into the children that
 * referenced its title.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DorbeRex.Search.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using DorbeRex.Search.DataAccess.BackupAndRestore;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    /// <summary>
    /// Saves go through the services one item at a time, with no transaction visible here, so a
    /// failure partway through a restore leaves the groups saved before it in place.
    /// </summary>
    public class DbBackupService : IBackupService
    {
        /// <summary>
        /// Every read and save goes through this factory. Each method asks it for the service it
        /// needs at the point of use.
        /// </summary>
        private readonly IDalServiceFactory _dalServiceFactory;

        public DbBackupService(IDalServiceFactory dalServiceFactory)
        {
            _dalServiceFactory = dalServiceFactory;
        }

        /// <summary>
        /// The header records the local creation time and the two caller-supplied strings.
        /// SelectBackup later shows these values back to the user.
        /// </summary>
        public string BackupConfiguration(string connectivityHubVersion, string databaseName)
        {
            _logger.Debug("Generating backup file.");

            // Each group is turned into a List, so every query runs once before serialization
            // starts.
            var backup = new Backup
            {
                Header = new BackupHeader
                {
                    CreateTime = DateTime.Now,
                    ConnectivityHubVersion = connectivityHubVersion,
                    DatabaseName = databaseName
                },
                GenericConfiguration = _dalServiceFactory.GetConfigurationService().Get(),
                Targets = _dalServiceFactory.GetDestinationService().GetAll().ToList(),
                Connections = _dalServiceFactory.GetConnectionService().GetAll().ToList(),
                ContentSources = _dalServiceFactory.GetContentService().GetAll().ToList(),
                ContentSourceMetadataProperties = _dalServiceFactory.GetContentSourceMetadataPropertyService().GetAll().ToList(),
                DatasetConnections = _dalServiceFactory.GetDsConnectionService().GetAll().ToList(),
                Datasets = _dalServiceFactory.GetDsContentService().GetAll().ToList(),
                DatasetMetadataProperties = _dalServiceFactory.GetDatasetMetadataPropertyService().GetAll().ToList()
            };

            _logger.Debug("Backup object created, starting to serialize.");

            var sb = new StringBuilder();
            using (var sw = new StringWriter(sb))
            {
                // Null and default-valued members are left out of the output.
                // TypeNameHandling.Auto writes a $type entry only where the runtime type differs
                // from the declared type, and Restore's binder must accept those types.
                var serializer = new JsonSerializer
                {
                    Formatting = Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                    ContractResolver = new BackupContractResolver(backup),
                    TypeNameHandling = TypeNameHandling.Auto
                };
                serializer.Serialize(sw, backup);
            }

            _logger.Debug("Backup object is serialized.");

            return sb.ToString();
        }

        /// <summary>
        /// Only reads data and saves nothing. It counts items by title in both the backup and the
        /// database, so the caller can show how many would be added and how many would overwrite
        /// existing ones.
        /// </summary>
        public SelectedBackupInformation SelectBackup(string backupString)
        {
            using (var sr = new StringReader(backupString))
            {
                _logger.Debug("Deserializing backup file.");
                // This serializer has no binder and no TypeNameHandling setting, unlike the one in
                // Restore.
                var serializer = new JsonSerializer();

                Backup backup;
                try
                {
                    backup = serializer.Deserialize<Backup>(new JsonTextReader(sr));
                }
                catch (Exception e)
                {
                    // Any parse or binding failure is wrapped in an ApplicationException with the
                    // original as inner exception, so callers need to handle only one exception
                    // type.
                    throw new ApplicationException("Backup file is invalid", e);
                }

                _logger.Debug("Collecting information from backup file and configuration database to show on the UI.");

                // These are snapshots of the stored records, taken once and compared with each
                // backup group below.
                var targets = _dalServiceFactory.GetDestinationService().GetAll().ToList();
                var connections = _dalServiceFactory.GetConnectionService().GetAll().ToList();
                var contents = _dalServiceFactory.GetContentService().GetAll().ToList();
                var contentSourceMetadataProperties = _dalServiceFactory.GetContentSourceMetadataPropertyService().GetAll().ToList();
                var datasetConnections = _dalServiceFactory.GetDsConnectionService().GetAll().ToList();
                var datasets = _dalServiceFactory.GetDsContentService().GetAll().ToList();
                var datasetMetadataProperties = _dalServiceFactory.GetDatasetMetadataPropertyService().GetAll().ToList();

                // For each group, "new" counts backup items with no stored item of the same title,
                // and "existing" counts the rest, so the two always add up to the group's size.
                // For example, backup targets A, B, C against stored B, D give 2 new and 1
                // existing. CreateTime uses the "f" pattern, which follows the current culture.
                var result = new SelectedBackupInformation
                {

                    ConnectivityHubVersion = backup.Header.ConnectivityHubVersion,
                    CreateTime = backup.Header.CreateTime.ToString("f"),
                    DatabaseName = backup.Header.DatabaseName,

                    NumberOfNewTargets = backup.Targets.Count(t1 => !targets.Any(t2 => t1.Title == t2.Title)),
                    NumberOfExistingTargets = backup.Targets.Count(t1 => targets.Any(t2 => t1.Title == t2.Title)),

                    NumberOfNewConnections = backup.Connections.Count(t1 => !connections.Any(t2 => t1.Title == t2.Title)),
                    NumberOfExistingConnections = backup.Connections.Count(t1 => connections.Any(t2 => t1.Title == t2.Title)),

                    NumberOfNewContentSources = backup.ContentSources.Count(t1 => !contents.Any(t2 => t1.Title == t2.Title)),
                    NumberOfExistingContentSources = backup.ContentSources.Count(t1 => contents.Any(t2 => t1.Title == t2.Title)),

                    NumberOfNewContentMetadataProperties = backup.ContentSourceMetadataProperties.Count(t1 => !contentSourceMetadataProperties.Any(t2 => t1.Title == t2.Title)),
                    NumberOfExistingContentMetadataProperties = backup.ContentSourceMetadataProperties.Count(t1 => contentSourceMetadataProperties.Any(t2 => t1.Title == t2.Title)),

                    NumberOfNewDatasetConnections = backup.DatasetConnections.Count(t1 => !datasetConnections.Any(t2 => t1.Title == t2.Title)),
                    NumberOfExistingDatasetConnections = backup.DatasetConnections.Count(t1 => datasetConnections.Any(t2 => t1.Title == t2.Title)),

                    NumberOfNewDatasets = backup.Datasets.Count(t1 => !datasets.Any(t2 => t1.Title == t2.Title)),
                    NumberOfExistingDatasets = backup.Datasets.Count(t1 => datasets.Any(t2 => t1.Title == t2.Title)),

                    NumberOfNewDatasetMetadataProperties = backup.DatasetMetadataProperties.Count(t1 => !datasetMetadataProperties.Any(t2 => t1.Title == t2.Title)),
                    NumberOfExistingDatasetMetadataProperties = backup.DatasetMetadataProperties.Count(t1 => datasetMetadataProperties.Any(t2 => t1.Title == t2.Title))
                };

                return result;
            }
        }

        /// <summary>
        /// The JSON text is read twice. BuildRelations needs the raw token paths, and the second
        /// read builds the objects. The relation indexes point into the deserialized lists, so they
        /// stay valid only while the lists keep their file order.
        /// </summary>
        public void Restore(string backupString)
        {
            _logger.Debug("Reading relations from the backup file.");
            // This runs before deserialization, so a file that is not valid JSON can fail here
            // with a JsonReaderException, which is not wrapped in ApplicationException.
            TitleBasedRelations titleBasedRelations = BuildRelations(backupString);

            Backup backup;

            _logger.Debug("Deserializing backup file.");
            using (var sr = new StringReader(backupString))
            {
                // The binder runs whenever a $type entry is read. It rejects types outside the
                // allowed set before any object of that type is created.
                var serializer = new JsonSerializer
                {
                    TypeNameHandling = TypeNameHandling.Auto,
                    SerializationBinder = new BackupSerializationBinder()
                };
                try
                {
                    backup = serializer.Deserialize<Backup>(new JsonTextReader(sr));
                }
                catch (Exception e)
                {
                    throw new ApplicationException("Backup file is invalid", e);
                }
            }

            // The order matters. Connections and targets must be saved before content sources,
            // because their Ids are written into ContentSources. Content sources must come before
            // their metadata properties, and dataset connections before datasets before dataset
            // properties, for the same reason.
            RestoreGenericConfiguration(backup);
            RestoreConnections(backup, titleBasedRelations);
            RestoreTargets(backup, titleBasedRelations);
            RestoreContentSources(backup, titleBasedRelations);
            RestoreContentSourceMetadataProperties(backup, titleBasedRelations);
            RestoreDatasetConnections(backup, titleBasedRelations);
            RestoreDatasets(backup, titleBasedRelations);
            RestoreDatasetMetadataProperties(backup, titleBasedRelations);
        }

        /// <summary>
        /// The whole generic configuration object from the backup is passed to Save in one call.
        /// </summary>
        private void RestoreGenericConfiguration(Backup backup)
        {
            _logger.Debug("Restoring generic configuration settings.");
            _dalServiceFactory.GetConfigurationService().Save(backup.GenericConfiguration);
            _logger.Debug("Generic configuration settings are restored.");
        }

        /// <summary>
        /// Master security connections are saved first, so their Ids exist before the connections
        /// that point at them get MasterSecurityConnectionId and are saved in the second loop.
        /// </summary>
        private void RestoreConnections(Backup backup, TitleBasedRelations titleBasedRelations)
        {
            IConnectionService<ConnectionItem> service = _dalServiceFactory.GetConnectionService();
            List<ConnectionItem> connections = service.GetAll().ToList();

            _logger.Debug("Restoring master security connections.");
            // Each key is a title that some connection in the file names as its master. The list
            // holds the indexes of those referring connections in backup.Connections.
            foreach (KeyValuePair<string, List<int>> indexesByMasterConnectionTitle in titleBasedRelations.ConnectionIndexesByMasterConnectionTitle)
            {
                string masterConnectionTitle = indexesByMasterConnectionTitle.Key;
                // First requires the backup to contain a connection with that title, and it throws
                // InvalidOperationException if none does.
                ConnectionItem masterSecurityConnection = backup.Connections
                    .Where(conn => conn.Title == masterConnectionTitle)
                    .First();

                // Taking the stored Id for an item with the same title makes this Save act on the
                // stored item. Without a match, the Id from the file is kept.
                ConnectionItem existingConnection = connections
                    .Where(conn => conn.Title == masterConnectionTitle)
                    .FirstOrDefault();
                if (existingConnection != null)
                    masterSecurityConnection.Id = existingConnection.Id;

                service.Save(masterSecurityConnection);

                // The master's Id is read after Save, so the referring connections get the value
                // the master holds once saving is done.
                List<int> connectionIndexes = indexesByMasterConnectionTitle.Value;
                foreach (int idx in connectionIndexes)
                    backup.Connections[idx].MasterSecurityConnectionId = masterSecurityConnection.Id;

                // A master connection can itself be the connection of content sources, so those
                // content sources get its Id here as well.
                if (titleBasedRelations.ContentIndexesByConnectionTitle.TryGetValue(masterSecurityConnection.Title, out List<int> contentIndexes))
                {
                    foreach (int idx in contentIndexes)
                        backup.ContentSources[idx].ConnectionId = masterSecurityConnection.Id;
                }
            }
            _logger.Debug("Master security connections are restored.");

            _logger.Debug("Restoring remaining connections.");
            // All connections that are not masters are handled here. Masters were already saved in
            // the first loop, so skipping them avoids a second save.
            foreach (ConnectionItem connection in backup.Connections)
            {
                // Masters are detected by title, so a connection that only shares a master's title
                // is skipped here too.
                if (titleBasedRelations.ConnectionIndexesByMasterConnectionTitle.ContainsKey(connection.Title))
                    continue;

                ConnectionItem existingConnection = connections
                    .Where(c => c.Title == connection.Title)
                    .FirstOrDefault();
                if (existingConnection != null)
                    connection.Id = existingConnection.Id;

                service.Save(connection);

                // For example, if ContentSources[0] and [3] had ConnectionTitle "X", both get the
                // Id of connection "X" after it is saved.
                if (titleBasedRelations.ContentIndexesByConnectionTitle.TryGetValue(connection.Title, out List<int> indexes))
                {
                    foreach (int idx in indexes)
                        backup.ContentSources[idx].ConnectionId = connection.Id;
                }
            }
            _logger.Debug("Remaining connections are restored.");
        }

        /// <summary>
        /// Targets are matched to stored targets by title, then saved. Their Ids go into
        /// DestinationId on the content sources that named them through TargetTitle.
        /// </summary>
        private void RestoreTargets(Backup backup, TitleBasedRelations titleBasedRelations)
        {
            _logger.Debug("Restoring targets.");
            IDestinationService service = _dalServiceFactory.GetDestinationService();
            List<DestinationItem> targets = service.GetAll().ToList();
            foreach (DestinationItem target in backup.Targets)
            {
                DestinationItem existingTarget = targets
                    .Where(t => t.Title == target.Title)
                    .FirstOrDefault();
                if (existingTarget != null)
                    target.Id = existingTarget.Id;

                service.Save(target);

                // Titles with no referring content source are missing from the dictionary, so
                // TryGetValue simply skips them.
                if (titleBasedRelations.ContentIndexesByTargetTitle.TryGetValue(target.Title, out List<int> indexes))
                {
                    foreach (int idx in indexes)
                        backup.ContentSources[idx].DestinationId = target.Id;
                }
            }
            _logger.Debug("Targets are restored.");
        }

        /// <summary>
        /// By the time this runs, ConnectionId and DestinationId on each content source were
        /// already rewritten from the saved connections and targets.
        /// </summary>
        private void RestoreContentSources(Backup backup, TitleBasedRelations titleBasedRelations)
        {
            _logger.Debug("Restoring content sources.");
            IContentService<ContentItem> service = _dalServiceFactory.GetContentService();
            List<ContentItem> contents = service.GetAll().ToList();

            // First throws if no configuration database connection exists, and this happens before
            // any content source is saved.
            int configurationDatabaseId = _dalServiceFactory.GetDatabaseConnectionService().GetByType(DatabaseConnectionType.ConfigurationDatabase).First().Id;
            foreach (ContentItem contentSource in backup.ContentSources)
            {
                ContentItem existingContent = contents
                    .Where(cs => cs.Title == contentSource.Title)
                    .FirstOrDefault();
                if (existingContent != null)
                    contentSource.Id = existingContent.Id;

                // Every restored content source is pointed at the current configuration database
                // connection, replacing whatever the backup held.
                contentSource.CacheDatabaseConnectionId = configurationDatabaseId;

                service.Save(contentSource);

                // Child properties get the Id the content source holds after Save. The next step
                // relies on this, because it matches properties by ContentSourceId.
                if (titleBasedRelations.PropertyIndexesByContentSourceTitle.TryGetValue(contentSource.Title, out List<int> indexes))
                {
                    foreach (int idx in indexes)
                        backup.ContentSourceMetadataProperties[idx].ContentSourceId = contentSource.Id;
                }
            }
            _logger.Debug("Content sources are restored.");
        }

        /// <summary>
        /// Properties are matched on title and ContentSourceId together, so properties with the
        /// same title under different content sources stay separate.
        /// </summary>
        private void RestoreContentSourceMetadataProperties(Backup backup, TitleBasedRelations titleBasedRelations)
        {
            _logger.Debug("Restoring content source metadata properties.");
            IContentSourceMetadataPropertyService service = _dalServiceFactory.GetContentSourceMetadataPropertyService();
            List<ContentMetadataItem> properties = service.GetAll().ToList();
            foreach (ContentMetadataItem contentSourceMetadataProperty in backup.ContentSourceMetadataProperties)
            {
                // This comparison works only because RestoreContentSources has already replaced
                // the file's ContentSourceId with the restored content source's Id. For a
                // referenced property, that Id is the stored one, so it can match a stored
                // property.
                ContentMetadataItem existingProperty = properties
                    .Where(csmp => csmp.Title == contentSourceMetadataProperty.Title && csmp.ContentSourceId == contentSourceMetadataProperty.ContentSourceId)
                    .FirstOrDefault();
                if (existingProperty != null)
                    contentSourceMetadataProperty.Id = existingProperty.Id;

                service.Save(contentSourceMetadataProperty);
            }
            _logger.Debug("Content source metadata properties are restored.");
        }

        /// <summary>
        /// Dataset connections are matched by title. Their Ids go into DatasetConnectionId on the
        /// datasets that referred to them.
        /// </summary>
        private void RestoreDatasetConnections(Backup backup, TitleBasedRelations titleBasedRelations)
        {
            _logger.Debug("Restoring dataset connections.");
            IDsConnectionService<DsConnectionItem> service = _dalServiceFactory.GetDsConnectionService();
            List<DsConnectionItem> datasetConnections = service.GetAll().ToList();
            foreach (DsConnectionItem datasetConnection in backup.DatasetConnections)
            {
                DsConnectionItem existingDatasetConnection = datasetConnections
                    .Where(dsc => dsc.Title == datasetConnection.Title)
                    .FirstOrDefault();
                if (existingDatasetConnection != null)
                    datasetConnection.Id = existingDatasetConnection.Id;

                service.Save(datasetConnection);

                // The indexes come from paths like Datasets[2].DatasetConnectionTitle, so the Id
                // lands on the dataset in that position of the list.
                if (titleBasedRelations.DatasetIndexesByDatasetConnectionTitle.TryGetValue(datasetConnection.Title, out List<int> indexes))
                {
                    foreach (int idx in indexes)
                        backup.Datasets[idx].DatasetConnectionId = datasetConnection.Id;
                }
            }
            _logger.Debug("Dataset connections are restored.");
        }

        /// <summary>
        /// Datasets are saved after their connection Ids are set. Their own Ids then go into
        /// DatasetId on dataset metadata properties.
        /// </summary>
        private void RestoreDatasets(Backup backup, TitleBasedRelations titleBasedRelations)
        {
            _logger.Debug("Restoring datasets.");
            IDsContentService<DsContentItem> service = _dalServiceFactory.GetDsContentService();
            List<DsContentItem> datasets = service.GetAll().ToList();
            foreach (DsContentItem dataset in backup.Datasets)
            {
                DsContentItem existingDataset = datasets
                    .Where(ds => ds.Title == dataset.Title)
                    .FirstOrDefault();
                if (existingDataset != null)
                    dataset.Id = existingDataset.Id;

                service.Save(dataset);

                // This must happen before RestoreDatasetMetadataProperties, which uses DatasetId
                // to find stored properties.
                if (titleBasedRelations.PropertyIndexesByDatasetTitle.TryGetValue(dataset.Title, out List<int> indexes))
                {
                    foreach (int idx in indexes)
                        backup.DatasetMetadataProperties[idx].DatasetId = dataset.Id;
                }
            }
            _logger.Debug("Datasets are restored.");
        }

        /// <summary>
        /// This mirrors the content source property step: matching uses title plus the DatasetId
        /// already rewritten from the restored dataset.
        /// </summary>
        private void RestoreDatasetMetadataProperties(Backup backup, TitleBasedRelations titleBasedRelations)
        {
            _logger.Debug("Restoring dataset metadata properties.");
            IDatasetMetadataPropertyService service = _dalServiceFactory.GetDatasetMetadataPropertyService();
            List<DsMetadataItem> properties = service.GetAll().ToList();
            foreach (DsMetadataItem datasetMetadataProperty in backup.DatasetMetadataProperties)
            {
                // If two stored properties share title and DatasetId, FirstOrDefault picks the
                // first one returned by GetAll.
                DsMetadataItem existingProperty = properties
                    .Where(dsmp => dsmp.Title == datasetMetadataProperty.Title && dsmp.DatasetId == datasetMetadataProperty.DatasetId)
                    .FirstOrDefault();
                if (existingProperty != null)
                    datasetMetadataProperty.Id = existingProperty.Id;

                service.Save(datasetMetadataProperty);
            }
            _logger.Debug("Dataset metadata properties are restored.");
        }

        /// <summary>
        /// This is a static field shared by all instances, so the log output comes from one logger
        /// named after this class.
        /// </summary>
        private static ILogger _logger = LogManager.GetLogger(typeof(DbBackupService));

        /// <summary>
        /// Restricts which types a $type entry in a restore file may resolve to. A type that fails
        /// the check makes deserialization throw, and Restore wraps that error as an invalid
        /// backup.
        /// </summary>
        private sealed class BackupSerializationBinder : DefaultSerializationBinder
        {
            /// <summary>
            /// This is the first dot-separated segment of Backup's namespace plus a trailing dot.
            /// For example, a namespace "A.B.C" gives "A.", so any type under "A." passes the
            /// namespace test.
            /// </summary>
            private static readonly string RootNamespace = typeof(Backup).Namespace.Split('.')[0] + ".";

            /// <summary>
            /// The base binder resolves the type first, so a name it cannot resolve fails there
            /// before IsAllowed is reached.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = base.BindToType(assemblyName, typeName);
                if (!IsAllowed(type))
                    throw new JsonSerializationException("Type '" + typeName + "' is not allowed in a backup file.");
                return type;
            }

            /// <summary>
            /// Checks the type recursively. Arrays are judged by their element type, and closed
            /// generics by their definition and each type argument, so List&lt;T&gt; passes only if
            /// T also passes.
            /// </summary>
            private static bool IsAllowed(Type type)
            {
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                // Open generic definitions skip this branch and are judged by namespace alone.
                // This is also how the recursive call checks the definition, for example List<>.
                if (type.IsGenericType && !type.IsGenericTypeDefinition)
                    return IsAllowed(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsAllowed);
                // Leaf types are accepted only if they are primitives, enums, string, types in
                // System.Collections.Generic, or types under the root namespace. The null check
                // matters because some types have no namespace.
                return type.IsPrimitive || type.IsEnum || type == typeof(string)
                    || type.Namespace == "System.Collections.Generic"
                    || (type.Namespace != null && type.Namespace.StartsWith(RootNamespace, StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Records one reference. When the token path matches, the captured array index is appended
        /// under the referenced title, so repeated titles gather every index in order.
        /// </summary>
        private static void AddIndex(Regex pattern,
            Dictionary<string, List<int>> indexesByTitle, string path, string value)
        {
            Match match = pattern.Match(path);
            if (match.Success)
            {
                // The capture holds only digits. A digit run too large for int makes int.Parse
                // throw OverflowException.
                int index = int.Parse(match.Groups["index"].Value);
                // The list is created on the first sighting of a title and reused for later ones.
                if (!indexesByTitle.TryGetValue(value, out List<int> indexes))
                    indexesByTitle.Add(value, indexes = new List<int>());
                indexes.Add(index);
            }
        }

        /// <summary>
        /// Builds the title-to-index maps in one forward pass over the JSON tokens, without
        /// building objects. Restore later uses these maps to turn title references into saved Ids.
        /// </summary>
        private static TitleBasedRelations BuildRelations(string json)
        {
            // Each pattern matches a token path such as "ContentSources[4].ConnectionTitle" and
            // captures 4 as the index. Only paths rooted at the named top-level array match,
            // because of the ^ anchor.
            Regex connectionPattern = new Regex("^Connections\\[(?<index>\\d+)\\].MasterSecurityConnectionTitle");
            Regex contentSourceConnectionPattern = new Regex("^ContentSources\\[(?<index>\\d+)\\].ConnectionTitle$");
            Regex contentSourceTargetPattern = new Regex("^ContentSources\\[(?<index>\\d+)\\].TargetTitle$");
            Regex contentSourceMetadataPropertyContentSourcePattern = new Regex("^ContentSourceMetadataProperties\\[(?<index>\\d+)\\].ContentSourceTitle");
            Regex datasetMetadataPropertyDatasetConnectionPattern = new Regex("^Datasets\\[(?<index>\\d+)\\].DatasetConnectionTitle");
            Regex datasetMetadataPropertyDatasetPattern = new Regex("^DatasetMetadataProperties\\[(?<index>\\d+)\\].DatasetTitle");
            TitleBasedRelations relations = new TitleBasedRelations();
            using (var sr = new StringReader(json))
            {
                // The reader's Path property gives the position of the current token, and that
                // position is what the patterns match against.
                var reader = new JsonTextReader(sr);
                while (reader.Read())
                {
                    // Only string tokens are considered, so a title stored as a number or null is
                    // not recorded.
                    if (reader.TokenType == JsonToken.String)
                    {
                        AddIndex(connectionPattern, relations.ConnectionIndexesByMasterConnectionTitle, reader.Path, (string)reader.Value);
                        AddIndex(contentSourceConnectionPattern, relations.ContentIndexesByConnectionTitle, reader.Path, (string)reader.Value);
                        AddIndex(contentSourceTargetPattern, relations.ContentIndexesByTargetTitle, reader.Path, (string)reader.Value);
                        AddIndex(contentSourceMetadataPropertyContentSourcePattern, relations.PropertyIndexesByContentSourceTitle, reader.Path, (string)reader.Value);
                        AddIndex(datasetMetadataPropertyDatasetConnectionPattern, relations.DatasetIndexesByDatasetConnectionTitle, reader.Path, (string)reader.Value);
                        AddIndex(datasetMetadataPropertyDatasetPattern, relations.PropertyIndexesByDatasetTitle, reader.Path, (string)reader.Value);
                    }
                }
            }
            // A relation group is empty when the file holds no matching references. The restore
            // steps then set no Ids for that group.
            return relations;
        }
    }
}

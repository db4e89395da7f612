/*
 * Converts a connection or a content source to indented JSON text and back into stored records.
 * Export reads the item through the DAL service factory, wraps it in an export envelope and
 * serializes it. Import first scans the raw text so that every "$type" names a type under the
 * allowed prefix, and only then deserializes. It rejects a title that is already in use, then
 * resolves references by title instead of by id: the master security connection for connections,
 * and the connection and target for content sources.
 */
using Newtonsoft.Json;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.DataAccess.ExportAndImport;
using DorbeRex.Search.Logging;
using System;
using System.Text;
using System.Linq;
using System.IO;

namespace DorbeRex.Search.DataAccess.DbImpl
{
    public class DbExportImportService : IExportImportService
    {
        /// <summary>
        /// Includes the trailing dot, so "DorbeRex.SearchTools.X" fails the StartsWith check while
        /// "DorbeRex.Search.X" passes.
        /// </summary>
        private const string ImportableTypeNamespace = "DorbeRex.Search.";

        /// <summary>
        /// Source of every DAL service used here; each public method asks it for the services it
        /// needs on every call.
        /// </summary>
        private IDalServiceFactory _dalServiceFactory;

        public DbExportImportService(IDalServiceFactory dalServiceFactory)
        {
            _dalServiceFactory = dalServiceFactory;
        }

        /// <summary>
        /// Wraps the connection in ExportedConnection so the JSON root has a Connection property;
        /// that is the path the import side reads the master security title from.
        /// </summary>
        public string ExportConnection(int connectionId)
        {
            var connection = new ExportedConnection
            {
                Connection = _dalServiceFactory.GetConnectionService().Get(connectionId),
            };

            var jsonAsString = new StringBuilder();

            using (var stringWriter = new StringWriter(jsonAsString))
            {
                // Indented output with nulls and default values such as 0 or false left out. With
                // TypeNameHandling.Auto, "$type" is written only where a value's runtime type
                // differs from its declared type, and those names are what the import check
                // inspects.
                var serializer = new JsonSerializer()
                {
                    Formatting = Newtonsoft.Json.Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                    ContractResolver = new ExportContractResolver(_dalServiceFactory),
                    TypeNameHandling = TypeNameHandling.Auto
                };
                serializer.Serialize(stringWriter, connection);
            }
            return jsonAsString.ToString();
        }

        /// <summary>
        /// Besides the content source and its metadata properties, records the handler of its
        /// destination as TargetType, which ImportContentSource compares with the handler of the
        /// target it resolves.
        /// </summary>
        public string ExportContentSource(int contentSourceId)
        {
            var contentSource = new ExportedContentSource
            {
                ContentSource = _dalServiceFactory.GetContentService().Get(contentSourceId),
                MetadataProperties = _dalServiceFactory.GetContentSourceMetadataPropertyService()
                    .GetAllContentMetadataByContent(contentSourceId).ToList(),
            };
            // The destination is looked up by the content source's own DestinationId, and only its
            // Handler goes into the export.
            var target = _dalServiceFactory.GetDestinationService().Get(contentSource.ContentSource.DestinationId);
            contentSource.TargetType = target.Handler;
            var jsonAsString = new StringBuilder();
            using (var stringWriter = new StringWriter(jsonAsString))
            {
                // Same settings as ExportConnection, so both kinds of export follow the same JSON
                // shape rules.
                var serializer = new JsonSerializer()
                {
                    Formatting = Newtonsoft.Json.Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                    ContractResolver = new ExportContractResolver(_dalServiceFactory),
                    TypeNameHandling = TypeNameHandling.Auto
                };

                serializer.Serialize(stringWriter, contentSource);
            }
            return jsonAsString.ToString();
        }

        /// <summary>
        /// Rejects text that names an outside $type, is not valid JSON, has no Connection or reuses
        /// an existing connection title; otherwise it hands the connection to Save.
        /// </summary>
        public void ImportConnection(string exportedConnectionAsString)
        {
            var connectionService = _dalServiceFactory.GetConnectionService();
            ConnectionItem importedConnection;

            using (var stringReader = new StringReader(exportedConnectionAsString))
            {
                var serializer = new JsonSerializer() { TypeNameHandling = TypeNameHandling.Auto };
                try
                {
                    // Runs before Deserialize because TypeNameHandling.Auto would otherwise create
                    // whatever type a "$type" value names. The exception thrown here is caught
                    // below and rethrown wrapped, so callers get the same message for every kind
                    // of bad input.
                    if (!HasOnlyImportableTypeNames(exportedConnectionAsString))
                        throw new ApplicationException("File to import is invalid");
                    var importedObject = serializer.Deserialize<ExportedConnection>(new JsonTextReader(stringReader));
                    importedConnection = importedObject?.Connection;
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("File to import is invalid", ex);
                }
            }

            if (importedConnection == null)
                throw new ApplicationException("File to import is invalid");

            // Titles must be unique: an import never overwrites an existing connection and fails
            // instead.
            var connectionWithTheSameName = connectionService.GetByTitle(importedConnection.Title);
            if (connectionWithTheSameName != null)
                throw new ApplicationException($"Connection can't be imported, because a connection with the same name ({importedConnection.Title}) already exists.");

            // Read from the raw JSON, not the object. If the title is absent or matches no local
            // connection, MasterSecurityConnectionId keeps whatever value deserialization gave it.
            var masterSecurityConnectionTitle = GetMasterSecurityConnectionTitle(exportedConnectionAsString);
            if (masterSecurityConnectionTitle != null)
            {
                var masterSecurityConnection = _dalServiceFactory.GetConnectionService().GetByTitle(masterSecurityConnectionTitle);
                if (masterSecurityConnection != null)
                    importedConnection.MasterSecurityConnectionId = masterSecurityConnection.Id;
            }

            connectionService.Save(importedConnection);
        }

        /// <summary>
        /// Every "$type" value must be a string. The type name is the part before the first comma,
        /// trimmed, and it must start with the namespace prefix and contain no '['. So generic and
        /// array type names fail. For example, "DorbeRex.Search.Foo, Asm" passes and "System.Object,
        /// mscorlib" fails. A document with no "$type" at all returns true.
        /// </summary>
        private static bool HasOnlyImportableTypeNames(string json)
        {
            using (var stringReader = new StringReader(json))
            {
                var reader = new JsonTextReader(stringReader);
                // Walks every token, so "$type" properties nested at any depth are checked, not
                // only those on the root.
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.PropertyName || (string)reader.Value != "$type")
                        continue;
                    if (!reader.Read() || reader.TokenType != JsonToken.String)
                        return false;
                    // Only the type name is checked; the assembly part after the first comma is
                    // ignored, so "DorbeRex.Search.Foo, AnyAssembly" passes.
                    var typeName = ((string)reader.Value).Split(',')[0].Trim();
                    if (typeName.IndexOf('[') >= 0 || !typeName.StartsWith(ImportableTypeNamespace, StringComparison.Ordinal))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the first string value found at Connection.MasterSecurityConnectionTitle. It
        /// returns null when that property is missing or holds JSON null, which is a Null token,
        /// not a String.
        /// </summary>
        private string GetMasterSecurityConnectionTitle(string json)
        {
            using (var stringReader = new StringReader(json))
            {
                var reader = new JsonTextReader(stringReader);
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.String)
                    {
                        if (reader.Path == $"{nameof(ExportedConnection.Connection)}.{nameof(ConnectionItem.MasterSecurityConnectionTitle)}")
                            return (string)reader.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same validation as ImportConnection, then rewires the content source to local
        /// records. The connection and target are found by title, the cache database is the first
        /// configuration database, and the metadata properties get the newly saved content id.
        /// </summary>
        public void ImportContentSource(string exportedContentSourceAsString)
        {
            var contentService = _dalServiceFactory.GetContentService();
            var connectionService = _dalServiceFactory.GetConnectionService();
            var destinationService = _dalServiceFactory.GetDestinationService();
            var databaseConnectionService = _dalServiceFactory.GetDatabaseConnectionService();
            var contentSourceMetadataPropertyService = _dalServiceFactory.GetContentSourceMetadataPropertyService();

            ExportedContentSource importedContentSource;

            using (var stringReader = new StringReader(exportedContentSourceAsString))
            {
                var serializer = new JsonSerializer() { TypeNameHandling = TypeNameHandling.Auto };
                try
                {
                    if (!HasOnlyImportableTypeNames(exportedContentSourceAsString))
                        throw new ApplicationException("File to import is invalid");
                    importedContentSource = serializer.Deserialize<ExportedContentSource>(new JsonTextReader(stringReader));
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("File to import is invalid", ex);
                }
            }

            // Covers both a document that is JSON null and one without a ContentSource.
            if (importedContentSource?.ContentSource == null)
                throw new ApplicationException("File to import is invalid");

            var importedContents = importedContentSource.ContentSource;

            var contentWithTheSameName = contentService.GetByTitle(importedContents.Title);
            if (contentWithTheSameName != null)
                throw new ApplicationException($"Content source can't be imported, because a content source with the same name ({importedContents.Title}) already exists.");

            var (connectionTitle, targetTitle) = GetConnectionAndTargetTitles(exportedContentSourceAsString);

            var connection = connectionService.GetByTitle(connectionTitle);
            if (connection == null)
                throw new ApplicationException($"Content source can't be imported, because its connection ({connectionTitle}) does not exist.");

            var target = destinationService.GetByTitle(targetTitle);
            if (target == null)
                throw new ApplicationException($"Content source can't be imported, because its target ({targetTitle}) does not exist.");

            importedContents.ConnectionId = connection.Id;
            importedContents.DestinationId = target.Id;
            // First throws InvalidOperationException when no configuration database connection
            // exists, which ends the import before anything is saved.
            importedContents.CacheDatabaseConnectionId = databaseConnectionService.GetByType(DatabaseConnectionType.ConfigurationDatabase).First().Id;

            // Target-specific parameters belong to the handler they were written for. For example,
            // if the export was made with handler A and the target found here uses handler B, they
            // are dropped from the content source and from every metadata property.
            if (importedContentSource.TargetType != target.Handler)
            {
                importedContents.TargetSpecificParameters = null;
                foreach (var property in importedContentSource.MetadataProperties)
                    property.TargetSpecificParameters = null;
            }

            // Saved before the properties because each property needs the content id.
            contentService.Save(importedContents);

            // The new id is read back by title, and the duplicate check above keeps that title
            // unique at this point.
            var newContent = contentService.GetByTitle(importedContents.Title);
            var contentId = newContent.Id;

            foreach (var property in importedContentSource.MetadataProperties)
            {
                property.ContentSourceId = contentId;
                contentSourceMetadataPropertyService.Save(property);
            }
        }

        /// <summary>
        /// Scans every string token and does not stop at a match, so a later duplicate path wins. A
        /// missing title stays null and is passed to GetByTitle as it is.
        /// </summary>
        private (string connectionTitle, string targetTitle) GetConnectionAndTargetTitles(string json)
        {
            string connectionTitle = null;
            string targetTitle = null;
            using (var stringReader = new StringReader(json))
            {
                var reader = new JsonTextReader(stringReader);
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.String)
                    {
                        if (reader.Path == $"{nameof(ExportedContentSource.ContentSource)}.{nameof(ContentItem.ConnectionTitle)}")
                            connectionTitle = (string)reader.Value;
                        else if (reader.Path == $"{nameof(ExportedContentSource.ContentSource)}.{nameof(ContentItem.TargetTitle)}")
                            targetTitle = (string)reader.Value;
                    }
                }
            }
            return (connectionTitle, targetTitle);
        }
    }
}

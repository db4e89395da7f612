/*
 * Pushes crawled items and their metadata schema into a Microsoft Graph external connection, and
 * deletes items or the whole connection from it. The constructor reads the tenant, endpoint
 * overrides and credentials from the custom fields, builds the authentication and search clients,
 * filters the metadata schema and resolves the owner identity stamped on new items. The lazily
 * created Connection is shared by SyncMetadata, InsertOrUpdateItem and DeleteItem, so whichever of
 * them runs first creates or fetches the remote connection. AddContent and UpdateContent both go
 * through AddOrUpdateContent, which derives a remote id per item, translates the item and upserts
 * it, collecting one ProcessResult per input item.
 */
using RallaRen.MicrosoftSearch.Common;
using RallaRen.MicrosoftSearch.Common.Models;
using RallaRen.Search.Security;
using RallaRen.Search.Security.Interfaces;
using Newtonsoft.Json;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.Targets;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;


namespace RallaRen.MicrosoftSearch.ConnectorsExtension
{
    public class MicrosoftSearchTarget : DestinationBase
    {
        /// <summary>
        /// Static, so one logger serves every instance of this target.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(MicrosoftSearchTarget));
        private string _clientEndpoint;
        private string _graphEndpoint;
        private string _graphExternalendpoint;
        public MicrosoftSearchAuthenticationClient _authClient;
        public MicrosoftSearchClient _microsoftSearchClient;
        /// <summary>
        /// Keyed by metadata title with case-insensitive comparison, so titles differing only in
        /// case share one entry and the later one wins.
        /// </summary>
        private Dictionary<string, DorbeRex.Search.DataAccess.MetadataItem> _sourceMetadataSchema = new Dictionary<string, DorbeRex.Search.DataAccess.MetadataItem>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Holds lowercased titles of fields that are only full-text indexed; filled in the
        /// constructor and passed to ObjectTranslator for every item.
        /// </summary>
        private List<string> _fullTextOnlyMetadataNames;
        private string _connectionName;
        private string _connectionDescription;
        private string _connectionUrlToItemResolver;
        private string _tenantId;
        /// <summary>
        /// Null until the Connection getter first runs; after that it is reused for the life of the
        /// instance and never refreshed.
        /// </summary>
        private RallaRen.MicrosoftSearch.Common.Models.Connection _connection;
        /// <summary>
        /// Identity handed to ObjectTranslator for every translated item; built once in the
        /// constructor from the configured content owner.
        /// </summary>
        private SystemIdentityInfo _owner;
        /// <summary>
        /// Static, so first-time connection creation is serialized across all instances, not just
        /// within one.
        /// </summary>
        private static object _locker = new object();

        /// <summary>
        /// Default Graph host used when customText3 is empty; also shown in the UI description for
        /// the override.
        /// </summary>
        private const string PUBLICGRAPHURL = "https://graph.microsoft.com";
        private const string PUBLICLOGINURL = "https://login.microsoftonline.com";

        public MicrosoftSearchTarget(ContentItem contentItem, IDalServiceFactory dalServiceFactory) : base(contentItem, dalServiceFactory)
        {
            _sourceMetadataSchema = new Dictionary<string, DorbeRex.Search.DataAccess.MetadataItem>(StringComparer.InvariantCultureIgnoreCase);

            // Empty or null override falls back to the public authority; otherwise surrounding
            // spaces and trailing slashes are removed so later string concatenation does not
            // produce a double slash.
            _clientEndpoint = string.IsNullOrEmpty(CustomFields.customText2) ? PUBLICLOGINURL : CustomFields.customText2?.Trim()?.TrimEnd('/');
            _graphEndpoint = string.IsNullOrEmpty(CustomFields.customText3) ? PUBLICGRAPHURL : CustomFields.customText3?.Trim()?.TrimEnd('/');
            // Base address for the external connectors API, shared by the search client, the
            // connection manager and the schema manager.
            _graphExternalendpoint = $"{_graphEndpoint}/v1.0/external";
            // customText1 is the tenant id, Login the client id and Password the client secret,
            // matching the prompts set in GetUIDiscoveryInfo.
            _authClient = new MicrosoftSearchAuthenticationClient(CustomFields.customText1, Login, Password, _clientEndpoint, _graphEndpoint);
            _microsoftSearchClient = new MicrosoftSearchClient(_authClient, _graphExternalendpoint);

            // The content item's target index doubles as the remote connection name used by
            // EnsureConnection and DeleteConnection.
            _connectionName = contentItem.TargetIndex;
            // The null-conditional access yields null when there are no target-specific
            // parameters; a parameters object of another type makes the cast throw
            // InvalidCastException.
            _connectionDescription = ((MicrosoftSearchSpecificContentParameters)contentItem.TargetSpecificParameters)?.Description; 
            _connectionUrlToItemResolver = ((MicrosoftSearchSpecificContentParameters)contentItem.TargetSpecificParameters)?.UrlToItemResolvers;
            _tenantId = CustomFields.customText1;
            // Computed from the base class schema before the filtered dictionary below is built;
            // the two sets differ because full-text-only fields have none of the four flags.
            _fullTextOnlyMetadataNames = GetFullTextOnlyMetadata(_metadataSchema);
            _sourceMetadataSchema = new Dictionary<string, DorbeRex.Search.DataAccess.MetadataItem>(StringComparer.InvariantCultureIgnoreCase);
            // Keeps only active fields that are refinable, retrievable, searchable or sortable; a
            // field with only FullTextIndex set lands in _fullTextOnlyMetadataNames instead.
            foreach (DorbeRex.Search.DataAccess.MetadataItem metadata in _metadataSchema.Where(metadata => metadata.IsActive && (metadata.IsRefinable || metadata.IsRetrievable || metadata.IsSearchable || metadata.IsSortable)))
            {
                _sourceMetadataSchema[metadata.Title] = metadata;
            }
            // create owner for new items
            var connection = dalServiceFactory.GetConnectionService().Get(contentItem.ConnectionId);
            // The directory reader is created for the content item's connection so the owner
            // lookup runs against that connection's directory.
            ITargetDirectoryReader tdr = TargetDirectoryFactory.Create(dalServiceFactory, connection);
            // The owner comes from the global configuration's target directory settings, not from
            // the content item.
            string owner = dalServiceFactory.GetConfigurationService().Get().TargetDirectory.ContentOwner;
            IUser user = tdr.GetUserByDisplayIdentifier(owner);
            // SID takes the user's internal identifier, while Name and ActiveDirectoryId both take
            // the display identifier.
            _owner = new SystemIdentityInfo()
            {
                SID = user.InternalIdentifier,
                Name = user.DisplayIdentifier,
                ActiveDirectoryId = user.DisplayIdentifier,
            };
        }

        /// <summary>
        /// Leaves the clients, endpoints and owner unset, so members that reach _authClient or
        /// _microsoftSearchClient need an instance built by the other constructor.
        /// </summary>
        public MicrosoftSearchTarget() : base()
        {
         
        }

        /// <summary>
        /// Double-checked lazy initialization: the unlocked check keeps later reads cheap, and the
        /// check inside the lock stops two threads from both calling EnsureConnection.
        /// </summary>
        public Connection Connection
        {
            get
            {
                if (_connection == null)
                {
                    lock (_locker)
                    {
                        // Another thread may have created the connection while this one waited on
                        // the lock, so the field is tested again here.
                        if (_connection == null)
                        {
                            // A fresh access token is requested only for this one-time creation;
                            // the manager is not kept.
                            var msft = new MicrosoftSearchConnectionManager(_authClient.GetAccessToken().AccessToken, _graphExternalendpoint);
                            // EnsureConnection receives the name, description and URL-to-item
                            // resolver taken from the content item; its result is cached, so a
                            // later change of connection state on the service is not read back
                            // here.
                            _connection = msft.EnsureConnection(_connectionName, _connectionDescription, _connectionUrlToItemResolver);
                        }
                    }
                }
                return _connection;
            }
        }

        /// <summary>
        /// Declares which settings the UI shows: text parameters one to four become the tenant id,
        /// authority override, Graph override and schema timeout read elsewhere as customText1 to
        /// customText4.
        /// </summary>
        public override iDestinationUIDiscoveryInfo GetUIDiscoveryInfo()
        {
            iDestinationUIDiscoveryInfo result = base.GetUIDiscoveryInfo();

            result.TextParam1 = true;
            result.TextParam1Desc = "Enter the Microsoft 365 Tenant Id";
            result.TextParam1Prompt = "Tenant Id";
            result.TextParam1Required = true;
            result.TextParam1IsMultiline = false;


            result.TextParam2 = true;
            result.TextParam2Desc = $"Override the public authority endpoint. Default value: {PUBLICLOGINURL}";
            result.TextParam2Prompt = "Authority endpoint";
            result.TextParam2Required = false;
            result.TextParam2IsMultiline = false;

            result.TextParam3 = true;
            result.TextParam3Desc = $"Override the public graph endpoint. Default value: {PUBLICGRAPHURL}";
            result.TextParam3Prompt = "Graph endpoint";
            result.TextParam3Required = false;
            result.TextParam3IsMultiline = false;

            result.TextParam4 = true;
            result.TextParam4Desc = "Specify the timeout in seconds for registration of the Search Schema.";
            result.TextParam4Prompt = "Schema registration timeout";
            result.TextParam4Required = false;
            result.TextParam4IsMultiline = false;

            result.Login = true;
            result.LoginDesc = "Enter the Client Id and Client Secret of the register Azure Active Directory application. Use the Client Id as the login and the Client Secret as the password.";
            result.LoginPrompt = "Client Id";
            result.PasswordPrompt = "Client Secret";

            return result;
        }

        /// <summary>
        /// Registers the search schema: checks connection state, filters the fields the schema
        /// manager accepts, translates them and waits for registration up to the timeout.
        /// </summary>
        public override void SyncMetadata(MetadataField[] metadataFields)
        {

            _logger.Debug($"SyncMetadata started. Synchronizing {metadataFields.Count()} fields.");

            int registrationTimeoutSeconds;
            // A missing or non-numeric value falls back to 600 seconds; "120" gives 120, while
            // "abc" or an empty string gives 600.
            if (!int.TryParse(CustomFields.customText4, out registrationTimeoutSeconds))
                registrationTimeoutSeconds = 600; //10 minutes

            // Case-insensitive comparison, so "Ready" also passes; a different state only logs a
            // warning and schema registration still proceeds. Reading Connection here may create
            // the connection.
            if (string.Compare(Connection.State, "ready", true) != 0)
            {
                _logger.Warn($"[SyncMetadata] Security sync for this content source has not be executed. Items crawled during indexing will not be secured.");
            }

            var schemaManager = new MicrosoftSearchSchemaManager(Connection, _authClient.GetAccessToken().AccessToken, _graphExternalendpoint);
            // Only the fields returned by FilterMetadata are translated, so fields it rejects
            // never reach the registered schema.
            var validFields = schemaManager.FilterMetadata(metadataFields.ToList());
            var schema = SchemaTranslator.TranslateToSearchSchema(validFields.ToArray());
            schemaManager.EnsureSearchSchema(schema, registrationTimeoutSeconds);

        }

        /// <summary>
        /// Returns human-readable problems for the proposed schema; an empty field array returns an
        /// empty list before the base diagnostics run.
        /// </summary>
        public override List<string> MetadataDiagnostics(MetadataField[] metadataFields)
        {
            _logger.Debug($"MetadataDiagnostics for Microsoft Search target started. Diagnosing {metadataFields.Count()} fields.");

            List<string> issues = new List<string>();

            if (metadataFields.Length == 0)
            {
                return issues;
            }
            else
            {
                // Include base diagnostics
                issues.AddRange(base.MetadataDiagnostics(metadataFields));

                // Check properties count
                int MAX_ALLOWED_PROPERTIES = 128;

                var activeMetadataFields = metadataFields.Where(metadata => metadata.IsActive && (metadata.IsRefinable || metadata.IsRetrievable || metadata.IsSearchable || metadata.IsSortable));
                if (activeMetadataFields.Count() >= MAX_ALLOWED_PROPERTIES)
                {
                    issues.Add($"You are trying to create a schema with {activeMetadataFields.Count()} fields. You can't have more than {MAX_ALLOWED_PROPERTIES} metadata fields in your Content. Please reduce the number of fields: you can either delete or make inactive any field that you don't need to push in MS Search.");
                }

                // Underscores and dots are not counted: "my_field.name" counts as 11 characters,
                // and a name is reported only when the remaining characters exceed 32.
                var badNameProps = activeMetadataFields.Where(m => m.Name.Replace("_", "").Replace(".", "").Length > 32);

                if (badNameProps.Count() > 0)
                {
                    var message = $"You are trying to create a schema with {badNameProps.Count()} fields that exceed the maximum name length of 32";
                    issues.Add(message);
                }

                // Refinable properties must also be marked as retrievable and searchable
                var badRefinableProps = metadataFields.Where(m => m.IsActive && m.IsRefinable && (!m.IsRetrievable || !m.IsSearchable));
                if (badRefinableProps.Any()) issues.Add($"You are trying to create a schema with {badRefinableProps.Count()} invalid refinable fields. Refinable property must also be marked as retrievable and searchable.");

                // Refinable properties can't be marked as fulltext searchable
                badRefinableProps = metadataFields.Where(m => m.IsActive && m.IsRefinable && m.FullTextIndex);
                if (badRefinableProps.Any()) issues.Add($"You are trying to create a schema with {badRefinableProps.Count()} invalid refinable fields. Refinable property cannot be marked as Full text index.");

                // No more than 2 refinable DateTime properties
                var nbOfDates = metadataFields.Where(m => m.IsActive && m.IsRefinable && m.Type == "DateTime");
                if (nbOfDates.Count() > 2) issues.Add($"You are trying to create a schema with {nbOfDates.Count()} DateTime refinable fields. You can't have more than 2 refinable DateTime properties.");

                // Throw warnings for semantic labels
                CheckLabelDefinitions(metadataFields, issues);

                return issues;
            }
        }

        /// <summary>
        /// Walks each field that has a semantic label, checks its type and retrievability, and
        /// afterwards reports any label assigned to more than one field.
        /// </summary>
        private void CheckLabelDefinitions(MetadataField[] metadataFields, List<string> issues)
        {
            // Checks that the semantic labels are properly assigned
            // Check that fields that are both semantic labels and have built-in semantic labels match
            // Check that built-in semantic labels are unique
            Dictionary<SemanticLabel, List<string>> labelProperties = new Dictionary<SemanticLabel, List<string>>();
            foreach (MetadataField metadata in metadataFields)
            {
                // Fields without Microsoft Search parameters, or with parameters but no label,
                // yield null and are skipped.
                SemanticLabel? label = ((MicrosoftSearchSpecificMetadataParameters)metadata.TargetSpecificParameters)?.SemanticLabel;

                if (label == null)
                {
                    // No semantic label assigned to the field
                    continue;
                }

                // Looked up by field name; it only matters in the retrievability check below.
                SemanticLabel? builtInLabel = SemanticLabelManager.GetBuiltInLabelForField(metadata.Name);

                // Keep track of assigned labels, so we can find duplicates
                if (!labelProperties.TryGetValue(label.Value, out List<string> fields)) labelProperties.Add(label.Value, fields = new List<string>());
                fields.Add(metadata.Name);

                // Check that the field's type matches the label's expected type
                var mappedType = SchemaTranslator.PropertyTypeMappings[metadata.Type];
                var expectedType = SemanticLabelManager.GetLabelDataType(label.Value);
                if (mappedType != expectedType) issues.Add($"The label '{label.Value}' with type '{expectedType}' is assigned to property '{metadata.Name}' with type '{metadata.Type}'. The types do not match.");


                // Because unlabelled fields were skipped above, this condition holds for every
                // labelled field that is not retrievable.
                if ((label != null || builtInLabel != null) && !metadata.IsRetrievable) issues.Add($"There is a label assigned to property '{metadata.Name}', therefore it must be retrievable.");
            }

            // For example a label assigned to two fields produces one message naming both fields,
            // in the order they were met.
            foreach (var kvp in labelProperties.Where(kvp => kvp.Value.Count > 1))
            {
                // Multiple fields with the same label
                issues.Add($"Semantic label '{kvp.Key}' is assigned to more than one properties ({string.Join(", ", kvp.Value)}).");
            }

        }


        /// <summary>
        /// Implementation of add content for MicrosoftSearchTarget. It uploads a list of CrawlItemData into Microsoft Graph.
        /// </summary>
        /// <param name="ci"> List of CrawlItemData containing the data we need to upload to Microsoft Graph in json format</param>
        /// <param name="maxTextSize"></param> 
        /// <param name="trace"></param>
        /// <returns>ProcessResult code</returns>
        public override ProcessResultWrapper AddContent(CrawlItemData[] ci, int maxTextSize, ref StringBuilder trace)
        {
            // AddContent and UpdateContent share the same upsert path, so an update sends the same
            // request as an add with no separate delete.
            _logger.Debug($"[AddContent] Adding the following items: '{string.Join(",", ci.Select(i => i.InternalId.Id))}'");

            return AddOrUpdateContent(ci, ref trace);
        }

        /// <summary>
        /// Implementation of update content for MicrosoftSearchTarget.
        /// It deletes and then adds a list of CrawlItemData in Microsoft Graph.
        /// </summary>
        /// <param name="ci"> List of CrawlItemData containing the data we need to upload to Microsoft Graph in json format</param>
        /// <param name="maxTextSize"></param> 
        /// <param name="trace"></param>
        /// <returns>ProcessResult code</returns>
        public override ProcessResultWrapper UpdateContent(CrawlItemData[] ci, int maxTextSize, ref StringBuilder trace)
        {
            _logger.Debug($"[UpdateContent] Updating the following items: '{string.Join(",", ci.Select(i => i.InternalId.Id))}'");

            return AddOrUpdateContent(ci, ref trace);
        }

        /// <summary>
        /// Returns lowercased titles of active fields with FullTextIndex set and none of the other
        /// four flags; an active field "Body" with only full-text indexing gives "body".
        /// </summary>
        private List<string> GetFullTextOnlyMetadata(IEnumerable<DorbeRex.Search.DataAccess.MetadataItem> metadataFields)
        {
            return metadataFields.Where(metadata => metadata.IsActive && metadata.IsFullTextIndex && !metadata.IsRefinable && !metadata.IsRetrievable && !metadata.IsSearchable && !metadata.IsSortable).Select(p => p.Title.ToLower()).ToList();
        }

        /// <summary>
        /// Results are stored index-for-index with the input array, so pr[i] describes ci[i].
        /// </summary>
        private ProcessResultWrapper AddOrUpdateContent(CrawlItemData[] ci, ref StringBuilder trace)
        {
            var prw = new ProcessResultWrapper();

            var watch = Stopwatch.StartNew();
            try
            {
                // The array is allocated before the loop so a per-item failure still leaves one
                // slot per item.
                prw.pr = new ProcessResult[ci.Length];

                for (int i = 0; i < ci.Length; i++)
                {
                    // id is used to identify the item in the crawl database, whereas remoteId is how specifically how MS Graph will see it.
                    string remoteId = GetRemoteId(ci[i]);

                    _logger.Debug($"[AddOrUpdateContent] Adding/Updating item with Id: '{ci[i].InternalId.Id}', RemoteId: '{remoteId}'");

                    var msIndexItem = ObjectTranslator.TranslateToMSIndexItem(CustomFields.customText1, ci[i], _sourceMetadataSchema, _fullTextOnlyMetadataNames, remoteId, _owner);

                    // Each item is sent in its own request; a failure recorded in the result does
                    // not stop the remaining items.
                    prw.pr[i] = InsertOrUpdateItem(remoteId, msIndexItem);

                    // Once any item fails, the wrapper's errorFlag stays set for the rest of the
                    // batch.
                    if (prw.pr[i].errorFlag) prw.errorFlag = prw.pr[i].errorFlag; //mechanism to list any errors

                    // The stopwatch starts once per batch, so each logged value is cumulative time
                    // since the batch began.
                    _logger.Debug($"[AddOrUpdateContent] Finished in {watch.ElapsedMilliseconds.ToString()} ms.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"[AddOrUpdateContent] failed", ex);
                // Any exception discards the partial per-item results and lets the helper build a
                // result for every item in the batch from the exception.
                return DestinationResultsHelper.BuildProcessResultWrapper(ci, ex);
            }

            return prw;
        }

        /// <summary>
        /// Deletes by the remote id already stored on each crawl item rather than recomputing it; a
        /// per-item failure is recorded in that item's result only.
        /// </summary>
        public override ProcessResultWrapper DeleteContent(CrawlItem[] ci, ref StringBuilder trace)
        {
            Stopwatch stopWatch = Stopwatch.StartNew();
            ProcessResultWrapper prw = new ProcessResultWrapper();

            try
            {
                prw.pr = new ProcessResult[ci.Length];
                for (int i = 0; i < ci.Length; i++)
                {
                    _logger.Debug($"[DeleteContent] Deleting item with Id: '{ci[i].id}', RemoteId: '{ci[i].remoteid}, UID: '{ci[i].uid}' ");

                    var remoteId = ci[i].remoteid;
                    prw.pr[i] = DeleteItem(remoteId);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"[DeleteContent] failed", ex);
                // As in AddOrUpdateContent, an exception replaces all per-item results with ones
                // built from the exception for the whole batch.
                return DestinationResultsHelper.BuildProcessResultWrapper(ci, ex);
            }

            _logger.Debug($"[DeleteContent] Finished in {stopWatch.ElapsedMilliseconds.ToString()} ms.");
            return prw;
        }

        /// <summary>
        /// Removes every item at once by deleting the connection named after the target index, and
        /// returns the integer that DeleteConnection gives back.
        /// </summary>
        public override int FlushRemoteContent(ref StringBuilder trace)
        {
            var watch = Stopwatch.StartNew();
            var msft = new MicrosoftSearchConnectionManager(_authClient.GetAccessToken().AccessToken, _graphExternalendpoint);
            int taskGuid = msft.DeleteConnection(_connectionName);
            _logger.Debug($"[FlushRemoteContent] Connection deleted in {watch.ElapsedMilliseconds.ToString()} ms.");

            return taskGuid;
        }

        //Calculate and ID for the document so we can identify it urls can be long and have invalid characters
        private string GetRemoteId(CrawlItemData item)
        {
            // A target-specific id, when present, wins over the crawl URL hash.
            if (!string.IsNullOrEmpty(item.TargetSpecificId)) return item.TargetSpecificId;

            foreach (SPWMetaData metadata in item.metadata)
            {
                // The property name is matched ignoring case under the current culture; the first
                // match is used.
                if (string.Equals(metadata.strPropID, "escbase_crawlurl", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Hashing gives a fixed-length id, since crawl URLs can be long and can hold
                    // characters not accepted in an item id.
                    var id = ObjectTranslator.GetSha256Hash(metadata.dataValue.ToString());
 
                    return id;
                }
            }

            var errorMessage = $"[GetDocumentId] Could not build and ID for the document. escbase_crawlurl does not exist in the crawl item metadata.";
            _logger.Error(errorMessage);

            // Thrown rather than returned, so the caller's catch turns it into a failure result
            // for every item in the batch.
            throw new ArgumentException(errorMessage);
        }

        //Add or Update: https://docs.microsoft.com/en-US/graph/api/externalconnectors-externalconnection-put-items?view=graph-rest-beta&tabs=http
        private ProcessResult InsertOrUpdateItem(string id, MicrosoftSearchIndexItem msIndexItem)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Reading Connection.Id may trigger connection creation on the first item processed.
            var httpResponse = _microsoftSearchClient.InsertOrUpdateItem(id, Connection.Id, msIndexItem);
            // The HTTP response is turned into a ProcessResult keyed by the remote id; its
            // errorFlag drives both the logging here and the batch flag in the caller.
            var pr = ObjectTranslator.BuildProcessResult(httpResponse, id);
            if (!pr.errorFlag)
            {
                _logger.Debug($"[InsertOrUpdateItem] Item with id: {id} added/updated in {sw.ElapsedMilliseconds.ToString()} ms.");
            }
            else
            {
                _logger.Error($"[InsertOrUpdateItem] An error occurred while adding/updating item with id: '{id}'. Error message: {pr.errorMSG}.");
            }
            sw.Stop();

            return pr;
        }

        //Delete item https://docs.microsoft.com/en-US/graph/api/externalconnectors-externalconnection-delete-items?view=graph-rest-beta&tabs=http
        private ProcessResult DeleteItem(string id)
        {
            var sw = Stopwatch.StartNew();
            // Like the insert path, this may create the connection on first use through
            // Connection.Id.
            var httpResponse = _microsoftSearchClient.DeleteItem(id, Connection.Id);
            var pr = ObjectTranslator.BuildProcessResult(httpResponse, id);
            if (!pr.errorFlag)
            {
                _logger.Debug($"[DeleteItem] Item with id: {id} deleted in {sw.ElapsedMilliseconds.ToString()} ms.");
            }
            else
            {
                // Failed deletes are logged at debug level, unlike failed inserts, which are
                // logged as errors.
                _logger.Debug($"[DeleteItem] An error occurred while deleting item with id: '{id}'. Error message: {pr.errorMSG}.");
            }
            
            return pr;
        }

        /// <summary>
        /// Lists built-in label mappings followed by labelled content fields, sorted by label text;
        /// OrderBy is stable, so on equal labels a built-in mapping stays ahead of a content field.
        /// </summary>
        public override string GetDiagnosticInformation(IEnumerable<DorbeRex.Search.DataAccess.ContentMetadataItem> contentMetadataItems)
        {
            List<(string, string)> labelMappings = new List<(string, string)>();

            labelMappings.AddRange(SemanticLabelManager.GetPropertiesForBuiltInLabels().Select(kvp => (kvp.Key.ToString(), kvp.Value)));
            labelMappings.AddRange(contentMetadataItems.Where(m => m.SemanticLabel != null).Select(m => (m.SemanticLabel.ToString(), m.Title)));

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Label mappings:");
            // Each line has the form " Label: Property", with the label's string form followed by
            // the property title.
            foreach (var (Label, PropertyName) in labelMappings.OrderBy(label => label.Item1))
            {
                sb.AppendLine($" {Label}: {PropertyName}");
            }


            return sb.ToString();
        }
       
    }
}

/*
 * Exposes HTTP GET endpoints under api/powertools for inspecting connector connections and content
 * sources. Each endpoint loads connection settings, or content settings plus the connection
 * settings they point to, through the static ConnectorFrameworkApi. It then either flattens them
 * into name/value Setting rows or hands them to a ConnectorApi instance that performs the
 * connector call: metadata, users, groups, data stores, item data, crawl pages or changes. Several
 * endpoints URL-decode data store and folder identifiers before forwarding them, and
 * GetItemContent returns raw bytes as a file download. The only instance state is the injected
 * factory and the ConnectorApi built from it in the constructor.
 */
using RallaRen.PowerTools;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.Index;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/powertools")]
    public class PowerToolsController : ApiController
    {
		private readonly IDalServiceFactory _dalServiceFactory;
		/// <summary>
		/// Built once per controller instance from the same factory; every connector-level call in
		/// this class goes through this object, while plain settings and data store lookups go
		/// through the static ConnectorFrameworkApi.
		/// </summary>
		private readonly ConnectorApi _connectorApi;

		public PowerToolsController(IDalServiceFactory dalServiceFactory)
		{
			_dalServiceFactory = dalServiceFactory;
			_connectorApi = new ConnectorApi(dalServiceFactory);
		}

        [HttpGet]
        [Route("getConnections")]
        public List<Connection> GetConnections()
        {
            return ConnectorFrameworkApi.GetConnections();
        }

        [HttpGet]
        [Route("getconnectionsettings")]
        public List<Setting> GetConnectionSettings([FromUri] int connectionId)
        {
			// Rows are built from these settings: seven fixed rows, plus one row for each of the
			// first four text and first four bool parameters that exists and is enabled. Entries
			// past the fourth in either list are never shown.
			var cs = ConnectorFrameworkApi.GetConnectionSettings(connectionId);

			var setings = new List<Setting>();

			// Fixed rows carry an empty Comment; only parameter rows fill Comment, using the
			// parameter's Prompt.
			setings.Add(new Setting() { Name = "All Users Group", Value = cs.AllUsersGroup.ToString(),  Comment = "" });
			setings.Add(new Setting() { Name = "Group Creation Mode", Value = cs.GroupCreationMode, Comment = "" });
			setings.Add(new Setting() { Name = "Expanded Group Change Handling", Value = cs.ExpandedGroupChangeHandling.ToString(), Comment = "" });
			setings.Add(new Setting() { Name = "Group Naming Format", Value = cs.GroupNamingFormat, Comment = "" });
			setings.Add(new Setting() { Name = "Web Service Url", Value = cs.WebServiceUrl, Comment = "" });
			setings.Add(new Setting() { Name = "Mailboxes", Value = cs.MailBoxes.ToString(), Comment = "" });
            setings.Add(new Setting() { Name = "DataStores", Value = cs.DataStores.ToString(), Comment = "" });

			// The Count check short-circuits before indexing, so a list with fewer entries simply
			// yields fewer rows. For example, two text parameters with the second disabled produce
			// only "Parameter (Text - 1)".
			if (cs.TextParameters.Count > 0 && cs.TextParameters[0].Enabled)
				setings.Add(new Setting() { Name = "Parameter (Text - 1)", Value = cs.TextParameters[0].Value, Comment = cs.TextParameters[0].Prompt });

			if (cs.TextParameters.Count > 1 && cs.TextParameters[1].Enabled)
				setings.Add(new Setting() { Name = "Parameter (Text - 2)", Value = cs.TextParameters[1].Value, Comment = cs.TextParameters[1].Prompt });

			if (cs.TextParameters.Count > 2 && cs.TextParameters[2].Enabled)
				setings.Add(new Setting() { Name = "Parameter (Text - 3)", Value = cs.TextParameters[2].Value, Comment = cs.TextParameters[2].Prompt });

			if (cs.TextParameters.Count > 3 && cs.TextParameters[3].Enabled)
				setings.Add(new Setting() { Name = "Parameter (Text - 4)", Value = cs.TextParameters[3].Value, Comment = cs.TextParameters[3].Prompt });

			if (cs.BoolParameters.Count > 0 && cs.BoolParameters[0].Enabled)
				setings.Add(new Setting() { Name = "Parameter (Bool - 1)", Value = cs.BoolParameters[0].Value.ToString(), Comment = cs.BoolParameters[0].Prompt });

			if (cs.BoolParameters.Count > 1 && cs.BoolParameters[1].Enabled)
				setings.Add(new Setting() { Name = "Parameter (Bool - 2)", Value = cs.BoolParameters[1].Value.ToString(), Comment = cs.BoolParameters[1].Prompt });

			if (cs.BoolParameters.Count > 2 && cs.BoolParameters[2].Enabled)
				setings.Add(new Setting() { Name = "Parameter (Bool - 3)", Value = cs.BoolParameters[2].Value.ToString(), Comment = cs.BoolParameters[2].Prompt });

			if (cs.BoolParameters.Count > 3 && cs.BoolParameters[3].Enabled)
				setings.Add(new Setting() { Name = "Parameter (Bool - 4)", Value = cs.BoolParameters[3].Value.ToString(), Comment = cs.BoolParameters[3].Prompt });

			// Sorting by name discards insertion order, so clients see the rows alphabetically.
			// For example, "Parameter (Bool - 1)" sorts ahead of "Parameter (Text - 1)", and
			// "DataStores" ahead of "Expanded Group Change Handling".
			return setings.OrderBy(s => s.Name).ToList();
        }

		[HttpGet]
		[Route("getmetadata")]
		public List<Metadata> GetMetadata([FromUri] int connectionId,
									      [FromUri] string dataStoreId,
										  [FromUri] string dataStoreName,
										  [FromUri] string dataStoreServer,
										  [FromUri] int timeout)
		{
			var cs = ConnectorFrameworkApi.GetConnectionSettings(connectionId);

			// Unlike the content-based endpoints, the data store arguments are forwarded exactly
			// as bound, without a further URL decode.
			return _connectorApi.GetMetadata(cs, dataStoreId, dataStoreName, dataStoreServer, timeout);
		}

		[HttpGet]
		[Route("getusers")]
		public GetUsersResult GetUsers([FromUri] int connectionId, [FromUri] int timeout)
		{
			var cs = ConnectorFrameworkApi.GetConnectionSettings(connectionId);

			return _connectorApi.GetUsers(cs, timeout);
		}

		[HttpGet]
		[Route("getgroups")]
		public GetGroupsResult GetGroups([FromUri] int connectionId, 
                                         [FromUri] string dataStoreId, 
                                         [FromUri] string dataStoreName, 
                                         [FromUri] string dataStoreServer, 
                                         [FromUri] int timeout)
		{
			var cs = ConnectorFrameworkApi.GetConnectionSettings(connectionId);

			return _connectorApi.GetGroups(cs, dataStoreId, timeout);
		}

		[HttpGet]
		[Route("getdatastores")]
		public List<DataStore> GetDataStores([FromUri] int contentId)
		{
			// Data stores keyed by content id; the two endpoints below list them per connection
			// instead, either as the connector reports them or as the framework records them.
			return ConnectorFrameworkApi.GetContentDatastores(contentId);
		}

		[HttpGet]
		[Route("getconnectordataStores")]
		public List<DataStore> GetConnectorDataStores([FromUri] int connectionId)
		{
			var cs = ConnectorFrameworkApi.GetConnectionSettings(connectionId);

			// Asks the connector itself, through ConnectorApi and the connection settings, for its
			// data stores.
			return _connectorApi.GetDataStores(cs);
		}

		[HttpGet]
		[Route("getconnectiondataStores")]
		public List<DataStore> GetConnectionDataStores([FromUri] int connectionId)
		{
			var cs = ConnectorFrameworkApi.GetConnectionSettings(connectionId);

			// Reads the data stores the framework holds for this connection id, without calling
			// the connector.
			return ConnectorFrameworkApi.GetConnectionDatastores(connectionId); 
		}

		[HttpGet]
		[Route("getgroupmembers")]
		public GroupMembers GetGroupMembers([FromUri] int connectionId, [FromUri] string groupId)
		{
			var cs = ConnectorFrameworkApi.GetConnectionSettings(connectionId);

			return _connectorApi.GetGroupMembers(cs, groupId.ToString());
		}

		[HttpGet]
		[Route("getgroupusers")]
		public GroupMembers GetGroupUsers([FromUri] int connectionId, 
										  [FromUri] string groupId, 
                                          [FromUri] string dataStoreIds, 
                                          [FromUri] int timeout)
		{
			var cs = ConnectorFrameworkApi.GetConnectionSettings(connectionId);

			// dataStoreIds travels as a single string; any splitting into individual ids happens
			// inside ConnectorApi.
			return _connectorApi.GetGroupUsers(cs, groupId.ToString(), dataStoreIds, timeout);
		}

		[HttpGet]
		[Route("getgroupgroups")]
		public GroupMembers GetGroupGroups([FromUri] int connectionId,
		                               [FromUri] string groupId, 
                                       [FromUri] string dataStoreIds, 
                                       [FromUri] int timeout)
		{
			var cs = ConnectorFrameworkApi.GetConnectionSettings(connectionId);

			return _connectorApi.GetGroupGroups(cs, groupId.ToString(), dataStoreIds, timeout);
		}

        [HttpGet]
        [Route("getcontentsettings")]
        public List<Setting> GetContentSettings([FromUri] int contentId)
        {
            // Content settings must be read first, because the connection settings are located
            // through their ConnectionId.
            var ctSs = ConnectorFrameworkApi.GetContentSettings(contentId);
            var cnSs = ConnectorFrameworkApi.GetConnectionSettings(ctSs.ConnectionId);

			var setings = new List<Setting>();

			setings.Add(new Setting() { Name = "Crawl Start Date", Value = RallaRen.PowerTools.Util.DateTimeToString(ctSs.CrawlStartDate), Comment = "" });
            setings.Add(new Setting() { Name = "Custom Filter", Value = ctSs.CustomFilter, Comment = "" });

			// These four connection-level values are mixed into the content view, so one response
			// shows both levels together.
			setings.Add(new Setting() { Name = "Mailboxes", Value = cnSs.MailBoxes.ToString(), Comment = "" });
			setings.Add(new Setting() { Name = "DataStores", Value = cnSs.DataStores.ToString(), Comment = "" });
            setings.Add(new Setting() { Name = "DisableIncrementalCrawlSimulation", Value = cnSs.DisableIncrementalCrawlSimulation.ToString(), Comment = "" });
			setings.Add(new Setting() { Name = "SupportsMaxPageSizeParameter", Value = cnSs.SupportsMaxPageSizeParameter.ToString(), Comment = "" });

			// A Page Size row is added only when the connection supports the page size parameter.
			// Otherwise the content's MaximumPageSize is not shown at all.
			if (cnSs.SupportsMaxPageSizeParameter)
				setings.Add(new Setting() { Name = "Page Size", Value = ctSs.MaximumPageSize.ToString(), Comment = "" });

			// Rows whose value is null or empty are dropped before sorting. For example, an empty
			// CustomFilter produces no "Custom Filter" row, while boolean rows always survive
			// because their text is never empty.
			return setings.Where(s => !String.IsNullOrEmpty(s.Value)).OrderBy(s => s.Name).ToList();
        }

        [HttpGet]
        [Route("getitemdata")]
        public ItemData GetItemData([FromUri] int contentId,
                                    [FromUri] string crawlUrl, 
                                    [FromUri] string dataStoreId, 
                                    [FromUri] string dataStoreName,
									[FromUri] string dataStoreServer,
                                    [FromUri] bool urlFromCrawlLog,
                                    [FromUri] int timeout)
        {
			// Both checks run before any settings lookup. An empty URL or a timeout of zero or
			// less therefore fails immediately with an exception instead of reaching the
			// connector.
			if (String.IsNullOrEmpty(crawlUrl))
				throw new ApplicationException("Crawl url cannot be empty");

			if (timeout <= 0)
				throw new ApplicationException("Specified timeout value is not valid");

			var ctSs = ConnectorFrameworkApi.GetContentSettings(contentId);
			var cnSs = ConnectorFrameworkApi.GetConnectionSettings(ctSs.ConnectionId);

			// Query values are already decoded once by model binding, so this decodes id and name
			// a second time. A bound "%20" becomes a space here, while crawlUrl and
			// dataStoreServer are forwarded as bound.
			dataStoreId = HttpUtility.UrlDecode(dataStoreId);
			dataStoreName = HttpUtility.UrlDecode(dataStoreName);

			return _connectorApi.GetItemData(cnSs, ctSs, crawlUrl, dataStoreId, dataStoreName, dataStoreServer, urlFromCrawlLog, timeout);
        }

		[HttpGet]
		[Route("getitemcontent")]
		public HttpResponseMessage GetItemContent([FromUri] int contentId,
											      [FromUri] string crawlUrl,
                                                  [FromUri] bool urlFromCrawlLog)
		{
			// Only the URL is validated here; this endpoint takes no timeout.
			if (String.IsNullOrEmpty(crawlUrl))
				throw new ApplicationException("Crawl url cannot be empty");
			
			var ctSs = ConnectorFrameworkApi.GetContentSettings(contentId);
			var cnSs = ConnectorFrameworkApi.GetConnectionSettings(ctSs.ConnectionId);

			// The connector supplies the file name through the out parameter, and that name drives
			// both the download name and the content type below.
			var content = _connectorApi.GetItemContent(cnSs, ctSs, crawlUrl, urlFromCrawlLog, out string fileName);

			var httpResponse = Request.CreateResponse();
			// The whole item is held in memory as a byte array and wrapped in a MemoryStream.
			// ContentLength is set from the array length so the client knows the full size up
			// front.
			httpResponse.Content = new StreamContent(new MemoryStream(content));
			httpResponse.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
			httpResponse.Content.Headers.ContentDisposition.FileName = fileName;
			httpResponse.Content.Headers.ContentLength = content.Length;
			// The MIME type is looked up from the file name's extension. For example, "report.pdf"
			// passes ".pdf", and a name without an extension passes an empty string.
			httpResponse.Content.Headers.ContentType = new MediaTypeHeaderValue(RallaRen.PowerTools.Util.GetMimeType(Path.GetExtension(fileName)));

			return httpResponse;

		}

		[HttpGet]
        [Route("getcrawldata")]
        public CrawlData GetCrawlData([FromUri] int contentId,
                                      [FromUri] string foldersubId,
                                      [FromUri] int page,
                                      [FromUri] int? maxReturns,
                                      [FromUri] string pageToken,
                                      [FromUri] bool isIncremental,
                                      [FromUri] string dataStoreId,
                                      [FromUri] string dataStoreName,
                                      [FromUri] string dataStoreServer,
                                      [FromUri] string initialSyncToken,
                                      [FromUri] bool isFirstPage,
                                      [FromUri] int timeout)
        {
            // Same lookup order as the other content endpoints: content settings first, then the
            // connection they name.
            var ctSs = ConnectorFrameworkApi.GetContentSettings(contentId);
            var cnSs = ConnectorFrameworkApi.GetConnectionSettings(ctSs.ConnectionId);

            // The folder id is decoded along with the data store id and name. dataStoreServer and
            // pageToken go through undecoded.
            foldersubId = HttpUtility.UrlDecode(foldersubId);
            dataStoreId = HttpUtility.UrlDecode(dataStoreId);
			dataStoreName = HttpUtility.UrlDecode(dataStoreName);

			// maxReturns stays nullable all the way to the connector. pageToken, initialSyncToken
			// and isFirstPage are passed through untouched, so paging state lives entirely with
			// the caller between requests.
			return _connectorApi.GetCrawlData(cnSs, ctSs, foldersubId, pageToken, maxReturns, isIncremental, dataStoreId, dataStoreName, dataStoreServer, initialSyncToken, isFirstPage, timeout);
        }

		[HttpGet]
		[Route("getchanges")]
		public CrawlData GetChanges([FromUri] int contentId,
									[FromUri] string foldersubId,
									[FromUri] int? maxReturns,
									[FromUri] string pageToken,
									[FromUri] string dataStoreId,
									[FromUri] string dataStoreName,
									[FromUri] string initialSyncToken,
									[FromUri] bool isFirstPage,
									[FromUri] int timeout)
		{
			var ctSs = ConnectorFrameworkApi.GetContentSettings(contentId);
			var cnSs = ConnectorFrameworkApi.GetConnectionSettings(ctSs.ConnectionId);

			foldersubId = HttpUtility.UrlDecode(foldersubId);
			dataStoreId = HttpUtility.UrlDecode(dataStoreId);
			dataStoreName = HttpUtility.UrlDecode(dataStoreName);

			// The changes path mirrors the crawl path but takes no incremental flag or data store
			// server, and applies the same decoding of folder id, data store id and name.
			return _connectorApi.GetChanges(cnSs, ctSs, foldersubId, pageToken, maxReturns, dataStoreId, dataStoreName, initialSyncToken, isFirstPage, timeout);
		}
    }
}

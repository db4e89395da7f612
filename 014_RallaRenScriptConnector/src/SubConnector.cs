/*
 * Exposes one web service endpoint that forwards each connector call to a sub-connector chosen by
 * the Name query value. GetSubConnector compiles that sub-connector's scripts on first use and
 * keeps the instance in a static cache for the whole process, together with a hash of its file
 * listing. Later requests reuse the instance and recompile only when the hash changes, unless
 * Recompile=false is passed. A failed compile throws ScriptConnectorCompilationException pointing
 * at Index.aspx and leaves the cache unchanged.
 */
using DorbeRex.Search.Service.Interfaces.V4;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.IO;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using RallaRen.Scripting;
using System.Collections.Specialized;

namespace RallaRen.ScriptConnector
{
	[WebService(Namespace = "http://tempuri.org/")]
	public class SubConnector : ConnectorBase
	{
		/// <summary>
		/// Maps a sub-connector name, case-insensitively, to two values: the GetConnectorHashCode
		/// value taken at compile time and the compiled instance. Every access goes through a lock
		/// on the dictionary itself.
		/// </summary>
		private readonly static Dictionary<string, (int, ConnectorBase)> _subConnectorsByName = new Dictionary<string, (int, ConnectorBase)>(StringComparer.OrdinalIgnoreCase);

		private static ConnectorBase GetSubConnector()
		{
			var requestUrl = HttpContext.Current.Request.Url;
			NameValueCollection requestParams = HttpUtility.ParseQueryString(requestUrl.Query);
			string subConnectorName = requestParams.Get("Name");
			// Recompile defaults to true when it is absent. A value other than true or false, in
			// any case, makes bool.Parse throw FormatException.
			bool recompile = bool.Parse(requestParams.Get("Recompile") ?? "True");

			// A missing Name makes Path.Combine throw ArgumentNullException here, before the cache
			// is touched.
			string subConnectorEntryPath = HttpContext.Current.Server.MapPath(Path.Combine("SubConnectors", subConnectorName));

			ConnectorBase subConnector;

			// Double-checked lookup: the first read takes the lock briefly and the second, under the lock,
			// stops two requests from both compiling and adding the same name.
			(int, ConnectorBase) subConnectorWithHashCode;
			bool found;
			lock (_subConnectorsByName)
			{
				found = _subConnectorsByName.TryGetValue(subConnectorName, out subConnectorWithHashCode);
			}
			if (!found)
			{
				lock (_subConnectorsByName)
				{
					if (!_subConnectorsByName.TryGetValue(subConnectorName, out subConnectorWithHashCode))
					{
						// The hash is taken before compiling, so a file changed during compilation
						// shows up as a mismatch on the next request.
						int hashCode = ScriptConnectorCompiler.GetConnectorHashCode(subConnectorName, subConnectorEntryPath);
						// A compile error throws out of the lock, so nothing is added and the next
						// request tries again.
						var compilerResults = CompileSubConnector(requestUrl, subConnectorName, subConnectorEntryPath);
						_subConnectorsByName.Add(subConnectorName, subConnectorWithHashCode = (hashCode, compilerResults.ScriptConnector!));
					}
				}
			}
			else
			{
				// With Recompile=false, a cached instance is returned without reading the
				// directory at all.
				if (recompile)
				{
					int existingHashCode = subConnectorWithHashCode.Item1;
					// Comparing hashes reads only the file list and timestamps, with no source
					// generation or compilation.
					int newHashCode = ScriptConnectorCompiler.GetConnectorHashCode(subConnectorName, subConnectorEntryPath);

					if (existingHashCode != newHashCode)
					{
						lock (_subConnectorsByName)
						{
							var compilerResults = CompileSubConnector(requestUrl, subConnectorName, subConnectorEntryPath);
							// The indexer replaces the old entry. If compilation throws, the old
							// instance and hash stay cached and only this request fails.
							_subConnectorsByName[subConnectorName] = subConnectorWithHashCode = (newHashCode, compilerResults.ScriptConnector!);
						}
					}
				}
			}

			subConnector = subConnectorWithHashCode.Item2;

			return subConnector!;
		}

		private static ScriptConnectorCompilerResult CompileSubConnector(Uri requestUrl, string subConnectorName, string subConnectorPath)
		{
			var compilerResult = ScriptConnectorCompiler.Compile(subConnectorName, subConnectorPath);

			if (compilerResult.Errors?.HasErrors == true)
			{
				// UriBuilder keeps the query string, so Name carries over and Index.aspx opens on
				// the compile errors of the same sub-connector.
				var uriBuilder = new UriBuilder(requestUrl);
				uriBuilder.Path = "Index.aspx";
				throw new ScriptConnectorCompilationException(uriBuilder.ToString());
			}

			return compilerResult;
		}

		public override DiscoveryInfo Describe()
		{
			// Every forwarding method resolves the sub-connector on each call, so any call can
			// trigger a compile or a ScriptConnectorCompilationException.
			var subConnector = GetSubConnector();

			return subConnector.Describe();
		}

		public override DataStoreInfoReturn GetAvailableDatastores(ConnectionInfo conn, Hashtable customparams, string? filter1, string? filter2, string? filter3, string templateService, bool loadTemplates)
		{
			var subConnector = GetSubConnector();

			// Arguments pass through unchanged. The result comes from the sub-connector's own
			// override, or from ConnectorBase's when the script folder has no file for this
			// method.
			return subConnector.GetAvailableDatastores(conn, customparams, filter1, filter2, filter3, templateService, loadTemplates);
		}

		public override DataStoreTypeReturn GetDatastoreTypes(ConnectionInfo conn, Hashtable customparams, DataStoreInfo datastore)
		{
			var subConnector = GetSubConnector();

			return subConnector.GetDatastoreTypes(conn, customparams, datastore);
		}

		public override SystemIdentityInfoPageReturn GetUsers(ConnectionInfo conn, Hashtable customparams, SyncToken pageSyncToken)
		{
			var subConnector = GetSubConnector();

			return subConnector.GetUsers(conn, customparams, pageSyncToken);
		}

		public override SystemIdentityInfoPageReturn GetGroups(ConnectionInfo conn, Hashtable customparams, SyncToken pageSyncToken)
		{
			var subConnector = GetSubConnector();

			return subConnector.GetGroups(conn, customparams, pageSyncToken);
		}

		// This return all Users that were in thsi group.
		public override StringArrayReturn GetGroupsUsers(ConnectionInfo conn, Hashtable customparams, string groupId)
		{
			var subConnector = GetSubConnector();

			return subConnector.GetGroupsUsers(conn, customparams, groupId);
		}

		// This returns all Groups that were in this group.
		public override StringArrayReturn GetGroupsGroups(ConnectionInfo conn, Hashtable customparams, string groupId)
		{
			var subConnector = GetSubConnector();

			return subConnector.GetGroupsGroups(conn, customparams, groupId);
		}

		/// NEW Security Methods
		public override ReturnInterface SecuritySyncComplete(ConnectionInfo conn)
		{
			var subConnector = GetSubConnector();

			return subConnector.SecuritySyncComplete(conn);
		}

		public override FullCrawlFirstPageReturn FullCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters)
		{
			var subConnector = GetSubConnector();

			// Crawl calls for one name share the cached instance across pages unless its files
			// change between calls. In that case the next page runs on a freshly compiled
			// instance.
			return subConnector.FullCrawlFirstPage(crawlRequestDetails, crawlRequestFilters, commonRequestParameters);
		}

		public override CrawlReturn FullCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken)
		{
			var subConnector = GetSubConnector();

			return subConnector.FullCrawlNextPage(crawlRequestDetails, crawlRequestFilters, commonRequestParameters, pageSyncToken);
		}

		public override CrawlReturn IncrementalCrawlFirstPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken)
		{
			var subConnector = GetSubConnector();

			return subConnector.IncrementalCrawlFirstPage(crawlRequestDetails, crawlRequestFilters, commonRequestParameters, deltaSyncToken);
		}

		public override CrawlReturn IncrementalCrawlNextPage(CrawlRequestDetails crawlRequestDetails, CrawlRequestFilters crawlRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken)
		{
			var subConnector = GetSubConnector();

			return subConnector.IncrementalCrawlNextPage(crawlRequestDetails, crawlRequestFilters, commonRequestParameters, deltaSyncToken);
		}

		public override CrawlReturn GetAdditionalChangesFirstPage(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken deltaSyncToken)
		{
			var subConnector = GetSubConnector();

			return subConnector.GetAdditionalChangesFirstPage(crawlRequestDetails, additionalChangesRequestFilters, commonRequestParameters, deltaSyncToken);
		}

		public override CrawlReturn GetAdditionalChangesNextPage(CrawlRequestDetails crawlRequestDetails, AdditionalChangesRequestFilters additionalChangesRequestFilters, CommonRequestParameters commonRequestParameters, SyncToken pageSyncToken)
		{
			var subConnector = GetSubConnector();

			return subConnector.GetAdditionalChangesNextPage(crawlRequestDetails, additionalChangesRequestFilters, commonRequestParameters, pageSyncToken);
		}

		/// Read Api
		public override ItemReturn ItemData(ItemDataRequestDetails itemDataRequestDetails, CommonRequestParameters commonRequestParameters, CrawlRequestFilters crawlRequestFilters)
		{
			var subConnector = GetSubConnector();

			return subConnector.ItemData(itemDataRequestDetails, commonRequestParameters, crawlRequestFilters);
		}

		/// CheckSecurity
		public override SecurityItemReturn CheckSecurity(ConnectionInfo conn, Hashtable customparams, SecurityItem[] items, string adusername, string[] userids)
		{
			var subConnector = GetSubConnector();

			// As in every method here, an exception thrown by the script body passes straight back
			// to the web service caller.
			return subConnector.CheckSecurity(conn, customparams, items, adusername, userids);
		}
	}
}

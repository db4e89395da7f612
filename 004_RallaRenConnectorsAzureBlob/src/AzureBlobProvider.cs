using RallaRen.Connectors.AzureBlob.Business.Models;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RallaRen.Connectors.AzureBlob
{
	/// <summary>
	/// Concrete implementation of the connector API.
	/// </summary>
	public class AzureBlobProvider
	{
		/// <summary>
		/// Gets a logger instance for this class.
		/// </summary>
		private static readonly ILogger _logger = LogManager.GetLogger(typeof(AzureBlobProvider));

		/// <summary>
		/// An instance of APIBlobServiceClient.
		/// </summary>
		private readonly IBlobServiceClient _azureBlobClient;

		public AzureBlobProvider(IBlobServiceClient azureBlobClient)
		{
			_azureBlobClient = azureBlobClient;
		}

		/// <summary>
		/// Creates datastore types.
		/// </summary>
		/// <param name="customFieldsInput">A comma seperated list of metadata fields</param>
		public DataStoreType[] CreateDataStoreTypes(string customFieldsInput)
		{
			// Create metadata
			var metadata = new List<MetaData>()
			{
				new MetaData() { PropertyName = "blobType", DataType = MetaDataTypeEnum.Text, Description = "Blob type."},
				new MetaData() { PropertyName = "size", DataType = MetaDataTypeEnum.NumberLong, Description = "The size of this blob."},
				new MetaData() { PropertyName = "isServerEncrypted", DataType = MetaDataTypeEnum.YesNo, Description = "Specifies whether this blob's data and application metadata are completely encrypted."},
				new MetaData() { PropertyName = "ETag", DataType = MetaDataTypeEnum.Text, Description = "An ETag for this blob."},
				new MetaData() { PropertyName = "contentType", DataType = MetaDataTypeEnum.Text, Description = "Conent type for this blob."},
				new MetaData() { PropertyName = "leaseStatus", DataType = MetaDataTypeEnum.Text, Description = "Lease status for this blob."},
				new MetaData() { PropertyName = "leaseState", DataType = MetaDataTypeEnum.Text, Description = "Lease state for this blob."},
				new MetaData() { PropertyName = "leaseDuration", DataType = MetaDataTypeEnum.Text, Description = "Lease duration for this blob."},
				new MetaData() { PropertyName = "accessTier", DataType = MetaDataTypeEnum.Text, Description = "Access tier for this blob."},
				new MetaData() { PropertyName = "copyStatus", DataType = MetaDataTypeEnum.Text, Description = "Copy status for this blob."},
				new MetaData() { PropertyName = "creationTime", DataType = MetaDataTypeEnum.Date, Description = "Creation time for this blob."},
				new MetaData() { PropertyName = "isArchived", DataType = MetaDataTypeEnum.YesNo, Description = "Specifies wether the blob's access tier is 'Archived'."},
				new MetaData() { PropertyName = "versionId", DataType = MetaDataTypeEnum.Text, Description = "Version id for this blob."},
			};

			// Entries are trimmed and empty ones dropped, so "a, ,b," yields the two fields "a"
			// and "b"; duplicates are kept.
			var customFields = Util.CleanString(customFieldsInput)
										.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
										.Select(field => field.Trim());

			if (customFields != null && customFields.Any())
			{
				// Custom fields are always declared as text and come after the built-in fields, so
				// a custom name equal to a built-in one is added a second time.
				metadata.AddRange(customFields.Select(field => new MetaData()
				{
					PropertyName = field.Trim(),
					DataType = MetaDataTypeEnum.Text,
				}));
			}

			return new[] { new DataStoreType
                             {
                                 id = "BLOB_CONTENT_TYPE",
                                 name = "Block Blob",
                                 parentid = null,
                                 system = true,
                                 typedata = metadata.ToArray(),
                             } };
		}

		/// <summary>
		/// Retrieves all existing containers at given location.
		/// </summary>
		public IEnumerable<string> GetContainers()
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			_logger.Debug($"[Getcontainers] Entered method. Retrieving containers.");

			var containers = _azureBlobClient.GetContainers();

			stopwatch.Stop();
			// Count() enumerates the result; if the client returns a lazy sequence, the caller
			// enumerates it again.
			_logger.Debug($"[GetContainers] Retrieved '{containers.Count()}' containers in {stopwatch.ElapsedMilliseconds}ms. Leaving method.");

			return containers;
		}

		/// <summary>
		/// Retrieves a single blob, by its container and subid.
		/// </summary>
		/// <param name="containerId">The container name that identifies a blob.</param>
		/// <param name="subid">The blob name that identifies a blob.</param>
		public BlobResult GetItem(string containerId, string subid)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			_logger.Debug($"[GetItem] Entered method. Retrieving blob properties for blob '{subid}'.");

			var item = _azureBlobClient.GetFile(containerId, subid);

			stopwatch.Stop();
			_logger.Debug($"[GetItem] Retrieved blob properties for blob '{subid}' in {stopwatch.ElapsedMilliseconds}ms. Leaving method.");

			return item;
		}

		/// <summary>
		/// Retrieves a single archive link, by its container and subid.
		/// </summary>
		/// <param name="containerId">The container name that identifies a blob.</param>
		/// <param name="subid">The blob name that identifies a blob.</param>
		public BlobResult GetArchivedItem(string containerId, string subid)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			_logger.Debug($"[GetArchivedItem] Entered method. Retrieving blob properties for blob '{subid}'.");

			var item = _azureBlobClient.GetArchivedFile(containerId, subid);

			stopwatch.Stop();
			_logger.Debug($"[GetArchivedItem] Retrieved blob properties from url '{subid}' in {stopwatch.ElapsedMilliseconds}ms. Leaving method.");

			return item;
		}

		/// <summary>
		/// Retrieves requested amount of items of a content source.
		/// </summary>
		/// <param name="containerId">The container name that identifies a blob.</param>
		/// <param name="pathPrefixes">Azure blob path prefixes, included in content.</param>
		/// <param name="maxReturns">The maximum amount of items to retrieve.</param>
		/// <param name="contentId">The unique identifier used by the search service to identify an active content source.</param>
		public CrawlReturn GetItems(string containerId, string pathPrefixes, int maxReturns, int contentId)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			var callingMethod = "[GetItems]";
			_logger.Debug($"{callingMethod} Entered method.");

			var filters = new List<string>();

			if (!string.IsNullOrEmpty(pathPrefixes))
			{
				// Each line is trimmed of spaces, newlines and slashes and must start with the
				// container name; "docs/reports/" on container "docs" becomes the prefix
				// "reports". A prefix that equals only the container name becomes the empty
				// prefix; one that only starts with the name, as "docs2/x", stays unchanged.
				filters.AddRange(pathPrefixes
					.Split('\n')
					.Select(path => path.Trim(' ', '\n', '/'))
					.Where(path => path.StartsWith(containerId))
					.Select(path => path == containerId ? String.Empty : path.StartsWith(containerId + "/") ? path.Substring(containerId.Length + 1) : path));
				
				// When prefixes are given but none match this container, nothing is listed and no
				// state is written, so the container is skipped.
				if (!filters.Any())
				{
					_logger.Debug("Content filter does not include container " + containerId + ". Returning...");
					return new CrawlReturn();
				}
			}

			// Get blobs
			_logger.Debug($"{callingMethod} Retrieving items.");
			stopwatch = Stopwatch.StartNew();
			// A null token from a missing state makes the client list from the start.
			var items = _azureBlobClient.GetItems(containerId, filters, maxReturns, GetContinuationToken(contentId, containerId));
			stopwatch.Stop();

			_logger.Debug($"{callingMethod} Retrieved {items.Items.Count()} items. Took {stopwatch.ElapsedMilliseconds}ms.");

			// The state is saved before the result is returned; if the caller then fails to
			// process these items, the next call resumes after them.
			SaveCrawlState(contentId, containerId, items.ContinuationToken);

			return new CrawlReturn
			{
				items = items.Items.ToArray(),
				moreExist = !string.IsNullOrEmpty(items.ContinuationToken),
			};
		}

		/// <summary>
		/// Retrieves crawl state continuation token.
		/// </summary>
		/// <param name="contentId"></param>
		/// <param name="containerId"></param>
		private string GetContinuationToken(int contentId, string containerId)
		{
			var callingMethod = "[GetContinuationToken]";
			_logger.Debug($"{callingMethod} Retrieving crawl state.");
			var stopwatch = Stopwatch.StartNew();

			try
			{
				var crawlStateStore = new CrawlStateStore();
				var crawlState = crawlStateStore.GetCrawlState(contentId, containerId);

				stopwatch.Stop();
				_logger.Debug($"{callingMethod} Crawl state retrieved. Took {stopwatch.ElapsedMilliseconds}ms.");

				return crawlState.ContinuationToken;
			}
			catch (ArgumentException)
			{
				stopwatch.Stop();
				_logger.Debug($"{callingMethod} No crawl state found. Crawling from the beginning. Took {stopwatch.ElapsedMilliseconds}ms.");
			}
			catch (Exception ex)
			{
				_logger.Error($"{callingMethod} Unhandled exception while retrieving crawl state.", ex);
				throw;
			}

			return null;
		}

		/// <summary>
		/// Save the continuation token to disk.
		/// </summary>
		/// <param name="contentId"></param>
		/// <param name="containerId"></param>
		/// <param name="continuationToken"></param>
		private void SaveCrawlState(int contentId, string containerId, string continuationToken)
		{
			var callingMethod = "[SaveCrawlState]";
			_logger.Debug($"{callingMethod} Saving crawl state.");
			var stopwatch = Stopwatch.StartNew();

			try
			{
				var crawlStateStore = new CrawlStateStore();
				var crawlState = new CrawlState
				{
					ContentId = contentId,
					ContainerId = containerId,
					ContinuationToken = continuationToken ?? string.Empty
				};
				crawlStateStore.SaveCrawlState(crawlState);

				stopwatch.Stop();
				_logger.Debug($"{callingMethod} Saved crawl state. Took {stopwatch.ElapsedMilliseconds}ms.");
			}
			catch (Exception ex)
			{
				_logger.Error($"{callingMethod} Unhandled exception while saving crawl state.", ex);
				throw;
			}
		}
	}
}

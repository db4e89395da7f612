using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using DorbeRex.Search.Service.Interfaces.Attributes;

namespace DorbeRex.Search.Service.Interfaces
{
    /// <summary>
    /// An item a processing stage may change: the V1 to V3 ItemReturn or the V4 one.
    /// </summary>
    public interface IBaseItemReturn
    {
    }

    public partial class ItemReturn : IBaseItemReturn
    {
    }

    /// <summary>
    /// The connection and item a processing stage works on.
    /// </summary>
    public class ConnectionParams
    {
        public ConnectionInfo ConnectionInformation { get; set; }
        public string Id { get; set; }
        public string SubId { get; set; }
        public string FolderId { get; set; }
        public DataStoreInfo DataStoreInformation { get; set; }
        public int MaxFileSize { get; set; }
        public DateTime LastUpdate { get; set; }
        public bool IsIncremental { get; set; }
        public int CrawlID { get; set; }
        public int ContentID { get; set; }
        public string Crawler { get; set; }
    }

    /// <summary>
    /// Runs the processing stages over an item a connector returned. A stage is left out when the
    /// fetch mode skips every kind of processing its AppliedProcessing attribute names.
    /// </summary>
    public static class ProcessingFramework
    {
        private static readonly IProcessingStage[] Stages = { new Processing.ScriptingStage() };

        public static void ProcessItem(IBaseItemReturn itemReturn, ConnectionParams param, FetchTypeFlags fetchMode)
        {
            foreach (var stage in Stages)
            {
                var applied = stage.GetType().GetCustomAttribute<AppliedProcessing>();
                var types = applied == null ? ProcessingTypeFlags.BlobProcessing : applied.Types;
                bool security = types.HasFlag(ProcessingTypeFlags.SecurityProcessing) && !fetchMode.HasFlag(FetchTypeFlags.SkipSecurityProcessing);
                bool metadata = types.HasFlag(ProcessingTypeFlags.MetadataProcessing) && !fetchMode.HasFlag(FetchTypeFlags.SkipMetadataProcessing);
                bool blob = types == ProcessingTypeFlags.BlobProcessing && !fetchMode.HasFlag(FetchTypeFlags.SkipBlobProcessing);
                if (security || metadata || blob)
                {
                    stage.ProcessItem(itemReturn, param);
                }
            }
        }
    }

    /// <summary>
    /// Caps the requests served at once per key (a connection id): a request over the cap waits
    /// until one ends.
    /// </summary>
    public static class RequestRateLimiter
    {
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> Limits = new ConcurrentDictionary<string, SemaphoreSlim>();

        public static void StartProcessRequest(string key, int maxConcurrentRequests)
        {
            Limits.GetOrAdd(key, k => new SemaphoreSlim(maxConcurrentRequests)).Wait();
        }

        public static void EndProcessRequest(string key)
        {
            if (Limits.TryGetValue(key, out var limit))
            {
                limit.Release();
            }
        }
    }

    /// <summary>
    /// Keeps connector responses by request key in the process memory for a while, so a repeated
    /// request is answered without asking the source again. The appSettings
    /// "RequestCacheTimeoutMinutes" switches it on (above 0) and sets how long a response is kept.
    /// </summary>
    public class RequestManager<T> where T : class
    {
        private readonly System.Runtime.Caching.MemoryCache _cache = System.Runtime.Caching.MemoryCache.Default;
        private readonly TimeSpan _timeout;

        public RequestManager()
            : this(TimeSpan.FromMinutes(int.TryParse(System.Configuration.ConfigurationManager.AppSettings["RequestCacheTimeoutMinutes"], out var minutes) ? minutes : 0))
        {
        }

        public RequestManager(TimeSpan timeout)
        {
            _timeout = timeout;
        }

        public bool IsCacheEnabled => _timeout > TimeSpan.Zero;

        /// <summary>
        /// The stored response, or null when none is kept or the kept one ended in an error.
        /// </summary>
        public T GetResponse(string key)
        {
            var entry = _cache.Get(typeof(T).FullName + key) as Tuple<T, RequestState>;
            return entry != null && entry.Item2 == RequestState.Done ? entry.Item1 : null;
        }

        public void CacheResponse(string key, T response, RequestState state)
        {
            _cache.Set(typeof(T).FullName + key, Tuple.Create(response, state), DateTimeOffset.UtcNow.Add(_timeout));
        }
    }

    /// <summary>
    /// Names the connector base for V3 connectors, which describe themselves once per context.
    /// </summary>
    public abstract class iCustomConnector3 : System.Web.Services.WebService
    {
        public abstract DiscoveryInfo DescribeConnector();
    }

}

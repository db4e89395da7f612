/*
 * Stores and reads objects in the ASP.NET application cache under keys prefixed with the cache
 * name. Several instances therefore share one store, with separate key spaces.
 */
using System;
using System.Web;
using System.Web.Caching;
using DorbeRex.Search.Logging;

namespace DorbeRex.Search.Business
{
    public class InMemoryCacheService : ICacheService
    {
        private static readonly ILogger m_Logger = LogManager.GetLogger(typeof(InMemoryCacheService));

        private readonly string m_CacheName;
        private readonly Cache m_Cache;

        public InMemoryCacheService(string cacheName)
        {
            m_CacheName = cacheName;
            // Outside a request, a throwaway HttpContext is built only to reach its Cache
            // property, which returns the same application-wide cache that a request would use.
            if (HttpContext.Current == null)
            {
                m_Logger.Debug("HttpContext.Current is null, creating a fake HttpContext for caching.");
                var request = new HttpRequest(string.Empty, "http://tempuri.org", string.Empty);
                var response = new HttpResponse(new System.IO.StreamWriter(new System.IO.MemoryStream()));
                var context = new HttpContext(request, response);
                m_Cache = context.Cache;
            }
            else
            {
                m_Logger.Debug("HttpContext.Current is not null, reusing cache from it.");
                m_Cache = HttpContext.Current.Cache;
            }
        }
        /// <summary>
        /// A missing or expired key yields null; for a value type T that null cannot be unboxed,
        /// and the cast throws NullReferenceException.
        /// </summary>
        public T Get<T>(string key)
        {
            return (T)m_Cache.Get(GetInternalCacheKey(key));
        }

        /// <summary>
        /// Insert replaces any existing entry under the key. Each overload sets one kind of
        /// expiration and disables the other.
        /// </summary>
        public void Insert(string key, object value, DateTime absoluteExpiration)
        {
            m_Cache.Insert(GetInternalCacheKey(key), value, null, absoluteExpiration, Cache.NoSlidingExpiration);
        }

        public void Insert(string key, object value, TimeSpan slidingExpiration)
        {
            m_Cache.Insert(GetInternalCacheKey(key), value, null, Cache.NoAbsoluteExpiration, slidingExpiration);
        }

        /// <summary>
        /// Example: cache name "users" with key "42" gives "users_42".
        /// </summary>
        private string GetInternalCacheKey(string key)
        {
            return m_CacheName + "_" + key;
        }
    }
}

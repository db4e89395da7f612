/*
 * Declares a typed cache lookup and two inserts, one expiring at a fixed time and one after a
 * sliding interval.
 */
using System;
using System.Web;
using System.Web.Caching;

namespace DorbeRex.Search.Business {
    public interface ICacheService {
        T Get<T>(string key);
        void Insert(string key, object value, DateTime absoluteExpiration);
        void Insert(string key, object value, TimeSpan slidingExpiration);
    }
}

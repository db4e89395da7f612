/*
 * Persists an MSAL token cache to a single file. EnableSerialization hooks two callbacks into the
 * cache. Before each access, the file is read, passed through PasswordEncryption.TryDecrypt and
 * merged into the cache. After an access that changed the cache, it is serialized, passed through
 * TryEncrypt and written back. A process-wide lock serializes the file reads and writes.
 */
using Microsoft.Identity.Client;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO;

namespace RallaRen.ElasticSearch.Indexing.Helpers
{
    public class TokenCacheHelper
    {
        /// <summary>
        /// Static, so every instance reads and writes the path most recently set by any
        /// constructor.
        /// </summary>
        public static string CacheFilePath;
        private static readonly object FileLock = new object();
        private ILogger _logger = LogManager.GetLogger(typeof(TokenCacheHelper));

        public TokenCacheHelper(string filePath, string fileName)
        {
            CacheFilePath = System.IO.Path.Combine(filePath, fileName);
        }

        public void EnableSerialization(ITokenCache tokenCache)
        {
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }

        private void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            try
            {
                lock (FileLock)
                {
                    // With no file yet, null is passed so the cache starts empty; entries already
                    // in memory are kept because clearing is turned off.
                    args.TokenCache.DeserializeMsalV3(File.Exists(CacheFilePath)
                    ? Encoding.UTF8.GetBytes(PasswordEncryption.TryDecrypt(File.ReadAllText(CacheFilePath))) : null, shouldClearExistingCache: false);
                }
            }
            catch (Exception ex)
            {
                // Read failures are only logged, and MSAL then goes on without the file contents.
                _logger.Warn("Fail to call BeforeAccessNotification. Caching for the authentication token will be affected. " +
                                $"Error: {ex} ");
            }
        }

        private void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            try
            {
                // if the access operation resulted in a cache update  
                if (args.HasStateChanged)
                {
                    lock (FileLock)
                    {
                        // reflect changes in the persistent store  
                        File.WriteAllText(CacheFilePath, PasswordEncryption.TryEncrypt(Encoding.UTF8.GetString(args.TokenCache.SerializeMsalV3())));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Fail to call AfterAccessNotification. Caching for the authentication token will be affected. " +
                                $"Error: {ex} ");
            }
        }
    }
}

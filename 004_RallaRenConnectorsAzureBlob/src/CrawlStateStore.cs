using RallaRen.Connectors.AzureBlob.Business.Models;
using DorbeRex.Search.Logging;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using System.Xml.Serialization;

namespace RallaRen.Connectors.AzureBlob
{
    /// <summary>
    /// Handles crawl states.
    /// </summary>
    public class CrawlStateStore
    {
        /// <summary>
        /// Gets a logger instance for this class.
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(CrawlStateStore));

        /// <summary>
        /// Gets a crawl state for the given parameters.
        /// </summary>
        /// <param name="contentId"></param>
        /// <param name="containerId"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="IOException"></exception>
        public CrawlState GetCrawlState(int contentId, string containerId)
        {
            // The key is the content id and the container id joined by an underscore, so each
            // content and container pair has its own state file and entropy value.
            string key = GetKey(contentId, containerId);
            var crawlStatePath = GetCrawlStatePath(key);

            // A missing file is reported as ArgumentException on purpose; GetContinuationToken
            // treats exactly that type as "start from the beginning", while every other failure
            // surfaces as IOException.
            if (!System.IO.File.Exists(crawlStatePath))
            {
                throw new ArgumentException(string.Format("Could not find a crawl state for content id '{0}' and container id '{1}'",
                                                          contentId, containerId));
            }

            try
            {
                var crawlStateEncrypted = System.IO.File.ReadAllBytes(crawlStatePath);
                // Decryption uses the same key as entropy, so a file can only be read back with
                // the same content and container pair and under the same Windows user that wrote
                // it.
                var crawlState = CrawlStateProtection.Decrypt(crawlStateEncrypted, key);
                var crawlStateDeserialized = new XmlSerializer(typeof(CrawlState));
                var crawlStateReader = new StringReader(crawlState);

                return (CrawlState)crawlStateDeserialized.Deserialize(crawlStateReader);
            }
            catch (Exception ex)
            {
                // Any read, decrypt or XML failure is wrapped here, including a file written by
                // another user account, and the caller rethrows it rather than restarting the
                // crawl.
                throw new IOException(string.Format("[GetCrawlState] Could not retrieve crawl state for content id '{0}' and container id '{1}' ({2})",
                                                          contentId, containerId, ex));
            }
        }

        /// <summary>
        /// Save a crawl state to disk.
        /// </summary>
        /// <param name="state"></param>
        /// <exception cref="IOException"></exception>
        public void SaveCrawlState(CrawlState state)
        {
            string key = GetKey(state.ContentId, state.ContainerId);
            var crawlStateSerializer = new XmlSerializer(typeof(CrawlState));
            var stringBuilder = new StringBuilder();
            // Serialization happens outside the try block, so an XML serialization failure escapes
            // as its original exception rather than as IOException.
            crawlStateSerializer.Serialize(new StringWriter(stringBuilder), state);
            var crawlStatePath = GetCrawlStatePath(key);

            try
            {
                // Each state lives in its own folder named by the key hash, which RemoveCrawlState
                // deletes as a whole.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(crawlStatePath));
                var crawlStateEncrypted = CrawlStateProtection.Encrypt(stringBuilder.ToString(), key);

                // WriteAllBytes replaces any earlier state for the same key, so only the latest
                // continuation token is kept.
                System.IO.File.WriteAllBytes(crawlStatePath, crawlStateEncrypted);
            }
            catch (Exception ex)
            {
                throw new IOException(string.Format("[SaveCrawlState] Could not save crawl state for content id '{0}' and container id '{1}' ({2})",
                                                          state.ContentId, state.ContainerId, ex));
            }
        }

        /// <summary>
        /// Remove a crawl state.
        /// </summary>
        /// <param name="contentId"></param>
        /// <param name="containerId"></param>
        /// <exception cref="IOException">Thrown when there was a file error</exception>
        public void RemoveCrawlState(int contentId, string containerId)
        {
            string key = GetKey(contentId, containerId);
            var directoryPath = System.IO.Path.GetDirectoryName(GetCrawlStatePath(key));

            try
            {
                if (System.IO.Directory.Exists(directoryPath))
                {
                    // Deleting recursively removes the whole hash folder, not just CrawlState.bin;
                    // a missing folder is not an error and nothing is thrown.
                    System.IO.Directory.Delete(directoryPath, true);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so callers cannot tell whether the state was actually
                // removed.
                _logger.Error($"Could not delete directory with path {directoryPath}. Exception: {ex}");
            }
        }

        /// <summary>
        /// Get the configured data store path or the current executing assemblies directory.
        /// </summary>
        /// <returns></returns>
        private string GetStorePath()
        {
            // store path from web when app is running through web
            if (HttpContext.Current == null)
            {
                // Outside a web request the state is stored beside the executing assembly, so that
                // folder must be writable by the process user.
                return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }

            // Inside a web request the path is resolved against the current request, so it follows
            // the request's location.
            return HttpContext.Current.Request.MapPath("Config");
        }

        /// <summary>
        /// Gets a full path to where the crawl state file is located. 
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private string GetCrawlStatePath(string key)
        {
            // Hashing the key keeps arbitrary container names out of the file path; the result is
            // 32 lowercase hex characters.
            return System.IO.Path.Combine(GetStorePath(), CrawlStateProtection.CalculateHash(key), "CrawlState.bin");
        }

        /// <summary>
        /// Gets a key to be used as an encrypt and decrypt key.
        /// </summary>
        /// <param name="contentId"></param>
        /// <param name="containerId"></param>
        /// <returns></returns>
        private string GetKey(int contentId, string containerId)
        {
            return contentId.ToString() + "_" + containerId;
        }
    }
}

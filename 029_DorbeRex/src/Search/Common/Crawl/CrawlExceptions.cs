using System;

namespace DorbeRex.Search.Common.Crawl {
    /// <summary>
    /// Thrown with a message describing why a plugin assembly could not be loaded.
    /// </summary>
    public class AssemblyLoadException : Exception {
        public AssemblyLoadException(string message) 
            : base(message) {
        }
    }
    /// <summary>
    /// Represents an exception that occurs during a crawl, but crawling should continue. Using this
    /// exception in plugin code allows you to control the destiny of the content but not the whole
    /// crawl process.
    /// </summary>
    public class NonRecoverableCrawlException : Exception {
        public NonRecoverableCrawlException() {
        }

        public NonRecoverableCrawlException(string message) : base(message) {
        }

        public NonRecoverableCrawlException(string message, Exception ex) : base(message, ex) {
        }
    }

    /// <summary>
    /// Represent an exception that occurs during a crawl, and it is a catastrophic failure, and we should
    /// abandon the crawl, and log an error.
    /// </summary>
    public class RecoverableCrawlException : Exception {
        public RecoverableCrawlException() {
        }

        public RecoverableCrawlException(string message) : base(message) {
        }

        public RecoverableCrawlException(string message, Exception ex) : base(message, ex) {
        }
    }
}

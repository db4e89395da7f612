using System.Collections.Generic;

namespace RallaRen.KendraIndexCommon.Model
{
    /// <summary>
    /// Result of a posting run, with one entry per document.
    /// </summary>
    public class PostStatus
    {
        public PostStatus()
        {
            Ids = new Dictionary<string, PostInfo>();
        }

        /// <summary>
        /// Keyed by document id. Starts empty.
        /// </summary>
        public Dictionary<string, PostInfo> Ids { get; set; }
        /// <summary>
        /// Total elapsed time of the run. The unit is set by whoever fills it in.
        /// </summary>
        public long TotalEllapsedTime { get; set; }
    }

    public class PostInfo
    {
        /// <summary>
        /// The Document Id that is Posted.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// HTTP StatusCode Equivalents
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// AWS Error Code
        /// </summary>
        public string ErrorCode { get; set; }

        /// <summary>
        /// Error Message - not the softest AWS implementation but this is where we get it thanks to an Exception.
        /// </summary>
        public string Message { get; set; }
    }
}

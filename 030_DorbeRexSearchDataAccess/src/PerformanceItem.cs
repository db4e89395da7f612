/*
 * Holds statistics for one job type: succeeded, failed, queued and deleted document counts, all
 * stored as strings.
 */
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.DataAccess
{
    public class PerformanceItem : ItemBase
    {
        public string SucceededDocumentCount { get; set; }
        public string FailedDocumentCount { get; set; }
        public string DocumentsInQueue { get; set; }
        public string DeletedDocumentCount { get; set; }
        public string JobType { get; set; }
    }    
}

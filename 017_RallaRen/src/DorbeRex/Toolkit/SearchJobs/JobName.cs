/*
 * Holds fixed job name strings as compile-time constants, so code that names a job shares one
 * spelling.
 */
namespace DorbeRex.Toolkit.SearchJobs
{
    public static class JobName
    {
        public const string SecuritySync = "Security Sync";
        public const string DatastoreTypesLoad = "Datastore Types Load";
        /// <summary>
        /// The constant's name and its value differ: the string is "Datastores Load".
        /// </summary>
        public const string MailboxesDatastoresLoad = "Datastores Load";
        public const string TargetIncrementalUpdate = "Target Incremental Update";
        public const string TargetFullUpdate = "Target Full Update";
        public const string TargetContentReset = "Target Content Reset";
        public const string SecurityPurge = "Security Purge";
        public const string LogPurge = "Log Purge";
    }
}

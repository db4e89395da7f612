/*
 * Metadata recorded with a backup: source version, creation time and database name.
 */
using System;

namespace DorbeRex.Search.DataAccess.BackupAndRestore
{
    internal class BackupHeader
    {
        public string? ConnectivityHubVersion { get; set; }
        public DateTime CreateTime { get; set; }
        public string? DatabaseName { get; set; }
    }
}

/*
 * Holds the login, type, owner and extra key-value settings for a target directory.
 */
using System;
using System.Collections.Generic;
using DorbeRex.Search.DataAccess.AuditLogging;
using DorbeRex.Search.DataAccess.BackupAndRestore;

namespace DorbeRex.Search.DataAccess
{
    public class TargetDirectorySettings
    {
        public string Login { get; set; }

        [DoNotBackup]
        [SensitiveData]
        public string Password { get; set; }

        public Dictionary<string, string> AdditionalSettings { get; set; }
        public string Type { get; set; }
        public string ContentOwner { get; set; }

        public TargetDirectorySettings()
        {
            // Keys compare ordinally and ignore case, so "Domain" and "domain" address the same
            // entry.
            AdditionalSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}

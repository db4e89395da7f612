using System;
using System.Security.Cryptography;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using static System.String;

namespace RallaRen.Search.WebApp.Models
{
    /// <summary>
    /// Adds UI messages and suggested directory defaults to the stored connection item.
    /// AutoTargetDirectorySettings may be null.
    /// </summary>
    public class DatabaseConnectionItemModel : DatabaseConnectionItem
    {
        public string WarningMessage { get; set; }
        public string ErrorMessage { get; set; }

        public DefaultTargetDirectorySettings AutoTargetDirectorySettings { get; set; }

        /// <summary>
        /// Only parts of the target directory fields are "default". The target directory type is not one of them.
        /// </summary>
        public class DefaultTargetDirectorySettings
        {
            public string ActiveDirectoryServer { get; set; }
            public string ActiveDirectoryRootDomain { get; set; }
            public string TargetDirectoryContentOwner { get; set; }
        }
    }
}

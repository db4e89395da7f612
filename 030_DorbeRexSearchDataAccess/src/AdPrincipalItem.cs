/*
 * Holds one directory principal tied to a connection, storing its level list both as a
 * comma-joined string and as a parsed list that the UsedInLevels property keeps in step.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using DorbeRex.Search.Service.Interfaces;

namespace DorbeRex.Search.DataAccess
{
    public class AdPrincipalItem : ItemBase
    {
        private IEnumerable<string> _usedInLevels;

        public int ConnectionId { get; set; }

        public DateTime LastUpdateTime { get; internal set; }

        public string Sid { get; set; }

        public string UsedInLevelsString { get; set; }

        public IEnumerable<string> UsedInLevels
        {
            get
            {
                // The list is parsed once on first read and then cached. A null or empty string
                // gives an empty list, and empty entries such as the middle of "a,,b" are dropped.
                // Later assignments to UsedInLevelsString do not refresh the cached list.
                if (_usedInLevels == null)
                {
                    _usedInLevels = new List<string>(string.IsNullOrEmpty(UsedInLevelsString) ? new string[0] : UsedInLevelsString.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries));
                }

                return _usedInLevels;
            }
            set
            {
                _usedInLevels = value;
                // Setting the list also rewrites the string, so both forms match. For example,
                // setting ["1","3"] stores "1,3".
                UsedInLevelsString = string.Join(",", value);
            }
        }

        public string PrincipalType { get; set; }
        public string Name { get; set; }
        public string AclToken { get; set; }
    }
}

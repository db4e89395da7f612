/*
 * Serializable description of one data store: names, owner, identifiers, server, and template and
 * default view details, with every string starting empty and MBFlagValue starting true.
 */
using System;

namespace DorbeRex.Search.Service.Interfaces
{
    [Serializable]
    public class DataStoreInfo
    {
        public string name = "";
        public string desc = "";
        public string owner = "";
        public string id = "";
        public string server = "";
        public string templateid = "";
        public string templatedesc = "";
        public string defaultviewname = "";
        public string defaultviewid = "";
        public string alert = "";
        public bool MBFlagValue = true;
    }
}

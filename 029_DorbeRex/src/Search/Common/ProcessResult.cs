using System;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// What a target reports for one item it was sent: the id it keeps the item under, whether it
    /// failed or warned, and how long it took.
    /// </summary>
    public class ProcessResult
    {
        public Int64 uid = -1;
        public string remoteID;
        public bool errorFlag;
        public string errorMSG;
        public string warningMSG;
        /// <summary>
        /// The target did not have the item (e.g. deleting an item it never received).
        /// </summary>
        public bool noExists;
        public int elapsedtime;
        public string trace;
    }
}

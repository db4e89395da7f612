using System;



namespace DorbeRex.Toolkit.Common {
    /// <summary>
    /// Keeps track of the deletion change log
    /// </summary>
    public struct PermanentChangeLogItem {
        /// <summary>
        /// Item type, one of None/Connector/Target/Enrichment
        /// </summary>
        public PermanentChangeLogItemType ItemType;
        /// <summary>
        /// DocumentId
        /// </summary>
        public DocumentId DocumentId;

        /// <summary>
        /// How many times this item was aleady tried to be sent
        /// </summary>
        public int TriesCount;
    };

    /// <summary>
    /// Type of a change log item
    /// </summary>
    public enum PermanentChangeLogItemType {
        /// <summary>
        /// Not used
        /// </summary>
        None = 0,
        /// <summary>
        /// Item type is Document
        /// </summary>
        Connector,
        /// <summary>
        /// Item type is Folder
        /// </summary>
        Target,
        /// <summary>
        /// Item type is enrichment
        /// </summary>
        Enrichment,
        /// <summary>
        /// Item type is security
        /// </summary>
        Security
    };
}

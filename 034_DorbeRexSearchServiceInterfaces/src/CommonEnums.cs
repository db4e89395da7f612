/*
 * Shared enumerations for connector requests and results. Several enums give more than one name to
 * a value, so parsing either name yields the same value, and ToString on such a value may return
 * any of its names.
 */
using System;

namespace DorbeRex.Search.Service.Interfaces
{
    public enum CustomFieldType
    {
        booltype,
        singletext,
        multitext,
        picklist
    }

    public enum FileReturnType
    {
        [Obsolete("Not used any more")]
        OriginalFilePath,
        BinaryObject,
        NoFile,
        // Names connectors use: a downloaded file, or the item's properties only.
        stream = BinaryObject,
        xml = NoFile
    }

    public enum OpenDBTypes
    {
        SQLServer,
        Oracle,
        DB2Native
    }

    /// <summary>
    /// Each member is a distinct bit, so requests can combine them: Security | Metadata is 6, and
    /// HasFlag tests each bit.
    /// </summary>
    [Flags]
    public enum FetchTypeFlags
    {
        None = 1,
        Security = 2,
        Metadata = 4,
        RawData = 8,
        SkipBlobProcessing = 16,
        SkipSecurityProcessing = 32,
        SkipMetadataProcessing = 64
    }

    public enum MetaDataTypeEnum
    {
        String,
        Bool,
        Double,
        Integer,
        Date,
        Table,
        Row,
        File,

        /// <summary>
        /// These upper-case names repeat the values 0 to 7 of the names above, in the same order.
        /// </summary>
        STRING = 0,
        BOOLEAN = 1,
        NUMBER = 2,
        INTEGER = 3,
        DATE = 4,
        TABLE = 5,
        ROW = 6,
        FILE = 7,

        // Names connectors use for the same types; a long number travels as a double.
        Text = String,
        YesNo = Bool,
        NumberLong = Double,
        DateTime = Date
    }

    public enum UserMode
    {
        ServiceAccount,
        Impersonate
    }

    public enum TraceLevel
    {
        Error = 0,
        Warning,
        Trace
    }

    /// <summary>
    /// Values do not follow declaration order: sorted by value, the Content entries 1 to 4 come
    /// between ConnectionInfo (0) and ConnectionDataStore (5).
    /// </summary>
    public enum CustomParamCategory
    {
        ConnectionInfo = 0,
        ConnectionDataStore = 5,
        ConnectionSecurity = 6,
        ContentItem = 1,
        ContentFilter = 2,
        ContentSecurity = 3,
        ContentAdvanced = 4
    }

    public enum DataStoreTypeFilterEnum
    {
        IncludeAll,
        IncludeOnly,
        ExcludeOnly,
    }

    public enum RequestState
    {
        Pending,
        Done,
        Errored
    }

    public enum IdentityType
    {
        Group,
        User
    }

    public enum AccessType
    {
        Grant,
        Deny
    }

    public enum AccessLevel
    {
        ViewItem,
        ViewItemContent
    }

}

namespace DorbeRex.Search.DataAccess
{
    /// <summary>
    /// Keep numbers stable; default is Valid.
    /// </summary>
    public enum GroupMappingStatus
    {
        Valid = 0,
        Invalid = 1,
        VALID = Valid,
        NOTVALID = Invalid,
        PendingActivation = 2
    }
}

/*
 * Kinds of group mapping, eleven values from Static 0 to ActiveDirectoryGroup 10, some spelled in
 * capitals.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum GroupMappingType
    {
        Static = 0,
        Dynamic = 1,
        Expanded = 2,
        Remapped = 3,
        Native = 4,
        ROLE = 5,
        DOMAINLOCAL = 6,
        LOOPCONTROLGROUP = 7,
        SyncGroup = 8,
        UserSignedIntoProvider = 9,
        ActiveDirectoryGroup = 10
    }
}

/*
 * Group mapping states Valid, Invalid and PendingActivation, numbered 0 to 2.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum GroupMappingStatus
    {
        Valid = 0,
        Invalid = 1,
        PendingActivation = 2
    }
}

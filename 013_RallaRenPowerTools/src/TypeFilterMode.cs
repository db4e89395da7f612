/*
 * Declares three type-filter modes: include all, exclude listed, or include only listed.
 */
namespace RallaRen.PowerTools
{
    public enum TypeFilterMode
    {
        IncludeAll,
        ExcludeTheFollowing,
        IncludeOnlyTheFollowing
    }
}

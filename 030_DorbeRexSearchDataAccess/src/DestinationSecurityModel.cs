/*
 * How destination security is set: CustomAcl or TargetDirectoryAcl.
 */
namespace DorbeRex.Search.DataAccess
{
    public enum DestinationSecurityModel
    {
        CustomAcl = 0,
        TargetDirectoryAcl = 1
    }
}

/*
 * Defines an upgrade step, run through its single Upgrade method with given parameters.
 */
namespace DorbeRex.Search.DataAccess.Upgrade
{
    public interface IUpgradeStep
    {
        void Upgrade(UpgradeParameters upgradeParameters);
    }
}

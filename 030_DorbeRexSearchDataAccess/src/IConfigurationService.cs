/*
 * Gets and saves the configuration item; also returns a load-balanced URL and secret bytes.
 */
namespace DorbeRex.Search.DataAccess
{
    public interface IConfigurationService
    {
        ConfigurationItem Get();

        void Save(ConfigurationItem item);

        string GetLoadBalancedUrl();

        byte[] GetQuartzServiceClientSecret();
    }
}

using DorbeRex.Search.DataAccess;


namespace RallaRen.Search.WebApp.Configuration
{
    /// <summary>
    /// Interface that provides a method to create an instance of <see cref="ISystemBaseConfiguration"/>
    /// </summary>
    public interface IConfigurationJobFactory
    {
        /// <summary>
        /// create a <see cref="ISystemBaseConfiguration"/> object
        /// </summary>
        /// <param name="jobServiceService">an instance of <see cref="IFarmServerService"/></param>
        /// <returns></returns>
        ISystemBaseConfiguration CreateLocalConfigurationJob(IFarmServerService jobServiceService);

    }

    /// <summary>
    /// represent a set of operation that can be performed on the local server
    /// </summary>
    public interface ISystemBaseConfiguration
    {
        /// <summary>
        /// Configure the local job service 
        /// </summary>
        void ConfigureLocalJobService(string connectionString, out bool serviceIsRegistered);

 

    }
}

namespace DorbeRex.Toolkit.Common
{
    /// <summary>
    /// This interface is used to specify the custom user authentication plugin
    /// </summary>
    public interface IAuthenticationProvider : IPlugin
    {
        /// <summary>
        /// Returns the user account that's used to crawl the specified file
        /// </summary>
        /// <param name="key">The full path string of the specified file</param>
        /// <returns>Returns a custom value type that contains user name and password</returns>
        AuthenticationData GetAuthenticationData(string key);
    }
}

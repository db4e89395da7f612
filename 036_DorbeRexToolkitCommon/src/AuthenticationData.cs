/*
 * Holds a user name and password pair as a value type.
 */
namespace DorbeRex.Toolkit.Common
{
    public struct AuthenticationData
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }
}

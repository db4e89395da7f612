/*
 * Basic-authentication settings for a connection; GetConnection sends DecryptedPass, not
 * BasicAuthPass.
 */
namespace DorbeRex.Search.Service
{
  public class ServiceAdditionalConnectionFields
  {
    public bool EnableBasicAuthentication = false;
    public string BasicAuthUser = "";
    public string BasicAuthPass = "";
    
    public string DecryptedPass = "";
  }

}

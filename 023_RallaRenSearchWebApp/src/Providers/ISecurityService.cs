using System;
using System.Threading.Tasks;
using System.ServiceModel;
using System.Security.Principal;


namespace RallaRen.Search.WebApp.Providers
{
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(ConfigurationName = "ISecurityService")]
    public interface ISecurityService
    {
        [OperationContract(Action = "http://tempuri.org/ISecurityService/checkToken", ReplyAction = "http://tempuri.org/ISecurityService/checkTokenResponse")]
        UserContext checkToken(string token);

        [OperationContract(Action = "http://tempuri.org/ISecurityService/checkToken", ReplyAction = "http://tempuri.org/ISecurityService/checkTokenResponse")]
        Task<UserContext> checkTokenAsync(string token);
    }
}

/*
 * Client proxy for the WCF security service. The constructors either pick an endpoint from
 * configuration by name, optionally overriding its address, or take an explicit binding and
 * address. Each operation forwards to the ClientBase channel.
 */
#pragma warning disable 1591

namespace RallaRen.Search.WebApp.Providers {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public class SecurityServiceClient : System.ServiceModel.ClientBase<RallaRen.Search.WebApp.Providers.ISecurityService>, RallaRen.Search.WebApp.Providers.ISecurityService {
        /// <summary>
        /// Uses the default endpoint configured for ISecurityService.
        /// </summary>
        public SecurityServiceClient() {
        }
        
        public SecurityServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public SecurityServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SecurityServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SecurityServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        /// <summary>
        /// Blocks until the service returns the UserContext for the token; checkTokenAsync makes
        /// the same call and returns it as a Task.
        /// </summary>
        public RallaRen.Search.WebApp.Providers.UserContext checkToken(string token) {
            return base.Channel.checkToken(token);
        }
        
        public System.Threading.Tasks.Task<RallaRen.Search.WebApp.Providers.UserContext> checkTokenAsync(string token) {
            return base.Channel.checkTokenAsync(token);
        }
    }
}
#pragma warning restore 1591

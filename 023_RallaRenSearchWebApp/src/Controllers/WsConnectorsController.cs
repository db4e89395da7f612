using DorbeRex.Search.Logging;
using RallaRen.Search.Security;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using RallaRen.Search.WebApp.Util;
using Newtonsoft.Json;
using DorbeRex.Search;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service;
using DorbeRex.Search.Service.Interfaces.V4;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Http;
using TraceLevel = DorbeRex.Search.Service.Interfaces.V4.TraceLevel;
using ConnectorFactory = DorbeRex.Search.Service.Interfaces.ConnectorFactory;

namespace RallaRen.Search.WebApp.Controllers
{
    [RoutePrefix("api/wsconnectors")]
    public class WsConnectorsController : AuditableApiController
    {
        private IAuditLogService _auditLogService;
        private readonly IDalServiceFactory _dalServiceFactory;
        private readonly PasswordObfuscator<WsConnectionItem> _passwordObfuscator;

        public WsConnectorsController(IDalServiceFactory dalServiceFactory, IAuditLogService auditLogService) : base(
            dalServiceFactory)
        {
            _dalServiceFactory = dalServiceFactory;
            _auditLogService = auditLogService;
            _passwordObfuscator = new PasswordObfuscator<WsConnectionItem>(x => new object[]
                    {
                        x.SourceSystemPassword,
                        x.ServiceAuthInfo
                    },
                x => _dalServiceFactory.GetWsConnectionService().Get(x.Id));
        }

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(WsConnectorsController));

        [HttpPost]
        [Route("discover")]
        public WsConnectorModel Discover([FromBody] WsConnectorDiscoverRequest request)
        {
            IConnector connector = ConnectorFactory.CreateConnector<IConnector>(request.Url, 100000);
            // Describe asks the remote connector for its discovery information; the model is built
            // from that response together with the URL it came from.
            DiscoveryInfo data = connector.Describe();
            var model = new WsConnectorModel(data, request.Url);

            SecurityScriptsUtilities securityScriptsUtilities = new SecurityScriptsUtilities();
            // The security scripts are worked out from the discovered info using the data
            // services, and copied onto the model so the UI receives them with the discovery
            // result.
            var scripts = securityScriptsUtilities.ProcessConnectorSecurityScripts(_dalServiceFactory, data);
                model.UserLoadScript = scripts.UserLoadScript;
                model.GroupLoadScript = scripts.GroupLoadScript;

            return model;
        }

        [HttpPost]
        [Route("getServices")]
        public WebServiceInfoModel GetWebServices([FromBody] WsConnectorDiscoverRequest request)
        {
            IConnector connector = ConnectorFactory.CreateConnector<IConnector>(request.Url, 100000);
            // The trace level is fixed at LogLevel.Trace here, while GetRepositories derives it
            // from the request.
            WebServiceInfo webServiceInfo = connector.GetWebServices(new CommonRequestParameters
            {
                TraceLevel = LogLevel.Trace
            });
            List<KeyValuePair<string, string>> keyValuePairs = new List<KeyValuePair<string, string>>();
            // Each service's key and value is copied into a list, so duplicate keys are kept as
            // separate entries.
            foreach (var item in webServiceInfo.Services)
            {
                keyValuePairs.Add(new KeyValuePair<string, string>(item.key, item.value));
            }

            return new WebServiceInfoModel { Services = keyValuePairs };
        }

        [HttpPost]
        [Route("discover-dataset")]
        public WsDsConnectorModel DiscoverDataset([FromBody] WsConnectorDiscoverRequest request)
        {
            // Dataset connectors are created from the URL alone, without the numeric argument the
            // other endpoints pass.
            IDatasetConnector connector = ConnectorFactory.CreateDatasetConnector<IDatasetConnector>(request.Url);
            DSDiscoveryInfo data = connector.Describe();
            return new WsDsConnectorModel(data, request.Url);
        }

        [HttpPost]
        [Route("getRepositories")]
        public DataStoreInfo[] GetRepositories([FromBody]WsConnectorGetRepositoriesRequest request)
        {
            // We need to deobfuscate passwords before we can pass them to the connectors
            var wsConnectionModel = request.ConnectionInfo;
            // This must run before GetConnectionInfo and the additional fields below, since both
            // read credentials from this model.
            _passwordObfuscator.Deobfuscate(wsConnectionModel);

            var ci = CommonServiceMethods.GetConnectionInfo(wsConnectionModel);
            // The cast needs CustomParameterValues to really be a Dictionary<string, object>; any
            // other runtime type throws InvalidCastException.
            UpdateCustomParameters(ci, (Dictionary<string, object>)wsConnectionModel.CustomParameterValues);
            DiscoveryInfo data =
                SerializationHelpers.Deserialize<DiscoveryInfo>(wsConnectionModel.ConnectorDiscoveryData.DiscoveryXml);

            // Instantiation here -- connector will be properly setup but will not be connected
            IConnector connector =
                ConnectorFactory.CreateConnector<IConnector>(wsConnectionModel.ServicePath, 100000);

            ServiceAdditionalConnectionFields additionalFields = new ServiceAdditionalConnectionFields
            {
                EnableBasicAuthentication = wsConnectionModel.ServiceAuthInfo.AuthenticationType == AuthenticationMode.AlternateCredentials,
                BasicAuthUser = wsConnectionModel.ServiceAuthInfo.UserAccount,
                DecryptedPass = wsConnectionModel.ServiceAuthInfo.Password
            };
            CommonRequestParameters commonRequestParameters = new CommonRequestParameters
            {
                TraceLevel = GetLogLevel(request.LogLevel)
            };

            // No custom pairs, empty strings and false are passed, so only the ConnectionInfo and
            // the trace level carry the caller's data.
            DataStoreInfoReturn data2 = connector.GetAvailableDatastores(ci, new CustomPair[0],
                "",
                "",
                "",
                "", false,
                commonRequestParameters);
            // The connector reports failure through the returned object rather than an exception;
            // its message becomes an InvalidOperationException, while the trace info is only
            // logged.
            if (data2.Error)
            {
                _logger.Error("An underlying web service call returned an error: {0}. Trace info: {1}", data2.ErrorMsg, data2.TraceInfo);
                throw new InvalidOperationException(data2.ErrorMsg);
            }

            return data2.DataStores;
        }

        /// <summary>
        /// Keys have the form Category-Type-Number with a 1-based number. For example, a key whose
        /// category parses to 0 with type TextBox and number 2 writes StringParameter[1] with key
        /// "customparam2". Each array holds four actions, so numbers outside 1 to 4 throw
        /// IndexOutOfRangeException. The target arrays on ConnectionInfo must already exist and be
        /// long enough.
        /// </summary>
        private static void UpdateCustomParameters(ConnectionInfo ci, Dictionary<string, object> customParameterValues)
        {
            // Additional custom parameters require to be added in a matching increment. 
            // So if we want to add a fifth, we must make sure a TextBox, CheckBox, DropDownList all reach five total.
            Action<ConnectionInfo, object>[] additionalInfoTextBoxParamActions = new Action<ConnectionInfo, object>[]
            {
                (item, value) => { item.StringParameter[0] = new StringPair {Key = "customparam", Value = (string)value}; },
                (item, value) => { item.StringParameter[1] = new StringPair {Key = "customparam2", Value = (string)value}; },
                (item, value) => { item.StringParameter[2] = new StringPair {Key = "customparam3", Value = (string)value}; },
                (item, value) => { item.StringParameter[3] = new StringPair {Key = "customparam4", Value = (string)value}; }
            };
            Action<ConnectionInfo, object>[] additionalInfoDropDownListParamActions = new Action<ConnectionInfo, object>[]
            {
                (item, value) => { item.ChoiceParameter[0] = new ChoicePair {Key = "customchoiceval", Value = (string)value}; },
                (item, value) => { item.ChoiceParameter[1] = new ChoicePair {Key = "customchoiceval2", Value = (string)value}; },
                (item, value) => { item.ChoiceParameter[2] = new ChoicePair {Key = "customchoiceval3", Value = (string)value}; },
                (item, value) => { item.ChoiceParameter[3] = new ChoicePair {Key = "customchoiceval4", Value = (string)value}; }
            };
            Action<ConnectionInfo, object>[] additionalInfoCheckBoxParamActions = new Action<ConnectionInfo, object>[]
            {
                (item, value) => { item.BoolParameter[0] = new BoolPair {Key = "customboolparam", Value = (bool)value}; },
                (item, value) => { item.BoolParameter[1] = new BoolPair { Key = "customboolparam2", Value = (bool)value }; },
                (item, value) => { item.BoolParameter[2] = new BoolPair { Key = "customboolparam3", Value = (bool)value }; },
                (item, value) => { item.BoolParameter[3] = new BoolPair { Key = "customboolparam4", Value = (bool)value }; }
            };

            foreach (var kvp in customParameterValues)
            {
                // The key is split on '-', so a category-0 key with fewer than three parts throws
                // when the type or number is read.
                var parameterKey = kvp.Key.Split('-');
                var category = EnumHelper.Parse<CustomParamCategory>(parameterKey[0]);

                // Only category value 0 is handled; keys in any other category are skipped without
                // error.
                switch ((int)category)
                {
                    case 0:
                        var customParametertype = EnumHelper.Parse<CustomParameterType>(parameterKey[1]);
                        var customParameterNum = Convert.ToInt32(parameterKey[2]);

                        switch (customParametertype)
                        {
                            case CustomParameterType.TextBox:
                                // Text values are cast to string and checkbox values to bool, so a
                                // value of another runtime type throws InvalidCastException.
                                additionalInfoTextBoxParamActions[customParameterNum - 1].Invoke(ci, kvp.Value);
                                break;
                            case CustomParameterType.CheckBox:
                                additionalInfoCheckBoxParamActions[customParameterNum - 1].Invoke(ci, kvp.Value);
                                break;
                            case CustomParameterType.DropDownList:
                                // Square brackets are trimmed from both ends and the rest is
                                // URL-encoded, so "[a b]" becomes "a+b".
                                additionalInfoDropDownListParamActions[customParameterNum - 1].Invoke(ci,
                                    HttpUtility.UrlEncode(((string)kvp.Value).Trim("[]".ToCharArray())));
                                break;
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Trace, Error and any unlisted level map to LogLevel.Debug; only Warning maps to
        /// LogLevel.Warning.
        /// </summary>
        private LogLevel GetLogLevel(TraceLevel traceLevel)
        {
            switch (traceLevel)
            {
                case TraceLevel.Trace:
                    return LogLevel.Debug;
                case TraceLevel.Warning:
                    return LogLevel.Warning;
                case TraceLevel.Error:
                    return LogLevel.Debug;
                default:
                    return LogLevel.Debug;
            }
        }
    }
}

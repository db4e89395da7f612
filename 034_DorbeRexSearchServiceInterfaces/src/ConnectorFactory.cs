/*
 * Builds connector objects for a requested interface version by asking the remote endpoint over
 * SOAP which version it implements, then wrapping a proxy for that version in adapters up to the
 * requested one. CreateConnector and CreateDatasetConnector each read the requested version from
 * the type's full name, query the endpoint synchronously, and pass both numbers to a builder. The
 * query first calls GetInterfaceVersion; if that HTTP call fails, dataset connectors count as
 * version 1, while others fall back to a Describe call that maps an interface name to 1, 2 or 3.
 */
using DorbeRex.Search.Logging;
using DorbeRex.Search.Service.Interfaces.V4;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml;

namespace DorbeRex.Search.Service.Interfaces
{
    public class ConnectorFactory
    {

        /// <summary>
        /// Shared by all calls and used only to log response bodies when the version cannot be
        /// read.
        /// </summary>
        static readonly ILogger _logger = LogManager.GetLogger(typeof(ConnectorFactory));

        /// <summary>
        /// timeOut goes unchanged to the proxy constructor; the version query uses its own
        /// HttpClient and does not use it.
        /// </summary>
        public static T CreateConnector<T>(string url, int timeOut = 100000) where T : class
        {
            int requestedInterfaceVersion = GetInterfaceVersion(typeof(T).FullName);

            // false means a failed GetInterfaceVersion call falls back to Describe instead of
            // assuming version 1.
            int connectorInterfaceVersion = GetConnectorInterfaceVersion(url, false);
            // The cast throws InvalidCastException if the built object does not implement T.
            return (T)CreateConnectorAdapterOrProxy(requestedInterfaceVersion, connectorInterfaceVersion, url, timeOut);
        }

        public static T CreateDatasetConnector<T>(string url) where T : class
        {
            int requestedInterfaceVersion = GetInterfaceVersion(typeof(T).FullName);

            // true makes a non-success GetInterfaceVersion response count as version 1.
            int connectorInterfaceVersion = GetConnectorInterfaceVersion(url, true);

            return (T)CreateDatasetConnectorAdapterOrProxy(requestedInterfaceVersion, connectorInterfaceVersion, url);
        }

        /// <summary>
        /// Takes the fifth dot-separated part, e.g. "DorbeRex.Search.Service.Interfaces.V4.X" gives
        /// "V4", then 4. Fewer parts, or a part that is not V plus digits, throws.
        /// </summary>
        internal static int GetInterfaceVersion(string interfaceName)
        {
            return int.Parse(interfaceName.Split('.')[4].TrimStart('V'));
        }

        private static int GetConnectorInterfaceVersion(string url, bool isDatasetConnector)
        {
            HttpClient httpClient = new HttpClient();

            // Trailing slashes are removed from url before posting.
            var request = new HttpRequestMessage(HttpMethod.Post, url.TrimEnd('/'));
            // The SOAPAction value is wrapped in quotes, as SOAP 1.1 expects for this header.
            request.Headers.Add("SOAPAction", "\"http://tempuri.org/GetInterfaceVersion\"");
            request.Content = new StringContent(@"
            <soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
             <soap:Body>
              <GetInterfaceVersion xmlns=""http://tempuri.org/"" />
             </soap:Body>
            </soap:Envelope>",
                        Encoding.UTF8, "text/xml");
            var responseTask = httpClient.SendAsync(request);
            // Blocks on the send; a network failure surfaces here as an exception rather than as a
            // status code.
            var response = responseTask.GetAwaiter().GetResult();
            // Any non-success status takes the fallback path instead of failing at once.
            if (response.IsSuccessStatusCode)
            {
                string responseData = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                using (XmlReader reader = XmlReader.Create(new StringReader(responseData)))
                {
                    // Skips nodes until the result element; a response without it reads to the end
                    // and throws.
                    while (!reader.IsStartElement("GetInterfaceVersionResult"))
                    {
                        if (!reader.Read())
                        {
                            _logger.Error("Unable to get connector interface version:\r\n" + responseData);
                            throw new ApplicationException("Unable to get connector interface version: result element not found in response. Check the logs for more details.");
                        }
                    }

                    // Throws if the element's text is not an integer.
                    return reader.ReadElementContentAsInt();
                }
            }
            else
            {
                // Dataset connectors skip Describe and are assumed to be version 1.
                if (isDatasetConnector)
                {
                    return 1;
                }

                // A new request message is built because HttpClient refuses to send the same
                // HttpRequestMessage twice.
                request = new HttpRequestMessage(HttpMethod.Post, url.TrimEnd('/'));
                request.Headers.Add("SOAPAction", "\"http://tempuri.org/Describe\"");
                request.Content = new StringContent(@"
                <soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
                 <soap:Body>
                  <Describe xmlns=""http://tempuri.org/"" />
                 </soap:Body>
                </soap:Envelope>",
                        Encoding.UTF8, "text/xml");
                responseTask = httpClient.SendAsync(request);
                response = responseTask.GetAwaiter().GetResult();
                // The body is read before the status check so it can be logged when the call
                // fails.
                string responseData = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    using (XmlReader reader = XmlReader.Create(new StringReader(responseData)))
                    {
                        while (!reader.IsStartElement("InterfaceName"))
                        {
                            if (!reader.Read())
                            {
                                _logger.Error("Unable to get connector interface version:\r\n" + responseData);
                                throw new ApplicationException("Unable to get connector interface version: interface name not found in response. Check the logs for more details.");
                            }
                        }

                        // Exact, case-sensitive match, e.g. "iCustomConnector2" gives 2; any other
                        // name, an empty element included, throws NotSupportedException.
                        switch (reader.ReadElementContentAsString())
                        {
                            case "iCustomConnector":
                                return 1;
                            case "iCustomConnector2":
                                return 2;
                            case "iCustomConnector3":
                                return 3;
                            default:
                                throw new NotSupportedException("Connector's interface version is not supported");
                        }
                    }
                }
                else
                {
                    _logger.Error("Unable to get connector interface version:\r\n" + responseData);
                    throw new ApplicationException($"Unable to get connector interface version (HTTP Status Code: { (int)response.StatusCode } - { response.StatusCode }). Check the logs for more details.");
                }
            }
        }
        /// <summary>
        /// Builds recursively from the requested version down to the connector's. Example:
        /// requested 3, connector 1 gives V3.ConnectorAdapter wrapping V2.ConnectorAdapter wrapping
        /// V1.ConnectorProxy(url, timeOut). A requested version below the connector's throws.
        /// </summary>
        private static object CreateConnectorAdapterOrProxy(int requestedInterfaceVersion, int connectorInterfaceVersion, string url, int timeOut)
        {
            if (requestedInterfaceVersion == connectorInterfaceVersion)
            {
                return Activator.CreateInstance(
                    Type.GetType(string.Format("DorbeRex.Search.Service.Interfaces.V{0}.ConnectorProxy", requestedInterfaceVersion)),
                    new object[] { url, timeOut });
            }
            else if (requestedInterfaceVersion > connectorInterfaceVersion)
            {
                // Each step lowers the version by one until it equals the connector's version,
                // where a proxy is created.
                object underlyingInterfaceObject = CreateConnectorAdapterOrProxy(requestedInterfaceVersion - 1, connectorInterfaceVersion, url, timeOut);

                return Activator.CreateInstance(
                    Type.GetType(string.Format("DorbeRex.Search.Service.Interfaces.V{0}.ConnectorAdapter", requestedInterfaceVersion)),
                    new object[] { underlyingInterfaceObject });
            }
            throw new NotSupportedException(
                   string.Format("Unsupported connector interface. Requested version is {0}, but connector supports from {1}",
                   requestedInterfaceVersion,
                   connectorInterfaceVersion));
        }

        /// <summary>
        /// Both below 4 gives the unversioned DatasetConnectorProxy; requested 4 with connector
        /// below 4 wraps that proxy in the V4 adapter; both 4 gives the V4 proxy. Anything else
        /// throws, e.g. requested 3 with connector 4, or any version above 4.
        /// </summary>
        private static object CreateDatasetConnectorAdapterOrProxy(int requestedInterfaceVersion, int connectorInterfaceVersion, string url)
        {
            // Versions 1 to 3 share one proxy, so requested 2 with connector 3 is accepted here,
            // although the general builder would reject it.
            if (requestedInterfaceVersion < 4 && connectorInterfaceVersion < 4)
            {
                return new DatasetConnectorProxy(url);
            }
            
            if (requestedInterfaceVersion == 4 && connectorInterfaceVersion < 4)
            {
                return new V4.DatasetConnectorAdapter(new DatasetConnectorProxy(url));
            }
            
            if (requestedInterfaceVersion == 4 && connectorInterfaceVersion == 4)
            {
                return new V4.DatasetConnectorProxy(url);
            }
            
            throw new NotSupportedException(
                   string.Format("Unsupported connector interface. Requested version is {0}, but connector supports from {1}",
                   requestedInterfaceVersion,
                   connectorInterfaceVersion));
        }
    }
}

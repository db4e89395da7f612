/*
 * Two implementations of the enrichment pipeline contract send a crawled item to an external
 * processing service and turn its reply into an ItemProcessingResult. The first calls a SOAP
 * content processing service through a WCF channel. It converts the item to the V0 contract and
 * converts the reply back to V1. The second posts the item as JSON over HTTP and deserializes the
 * reply. Both build their connection once in the constructor, take the timeout from a machine
 * registry value, and keep the output property definitions handed in so callers can query them
 * later. Each ProcessItem call is synchronous and reads an optional ForceRecrawl flag from the
 * returned properties.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.Text;
using RallaRen.ContentProcessing;
using RallaRen.ContentProcessing.V1;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.ListImpl;
using Microsoft.Win32;
using Item = RallaRen.ContentProcessing.V1.Item;
using ProcessedItem = RallaRen.ContentProcessing.V1.ProcessedItem;
using LogLevel = RallaRen.ContentProcessing.V1.LogLevel;
using LogEntry = RallaRen.ContentProcessing.V1.LogEntry;

namespace DorbeRex.Search.EnrichmentPipeline.CEWS
{
    /// <summary>
    /// Talks to the service through one WCF channel, created in the constructor and reused by every
    /// ProcessItem call.
    /// </summary>
    class EnrichmentServicePipeline: IEnrichmentPipeline
    {
        private IContentProcessing m_Service;


        public IEnrichmentPipelineItemProcessor EnrichmentPipelineItemPocessor { get; set; }

        /// <summary>
        /// Defaults to an empty array, so GetOutputProperties never returns null when the caller
        /// passes null or an empty array.
        /// </summary>
        private OutputPropertyDefinition[] m_outputPropertyDefinitionArray = new OutputPropertyDefinition[0];


        public EnrichmentServicePipeline(string url,
                                         LoginInformation loginInformation,
                                         OutputPropertyDefinition[] outputPropertyDefinitionArray)
        {
            object timeoutValue = null;

            HttpBindingBase binding = null;
            // The URL scheme decides the binding: an https URL gets Transport security, and a
            // plain http URL gets TransportCredentialOnly. In both cases, any authentication mode
            // other than None asks for NTLM.
            if (url.StartsWith("https"))
            {
                var basicHttpsBinding = new BasicHttpsBinding();
                if (loginInformation.AuthenticationType != AuthenticationMode.None)
                {
                    basicHttpsBinding.Security.Mode = BasicHttpsSecurityMode.Transport;
                    basicHttpsBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Ntlm;
                }

                binding = basicHttpsBinding;
            }
            else
            {
                var basicHttpBinding = new BasicHttpBinding();
                if (loginInformation.AuthenticationType != AuthenticationMode.None)
                {
                    basicHttpBinding.Security.Mode = BasicHttpSecurityMode.TransportCredentialOnly;
                    basicHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Ntlm;
                }

                binding = basicHttpBinding;
            }

            // If the key is missing, OpenSubKey returns null and GetValue then throws; the empty
            // catch absorbs that or any access error, leaving timeoutValue null so the default
            // applies.
            try
            {
                RegistryKey hive = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Upland RallaRen\Connectivity Hub");
                timeoutValue = hive.GetValue("ConnectorServiceTimeout");
            }
            catch
            { }

            // The registry value is read as whole minutes and multiplied by 60000 to get
            // milliseconds: a stored 10 gives 600000 ms, i.e. ten minutes. A missing value, or one
            // not stored as an int, falls back to 50 minutes.
            TimeSpan timeout;

            //Timeout set to 50 minutes if not available in registry 
            if (timeoutValue != null && timeoutValue is int && !(((int)timeoutValue * 60000) > int.MaxValue))
                timeout = TimeSpan.FromMilliseconds((int)timeoutValue * 60000);
            else
                timeout = TimeSpan.FromMilliseconds(50 * 60000);

            // The same timeout covers opening, sending, receiving and closing, so one slow
            // enrichment call gets the full span at every stage.
            binding.CloseTimeout = timeout;
            binding.ReceiveTimeout = timeout;
            binding.SendTimeout = timeout;
            binding.OpenTimeout = timeout;
            // Buffer sizes, message size and reader quotas are raised to their maximum so large
            // items and large returned raw data are not rejected by size limits.
            binding.MaxBufferPoolSize = 2147483647;
            binding.MaxBufferSize = int.MaxValue;
            binding.MaxReceivedMessageSize = 2147483647;

            binding.ReaderQuotas = new System.Xml.XmlDictionaryReaderQuotas
            {
                MaxArrayLength = int.MaxValue,
                MaxBytesPerRead = int.MaxValue,
                MaxDepth = int.MaxValue,
                MaxNameTableCharCount = int.MaxValue,
                MaxStringContentLength = int.MaxValue
            };

            var endpoint = new EndpointAddress(url);

            var factory = new ChannelFactory<IContentProcessing>(binding, endpoint);

            // Only AlternateCredentials sets an explicit user name and decrypted password. Other
            // authenticated modes leave the factory's default Windows client credential in place
            // for NTLM.
            switch (loginInformation.AuthenticationType)
            {
                case AuthenticationMode.None:
                    break;
                case AuthenticationMode.AlternateCredentials:
                    factory.Credentials.Windows.ClientCredential = new NetworkCredential(loginInformation.UserAccount, PasswordEncryption.Decrypt(loginInformation.Password));

                    break;
            }

            // The channel is created once and kept in the field; the factory itself is not stored.
            m_Service = factory.CreateChannel();
            if (outputPropertyDefinitionArray != null && outputPropertyDefinitionArray.Length > 0)
            {
                m_outputPropertyDefinitionArray = outputPropertyDefinitionArray;
            }
        }


      
        /// <summary>
        /// Converts the V1 item to the V0 contract, calls the service synchronously, and converts
        /// the reply back to V1 before building the result.
        /// </summary>
        public ItemProcessingResult ProcessItem(Item item, LogLevel logLevel)
        {
            var itemV0 = RallaRen.ContentProcessing.Extensions.TransformToV0(item);

            var processedItemV0 = m_Service.ProcessItem(itemV0);

            var v1 = processedItemV0.TransformToV1();

            // ForceRecrawl stays null when the service omits the property; when the property is
            // present, its value must be a boxed bool or the cast throws.
            var forceRecrawl = v1.ItemProperties.FindPropValAbstract("ForceRecrawl");
            bool? forceRecrawlValue = null;
            if (forceRecrawl != null)
                forceRecrawlValue = (bool)forceRecrawl;

            // The reply is copied into a new item whose type is always set to Item, whatever the
            // service returned.
            var processedItem = new ProcessedItem()
            {
                ItemProperties = v1.ItemProperties,
                RawData = v1.RawData, 
                ChildItems = v1.ChildItems, 
                ProcessingItemType = ProcessedItem.ProcessedItemType.Item
            };


            return new ItemProcessingResult(processedItem, new LogEntry[0], v1.ErrorCode, forceRecrawlValue) { };
        }

        public IEnumerable<OutputPropertyDefinition> GetOutputProperties()
        {
            return m_outputPropertyDefinitionArray;
        }
    }

    /// <summary>
    /// Sends each item as a JSON POST through a single HttpClient built in the constructor.
    /// </summary>
    class EnrichmentWebPipeline: IEnrichmentPipeline
    {
        private HttpClient httpClient;

        private string m_url;

        public IEnrichmentPipelineItemProcessor EnrichmentPipelineItemPocessor { get; set; }

        private OutputPropertyDefinition[] m_outputPropertyDefinitionArray = new OutputPropertyDefinition[0];

        public EnrichmentWebPipeline(string url,
                                     LoginInformation loginInformation,
                                     OutputPropertyDefinition[] outputPropertyDefinitionArray)
        {


            m_url = url; 


            HttpClientHandler httpClientHandler = new HttpClientHandler();
            // Alternate credentials are sent as given; the service account and impersonation use
            // the default credentials of the process.
            if (loginInformation.AuthenticationType == AuthenticationMode.AlternateCredentials)
            {
                httpClientHandler.Credentials = new NetworkCredential(loginInformation.UserAccount, PasswordEncryption.Decrypt(loginInformation.Password));
            }
            else if (loginInformation.AuthenticationType != AuthenticationMode.None)
            {
                httpClientHandler.UseDefaultCredentials = true;
            }

            httpClient = new HttpClient(httpClientHandler);

            // The timeout comes from the same registry lookup as the WCF pipeline, and the
            // response buffer limit is raised to int.MaxValue so large replies are accepted.
            httpClient.Timeout = GetTimeout();
            httpClient.MaxResponseContentBufferSize = 2147483647;

            // ProcessItem posts to the full m_url, which is an absolute URI, so requests go to
            // exactly the configured URL.
            httpClient.BaseAddress = new Uri(url);


            if (outputPropertyDefinitionArray != null && outputPropertyDefinitionArray.Length > 0)
            {
                m_outputPropertyDefinitionArray = outputPropertyDefinitionArray;
            }
        }

        /// <summary>
        /// Uses the same rules as the WCF pipeline: registry minutes times 60000, so 5 gives 300000
        /// ms. It falls back to 50 minutes when the key or value is missing or is not an int.
        /// </summary>
        private TimeSpan GetTimeout()
        {
            object timeoutValue = null;

            try
            {
                RegistryKey hive = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Upland RallaRen\Connectivity Hub");
                timeoutValue = hive.GetValue("ConnectorServiceTimeout");
            }
            catch
            { }

            TimeSpan timeout;

            //Timeout set to 50 minutes if not available in registry 

            if (timeoutValue != null && timeoutValue is int && !(((int)timeoutValue * 60000) > int.MaxValue))
                timeout = TimeSpan.FromMilliseconds((int)timeoutValue * 60000);
            else
                timeout = TimeSpan.FromMilliseconds(50 * 60000);

            return timeout;
        }

        /// <summary>
        /// Blocks on the POST and then on reading the body. A non-success status is thrown as a
        /// plain Exception carrying only the status code, before the body is read.
        /// </summary>
        public ItemProcessingResult ProcessItem(Item request, LogLevel logLevel)
        {
            
            string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(request);
            StringContent httpContent = new StringContent(jsonString, Encoding.UTF8, "application/json");


            ProcessedItem processedItem = new ProcessedItem();
            HttpResponseMessage response = httpClient.PostAsync(m_url, httpContent).Result;

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Error: {response.StatusCode}");
            }

            string jsonResponse = response.Content.ReadAsStringAsync().Result;
            try
            {
                // Deserialization goes through ProcessedItemConverter; any failure is rethrown
                // wrapped, with the original kept as the inner exception.
                Newtonsoft.Json.JsonConverter[] converters = new Newtonsoft.Json.JsonConverter[] { new ProcessedItemConverter() };
                var settings = new Newtonsoft.Json.JsonSerializerSettings { Converters = converters };
                processedItem = Newtonsoft.Json.JsonConvert.DeserializeObject<ProcessedItem>(jsonResponse, settings);
            }
            catch (Exception ex)
            {
                throw new Exception("Error deserializing JSON response", ex);
            }

            // As in the WCF pipeline, a ForceRecrawl property must hold a bool or the cast throws;
            // if the property is absent, the flag stays null.
            var prop = processedItem.ItemProperties.FindPropValAbstract("ForceRecrawl");
            bool? forceRecrawlValue = null;
            if (prop != null)
                forceRecrawlValue = (bool)prop;

            // Unlike the WCF pipeline, the returned item type is copied from the reply rather than
            // forced to Item.
            var resultItem = new ProcessedItem()
            {
                ItemProperties = processedItem.ItemProperties,
                RawData = processedItem.RawData,
                ChildItems = processedItem.ChildItems,
                ProcessingItemType = processedItem.ProcessingItemType
            };

            // The result carries the reply's error code unchanged and an empty log array.
            return new ItemProcessingResult(resultItem, new LogEntry[0], processedItem.ErrorCode, forceRecrawlValue) { };
        }

        public IEnumerable<OutputPropertyDefinition> GetOutputProperties()
        {
            return m_outputPropertyDefinitionArray;
        }
    }
}

/*
 * Builds the directory reader chosen by the stored configuration. The type string is parsed to
 * TargetDirectoryType, and each case reads its settings from AdditionalSettings, decrypts the
 * stored password where a secret is needed, and constructs the matching reader. The Okta case
 * first builds the HTTP client that the reader uses. The second Create loads the configuration
 * through the data access service and delegates to the first, passing that service on to the
 * readers that take it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using RallaRen.Search.Security.ActiveDirectory;
using RallaRen.Search.Security.AzureActiveDirectory;
using RallaRen.Search.Security.Interfaces;
using RallaRen.Search.Security.OktaDirectory;
using RallaRen.Search.Security.TestDirectory;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.Security
{
    public static class TargetDirectoryFactory
    {
        public static ITargetDirectoryReader Create(ConfigurationItem configuration, ConnectionItem connection = null, IDalServiceFactory dalService = null)
        {
            // A type string that does not parse to the enum gets the same message as an explicit
            // NotConfigured.
            if (!Enum.TryParse(configuration.TargetDirectory.Type, out TargetDirectoryType targetDirectoryType))
                throw new ApplicationException("Target directory is not configured. Please specify it on Target Directory tab of generic configuration page.");

            switch (targetDirectoryType)
            {
                case TargetDirectoryType.NotConfigured:
                    throw new ApplicationException("Target directory is not configured. Please specify it on Target Directory tab of generic configuration page.");
                case TargetDirectoryType.ActiveDirectory:
                    // The Password field holds the encrypted secret for each directory type: the
                    // account password here, the client secret for the two Azure cases and the API
                    // token for Okta.
                    var password = PasswordEncryption.Decrypt(configuration.TargetDirectory.Password);
                    // The access method and authentication type become booleans by exact,
                    // case-sensitive string match, so any other value gives false.
                    return new ADTargetDirectory(
                        configuration.TargetDirectory.AdditionalSettings["ActiveDirectoryServer"],
                        configuration.TargetDirectory.AdditionalSettings["ActiveDirectoryRootDomain"],
                        configuration.TargetDirectory.AdditionalSettings["ActiveDirectoryAccessMethod"] == "GlobalCatalog",
                        configuration.TargetDirectory.AdditionalSettings["ActiveDirectoryAuthenticationType"] == "ServiceAccount",
                        configuration.TargetDirectory.Login, password);
                case TargetDirectoryType.AzureActiveDirectory:
                    var clientSecret = PasswordEncryption.Decrypt(configuration.TargetDirectory.Password);
                    return new AADTargetDirectory(
                        configuration.TargetDirectory.AdditionalSettings["AzureActiveDirectoryTenant"],
                        clientSecret,
                        configuration.TargetDirectory.Login,
                        GetCustomPropertiesToLoadFromConfigItem(configuration),
                        configuration.TargetDirectory.AdditionalSettings["AuthorityEndpoint"],
                        configuration.TargetDirectory.AdditionalSettings["GraphEndpoint"]);
                case TargetDirectoryType.MicrosoftSearchDirectory:
                    var clientSecret2 = PasswordEncryption.Decrypt(configuration.TargetDirectory.Password);
                    // Takes the same settings as the Azure case, plus the connection and data
                    // access service, either of which may be null when the first overload is
                    // called without them.
                    return new MSSearchTargetDirectory(
                        configuration.TargetDirectory.AdditionalSettings["AzureActiveDirectoryTenant"],
                        clientSecret2,
                        configuration.TargetDirectory.Login,
                        GetCustomPropertiesToLoadFromConfigItem(configuration),
                        configuration.TargetDirectory.AdditionalSettings["AuthorityEndpoint"],
                        configuration.TargetDirectory.AdditionalSettings["GraphEndpoint"],
                        connection,
                        dalService);
                case TargetDirectoryType.OktaDirectory:
                    var oktaApiToken = PasswordEncryption.Decrypt(configuration.TargetDirectory.Password);
                    var oktaDirectoryDomain = configuration.TargetDirectory.AdditionalSettings["OktaDirectoryDomain"];
                    // The domain setting and decrypted token go into a new OktaHttpClient, whose
                    // constructor sets the base address and authorization header once.
                    var oktaHttpClient = new OktaHttpClient(oktaDirectoryDomain, oktaApiToken);
                    return new OktaTargetDirectory(oktaHttpClient);
                case TargetDirectoryType.ScriptDirectory:
                    var scriptFilePath = configuration.TargetDirectory.AdditionalSettings["ScriptFilePath"];
                    var targetDirectoryTypeName = configuration.TargetDirectory.AdditionalSettings["TargetDirectoryTypeName"];
                    var targetDirecotryCustomParameters = configuration.TargetDirectory.AdditionalSettings["TargetDirectoryCustomParameters"];
                    // The connection string is null when no data access service was passed, and
                    // the compiler includes that null in its cache key.
                    return ScriptTargetDirectoryCompiler.Compile(scriptFilePath, targetDirectoryTypeName, targetDirecotryCustomParameters, dalService?.GetConnectionString());
                case TargetDirectoryType.NullDirectory:
                    // The type that means "no directory" maps to the pass-through reader, unlike
                    // NotConfigured, which throws.
                    return new NullTargetDirectory();    
                default:
                    // Reached only for a value that parsed but has no case, such as an undefined
                    // number; callers then get null rather than an exception.
                    return null;
            }
        }

        /// <summary>
        /// Splits the comma-separated property list and trims each name, so "department, jobTitle"
        /// gives ["department", "jobTitle"]. A null or empty setting gives an empty list. Empty
        /// entries, such as the middle of "a,,b", are kept as empty strings.
        /// </summary>
        private static List<string> GetCustomPropertiesToLoadFromConfigItem(ConfigurationItem configuration)
        {
            if (string.IsNullOrEmpty(configuration.TargetDirectory.AdditionalSettings["AzureActiveDirectoryPropertiesToLoad"]))
                return new List<string>();

            return new List<string>(configuration.TargetDirectory.AdditionalSettings["AzureActiveDirectoryPropertiesToLoad"].Split(',').Select(v => v.Trim()));
        }
        
        public static ITargetDirectoryReader Create(IDalServiceFactory dalServiceFactory, ConnectionItem connectionItem)
        {

            // Reads the current configuration on each call, so changes saved through the
            // configuration service apply to the next reader built.
            var service = dalServiceFactory.GetConfigurationService();
            ConfigurationItem configuration  = service.Get();
            return Create(configuration, connectionItem, dalServiceFactory);
        }

    }
}

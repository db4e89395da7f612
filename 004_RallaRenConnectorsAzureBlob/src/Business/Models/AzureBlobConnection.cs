/*
 * Holds the identifiers for one storage account connection and gets credentials for it through
 * Util. The constructor leaves TenantName, PrimaryEndpoint and BlobServiceResourceId unset, and
 * both credential methods pass whatever TenantName holds when they are called.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Caching;
using Azure.Core;
using DorbeRex.Search.Logging;
using Newtonsoft.Json;

namespace RallaRen.Connectors.AzureBlob.Business.Models
{
    public class AzureBlobConnection
    {
        public string Account { get; set; }
        public string ApplicationId { get; set; }
        public string StorageAccountResourceId { get; set; }
        public string TenantName { get; set; }

        public string PrimaryEndpoint { get; set; }
        public string BlobServiceResourceId { get; set; }
        
        public AzureBlobConnection(string account, string applicationId, string storageAccountResourceId) 
        {
            Account = account;
            ApplicationId = applicationId;
            StorageAccountResourceId = storageAccountResourceId;
        }

        /// <summary>
        /// Uses the Azure management endpoint's default scope, unlike the Graph scope in
        /// GraphClient; Util is called again on every call.
        /// </summary>
        public string GetAccessToken()
        {
            return Util.GetAccessToken(Account, TenantName, ApplicationId, new string[] { "https://management.azure.com/.default" });
        }

        public TokenCredential GetTokenCredential()
        {
            return Util.GetTokenCredential(Account, TenantName, ApplicationId);
        }
    }
}

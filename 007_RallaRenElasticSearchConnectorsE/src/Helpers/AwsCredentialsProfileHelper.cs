/*
 * Looks up a named AWS credentials profile in the given credentials file and returns its access
 * key and secret key in a dictionary. Any failure is logged and yields both keys mapped to empty
 * strings instead of an exception, so callers must check for empty values.
 */
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Generic;

namespace RallaRen.ElasticSearch.ConnectorsExtension.Helpers
{
    public class AwsCredentialsProfileHelper
    {
        private static readonly ILogger _logger = DorbeRex.Search.Logging.LogManager.GetLogger(typeof(AwsCredentialsProfileHelper));

        public static Dictionary<string, string> GetAwsCredentialsProfile(string awsProfileName, string awsProfileLocation)
        {
            var creds = new Dictionary<string, string>();
            try
            {
                _logger.Info(string.Format("[GetAwsCredentialsProfile] Getting aws credentials profile."));
                CredentialProfileStoreChain _awsCredentialsChain = new CredentialProfileStoreChain(awsProfileLocation);

                if (_awsCredentialsChain.TryGetAWSCredentials(awsProfileName, out AWSCredentials awsCred))
                {
                    var credentials = awsCred.GetCredentials();
                    // If the resolved credentials are null, neither key is added and an empty
                    // dictionary is returned without logging.
                    if (credentials is not null)
                    {
                        creds.Add("AccessKey", credentials.AccessKey);
                        creds.Add("SecretKey", credentials.SecretKey);
                    }
                }
                else
                {
                    // Thrown only to reach the catch below, so a missing profile ends in the same
                    // empty-key result as an SDK failure.
                    throw new Exception(string.Format("[GetAwsCredentialsProfile] Failed to get AWS Credentials Profile. Check credentials file configured {0} .", awsProfileLocation));
                }
            }
            catch(Exception ex)
            {
                _logger.Error(string.Format("[GetAwsCredentialsProfile] Exception: {0}", ex));
                creds.Add("AccessKey", string.Empty);
                creds.Add("SecretKey", string.Empty);
            }

            return creds;
        }
    }
}

/*
 * Turns stored connection records into the ConnectionInfo objects and SOAP clients that connector
 * calls need. It also parses the serialized extra settings and choice strings that go with them.
 * GetConnectionInfo has one overload per record kind, and both fill the id, login, decrypted
 * password, server list and four fixed slots each of string, bool and choice parameters, so
 * connectors get the same keys from either record. The two-type GetConnection takes the service
 * path and basic-authentication credentials from the record and from fields such as those
 * DeSerializeCustom returns. It then hands off to the url overload, which sets timeout and
 * authentication.
 */
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Services.Protocols;

namespace DorbeRex.Search.Service
{
  /// <summary>
  /// Common functions used by more than one DorbeRex Connector, to keep them all consistent
  /// </summary>
  public class CommonServiceMethods
  {
    /// <summary>
    /// Compared with == against the record's EncryptionFlag, so only this exact, case-sensitive
    /// text marks a password as encrypted; IsEncrypted is checked as well.
    /// </summary>
    const string ENCRYPTED_FLAG = "ENCRYPTED";

    public static ServiceAdditionalConnectionFields DeSerializeCustom(string fieldStr)
    {
      // Null or empty input yields a default object: basic authentication off and empty user and
      // passwords.
      if (string.IsNullOrEmpty(fieldStr)) return new ServiceAdditionalConnectionFields();

      //some old recordsets have an extra ?
      if (CommonMethods.MyToString(fieldStr).StartsWith("?")) fieldStr = fieldStr.Substring(1);
      ServiceAdditionalConnectionFields ret = (ServiceAdditionalConnectionFields)CommonFunctions.DeSerialize(fieldStr, typeof(ServiceAdditionalConnectionFields));
      return ret;

    }

    public static ConnectionInfo GetConnectionInfo(DsConnectionItem conn)
    {
      // Only WsDatasetConnectionItem carries the web-service fields; any other record kind, or
      // null, gets a freshly constructed ConnectionInfo with nothing filled in.
      var WsConn = conn as WsDatasetConnectionItem;
      if (WsConn == null)
      {
        return new ConnectionInfo();
      }
      ConnectionInfo ci = new ConnectionInfo();
      // Use the ItemBase Id if it's available (and the DSConnectionConfiguration value is not populated as a number)
      int idValue = 0;
      // TryParse resets idValue to 0 on failure, so the result is the configuration text when it
      // is a number ("42" gives 42), else the record Id for a saved record, else 0 for a new one.
      if (!int.TryParse(WsConn.DSConnectionConfiguration, out idValue) && !WsConn.IsNew) { idValue = WsConn.Id; }
      ci.ConnectionId = idValue;

      // Decrypt the password if necessary
      if (WsConn.WSPasswordValue?.Password != null) 
      {
        ci.Password = CommonMethods.MyToString(WsConn.WSPasswordValue.Password);
        if (WsConn.WSPasswordValue.IsEncrypted)
        {
          ci.Password = PasswordEncryption.Decrypt(ci.Password);
        }
      }
      ci.Account = WsConn.WSLoginValue;
      // Split on commas without trimming, so "a, b" gives "a" and " b"; null or empty gives an
      // empty array.
      ci.Servers = string.IsNullOrEmpty(WsConn.WSServerValue) ? new string[] { } : WsConn.WSServerValue.Split(",".ToCharArray());

      string[] params_array = { WsConn.WSConnParamValue, WsConn.WSConnParamValue2, WsConn.WSConnParamValue3, WsConn.WSConnParamValue4 };

      // Always four entries keyed customparam1 to customparam4 in slot order; a null slot becomes
      // an empty string, so every key exists even when unset.
      ci.StringParameter = (params_array.Select((param, idx) => new StringPair()
      {
        Key = $"customparam{idx + 1}",
        Value = param ?? string.Empty,
      })
      ).ToArray();

      bool?[] bool_array = { WsConn.WSConnBoolParamValue, WsConn.WSConnBoolParamValue2, WsConn.WSConnBoolParamValue3, WsConn.WSConnBoolParamValue4 };
      // Unset (null) flags become false.
      ci.BoolParameter = bool_array.Select((param, idx) => new BoolPair()
      {
        Key = $"customboolparam{idx + 1}",
        Value = param.GetValueOrDefault()
      }
      ).ToArray();

      string[] choice_array = { WsConn.WSChoiceValue, WsConn.WSChoiceValue2, WsConn.WSChoiceValue3, WsConn.WSChoiceValue4 };
      ci.ChoiceParameter = (
        choice_array.Select((param, idx) => new ChoicePair()
        {
          Key = $"customchoiceval{idx + 1}",
          Value = param ?? string.Empty,
        }))
        .ToArray();

      // For this record kind the scrub setting is read from CustomBool1.
      ci.ScrubAllData = WsConn.CustomBool1;
      return ci;
    }

    /// <summary>
    /// Same mapping as the overload above, for WsConnectionItem records, with two differences. The
    /// password counts as encrypted when EncryptionFlag equals ENCRYPTED_FLAG or IsEncrypted is
    /// set. An empty server value leaves Servers as ConnectionInfo constructs it instead of
    /// assigning an empty array.
    /// </summary>
    public static ConnectionInfo GetConnectionInfo(WsConnectionItem conn)
    {
      // Use the ItemBase Id if it's available (and the ConnectionConfigurationId value is not populated as a number)
      int idValue = 0;
      if (!int.TryParse(conn.ConnectionConfigurationId, out idValue) && !conn.IsNew) { idValue = conn.Id; }
      ConnectionInfo ci = new ConnectionInfo() { ConnectionId = idValue };

      if (conn.SourceSystemPassword != null) {
        ci.Password = CommonMethods.MyToString(conn.SourceSystemPassword.Password);
        if (conn.SourceSystemPassword.EncryptionFlag == ENCRYPTED_FLAG || conn.SourceSystemPassword.IsEncrypted)
        {
          ci.Password = PasswordEncryption.Decrypt(ci.Password);
        }
      }
      ci.Account = conn.SourceSystemLogin;
      if (!string.IsNullOrEmpty(conn.WSServerValue)) ci.Servers = conn.WSServerValue.Split(",".ToCharArray());

      string[] params_array = { conn.WSConnParamValue, conn.WSConnParamValue2, conn.WSConnParamValue3, conn.WSConnParamValue4 };

      ci.StringParameter = params_array.Select((param, idx) => new StringPair()
        {
          Key = $"customparam{idx + 1}",
          Value = param ?? string.Empty,
        })
      .ToArray();

      bool?[] bool_array = { conn.WSConnBoolParamValue, conn.WSConnBoolParamValue2, conn.WSConnBoolParamValue3, conn.WSConnBoolParamValue4 };
      ci.BoolParameter = bool_array.Select((param, idx) => new BoolPair()
        {
          Key = $"customboolparam{idx + 1}",
          Value = param.GetValueOrDefault()
        }
      ).ToArray();

      string[] choice_array = { conn.WSChoiceValue, conn.WSChoiceValue2, conn.WSChoiceValue3, conn.WSChoiceValue4 };
      ci.ChoiceParameter = choice_array.Select((param, idx) => new ChoicePair()
        {
          Key = $"customchoiceval{idx + 1}",
          Value = param ?? string.Empty,
        }
      ).ToArray();

      ci.ScrubAllData = conn.ScrubAllData;
      return ci;
    }

    public static int GetConnectorServiceTimeout() => CommonMethods.GetConnectorServiceTimeout();

    public static int GetConnectorServiceJobsTimeout() => CommonMethods.GetConnectorServiceJobsTimeout();

    /// <summary>
    /// A SOAP client of type T for the connector at the connection's service path. Basic
    /// authentication from the additional fields is used when enabled, else the process account.
    /// </summary>
    public static T GetConnection<T, TConn>(TConn connectionItem, ServiceAdditionalConnectionFields additionalFields, int timeout)
      where T : SoapHttpClientProtocol
    {
      // The service path comes from either connection record kind; any other type gives a null
      // url.
      string url = (connectionItem as WsConnectionItem)?.ServicePath ?? (connectionItem as WsDatasetConnectionItem)?.ServicePath;
      // Credentials are built only when fields exist and basic authentication is enabled, and they
      // use DecryptedPass, so callers must fill it; BasicAuthPass is not read here.
      NetworkCredential credentials = additionalFields != null && additionalFields.EnableBasicAuthentication
        ? new NetworkCredential(additionalFields.BasicAuthUser, additionalFields.DecryptedPass)
        : null;
      return GetConnection<T>(url, credentials, credentials != null ? AuthenticationMode.AlternateCredentials : AuthenticationMode.ServiceAccount, timeout);
    }

    /// <summary>
    /// A SOAP client of type T for the connector at url: alternate credentials are sent as given,
    /// the service account and impersonation use the default credentials, None sends none.
    /// </summary>
    public static T GetConnection<T>(string url, NetworkCredential credentials, AuthenticationMode authenticationMode, int timeout)
      where T : SoapHttpClientProtocol
    {
      // A proxy with a parameterless constructor is created that way, otherwise through the
      // constructor taking the url; Url is assigned afterwards in both cases.
      T client = typeof(T).GetConstructor(Type.EmptyTypes) != null
        ? (T)Activator.CreateInstance(typeof(T))
        : (T)Activator.CreateInstance(typeof(T), url);
      client.Url = url;
      client.Timeout = timeout;
      if (authenticationMode == AuthenticationMode.AlternateCredentials)
      {
        client.PreAuthenticate = true;
        client.Credentials = credentials;
      }
      else if (authenticationMode != AuthenticationMode.None)
      {
        // Reached by every mode other than AlternateCredentials and None.
        client.UseDefaultCredentials = true;
      }
      return client;
    }

    /// <summary>
    /// Parse the Choice parameter string into a dictionary
    /// </summary>
    public static List<KeyValuePair<string, string>> ParseChoiceString(string choices)
    {
      var ret = new List<KeyValuePair<string, string>>();
      if (choices == null) return ret;
      // Input is name=value pairs joined by &; segments without = are skipped, and text after a
      // second = is dropped ("a=b=c" yields b).
      string[] choice_arr = choices.Split("&".ToCharArray());
      foreach (string v in choice_arr)
      {
        if (!v.Contains("=")) continue;
        string value = HttpUtility.UrlDecode(v.Split("=".ToCharArray())[1]);
        string key = HttpUtility.UrlDecode(v.Split("=".ToCharArray())[0]);
        // Each entry stores the decoded value as Key and the decoded name as Value, e.g. "x=Yes"
        // adds (Yes, x).
        if (value != null) ret.Add(new KeyValuePair<string, string>(value, key));
      }
      return ret;
    }
  }
}

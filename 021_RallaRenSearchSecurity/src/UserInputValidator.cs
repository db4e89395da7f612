/*
 * Checks host names, LDAP protocol names and LDAP attribute names entered by users, and throws
 * ApplicationException with a readable message on bad input. A host check first strips and
 * range-checks a trailing port through ValidateAndRemovePortFromHost, then lets Uri.CheckHostName
 * judge what is left.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RallaRen.Search.Security
{
    public static class UserInputValidator
    {
        public static void ValidateHostName(string hostName)
        {
            var withoutPort = ValidateAndRemovePortFromHost(hostName);
            UriHostNameType hostNamePattern = Uri.CheckHostName(withoutPort);
            // "dc01.corp:636" becomes "dc01.corp", which CheckHostName reports as Dns. Anything it
            // reports as Unknown, such as an empty string, is rejected, and the message shows the
            // input with its port.
            if (hostNamePattern == UriHostNameType.Unknown)
                throw new ApplicationException("Host name '" + hostName + "' is invalid.");
        }

        public static void ValidateProtocol(string protocol)
        {
            var protocols = new List<string>() { "LDAP", "LDAPS", "GC" };
            // The match ignores case, so "ldaps" passes; a null protocol matches none and is
            // rejected.
            if (protocols.Any(x => string.Compare(x, protocol, ignoreCase: true) == 0) == false)
                throw new ApplicationException("Protocol '" + protocol + "' is invalid. Valid protocols: " + string.Join(",", protocols));
        }

        public static void ValidateLdapAttributeName(string attirbuteName)
        {
            string ldapAttributeNameRegex = "^[a-zA-Z0-9-]+$";
            // Needs at least one character, and every character must be an ASCII letter, digit or
            // dash. For example, "sAMAccountName" passes and "mail;binary" fails.
            if (Regex.IsMatch(attirbuteName, ldapAttributeNameRegex) == false)
                throw new ApplicationException("LDAP attribute name '" + attirbuteName + "' is invalid. It may contain alphanumeric caharacters and dash ('-') only.");
        }
        public static string ValidateAndRemovePortFromHost(string host)
        {
            string portPattern = ":[0-9]+$";
            string hostWithoutPort = host;

            // A port counts only after at least one non-colon character, so ":389" alone is
            // returned unchanged.
            bool containsPort = Regex.IsMatch(hostWithoutPort, "[^\\:]+" + portPattern);
            if (containsPort)
            {
                string portStr = Regex.Match(hostWithoutPort, portPattern).Value.TrimStart(':');

                if (portStr != null)
                {
                    // A leading zero is refused before parsing, so "host:0389" and "host:0" both
                    // throw.
                    if (portStr[0].ToString() == "0")
                        throw new ApplicationException("Port number " + portStr + " can not start with a 0");

                    // Digit strings too long for int fail TryParse and get the integer message,
                    // for example "host:99999999999".
                    if (int.TryParse(portStr, out int port))
                    {
                        if (Enumerable.Range(0, 65535).Contains(port) == false)
                            throw new ApplicationException("Specified port number: '" + portStr + "' is invalid.");
                    }
                    else
                    {
                        throw new ApplicationException("Port number " + portStr + " should be an integer");

                    }

                    hostWithoutPort = Regex.Replace(hostWithoutPort, portPattern, string.Empty);
                }
            }

            return hostWithoutPort;
        }
    }
}

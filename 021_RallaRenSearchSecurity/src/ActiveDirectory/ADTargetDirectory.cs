using Microsoft.Security.Application;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using RallaRen.Search.Security.Interfaces;
using Encoder = Microsoft.Security.Application.Encoder;

namespace RallaRen.Search.Security.ActiveDirectory
{
    /// <summary>
    /// Active directory target directory.
    /// </summary>
    public class ADTargetDirectory : ITargetDirectoryReader
    {
        #region Constructors

        /// <summary>
        /// Host name only; every query path is built as protocol + "://" + server + "/" + base, so
        /// a protocol prefix here would double it.
        /// </summary>
        private readonly string server;
        private readonly string root;
        private readonly string rootDomain;
        private readonly bool integratedAuthentication;
        private readonly string userName;
        private readonly string password;
        private readonly string protocol;
        /// <summary>
        /// Built from well-known SIDs rather than looked up, so these groups exist even when the
        /// directory cannot be reached.
        /// </summary>
        private readonly ADGroup everyoneGroup = new ADGroup(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null).Value, @"NT AUTHORITY\Everyone", null, false);
        private readonly ADGroup authenticatedUsersGroup = new ADGroup(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null).Value, @"NT AUTHORITY\Authenticated Users", null, false);

        /// <summary>
        /// Filled once, lazily, by GetTrustedDomains under a lock on this list; the first entry is
        /// the root domain itself.
        /// </summary>
        private List<KeyValuePair<string, System.Security.Principal.SecurityIdentifier>> trustedDomains = new List<KeyValuePair<string, System.Security.Principal.SecurityIdentifier>>();
        /// <summary>
        /// Caches misses as null too, so an unknown NetBIOS name is queried only once for the life
        /// of this instance.
        /// </summary>
        private Dictionary<string, string> domainsByNetbiosName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(ADTargetDirectory));

        /// <summary>
        /// Creates a new active directory target directory.
        /// </summary>
        /// <param name="server">The host name of your domain controller (exclude protocol and leading //).</param>
        /// <param name="rootDomain">The domain of the root in the active directory ldap tree</param>
        /// <param name="globalCatalog">If true, the global catalog server should be used instead of the regular domain controller.</param>
        /// <param name="integratedAuthentication">If true, you should leave user name and password empty.</param>
        /// <param name="userName">Account's user name.</param>
        /// <param name="password">Account's password.</param>
        public ADTargetDirectory(string server, string rootDomain, bool globalCatalog, bool integratedAuthentication, string userName, string password)
        {
            if (string.IsNullOrEmpty(server))
                throw new ApplicationException("Active Directory server must be set, it can't be empty.");

            if (!integratedAuthentication && (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password)))
                throw new ApplicationException("If user account is specified, then user name and password can't be empty.");

            if (string.IsNullOrEmpty(rootDomain))
                throw new ApplicationException("Root domain must be set, it can't be empty.");

            this.server = server;
            this.rootDomain = rootDomain;
            // Example: "corp.example.com" becomes "DC=corp,DC=example,DC=com", the default search
            // base when a lookup has no domain of its own.
            this.root = Converter.DistinguishedNameFromDomain(rootDomain);
            this.integratedAuthentication = integratedAuthentication;
            this.userName = userName;
            this.password = password;
            // "GC" queries the global catalog, which spans the forest but holds only a partial
            // attribute set; "LDAP" queries a single domain.
            this.protocol = globalCatalog ? "GC" : "LDAP";
        }

        #endregion

        #region ITargetDirectoryReader Members

        /// <summary>
        /// Gets the default user mapping script
        /// </summary> 
        public string DefaultUserMappingScript
        {
            get
            {
                return "Dim targetDirectoryId as String = HOST.GetTargetDirectoryId()\r\nif (String.IsNullOrEmpty(targetDirectoryId)) then\r\n\tReturn TargetDirectory.GetUserByDisplayIdentifier(HOST.GetSystemName())\r\nelse\r\n\tReturn TargetDirectory.GetUserByDisplayIdentifier(targetDirectoryId)\r\nend if";
            }
        }

        /// <summary>
        /// Gets the default group mapping script
        /// </summary>
        public string DefaultGroupMappingScript
        {
            get
            {
                return "Dim targetDirectoryId as String = HOST.GetTargetDirectoryId()\r\nif (String.IsNullOrEmpty(targetDirectoryId)) then\r\n\tReturn TargetDirectory.GetGroupByDisplayIdentifier(HOST.GetSystemName())\r\nelse\r\n\tReturn TargetDirectory.GetGroupByDisplayIdentifier(targetDirectoryId)\r\nend if";
            }
        }

        /// <summary>
        /// Gets a user with the specified internal identifier.
        /// </summary>
        /// <param name="internalIdentifier">The user's internal identifier.</param>
        /// <returns>The user or null if the user does not exist.</returns>
        public IUser GetUserByInternalIdentifier(string internalIdentifier)
        {
            return this.GetUserBySID(internalIdentifier);
        }

        public IUser GetUserByInternalIdentifier(DorbeRex.Search.DataAccess.UserMappingItem userMappingItem)
        {
            return GetUserByInternalIdentifier(userMappingItem.AdSid);
        }

        /// <summary>
        /// Gets a user with the specified display identifier.
        /// </summary>
        /// <param name="displayIdentifier">The user's display identifier.</param>
        /// <returns>The user or null if the user does not exist.</returns>
        public IUser GetUserByDisplayIdentifier(string displayIdentifier)
        {
            return this.GetUserByName(displayIdentifier);
        }

        /// <summary>
        /// Gets a user with the specified attribute name and value.
        /// </summary>
        /// <param name="attributeName">The attribute name.</param>
        /// <param name="attributeValue">The attribute value.</param>
        /// <returns>The user or null if the user does not exist.</returns>
        public IUser GetUserByAttribute(string attributeName, string attributeValue)
        {
            // The value is filter-encoded but the attribute name is not; RunLdapQuery validates
            // only the names it loads, never names inside the filter.
            string encodedAttributeValue = Encoder.LdapFilterEncode(attributeValue);
            // A null base falls back to the root domain, so users in trusted domains are not found
            // this way.
            return this.GetUserByLdap(null, attributeName + "=" + encodedAttributeValue);
        }

        /// <summary>
        /// Gets a group with the specified internal identifier.
        /// </summary>
        /// <param name="internalIdentifier">The group's internal identifier.</param>
        /// <returns>The group or null if the group does not exist.</returns>
        public IGroup GetGroupByInternalIdentifier(string internalIdentifier)
        {
            return this.GetGroupBySID(internalIdentifier);
        }

        public IGroup GetGroupByInternalIdentifier(DorbeRex.Search.DataAccess.GroupMappingItem groupMappingItem)
        {
            return GetGroupByInternalIdentifier(groupMappingItem.ADSid);
        }

        /// <summary>
        /// Gets a group with the specified display identifier.
        /// </summary>
        /// <param name="displayIdentifier">The group's display identifier.</param>
        /// <returns>The group or null if the group does not exist.</returns>
        public IGroup GetGroupByDisplayIdentifier(string displayIdentifier)
        {
            // Both names are compared without case and answered from the built-in groups, because
            // they have no directory object to search for.
            if (string.Compare(displayIdentifier, this.EveryoneGroup.DisplayIdentifier, true) == 0)
                return this.EveryoneGroup;
            else if (string.Compare(displayIdentifier, this.AuthenticatedUsersGroup.DisplayIdentifier, true) == 0)
                return this.AuthenticatedUsersGroup;
            else
                return this.GetGroupByName(displayIdentifier);
        }

        /// <summary>
        /// Gets all group memberships for the given user identifier (Username, SID...)
       /// </summary>
        /// <param name="identifier">The identifier of user or group. Maybe user-name, sid,...</param>
        /// <returns>The groups.</returns>
        public IEnumerable<IGroup> GetUserGroupMemberships(string identifier)
        {
            ConcurrentBag<IGroup> results = new ConcurrentBag<IGroup>();

            string ldapBase, accountName;

            // Throws for names with more than one "@" or "\"; a bare name is searched in the root
            // domain.
            Converter.NameToDistinguishedNameAndAccountName(this, identifier, out ldapBase, out accountName);

            string encodedAccountName = Encoder.LdapFilterEncode(accountName);

            // The identifier's UTF-8 text is hex-escaped as if it were a binary SID, so this
            // branch can only match when that text equals the stored objectSid bytes; name lookups
            // rely on the samAccountName branch.
            string encodedBinarySid = Converter.BinaryEncode(identifier);

            UserInputValidator.ValidateProtocol(this.protocol);
            UserInputValidator.ValidateHostName(this.server);

            DirectoryEntry searchRoot = CreateDirectoryEntry(this.protocol + "://" + this.server + "/" + ldapBase);
            DirectorySearcher direcortySearcher = new DirectorySearcher();

            direcortySearcher.SearchRoot = searchRoot;
            direcortySearcher.Filter = "(|(samAccountName=" + encodedAccountName + ")(objectSid=" + encodedBinarySid + "))";
            direcortySearcher.PropertiesToLoad.Add("displayName");

            SearchResult searchResult = direcortySearcher.FindOne();

            if (searchResult != null)
            {
                DirectoryEntry entry = searchResult.GetDirectoryEntry();

                // tokenGroups is computed by the server and must be requested explicitly through
                // RefreshCache; it holds the transitive memberships, including nested groups.
                entry.RefreshCache(new string[] { "tokenGroups" });
                PropertyValueCollection pvc = entry.Properties["tokenGroups"];

                // An empty tokenGroups is treated as an error rather than as no memberships.
                if (pvc == null || pvc.Count == 0)
                    throw new ApplicationException("Cannot retrieve membership for " + identifier);

                var pvcs = new object[pvc.Count];
                pvc.CopyTo(pvcs, 0);

                // Each SID may trigger its own LDAP lookup, so they are resolved in parallel;
                // results is a ConcurrentBag because several threads add to it, and its order is
                // not defined.
                Parallel.ForEach(pvcs, (parentGroup) =>
                {
                    System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier((byte[])parentGroup, 0);
                    if (sid != null)
                    {
                        try
                        {
                            // With debug logging on, every SID is resolved to a full group so
                            // unresolvable ones are logged and dropped; otherwise only the SID is
                            // returned, with no name and no directory lookup.
                            if (_logger.IsDebugEnabled)
                            {
                                var group = this.GetGroupByInternalIdentifier(sid?.Value);

                                if (group != null)
                                    results.Add(group);
                                else
                                    _logger.Warn(string.Format("[GetGroupMemberships] Unable to resolve group with SID {0}", sid));
                            }
                            else
                                results.Add(new ADGroup(sid.Value, null, null, false));
                        }
                        catch (Exception exc)
                        {
                            // One bad SID is logged and skipped so the remaining memberships are
                            // still returned.
                            _logger.Warn(string.Format("[GetGroupMemberships] Unable to resolve group with SID {0} ({1})", sid, exc));
                        }
                    }
                });

                // Everyone and Authenticated Users never appear in tokenGroups, so they are added
                // to every result.
                return results.Append(this.EveryoneGroup).Append(this.AuthenticatedUsersGroup);
            }
            else
            {
                throw new ApplicationException("User or group " + identifier + " was not found in Active Directory");
            }
        }

        /// <summary>
        /// Gets all group memberships for the given user or group identifier
        /// </summary>
        /// <param name="identity">The identity of user or group.</param>
        /// <returns>The groups.</returns>
        public IEnumerable<IGroup> GetGroupMemberships(IIdentity identity)
        {
            return GetUserGroupMemberships(identity.DisplayIdentifier);
        }

        /// <summary>
        /// Gets all group members.
        /// </summary>
        /// <param name="group">The identity.</param>
        /// <returns>The groups.</returns>
        public IEnumerable<IIdentity> GetGroupMembers(IGroup group)
        {
            string ldapBase, accountName;
            ConcurrentBag<IIdentity> results = new ConcurrentBag<IIdentity>();

            Converter.NameToDistinguishedNameAndAccountName(this, group.DisplayIdentifier, out ldapBase, out accountName);

            string encodedAccountName = Encoder.LdapFilterEncode(accountName);

            // Only the directly stored member attribute is read, so nested members are not
            // expanded here; large groups may return only part of the member list.
            var memberList = RunLdapQuery(ldapBase, "sAMAccountName=" + encodedAccountName, "member")?.FirstOrDefault();

            // A null from RunLdapQuery (query failure) and an empty result are both reported as
            // "not found".
            if (memberList == null)
                throw new ApplicationException("Group " + group.DisplayIdentifier + " was not found in Active Directory");

            if (memberList.ContainsKey("member") && memberList["member"] != null)
            {
                Parallel.ForEach(memberList["member"], (member) =>
                {
                    string encodedMember = Encoder.LdapFilterEncode(Convert.ToString(member));
                    // Members are searched under the group's own domain base, so members from
                    // other domains resolve to null; null entries can therefore appear in the
                    // results.
                    results.Add(GetIdentityByLdap(ldapBase, "distinguishedName=" + encodedMember));
                });
            }

            return results;
        }

        /// <summary>
        /// Gets the everyone group.
        /// </summary>
        /// <remarks>
        /// We assume everyone group exists in active directory.
        /// </remarks>
        public IGroup EveryoneGroup
        {
            get
            {
                return this.everyoneGroup;
            }
        }

        /// <summary>
        /// Gets the authenticated users group.
        /// </summary>
        /// <remarks>
        /// We assume Authenticated Users group exists in active directory.
        /// </remarks>
        public IGroup AuthenticatedUsersGroup
        {
            get
            {
                return this.authenticatedUsersGroup;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Gets a user with the specified SID.
        /// </summary>
        /// <param name="sid">The SID.</param>
        /// <returns>The user or null if the user does not exist.</returns>
        private ADUser GetUserBySID(string sid)
        {
            // A null base, for a SID outside all known domains, falls back to the root domain.
            return GetUserByLdap(GetDNFromSid(sid), "objectSid=" + Converter.BinaryEncode(sid));
        }

        /// <summary>
        /// Gets a user with the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The user or null if the user does not exist.</returns>
        public ADUser GetUserByName(string name)
        {
            string ldapBase, accountName;

            Converter.NameToDistinguishedNameAndAccountName(this, name, out ldapBase, out accountName);

            string encodedAccountName = Encoder.LdapFilterEncode(accountName);

            return GetUserByLdap(ldapBase, "sAMAccountName=" + encodedAccountName);
        }

        /// <summary>
        /// Gets a user with the specified email address.
        /// </summary>
        /// <param name="emailAddress">The email address.</param>
        /// <returns>The user or null if the user does not exist.</returns>
        public ADUser GetUserByEmailAddress(string emailAddress)
        {
            string encodedEmailAddress = Encoder.LdapFilterEncode(emailAddress);
            return GetUserByLdap(null, "mail=" + encodedEmailAddress);
        }

        /// <summary>
        /// Gets a group with the specified SID.
        /// </summary>
        /// <param name="sid">The SID.</param>
        /// <returns>The group or null if the group does not exist.</returns>
        private ADGroup GetGroupBySID(string sid)
        {
            // Microsoft Local Groups: Everyone
            System.Security.Principal.SecurityIdentifier everyone = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);

            // The Everyone SID has no directory object, so it is answered locally; ToUpper makes a
            // lower-case "s-1-..." match too.
            if (sid.ToUpper() == everyone.Value)
                return new ADGroup(everyone.Value, "Everyone", null, false);
            else
                return this.GetGroupByLdap(GetDNFromSid(sid), "objectSid=" + Converter.BinaryEncode(sid));
        }

        /// <summary>
        /// Gets a group with the specified name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The group or null if the group does not exist.</returns>
        public ADGroup GetGroupByName(string name)
        {
            string encodedName = Encoder.LdapFilterEncode(name);

            // Matches on the name attribute, not sAMAccountName, and searches only the root
            // domain; the first of several matches wins.
            return this.GetGroupByLdap(null, "name=" + encodedName);
        }

        /// <summary>
        /// Gets a group with the specified distinguished name.
        /// </summary>
        /// <param name="distinguishedName">The distinguished name.</param>
        /// <returns>The group or null if the group does not exist.</returns>
        public ADGroup GetGroupByDistinguishedName(string distinguishedName)
        {
            // Limits the search to the domain holding the object, e.g. "CN=G,OU=X,DC=a,DC=b" gives
            // base "DC=a,DC=b".
            string domain = Converter.DomainPartOfDistinguishedName(distinguishedName);
            string encodedDistinguishedName = Encoder.LdapFilterEncode(distinguishedName);

            return this.GetGroupByLdap(domain, "distinguishedName=" + encodedDistinguishedName);
        }

        /// <summary>
        /// Gets a group with the specified attribute name and value.
        /// </summary>
        /// <param name="attribute">The attribute name.</param>
        /// <param name="value">The attribute value.</param>
        /// <returns>The group or null if the group does not exist.</returns>
        public ADGroup GetGroupByAttribute(string attribute, string value)
        {
            string encodedValue = Encoder.LdapFilterEncode(value);

            return GetGroupByLdap(null, attribute + "=" + encodedValue);
        }

        /// <summary>
        /// Gets trusted domains. Key is domain path, Value is domain sid.
        /// </summary>
        private List<KeyValuePair<string, System.Security.Principal.SecurityIdentifier>> GetTrustedDomains()
        {
            // Double-checked: the unlocked Count test skips the filling once the list is filled.
            // Callers get a copy taken under the lock, never the shared list itself.
            if (this.trustedDomains.Count == 0)
            {
                lock (this.trustedDomains)
                {
                    if (this.trustedDomains.Count == 0)
                    {
                        string ldapBase = Converter.DistinguishedNameFromDomain(this.rootDomain);

                        var result = RunLdapQuery(ldapBase, "distinguishedName=" + Encoder.LdapFilterEncode(ldapBase), "objectSid");
                        // The root domain is added first so its SID is checked before any trust.
                        // If result is empty rather than null, the [0] indexing throws.
                        if (result != null)
                            this.trustedDomains.Add(new KeyValuePair<string, System.Security.Principal.SecurityIdentifier>(ldapBase, new System.Security.Principal.SecurityIdentifier((byte[])result[0]["objectSid"][0], 0)));

                        result = RunLdapQuery("CN=System," + ldapBase, "objectClass=trustedDomain", "trustpartner", "securityidentifier");
                        // When the trust query fails, only the root domain is kept, and the trust
                        // query runs again on the next call.
                        if (result == null) return trustedDomains.ToList();

                        foreach (Dictionary<string, List<object>> domain in result)
                        {
                            if (!(domain.ContainsKey("trustpartner") && domain["trustpartner"] != null && domain["trustpartner"].Any()) || domain["trustpartner"][0] == null)
                            {
                                _logger.Warn("Found an invalid trusted domain. Cannot read the trustpartner attribute. Domain will be skipped.");
                                continue;
                            }

                            if (!(domain.ContainsKey("securityidentifier") && domain["securityidentifier"] != null && domain["securityidentifier"].Any()) || domain["securityidentifier"][0] == null)
                            {
                                _logger.Warn("Found an invalid trusted domain. Cannot read the securityidentifier attribute. Domain will be skipped.");
                                continue;
                            }

                            string partner = domain["trustpartner"][0].ToString();
                            var sid = (byte[])domain["securityidentifier"][0];

                            // trustpartner holds a DNS name such as "a.b", which is stored here as
                            // "DC=a,DC=b".
                            this.trustedDomains.Add(new KeyValuePair<string, System.Security.Principal.SecurityIdentifier>(Converter.DistinguishedNameFromDomain(partner), new System.Security.Principal.SecurityIdentifier(sid, 0)));
                        }
                    }
                }
            }

            lock (this.trustedDomains)
            {
                return this.trustedDomains.ToList();
            }
        }

        /// <summary>
        /// Gets distinguished name from SID
        /// </summary>
        /// <param name="sid">The SID.</param>
        /// <returns></returns>
        public string GetDNFromSid(string sid)
        {
            // Throws for text that is not SID syntax. Returns null when no known domain matches.
            System.Security.Principal.SecurityIdentifier sidObj = new System.Security.Principal.SecurityIdentifier(sid);
            string dn = null;

            foreach (var keyValuePair in GetTrustedDomains())
            {
                // Compares only the domain part of the SID, so any account SID maps to the base of
                // its domain.
                if (sidObj.IsEqualDomainSid(keyValuePair.Value))
                {
                    dn = keyValuePair.Key;
                    break;
                }
            }

            return dn;
        }

        /// <summary>
        /// Creates the directory entry.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        private DirectoryEntry CreateDirectoryEntry(string path)
        {
            DirectoryEntry entry = new DirectoryEntry(path);

            // With integrated authentication the process's own credentials are used.
            if (!this.integratedAuthentication)
            {
                entry.Username = this.userName;
                entry.Password = this.password;
            }

            return entry;
        }

        private ADUser GetUserByLdap(string dn, string filter)
        {
            Dictionary<string, List<object>> user = RunLdapQuery(dn ?? this.root, "(&(objectClass=person)(objectClass=user)(" + filter + "))", new string[] { "objectSid"
                                                                                                                                                          , "sAMAccountName"
                                                                                                                                                          , "distinguishedName"
                                                                                                                                                          , "userAccountControl" })?.FirstOrDefault();
            return CreateUser(user);
        }

        private ADGroup GetGroupByLdap(string dn, string filter)
        {
            // The bitwise-AND matching rule tests the top bit of groupType (2147483648 =
            // 0x80000000), which marks security groups, so distribution groups never match.
            Dictionary<string, List<object>> group = RunLdapQuery(dn ?? this.root, "(&(groupType:1.2.840.113556.1.4.803:=2147483648)(" + filter + "))", new string[] { "objectSid"
                                                                                                                                                                ,"name"
                                                                                                                                                                ,"distinguishedName"
                                                                                                                                                                ,"userAccountControl" })?.FirstOrDefault();

            return CreateGroup(group);
        }

        private ADIdentity GetIdentityByLdap(string dn, string filter)
        {
            Dictionary<string, List<object>> item = RunLdapQuery(dn ?? this.root, filter, new string[] { "objectSid"
                                                                                                         ,"sAMAccountName"
                                                                                                         ,"name"
                                                                                                         ,"distinguishedName"
                                                                                                         ,"objectClass"
                                                                                                         ,"userAccountControl" })?.FirstOrDefault();

            if (item == null)
            {
                return null;
            }

            // Computer objects also carry class "user" and are therefore returned as users.
            if (item["objectClass"].Select(value => value.ToString()).Contains("user", StringComparer.InvariantCultureIgnoreCase))
                return CreateUser(item);
            else
                return CreateGroup(item);
        }

        private ADUser CreateUser(Dictionary<string, List<object>> ldapResult)
        {
            // Display identifier is "dns.domain\sAMAccountName", e.g. "corp.example.com\jdoe", not
            // the NetBIOS form.
            return ldapResult == null ? null : new ADUser(Converter.SIDToString((byte[])ldapResult["objectSid"][0])
                                                                 , Converter.DomainFromDistinguishedName((string)ldapResult["distinguishedName"][0]) + "\\" + (string)ldapResult["sAMAccountName"][0]
                                                                 , (string)ldapResult["distinguishedName"][0]
                                                                 , ldapResult.ContainsKey("userAccountControl") ? CheckDisabledFlag((int)ldapResult["userAccountControl"][0]) : false);
        }

        private ADGroup CreateGroup(Dictionary<string, List<object>> ldapResult)
        {
            // Groups use the name attribute, not sAMAccountName, after the domain prefix.
            return ldapResult == null ? null : new ADGroup(Converter.SIDToString((byte[])ldapResult["objectSid"][0])
                                                                   , Converter.DomainFromDistinguishedName((string)ldapResult["distinguishedName"][0]) + "\\" + (string)ldapResult["name"][0]
                                                                   , (string)ldapResult["distinguishedName"][0]
                                                                   , ldapResult.ContainsKey("userAccountControl") ? CheckDisabledFlag((int)ldapResult["userAccountControl"][0]) : false);
        }

        private List<Dictionary<string, List<object>>> RunLdapQuery(string dn, string filter, params string[] attributes)
        {
            try
            {
                UserInputValidator.ValidateProtocol(this.protocol);
                UserInputValidator.ValidateHostName(this.server);

                using (DirectoryEntry entry = CreateDirectoryEntry(this.protocol + "://" + this.server + "/" + dn))
                {
                    if (attributes != null)
                    {
                        // Throws on an invalid attribute name before any search runs.
                        attributes.ToList().ForEach(arg => UserInputValidator.ValidateLdapAttributeName(arg));
                    }

                    using (DirectorySearcher searcher = new DirectorySearcher(entry, filter, attributes))
                    {
                        using (SearchResultCollection searchResults = searcher.FindAll())
                        {
                            List<Dictionary<string, List<object>>> results = new List<Dictionary<string, List<object>>>();

                            foreach (SearchResult sr in searchResults)
                            {
                                // Case-insensitive keys, because the directory may return
                                // attribute names in different casing from the names that were
                                // requested.
                                Dictionary<string, List<object>> result = new Dictionary<string, List<object>>(StringComparer.InvariantCultureIgnoreCase);

                                foreach (System.Collections.DictionaryEntry de in sr.Properties)
                                    result[de.Key.ToString()] = ConvertAttributeValueToStrings((ResultPropertyValueCollection)de.Value);

                                results.Add(result);
                            }

                            return results;
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException exc)
            {
                // This HRESULT is rethrown with a hint about the root domain; every other COM
                // error is logged and turned into a null result.
                if (exc.ErrorCode == -2147016661) throw new ApplicationException(exc.Message + " Please verify the configured root domain.", exc);

                _logger.Error("RunLdapQuery failed. Original exception: ", exc);
            }

            return null;
        }

        private List<object> ConvertAttributeValueToStrings(ResultPropertyValueCollection val)
        {
            List<object> values = new List<object>();

            for (int i = 0; i < val.Count; i++)
                values.Add(val[i]);

            return values;
        }

        private bool CheckDisabledFlag(int userAccountControl)
        {
            // 0x0002 is the ACCOUNTDISABLE bit of userAccountControl.
            return (userAccountControl & 0x0002) > 0;
        }

        /// <summary>
        /// Gets domain FQDN from domain NetBIOS name. This requires readonly domain admin access (Read access to Partitions container in Configuration naming context) !
        /// </summary>
        /// <param name="netbiosName">The netbios name.</param>
        /// <returns>null if not found</returns>
        public string GetDomainFromNetbiosName(string netbiosName)
        {
            string fqdnDomainName = null;
            if (!this.domainsByNetbiosName.TryGetValue(netbiosName, out fqdnDomainName))
            {
                lock (this.domainsByNetbiosName)
                {
                    if (!this.domainsByNetbiosName.TryGetValue(netbiosName, out fqdnDomainName))
                    {
                        // Reads the forest's configuration naming context from RootDSE, e.g.
                        // "CN=Configuration,DC=corp,DC=com" gives
                        // "CN=Partitions,CN=Configuration,DC=corp,DC=com".
                        string ldapBase;
                        UserInputValidator.ValidateProtocol(this.protocol);
                        UserInputValidator.ValidateHostName(this.server);
                        using (DirectoryEntry rootDse = CreateDirectoryEntry(this.protocol + "://" + this.server + "/RootDSE"))
                        {
                            ldapBase = "CN=Partitions," + Convert.ToString(rootDse.Properties["configurationNamingContext"].Value);
                        }

                        var result = RunLdapQuery(ldapBase, "(&(objectClass=crossRef)(nETBIOSName=" + Encoder.LdapFilterEncode(netbiosName) + "))", "nCName")?.FirstOrDefault();

                        fqdnDomainName = result == null ? null : Converter.DomainFromDistinguishedName((string)result["nCName"].FirstOrDefault());

                        // A null result is cached as well, and a NetBIOS name is never looked up
                        // again after it has failed.
                        this.domainsByNetbiosName[netbiosName] = fqdnDomainName;
                    }
                }
            }

            return fqdnDomainName;
        }

        /// <summary>
        /// Dummy implementation for ITargetDirectoryReader interface
        /// </summary>
        public void GetUsersAndUpdateCache()
        {
        }

        /// <summary>
        /// Dummy implementation for ITargetDirectoryReader interface
        /// </summary>
        public void GetGroupsAndUpdateCache()
        {
        }

        /// <summary>
        /// Implementation in ITargetDirectoryReader interface
        /// 
        /// </summary>
        public string GetUserDisplayName(string identifier)
        {
            // do not perform LDAP lookup if input appears to already be in the form of a display name
            if (identifier.Contains("\\"))
                return identifier;
            else
                return GetUserByInternalIdentifier(identifier)?.DisplayIdentifier;
        }

        public TargetDirectoryValidationStatusInfo ValidateConfiguration()
        {
            return new TargetDirectoryValidationStatusInfo();
        }

        #endregion

        #region Dummy Members
        /// <summary>
        /// Dummy implementation for ITargetDirectoryReader interface
        /// </summary>
        public void CacheKeepAlive()
        {
        }

        /// <summary>
        /// Dummy implementation for ITargetDirectoryReader interface
        /// </summary>
        public bool GroupCacheLoaded()
        {
            return true;
        }

        /// <summary>
        /// Dummy implementation for ITargetDirectoryReader interface
        /// </summary>
        public bool UserCacheLoaded()
        {
            return true;
        }

        public IUser GetUserBySid(string sid)
        {
            return this.GetUserByInternalIdentifier(sid);
        }
        public IGroup GetGroupBySid(string sid)
        {
            return this.GetGroupByInternalIdentifier(sid);
        }
        #endregion

        /// <summary>
        /// False even though the membership lookup uses tokenGroups.
        /// </summary>
        public bool SupportsTransitiveUserGroupMemberships => false;

        #region Helpers

        /// <summary>
        /// Object, that transforms input data to different output representation.
        /// </summary>
        private static class Converter
        {
            /// <summary>
            /// Gets the distinguished name and account name from name. 
            /// If "user@domain" format is passed, the account name is mapped to left part and domain name is mapped to right part. 
            /// If "domain\user" format is passed, the netbios domain name is resolved into fqdn. This resolution is only possible if user has full domain admin rights on the domain
            /// </summary>
            /// <param name="targetDirectory">The target directory, that will be used to resolve netbios domain name.</param>
            /// <param name="name">The name of account. Fully qualified user@domain format or netbios domain\user format.</param>
            /// <param name="distinguishedName">The distinguished name.</param>
            /// <param name="accountName">The account name.</param>
            public static void NameToDistinguishedNameAndAccountName(ADTargetDirectory targetDirectory
                                                                   , string name
                                                                   , out string distinguishedName
                                                                   , out string accountName)
            {
                // Outputs are cleared first, so they are null if parsing throws.
                accountName = distinguishedName = null;

                string domainName = null;
                string errorMsg = "'" + name + "' is an invalid account name in Active Directory. Supported formats are 'netbios name\\user name' and 'user name@domain' (principal name)";

                if (name.Contains("@"))
                {
                    string[] parts = name.Split('@');

                    if (parts.Length != 2)
                        throw new ApplicationException(errorMsg);

                    accountName = parts[0];
                    domainName = parts[1];
                }
                else if (name.Contains("\\"))
                {
                    string[] parts = name.Split('\\');

                    if (parts.Length != 2)
                        throw new ApplicationException(errorMsg);

                    accountName = parts[1];

                    // A prefix containing a dot is taken as a DNS domain and is not resolved.
                    if (parts[0].Contains('.'))
                        domainName = parts[0];
                    else
                        domainName = targetDirectory.GetDomainFromNetbiosName(parts[0]);
                }
                else
                {
                    accountName = name;
                    // Names without a domain are resolved against the configured root domain.
                    domainName = targetDirectory.rootDomain;
                }

                StringBuilder sb = new StringBuilder();

                // Throws NullReferenceException when the NetBIOS lookup returned null.
                foreach (string part in domainName.Split('.'))
                {
                    if (sb.Length > 0)
                        sb.Append(",");

                    // Components are lower-cased here but not in DistinguishedNameFromDomain; DN
                    // comparison in the directory ignores case.
                    sb.Append("DC=" + Encoder.LdapDistinguishedNameEncode(part.ToLower()));
                }

                distinguishedName = sb.ToString();
            }

            /// <summary>
            /// Transforms byte array into SID
            /// </summary>
            /// <param name="sid">The sid.</param>
            /// <returns></returns>
            public static string SIDToString(byte[] sid)
            {
                System.Security.Principal.SecurityIdentifier sidObj = new System.Security.Principal.SecurityIdentifier(sid, 0);
                return sidObj.ToString();
            }

            /// <summary>
            /// Transforms string into binary encoded string representation (excample "Hello" -> "\48\65\6c\6c\6f")
            /// </summary>
            /// <param name="s">The string.</param>
            /// <returns></returns>
            public static string BinaryEncode(string s)
            {
                StringBuilder sb = new StringBuilder();

                foreach (byte b in Encoding.UTF8.GetBytes(s))
                    sb.AppendFormat("\\{0:x2}", b);

                return sb.ToString();
            }

            /// <summary>
            /// Gets the domain from a distinguished name.
            /// </summary>
            /// <param name="distinguishedName">The distinguished name.</param>
            /// <returns>A domain in the form a.b.c </returns>
            public static string DomainFromDistinguishedName(string distinguishedName)
            {
                StringBuilder domainName = new StringBuilder();

                foreach (string part in distinguishedName.Split(','))
                {
                    // Case-sensitive: "dc=" components are skipped.
                    if (part.StartsWith("DC="))
                    {
                        if (domainName.Length > 0)
                            domainName.Append(".");

                        domainName.Append(part.Substring(3));
                    }
                }

                return domainName.ToString();
            }

            /// <summary>
            /// Gets distinguished name from domain
            /// </summary>
            /// <param name="domain">The domain.</param>
            public static string DistinguishedNameFromDomain(string domain)
            {
                return string.Join(",", domain.Split('.').Select(s => "DC=" + Encoder.LdapDistinguishedNameEncode(s)));
            }

            /// <summary>
            /// Gets string of domain controls from distinguished name
            /// </summary>
            /// <param name="distinguishedName">The distinguished name.</param>
            public static string DomainPartOfDistinguishedName(string distinguishedName)
            {
                List<string> parts = new List<string>();

                foreach (string part in distinguishedName.Split(','))
                {
                    if (part.StartsWith("DC="))
                    {
                        // Filter-encodes a part that is used as a search base, not inside a
                        // filter.
                        parts.Add(Encoder.LdapFilterEncode(part));
                    }
                }

                return string.Join(",", parts);
            }
        }
        #endregion

        public bool SupportsNestedGroups()
        {
            return true;
        }
    }
}

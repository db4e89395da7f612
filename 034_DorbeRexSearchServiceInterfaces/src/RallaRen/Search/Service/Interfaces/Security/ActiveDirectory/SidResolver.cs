/*
 * Maps a Windows SID string to an account name, but only for SIDs issued by a domain of the
 * current forest or a domain it trusts outbound or both ways. The domain SIDs are gathered once
 * through Active Directory, stored in the default MemoryCache with a six-hour sliding expiration
 * and reused by later calls. A domain that cannot be reached is logged and skipped, so the set
 * holds only the domains that did resolve.
 */
using DorbeRex.Search.Logging;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Principal;

namespace RallaRen.Search.Service.Interfaces.Security.ActiveDirectory
{
    public static class SidResolver
    {
        /// <summary>
        /// Returns null for a null or empty SID or for a SID outside the known domains; otherwise
        /// it returns the account in "DOMAIN\name" form.
        /// </summary>
        public static string Resolve(string sid)
        {
            if (string.IsNullOrEmpty(sid))
            {
                return null;
            }

            // Dropping the last dash-separated part (the account's relative id) leaves the domain
            // SID, so "S-1-5-21-1-2-3-500" becomes "S-1-5-21-1-2-3"; a string with no dash makes
            // Substring throw.
            var domainSidStrSegments = sid.Substring(0, sid.LastIndexOf('-'));

            var domainSids = GetDomainSids();
            if (domainSids.Contains(domainSidStrSegments, StringComparer.InvariantCultureIgnoreCase))
            {
                return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).ToString();
            }

            return null;
        }

        /// <summary>
        /// Builds the set of domain SIDs on a cache miss and returns the cached set otherwise; the
        /// lock keeps concurrent misses from querying Active Directory at the same time.
        /// </summary>
        private static HashSet<string> GetDomainSids()
        {
            var domainSidsCacheKey = "DOMAIN_SIDS";
            var domainSids = MemoryCache.Default.Get(domainSidsCacheKey) as HashSet<string>;

            if (domainSids == null)
            {
                lock (domainSidsSync)
                {
                    if (domainSids == null)
                    {
                        domainSids = new HashSet<string>();
                        var domains = new List<string>();

                        using (var forest = Forest.GetCurrentForest())
                        {
                            foreach (Domain domain in forest.Domains)
                            {
                                domains.Add(domain.Name);
                            }

                            foreach (TrustRelationshipInformation trust in forest.GetAllTrustRelationships())
                            {
                                // Consider a one-way and two-way trust
                                if (trust.TrustDirection == TrustDirection.Outbound
                                    || trust.TrustDirection == TrustDirection.Bidirectional)
                                {
                                    domains.Add(trust.TargetName);
                                }
                            }
                        }

                        foreach(var domainName in domains)
                        {
                            // Each domain is looked up separately, so one that fails does not stop
                            // the others from being added.
                            logger.Info($"Resolving domain '{domainName}'");
                            try
                            {
                                using (var domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, domainName)))
                                {
                                    using (DirectoryEntry domainDirectoryEntry = domain.GetDirectoryEntry())
                                    {
                                        // The domain object's objectSid attribute holds the SID in
                                        // binary form, which is converted to its "S-1-..." string
                                        // form to match the prefixes compared in Resolve.
                                        var sid = new SecurityIdentifier((byte[])domainDirectoryEntry.Properties["objectSid"].Value, 0).ToString();
                                        if (!domainSids.Contains(sid))
                                        {
                                            domainSids.Add(sid);
                                        }
                                        logger.Info($"Domain '{domainName}' is resolved to SID '{sid}'");
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                logger.Error($"Unable to resolve domain '{domainName}'", e);
                            }
                        }

                        // Sliding expiration keeps the set for as long as it is read at least once
                        // every six hours; after that the next call queries the domains again.
                        MemoryCache.Default.Add(domainSidsCacheKey, domainSids, new CacheItemPolicy { SlidingExpiration = TimeSpan.FromHours(6) });
                    }
                }
            }

            return domainSids;
        }

        private static readonly ILogger logger = LogManager.GetLogger(typeof(SidResolver));
        private static readonly object domainSidsSync = new object();
    }
}

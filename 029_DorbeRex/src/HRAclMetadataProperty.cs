/*
 * Holds owner, grant and deny lists of security identities, each list starting empty; an identity
 * pairs ADID, Name and SID strings.
 */
using System.Collections.Generic;

public class HRAclMetadataProperty
{
    public List<SecurityIdentities> Owner = new List<SecurityIdentities>();
    public List<SecurityIdentities> Grant = new List<SecurityIdentities>();
    public List<SecurityIdentities> Deny = new List<SecurityIdentities>();
}

public class SecurityIdentities
{
    public string ADID { set; get; }
    public string Name { set; get; }
    public string SID { set; get; }
}

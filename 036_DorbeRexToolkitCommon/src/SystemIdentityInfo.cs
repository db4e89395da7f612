using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// A user or group as the crawl side handles it: the connector's identity (V4.SystemIdentityInfo)
/// plus its system id, security id, mapping row, access flags and the source's extra values, which
/// the user and group scripts read. It sits in the global namespace, so the connectors' own
/// SystemIdentityInfo stays the V4 contract type.
/// </summary>
public class SystemIdentityInfo : DorbeRex.Search.Service.Interfaces.V4.SystemIdentityInfo, ICloneable
{
    public SystemIdentityInfo()
    {
    }

    /// <summary>
    /// Takes over a connector's identity; its unique id is the system id and its extra columns
    /// become Values.
    /// </summary>
    public SystemIdentityInfo(DorbeRex.Search.Service.Interfaces.V4.SystemIdentityInfo identity)
    {
        UniqueId = identity.UniqueId;
        ID = identity.UniqueId;
        Name = identity.Name;
        ActiveDirectoryId = identity.ActiveDirectoryId;
        Active = identity.Active;
        Info = identity.Info;
        if (identity.Info != null)
            foreach (var pair in identity.Info)
                Values[Convert.ToString(pair.GetKey())] = pair.GetValue();
    }

    public string ID { get; set; }

    public string SID { get; set; }

    /// <summary>
    /// Id of the group mapping row this identity came from.
    /// </summary>
    public int ItemID { get; set; }

    public bool IsGroup { get; set; }

    public bool IsAllowed { get; set; } = true;

    public bool IsActive { get => Active; set => Active = value; }

    public bool IsGroupExpanded { get; set; }

    public int GroupCount { get; set; }

    public string ADDescription { get; set; }

    public string RemappedGroupName { get; set; }

    public Hashtable Values { get; set; } = new Hashtable();

    public object Clone()
    {
        var clone = (SystemIdentityInfo)MemberwiseClone();
        clone.Values = (Hashtable)Values?.Clone();
        return clone;
    }
}

/// <summary>
/// The identities of one access control list.
/// </summary>
public class SystemIdentityInfoCollection : List<SystemIdentityInfo>
{
    /// <summary>
    /// Adds every identity of another list.
    /// </summary>
    public void Add(IEnumerable<SystemIdentityInfo> identities)
    {
        AddRange(identities);
    }
}

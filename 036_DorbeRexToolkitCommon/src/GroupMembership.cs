/*
 * Models access rights as a DirectAccess flag plus a list of GroupMembership entries, each a list
 * of strings. Both classes are data contracts, so Memberships, DirectAccess and Membership are
 * serialized. The static helpers compare an allowed collection with a denied one, and any denial
 * outranks any allowance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace DorbeRex.Toolkit.Common
{
    [DataContract]
    public class GroupMembershipCollection
    {
        private List<GroupMembership> m_memberships;
        private bool m_directAccess;
        /// <summary>
        /// Stored by the second constructor but not marked [DataMember], so it is not serialized
        /// with the collection.
        /// </summary>
        private string m_userIdentifier = String.Empty;

        public GroupMembershipCollection()
        {
            this.m_directAccess = false;
            this.m_memberships = new List<GroupMembership>();
        }

        public GroupMembershipCollection(string userIdentifier)
        {
            this.m_directAccess = false;
            this.m_memberships = new List<GroupMembership>();
            this.m_userIdentifier = userIdentifier;
        }

        public void Add(GroupMembership membership)
        {
            this.m_memberships.Add(membership);
        }

        [DataMember]
        public List<GroupMembership> Memberships
        {
            get { return this.m_memberships; }
            set { this.m_memberships = value; }
        }

        [DataMember]
        public bool DirectAccess
        {
            get { return this.m_directAccess; }
            set { this.m_directAccess = value; }
        }

        /// <summary>
        /// True only when DirectAccess is false and no memberships exist, that is, when the
        /// collection grants or denies nothing.
        /// </summary>
        public bool HasNoSecurityInfo => !m_directAccess && m_memberships.Count == 0;

        public static bool HaveNoSecurityInfo(GroupMembershipCollection allowedMemberships, GroupMembershipCollection deniedMemberships)
        {
            return allowedMemberships.HasNoSecurityInfo && deniedMemberships.HasNoSecurityInfo;
        }

        /// <summary>
        /// Denial is checked first: a denied collection with the flag or even one membership
        /// returns false whatever is allowed. Otherwise any allowed flag or membership returns
        /// true, and two empty collections return false. Example: allowed DirectAccess true and
        /// denied holding one membership gives false.
        /// </summary>
        public static bool GetUserAccess(GroupMembershipCollection allowedMemberships, GroupMembershipCollection deniedMemberships)
        {
            // As documented in the security classes comments, the wildcard bit overrides anything in the membership list.
            if (deniedMemberships.DirectAccess || deniedMemberships.Memberships.Count > 0)
                return false;
            else if (allowedMemberships.DirectAccess || allowedMemberships.Memberships.Count > 0)
                return true;
            else
                return false;
        }
    }


    [DataContract]
    public class GroupMembership
    {
        private List<string> m_membership;

        public GroupMembership() { }

        public GroupMembership(List<string> membership)
        {
            // Copies the list, so later changes to the caller's list do not alter this membership.
            m_membership = new List<string>(membership);
        }

        [DataMember]
        public List<string> Membership
        {
            get { return m_membership; }
            set { m_membership = value; }
        }

        /// <summary>
        /// Example: entries A and B with separator "/" give "A/B". Membership must be set first,
        /// because the parameterless constructor leaves it null.
        /// </summary>
        public string ToString(string separator)
        {
            return string.Join(separator, m_membership.ToArray());
        }

        public override string ToString()
        {
            return ToString("->");
        }
    }
}

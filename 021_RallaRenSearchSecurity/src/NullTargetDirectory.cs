/*
 * Resolves any user identifier to an identity built from that same identifier and knows no groups,
 * so search security can run without a real directory. User lookups copy their input into both the
 * internal and display identifiers with Disabled false. Group lookups and membership queries
 * return null, the cache hooks do nothing and both cache checks report loaded. The default mapping
 * scripts pass the host's system id straight to GetUserByInternalIdentifier and map no groups.
 */
using System.Collections.Generic;
using RallaRen.Search.Security.Interfaces;
using DorbeRex.Search.DataAccess;
using RallaRen.Search.Security.NullDirectory;

namespace RallaRen.Search.Security
{
    public class NullTargetDirectory : ITargetDirectoryReader
    {
        public IGroup EveryoneGroup => throw new System.NotImplementedException();

        public IGroup AuthenticatedUsersGroup => throw new System.NotImplementedException();

        /// <summary>
        /// The verbatim string is a mapping script: its first line is a script comment, and its
        /// second line maps each item to the user whose identifiers equal the host system id.
        /// </summary>
        public string DefaultUserMappingScript => @"'null target directory will return an IUser where the InternalIdentifier and DisplayIdentifier are set to the string value received as parameter on GetUserByInternalIdentifier method
                                                     Return TargetDirectory.GetUserByInternalIdentifier(HOST.GetSystemId() )";

        /// <summary>
        /// Returning Nothing means the default group mapping yields no group for any item.
        /// </summary>
        public string DefaultGroupMappingScript => @"Return Nothing";

        public IGroup GetGroupByDisplayIdentifier(string displayIdentifier)
        {
            return null;
        }

        public IGroup GetGroupByInternalIdentifier(string internalIdentifier)
        {
            return null;
        }
        
        public IGroup GetGroupByInternalIdentifier(GroupMappingItem groupMappingItem)
        {
            return null;
        }

        /// <summary>
        /// Returns null, not an empty sequence, as do the two membership methods below, so callers
        /// must check for null before enumerating.
        /// </summary>
        public IEnumerable<IIdentity> GetGroupMembers(IGroup group)
        {
            return null;
        }

        public IEnumerable<IGroup> GetGroupMemberships(IIdentity identity)
        {
            return null;
        }

        public IEnumerable<IGroup> GetUserGroupMemberships(string identifier)
        {
            return null;
        }

        public IUser GetUserByAttribute(string attributeName, string attributeValue)
        {
            throw new System.NotImplementedException();
        }

        public IUser GetUserByDisplayIdentifier(string displayIdentifier)
        {
            return new NullIdentity { DisplayIdentifier = displayIdentifier, InternalIdentifier = displayIdentifier, Disabled = false };
        }

        public IUser GetUserByInternalIdentifier(string internalIdentifier)
        {
            return new NullIdentity { DisplayIdentifier = internalIdentifier, InternalIdentifier = internalIdentifier, Disabled = false };
        }

        public IUser GetUserByInternalIdentifier(UserMappingItem userMappingItem)
        {
            // Uses the mapping item's AdSid for both identifiers; a null mapping item throws
            // NullReferenceException here.
            return new NullIdentity { DisplayIdentifier = userMappingItem.AdSid, InternalIdentifier = userMappingItem.AdSid, Disabled = false };
        }

        public void GetGroupsAndUpdateCache()
        {
            
        }

        public void GetUsersAndUpdateCache()
        {
            
        }
        
        public string GetUserDisplayName(string internalIdentifier)
        {
            return internalIdentifier;
        }

        public TargetDirectoryValidationStatusInfo ValidateConfiguration()
        {
            return new TargetDirectoryValidationStatusInfo();
        }

        public void CacheKeepAlive()
        {
            
        }

        /// <summary>
        /// Reports loaded at once because there is nothing to fill, so code that waits for the
        /// caches does not wait on this reader.
        /// </summary>
        public bool GroupCacheLoaded()
        {
            return true;
        }

        public bool UserCacheLoaded()
        {
            return true;
        }

        public bool SupportsTransitiveUserGroupMemberships
            => false;

        public bool SupportsNestedGroups()
            => false;
    }
}

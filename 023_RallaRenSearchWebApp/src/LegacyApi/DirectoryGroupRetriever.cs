/*
 * Works out the full set of directory groups that a list of users belongs to, for authorization.
 * Direct memberships are read for each user from the target directory reader. If that reader
 * already reports transitive memberships, or has no nested groups, the list is only deduplicated
 * by InternalIdentifier. Otherwise the groups are expanded level by level through
 * GetGroupMemberships until a round finds nothing new, and the result is written to the debug log.
 */
using RallaRen.Search.Security.Interfaces;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.DbImpl;
using DorbeRex.Search.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RallaRen.Search.WebApp.LegacyApi
{

    public class DirectoryGroupRetriever
   {
      private static readonly ILogger Logger = LogManager.GetLogger(typeof(UserNativeGroups));
      private readonly ITargetDirectoryReader _targetDirectory;

      public DirectoryGroupRetriever(ITargetDirectoryReader directory)
      {
         _targetDirectory = directory;
      }

      /// <summary>
      /// Duplicate users or shared groups do no harm, because every path removes duplicates by
      /// InternalIdentifier; an empty user list gives an empty result.
      /// </summary>
      public IEnumerable<IGroup> GetMembershipFromTargetDirectory(IReadOnlyList<string> users)
      {
         List<IGroup> groupsToExpand = new List<IGroup>();
         foreach (var user in users)
         {
            groupsToExpand.AddRange(_targetDirectory.GetUserGroupMemberships(user));
         }
         IEnumerable<IGroup> expandedGroups;
         if (_targetDirectory.SupportsTransitiveUserGroupMemberships)
         {
            expandedGroups = groupsToExpand.DistinctBy(g => g.InternalIdentifier);
         }
         else
         {
            if (_targetDirectory.SupportsNestedGroups() == false)
            {
               expandedGroups = groupsToExpand.DistinctBy(g => g.InternalIdentifier);
            }
            else
            {
                  // Keyed by InternalIdentifier, this is both the result and the visited set, so a
                  // membership cycle ends: A→B→A adds A, then B, then finds A already present and
                  // stops with {A, B}.
                  Dictionary<string, IGroup> expandedGroupsDict = new Dictionary<string, IGroup>();
                  //While there are groups in the (remaining) group collection
                  while (true)
                  {
                     List<IGroup> nextLevelGroups = new List<IGroup>();
                     //for every group, if we haven’t expanded it yet, expand it and add that collection to the nestedGroups
                     foreach (var groupToExpand in groupsToExpand)
                     {
                        if (!expandedGroupsDict.ContainsKey(groupToExpand.InternalIdentifier))
                        {
                           expandedGroupsDict.Add(groupToExpand.InternalIdentifier, groupToExpand);
                           nextLevelGroups.Add(groupToExpand);
                        }
                     }
                     //if the group collection is empty, we are done, else continue the loop
                     if (nextLevelGroups.Count == 0)
                     {
                        break;
                     }
                     groupsToExpand.Clear();
                     foreach (var nextLevelGroup in nextLevelGroups)
                     {
                        // A group whose DisplayIdentifier is Everyone stays in the result, but its
                        // own memberships are not fetched.
                        if (!nextLevelGroup.DisplayIdentifier.Equals("Everyone"))
                           groupsToExpand.AddRange(_targetDirectory.GetGroupMemberships(nextLevelGroup).Where(g => g != null));
                     }
                  }
                  LogGroupNames(expandedGroupsDict.Values);
                  expandedGroups = expandedGroupsDict.Values;
            }
         }
         return expandedGroups;
      }

      private void LogGroupNames(IEnumerable<IGroup> entityList)
      {
         // Returning early skips building the string when debug output is off; each group is
         // written as DisplayIdentifier:InternalIdentifier; in turn.
         if (!Logger.IsDebugEnabled) return;

         var builder = new StringBuilder();
         foreach (var entity in entityList)
            builder.AppendFormat("{0}:{1};", entity.DisplayIdentifier, entity.InternalIdentifier);
         Logger.Debug(string.Format("Authorization Group IDs & Names: {0}", builder));
      }
   }
}

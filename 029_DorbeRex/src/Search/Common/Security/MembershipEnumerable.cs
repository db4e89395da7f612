/*
 * Turns flat membership data into group trees. BuildTree takes groups that already carry a
 * ParentId, selects those under the requested parent and hangs each group's children beneath it
 * through AddChildren, which recurses by Id. BuildGroupHierarchy instead starts from group ids and
 * two lookups, group to child groups and group to users. It grows one shared flat list in which
 * each group Id appears once, with the private overload recursing through child groups and
 * attaching users and child nodes. That flat list is what is returned, so it holds nested groups
 * as well as the starting ones.
 */
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorbeRex.Search.Common.Security
{
    /// <summary>
    /// This class is used for all membership of a provider, to reconstruct and build membership tree.
    /// </summary>
    public static class MembershipEnumerable
    {
        #region Private fields

        /// <summary>
        /// Private member to invoke a static LogManager
        /// </summary>
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(MembershipEnumerable));

        #endregion

        #region Public methods

        /// <summary>
        /// Builds the tree.
        /// </summary>
        /// <param name="parentId">The parent identifier.</param>
        /// <param name="source">The source.</param>
        /// <returns>List of Groups</returns>
        public static IList<MemberGroup> BuildTree(string parentId, IEnumerable<MemberGroup> source)
        {
            // GroupBy is deferred, so each of the two queries on tree below enumerates the source
            // again.
            var tree = source
                .GroupBy(i => i.ParentId);

            // When no group sits under parentId the result is an empty list rather than null.
            var root = tree
                .FirstOrDefault(g => g.Key == parentId)
                ?.ToList() ?? new List<MemberGroup>();

            if (root.Count > 0)
            {
                // Null ParentId groups are left out because dictionary keys cannot be null; they
                // can still be roots when parentId is null.
                var dict = tree
                    .Where(g => g.Key != null)
                    .ToDictionary(g => g.Key, g => g.ToList());

                for (int i = 0; i < root.Count; i++)
                    AddChildren(root[i], dict);
            }

            return root;
        }

        /// <summary>
        /// Builds the tree.
        /// </summary>
        /// <param name="idsToProcess">The ids to process.</param>
        /// <param name="sourceGroupGroups">The source group groups.</param>
        /// <param name="sourceGroupUsers">The source group users.</param>
        /// <returns>List of Groups</returns>
        public static List<MemberGroup> BuildGroupHierarchy(IEnumerable<string> idsToProcess, IDictionary<string, List<IMember>> sourceGroupGroups, IDictionary<string, List<IMember>> sourceGroupUsers)
        {
            // Guid.Empty as text becomes the ParentId of every starting id that is not already in
            // the list.
            string rootParentIdentifier = Guid.Empty.ToString();

            var groupMembershipHierarchy = new List<MemberGroup>();

            foreach (string id in idsToProcess)
            {
                string identifier = id;

                // Null lookups become empty dictionaries so the recursion can call ContainsKey
                // without checks; all ids share one result list, so a group reached from an
                // earlier id is reused.
                BuildGroupHierarchy(
                    identifier,
                    rootParentIdentifier,
                    sourceGroupGroups ?? new Dictionary<string, List<IMember>>(),
                    sourceGroupUsers ?? new Dictionary<string, List<IMember>>(),
                    groupMembershipHierarchy);
            }

            return groupMembershipHierarchy;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Adds the children branch of groups with their leaf of user nodes
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="source">The source.</param>
        private static void AddChildren(MemberGroup node, IDictionary<string, List<MemberGroup>> source)
        {
            // Children are found by matching this node's Id against the parent keys. The found
            // list itself is assigned, so nodes sharing an Id share one Nodes list, and leaves get
            // an empty list, so every reached node ends with a non-null Nodes.
            if (source.ContainsKey(node.Id))
            {
                node.Nodes = source[node.Id];

                for (int i = 0; i < node.Nodes.Count; i++)
                    AddChildren(node.Nodes[i], source);
            }
            else
            {
                node.Nodes = new List<MemberGroup>();
            }
        }

        private static void BuildGroupHierarchy(string identifier, string parentIdentifier, IDictionary<string, List<IMember>> sourceGroupGroups, IDictionary<string, List<IMember>> sourceGroupUsers, List<MemberGroup> sourceGroupMembership)
        {
            _logger.Debug("[BuildGroupHierarchy]Started");

            // Stops when this group was already placed under this same parent.
            if (sourceGroupMembership.Any(t => t.Id == identifier && t.ParentId == parentIdentifier))
                return;

            // The lookup is by Id alone, so a group already placed under another parent keeps that
            // parent and is reused rather than duplicated.
            var group = sourceGroupMembership.FirstOrDefault(sgm => sgm.Id == identifier);

            if (group == null)
            {
                group = new MemberGroup
                {
                    Id = identifier,
                    ParentId = parentIdentifier
                };

                sourceGroupMembership.Add(group);
            }
            if (sourceGroupUsers.ContainsKey(identifier.ToString()))
            {
                // Existing users are keyed by Id and parent so that walking the group again does
                // not add them twice.
                var groupUsers = group.Users
                        .ToDictionary(
                                user => (user.Id, user.ParentId),
                                user => user);

                foreach (var member in sourceGroupUsers[identifier.ToString()])
                {
                    if (groupUsers.ContainsKey((member.Id, group.Id)))
                        continue;

                    // Each added user takes this group's Id as its ParentId.
                    group.Users.Add(new MemberUser
                    {
                        ParentId = group.Id,
                        Id = member.Id,
                        Active = member.Active
                    });

                }
            }

            if (sourceGroupGroups.ContainsKey(group.Id))
            {
                // group.Id equals identifier here, since the group was matched on that Id.
                foreach (var member in sourceGroupGroups[identifier])
                {
                    var existingGroup = sourceGroupMembership
                         .FirstOrDefault(sgm => sgm.Id == member.Id);

                    // Example: ids [G1], groups {G1:[G2]}, users {G2:[U1]}. G1 is created under
                    // Guid.Empty; G2 is unknown, so it is created under G1 with user U1, then
                    // takes the member's Active flag and joins G1.Nodes.
                    if (existingGroup == null)
                    {
                        // A child seen for the first time is owned by the group that found it
                        // first, and is expanded when it is placed.
                        BuildGroupHierarchy(
                            member.Id,
                            group.Id,
                            sourceGroupGroups,
                            sourceGroupUsers,
                            sourceGroupMembership);

                        existingGroup = sourceGroupMembership
                             .First(sgm => sgm.Id == member.Id);
                        existingGroup.Active = member.Active;
                    }

                    if (group.Nodes.All(g => g.Id != existingGroup.Id))
                        group.Nodes.Add(existingGroup);

                    // A child whose ParentId is this group was expanded when it was created, so it
                    // is skipped. A child owned by another group is walked again under this one,
                    // merging its users and children.
                    if (group.Nodes.Any(t => t.Id == member.Id && t.ParentId == group.Id))
                        continue;

                    BuildGroupHierarchy(
                        member.Id,
                        group.Id,
                        sourceGroupGroups,
                        sourceGroupUsers,
                        sourceGroupMembership);
                }
            }

            // The early return above leaves a call without this Completed message.
            _logger.Debug("[BuildGroupHierarchy]Completed");
        }

        #endregion
    }
}

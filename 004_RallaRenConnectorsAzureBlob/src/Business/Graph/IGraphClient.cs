/*
 * Synchronous retrieval of Graph users, groups and one group's members, implemented by
 * GraphClient.
 */
using System.Collections.Generic;

namespace RallaRen.Connectors.AzureBlob.Business.Graph
{
    public interface IGraphClient
    {
        GraphGroupMembers GetGroupMembers(string groupId);
        List<GraphGroup> GetGroups();
        List<GraphUser> GetUsers();
    }
}

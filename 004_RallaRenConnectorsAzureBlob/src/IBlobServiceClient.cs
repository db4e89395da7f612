/*
 * Operations the connector needs against blob storage: list containers, read a blob or an archived
 * blob, page through items under path prefixes with a continuation token, and look up role
 * assignments and the actions a role grants.
 */
using RallaRen.Connectors.AzureBlob.Business.Models;
using System.Collections.Generic;

namespace RallaRen.Connectors.AzureBlob
{
    public interface IBlobServiceClient
    {
        IEnumerable<string> GetContainers();

        BlobResult GetFile(string containerId, string subid);

        BlobResult GetArchivedFile(string containerId, string subid);

        AzureClientGetItemsResponse GetItems(string containerId, IEnumerable<string> pathPrefix, int maxReturns, string continuationToken);
        IEnumerable<RoleAssignmentsProperties> GetRoleAssignments(string containerName);

        IEnumerable<string> GetPermissionsForRole(string roleDefinitionId);
    }
}

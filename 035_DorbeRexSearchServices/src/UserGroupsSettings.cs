using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;


namespace DorbeRex.Search.Services;

public class UserGroupsSettings
{
    private readonly IDalServiceFactory _dalFactory;
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(UserGroupsSettings));
    private static readonly string[] _contentRequiredColumns = [
        "Id",
        "Type",
        "ConnectionId"
    ];

    public IEnumerable<int> Connections { get; private set; }

    public UserGroupsSettings(IDalServiceFactory dalFactory)
    {
        _dalFactory = dalFactory;
        Connections = GetConnections();
    }

    /// <summary>
    /// Retrieves a collection of static Windows groups that are considered as native.
    /// </summary>
    /// <param name="groupIds">A list of AD group IDs to retrieve groups for.</param>
    /// <param name="filteredConnections">List of connection IDs for which static mappings should be retrieved.</param>
    /// <returns>Collection of statid group mapping items.</returns>
    public ICollection<UserGroupItem> GetAllStaticGroups(HashSet<string> groupIds, IEnumerable<int> filteredConnections)
    {
        // Null or empty group IDs return an empty list without touching the database.
        if (groupIds is not { Count: > 0 })
        {
            return new List<UserGroupItem>();
        }
        
        var stopWatch = Stopwatch.StartNew();
        var result = _dalFactory.GetGroupMappingService().GetStaticGroups(groupIds, filteredConnections);
        _logger.Debug($"Loaded static groups from cache database. It took {stopWatch.ElapsedMilliseconds} ms");
        return result;
    }

    /// <summary>
    /// Gets connection IDs based on the provided parameters.
    /// When no parameter is provided, the security connection IDs of all indexed content are returned.
    /// </summary>
    /// <returns>Collection of connection IDs.</returns>
    /// <exception cref="InvalidOperationException">When searched array contains ID that does not correspond to an existing connection.</exception>
    public IEnumerable<int> GetConnections(IEnumerable<string> searchedIndexes = null, IEnumerable<string> users = null, IEnumerable<int> connectionIds = null)
    {
        try
        {
            // Precedence is explicit connection IDs first, then users, then indexed content; an
            // empty sequence counts as not provided.
            if (connectionIds != null && connectionIds.Any())
            {
                return ValidateConnectionIds(connectionIds);
            }
            
            if (users != null && users.Any())
            {
                return GetConnectionIdsForUsers(users);
            }
            
            return GetConnectionIdsFromContent(searchedIndexes);
        }
        catch (Exception e)
        {
            // Logged before rethrowing so the failure is recorded even if the caller swallows it.
            _logger.Error($"Failed to determine native groups related connections. " +
                          $"Query time security cannot be applied: {e}");
            throw;
        }
    }

    /// <summary>
    /// Validates that the specified connection IDs exist.
    /// </summary>
    private IEnumerable<int> ValidateConnectionIds(IEnumerable<int> connectionIds)
    {
        var existingIds = new HashSet<int>(_dalFactory.GetConnectionService().GetAll().Select(c => c.Id));
        // Every unknown ID is gathered before throwing, so the message lists all of them, e.g. "5,
        // 9".
        var invalidIds = connectionIds.Where(id => !existingIds.Contains(id)).ToList();
        
        if (invalidIds.Any())
        {
            throw new System.InvalidOperationException($"The following connection IDs do not exist: {string.Join(", ", invalidIds)}");
        }
        
        // The caller's sequence is returned as given, duplicates included.
        return connectionIds;
    }

    /// <summary>
    /// Gets connection IDs for the specified users via user mapping service.
    /// </summary>
    private IEnumerable<int> GetConnectionIdsForUsers(IEnumerable<string> users)
    {
        var userMappingService = _dalFactory.GetUserMappingService();
        // Quotes are doubled because the names go into a SQL literal; users "a" and "o'b" give the
        // text a','o''b inside the IN list.
        var usersStr = string.Join("','", users.Select(u => u?.Replace("'", "''")));
        var userMappingItems = userMappingService.GetUsersByFilter(new List<string> { "ConnectionId" }, $" WHERE AdAccount in ('{usersStr}')");
        // One connection ID is returned per mapping row, so it may repeat.
        return userMappingItems.Select(t => t.ConnectionId);
    }

    /// <summary>
    /// Gets connection IDs from the indexed content.
    /// </summary>
    private IEnumerable<int> GetConnectionIdsFromContent(IEnumerable<string> searchedIndexes)
    {
        var contentService = _dalFactory.GetContentService();
        // Without target indexes, the content of every index is used.
        var contents = searchedIndexes != null && searchedIndexes.Any()
            ? contentService.GetContentsByTargetIndex(_contentRequiredColumns, searchedIndexes)
            : contentService.GetContents(_contentRequiredColumns);
        
        // Content connection IDs are passed through the connection service to get the security
        // connection IDs, which are what is returned.
        return _dalFactory.GetConnectionService().GetSecurityConnectionIds(contents.Select(c => c.ConnectionId));
    }
}

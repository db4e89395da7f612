using System.Collections.Generic;

namespace RallaRen.PowerTools
{
    // What the diagnostics pages show of the connector's answers (ConnectorApi, PowerToolsController).
    // Each result keeps the connector's trace beside its data.

    /// <summary>A metadata property of the connector's schema; Type is the data type, with " (MULTI)" for multi-value.</summary>
    public class Metadata
    {
        public string Name { get; set; }
        public string Type { get; set; }
    }

    public class Info
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class User
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public List<Info> Info { get; set; }
    }

    public class Group
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public List<Info> Info { get; set; }
    }

    public class GetUsersResult
    {
        public string Trace { get; set; }
        public List<User> Users { get; set; }
    }

    public class GetGroupsResult
    {
        public string Trace { get; set; }
        public List<Group> Groups { get; set; }
    }

    /// <summary>Member ids of a group, as the connector returns them.</summary>
    public class GroupMembers
    {
        public string Trace { get; set; }
        public List<string> MemberUsers { get; set; }
        public List<string> MemberGroups { get; set; }
    }

    public class DataStore
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Server { get; set; }
    }

    /// <summary>One page of a crawl; pageToken asks for the next page.</summary>
    public class CrawlData
    {
        public string Trace { get; set; }
        public List<CrawlItem> items { get; set; }
        public string pageToken { get; set; }
        public bool moreExist { get; set; }
        public string additionalChangesFirstSyncToken { get; set; }
    }

    public class CrawlItem
    {
        public string id { get; set; }
        public string subid { get; set; }
        public bool isFolder { get; set; }
        public bool deleted { get; set; }
        public bool encodeid { get; set; }
        public string extension { get; set; }
        public string foldersubid { get; set; }
        public string datastoretypeid { get; set; }
        public string lastUpdate { get; set; }
        public string changeIndicator { get; set; }
    }

    public class ItemData
    {
        public string Trace { get; set; }
        public List<Property> Properties { get; set; }
    }

    public class Property
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Connection
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }
}

/*
 * Shapes the JSON export of configuration items with Newtonsoft.Json. The resolver loads all
 * connections and destinations once, at construction. For each serialized property, it hides
 * members marked DoNotExport and replaces connection and destination ids with titles, so exports
 * refer to related items by name. ExportedConnection and ExportedContentSource are the wrappers
 * that get written.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DorbeRex.Search.DataAccess.BackupAndRestore;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.DataAccess.ExportAndImport
{
    internal class ExportContractResolver : DefaultContractResolver
    {
        private readonly Dictionary<int, string> _connectionTitlesByIds;
        private readonly Dictionary<int, string> _targetTitlesByIds;

        public ExportContractResolver(IDalServiceFactory dalServiceFactory)
        {
            _connectionTitlesByIds = dalServiceFactory.GetConnectionService().GetAll().ToDictionary(item => item.Id, item => item.Title);
            _targetTitlesByIds = dalServiceFactory.GetDestinationService().GetAll().ToDictionary(item => item.Id, item => item.Title);
        }

        protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);

            if (member.GetCustomAttribute<DoNotExportAttribute>() != null)
                property.ShouldSerialize = _ => false;

            // Names are matched exactly, so a property with one of these id names is rewritten
            // whatever class declares it.
            ReplaceIdByTitle(property, "MasterSecurityConnectionId", "MasterSecurityConnectionTitle", _connectionTitlesByIds);
            ReplaceIdByTitle(property, "DestinationId", "TargetTitle", _targetTitlesByIds);
            ReplaceIdByTitle(property, "ConnectionId", "ConnectionTitle", _connectionTitlesByIds);

            return property;
        }

        private static void ReplaceIdByTitle(JsonProperty property, string idPropertyName, string titlePropertyName, Dictionary<int, string> titlesByIds)
        {
            // An existing title property is renamed and hidden, so it does not clash with the id
            // property that takes its name. For example, ConnectionTitle becomes
            // SkippedConnectionTitle and is not written, then ConnectionId is written as
            // ConnectionTitle.
            if (property.PropertyName == titlePropertyName)
            {
                property.PropertyName = "Skipped" + titlePropertyName;
                property.ShouldSerialize = _ => false;
            }
            if (property.PropertyName == idPropertyName)
            {
                property.PropertyName = titlePropertyName;
                property.PropertyType = typeof(string);
                // Wraps the original provider so the id is read first and then looked up in the
                // title map.
                property.ValueProvider = new IdToTitleValueProvider(property.ValueProvider, titlesByIds);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DoNotExportAttribute : Attribute
    {
    }

    internal class ExportedConnection
    {
        public ConnectionItem Connection { get; set; }
    }

    internal class ExportedContentSource
    {
        public ContentItem ContentSource { get; set; }
        public List<ContentMetadataItem> MetadataProperties { get; set; }
        public string TargetType { get; set; }
    }
}

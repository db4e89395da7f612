/*
 * Customizes Json.NET so that a serialized Backup leaves out properties marked DoNotBackup and
 * writes each known id reference as the title of the entity it points to. For each property the
 * resolver builds, it tries six id-to-title swaps. A matching id property is renamed to the title
 * name, typed as string and given a value provider that looks the id up in the Backup's maps. Any
 * existing property with that title name is hidden.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using System.Reflection;

namespace DorbeRex.Search.DataAccess.BackupAndRestore
{
    internal class BackupContractResolver : DefaultContractResolver
    {
        private readonly Backup _backup;

        public BackupContractResolver(Backup backup)
        {
            _backup = backup;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            if (member.GetCustomAttribute<DoNotBackupAttribute>() != null)
                property.ShouldSerialize = _ => false;

            // Each argument rebuilds a map from the Backup's current lists on every CreateProperty
            // call, so those lists must be filled before serialization starts.
            ReplaceIdByTitle(property, "MasterSecurityConnectionId", "MasterSecurityConnectionTitle", _backup.ConnectionTitlesByIds);

            ReplaceIdByTitle(property, "DestinationId", "TargetTitle", _backup.TargetTitlesByIds);
            
            ReplaceIdByTitle(property, "ConnectionId", "ConnectionTitle", _backup.ConnectionTitlesByIds);
            
            ReplaceIdByTitle(property, "ContentSourceId", "ContentSourceTitle", _backup.ContentSourceTitlesByIds);
            
            ReplaceIdByTitle(property, "DatasetConnectionId", "DatasetConnectionTitle", _backup.DatasetConnectionTitlesByIds);
            
            ReplaceIdByTitle(property, "DatasetId", "DatasetTitle", _backup.DatasetTitlesByIds);

            return property;
        }

        private static void ReplaceIdByTitle(JsonProperty property, string idPropertyName, string titlePropertyName, Dictionary<int, string> titlesByIds)
        {
            // Renaming and hiding the existing title property frees its name for the converted id
            // property, so the two do not collide.
            if (property.PropertyName == titlePropertyName)
            {
                property.PropertyName = $"Skipped{titlePropertyName}";
                property.ShouldSerialize = _ => false;
            }

            // Example: DestinationId 7 is written as "TargetTitle": "Main" when TargetTitlesByIds
            // maps 7 to "Main".
            if (property.PropertyName == idPropertyName)
            {
                property.PropertyName = titlePropertyName;
                property.PropertyType = typeof(string);
                property.ValueProvider = new IdToTitleValueProvider(property.ValueProvider, titlesByIds);
            }
        }
    }
}

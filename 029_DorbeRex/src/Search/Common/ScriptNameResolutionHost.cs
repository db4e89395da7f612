using System.Collections;
using System.Linq;
using DorbeRex.Security.Common;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// The HOST of a user or group mapping script: the source system's identity it maps, and what
    /// the script sets for it (active flag, expansion, a remapped group name).
    /// </summary>
    public class ScriptNameResolutionHost : ScriptBaseHost, INameResolution
    {
        public string systemId = "";
        public string systemName = "";
        /// <summary>
        /// The identity's id in the target directory as the source system gives it.
        /// </summary>
        public string systemAdID = "";
        public bool systemActive = true;
        public bool expandedGroup = false;
        public string remapGroupName = null;
        public Hashtable values = null;
        /// <summary>
        /// The position of this identity in the batch being mapped, and the batch's size.
        /// </summary>
        public int count = 0;
        public int totalCount = 0;

        public string GetSystemId() => systemId;

        public string GetSystemName() => systemName;

        public string GetTargetDirectoryId() => systemAdID;

        public string GetValue(string key) => values == null ? "" : MyToString(values[key]);

        public string[] GetValueKeys() => values == null ? new string[0] : values.Keys.Cast<object>().Select(MyToString).ToArray();

        public bool IsLast() => count >= totalCount;

        public int TotalCount() => totalCount;

        public int GetCount() => count;

        public bool GetSystemActive() => systemActive;

        public void SetSystemActive(bool active)
        {
            systemActive = active;
        }

        public bool SetExpandedGroup(bool active)
        {
            expandedGroup = active;
            return expandedGroup;
        }

        public string SetSystemName(string name)
        {
            systemName = name;
            return systemName;
        }

        /// <summary>
        /// Maps the group onto the group of that name.
        /// </summary>
        public string RemapBySystemName(string name)
        {
            remapGroupName = name;
            return remapGroupName;
        }

        /// <summary>
        /// Maps the group onto the group of that name and expands it, so its members are rolled up
        /// into that group.
        /// </summary>
        public string RollupBySystemName(string name)
        {
            expandedGroup = true;
            return RemapBySystemName(name);
        }
    }
}

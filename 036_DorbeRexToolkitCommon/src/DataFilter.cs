namespace DorbeRex.Toolkit.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class DataFilter
    {
        public static List<SystemIdentityInfo> FilterEntries(FilterMode mode, string options, SystemIdentityInfo[] infos)
        {
            if (mode == FilterMode.TopN)
            {
                int count;
                int.TryParse(options, out count);
                return infos.Take(count).ToList();
            }

            options = options.Trim();
            var dividedFilters = options.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);

            var processedFilters = new Dictionary<string, List<string>>();
            foreach (var currentFilter in dividedFilters)
            {
                var keyValue = new List<string>(currentFilter.Split('='));
                var key = keyValue[0].ToLower();
                if (!processedFilters.ContainsKey(key)) processedFilters.Add(key, new List<string>());

                processedFilters[key].Add(keyValue[1].ToLower());
            }

            var filteredResults = new List<SystemIdentityInfo>();
            ProcessBaseMetadata(filteredResults, processedFilters, infos);

            foreach (var cSystemIdInfo in infos)
            {
                foreach (var cPair in processedFilters)
                {
                    if (cSystemIdInfo.Values.ContainsKey(cPair.Key))
                    {
                        var systemValue = cSystemIdInfo.Values[cPair.Key].ToString().ToLower();
                        if (cPair.Value.Contains(systemValue) && !filteredResults.Contains(cSystemIdInfo)) filteredResults.Add(cSystemIdInfo);
                    }
                }

            }
            return filteredResults;
        }

        private static void ProcessBaseMetadata(List<SystemIdentityInfo> filteredResults, Dictionary<string, List<string>> filters, SystemIdentityInfo[] infos)
        {
            foreach (var cInfo in infos)
            {
                foreach (var cPair in filters)
                {
                    switch (cPair.Key)
                    {
                        case "active":
                            if (cPair.Value.Contains(cInfo.IsActive.ToString().ToLower()) && !filteredResults.Contains(cInfo)) filteredResults.Add(cInfo);
                            break;
                        case "display identifier":
                            if (cPair.Value.Contains(cInfo.ActiveDirectoryId.ToLower()) && !filteredResults.Contains(cInfo)) filteredResults.Add(cInfo);
                            break;
                        case "system id":
                            if (cPair.Value.Contains(cInfo.ID.ToLower()) && !filteredResults.Contains(cInfo)) filteredResults.Add(cInfo);
                            break;
                        case "allowed":
                            if (cPair.Value.Contains(cInfo.IsAllowed.ToString().ToLower()) && !filteredResults.Contains(cInfo)) filteredResults.Add(cInfo);
                            break;
                        case "internal identifie":
                            if (cPair.Value.Contains(cInfo.SID.ToLower()) && !filteredResults.Contains(cInfo)) filteredResults.Add(cInfo);
                            break;
                        case "itemid":
                            if (cPair.Value.Contains(cInfo.ItemID.ToString().ToLower()) && !filteredResults.Contains(cInfo)) filteredResults.Add(cInfo);
                            break;
                        case "isgroup":
                            if (cPair.Value.Contains(cInfo.IsGroup.ToString().ToLower()) && !filteredResults.Contains(cInfo)) filteredResults.Add(cInfo);
                            break;
                        case "system name":
                            if (cPair.Value.Contains(cInfo.Name.ToLower()) && !filteredResults.Contains(cInfo)) filteredResults.Add(cInfo);
                            break;
                        case "isgroupexpanded":
                            if (cPair.Value.Contains(cInfo.IsGroupExpanded.ToString().ToLower()) && !filteredResults.Contains(cInfo)) filteredResults.Add(cInfo);
                            break;
                    }
                }
            }
        }
    }

    internal class IdentityFilter
    {
    }
}

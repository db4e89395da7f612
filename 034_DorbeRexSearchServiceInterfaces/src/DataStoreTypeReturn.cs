using System;
using System.Linq;
using System.Text;

namespace DorbeRex.Search.Service.Interfaces
{
    public class DataStoreType
    {
        /// <summary>
        /// a unique identifier if there is such
        /// will send it back is raw form if not don't use it
        /// </summary>
        public string id = "";

        public string parentid = "";

        /// <summary>
        /// The display name of the folder in SSP
        /// </summary>
        public string name = "";

        public bool system;

        public MetaData[] typedata;
    }

    public class CustomContentParam
    {
        public string code = "";
        public string prompt = "";
        public string desc = "";
        public string defaultval = "";
        public CustomPair[] valcodes;
        public bool required = false;
        /// <summary>
        /// When a connector sets neither, maxsize is 100 and fieldtype is singletext.
        /// </summary>
        public int maxsize = 100;
        public bool multiSelect = false;

        public CustomFieldType fieldtype = CustomFieldType.singletext;
    }


    /// <summary>
    /// This structure returns data store types.  The SSP passes in the contentid
    /// as the folderid.
    /// </summary>
    public class DataStoreTypeReturn : ReturnInterface
    {
        public DataStoreType[] datastoretypes;
    }

    public class DataStoreTypeFilter
    {
        public DataStoreTypeFilterEnum filterAction;

        public string[] dataStoreTypes;

        /// <summary>
        /// IncludeAll returns before dataStoreTypes is read, so the array may be null only in that
        /// mode. Matching is exact and case-sensitive: with IncludeOnly and types {"Doc"}, "doc" is
        /// excluded.
        /// </summary>
        public bool IsTypeIncluded(string datastoreTypeId)
        {
            if (filterAction == DataStoreTypeFilterEnum.IncludeAll)
                return true;
            var containsType = dataStoreTypes.Contains(datastoreTypeId);
            switch (filterAction)
            {
                case DataStoreTypeFilterEnum.IncludeOnly:
                    return containsType;
                case DataStoreTypeFilterEnum.ExcludeOnly:
                    return !containsType;
                // Any other value, such as one cast from an unlisted int, throws instead of
                // defaulting to include or exclude.
                default:
                    throw new InvalidOperationException(
                        $"Unsupported datastore filter type '{filterAction}'");
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            // string.Join throws on a null dataStoreTypes, so this needs the array set even for
            // IncludeAll. Example output: Mode:ExcludeOnly Types:a;b.
            sb.AppendFormat("Mode:{0} Types:{1}", filterAction, string.Join(";", dataStoreTypes));
            return sb.ToString();
        }
    }
}

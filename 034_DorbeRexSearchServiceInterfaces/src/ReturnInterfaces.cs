/*
 * Return containers extending ReturnInterface: one carries data store descriptions, the other
 * security items plus status flags and a message that start cleared.
 */
using System.Web.UI.WebControls;

namespace DorbeRex.Search.Service.Interfaces
{
    public class DataStoreInfoReturn : ReturnInterface
    {
        public DataStoreInfo[] datastores;
    }
    public class SecurityItemReturn : ReturnInterface
    {
        public SecurityItem[] items;
        public bool failed = false;
        public bool notEnabled = false;
        public bool writetoLog = false;
        public string msg = "";
    }
}

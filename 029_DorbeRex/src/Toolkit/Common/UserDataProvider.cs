/*
 * Supplies user identities for the script designer by reading users from a crawl source and
 * wrapping each one in a SystemIdentityInfo.
 */
using System.Linq;
using System.Threading;
using DorbeRex.Search.Service.Interfaces.V4;
using DorbeRex.Toolkit.Common.Crawl;

namespace DorbeRex.Toolkit.Common
{
    /// <summary>
    /// 将User得设置分离到该类
    /// </summary>
    public class UserDataProvider : IScriptDataProvider
    {
        public global::SystemIdentityInfo[] Fetch(ICrawlSource source, DorbeRex.Search.DataAccess.ConnectionItem connItem)
        {
            // Reads from SyncToken.Empty with CancellationToken.None; connItem is not used here.
            global::SystemIdentityInfo[] res = source.GetUsers(SyncToken.Empty, CancellationToken.None).Items.Select(item => new global::SystemIdentityInfo(item)).ToArray();
            return res;
        }
    }
}

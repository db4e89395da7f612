/*
 * Declares a source of identity records: given a crawl source and connection, Fetch returns
 * SystemIdentityInfo entries.
 */
#region Using Directives

using DorbeRex.Search.Logging;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces;
using DorbeRex.Toolkit.Common.Crawl;
#endregion

namespace DorbeRex.Toolkit.Common
{
    public interface IScriptDataProvider
    {
        SystemIdentityInfo[] Fetch(ICrawlSource source, ConnectionItem connItem);
    }
}

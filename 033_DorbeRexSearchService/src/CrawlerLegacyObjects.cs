/*
 * Defines two plain data holders: a last-update timestamp for crawl results and a maximum-returns
 * count for connectors.
 */
using System;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Service.Interfaces;

namespace DorbeRex.Search.Service
{
    #region Legacy Support

    public class CrawlReturnLegacyData
    {
        public DateTime lastUpdateDate;
    }

    public class ConnectorLegacyParameters
    {
        public int MaxReturns { get; set; }
    }
    #endregion
}

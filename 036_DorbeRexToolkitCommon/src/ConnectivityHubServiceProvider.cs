/*
 * Shares one static IServiceProvider that callers assign and read through Instance.
 */
using System;
using System.Web;

namespace DorbeRex.Toolkit.Common
{
    public static class ConnectivityHubServiceProvider
    {
        public static IServiceProvider Instance { get; set; }
    }
}

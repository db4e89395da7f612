/*
 * Job service item whose ServerName is read from AdminUrl.
 */
using System;
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.WebApp.Models
{
    public class FarmJobServerModel : JobServiceItem
    {
        public string ServerName => new Uri(AdminUrl).Host;
    }
}

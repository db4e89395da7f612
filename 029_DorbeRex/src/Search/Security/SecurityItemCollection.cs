using System.Collections.Generic;
using DorbeRex.Search.Service.Interfaces;

namespace DorbeRex.Search.Security.SecurityAdapterService
{
    /// <summary>
    /// The items of one security check.
    /// </summary>
    public class SecurityItemCollection : List<SecurityItem>
    {
    }
}

#region Using Directives
using System.Text.RegularExpressions;

using DorbeRex.Search.Logging;
using DorbeRex.Search.DataAccess;
#endregion

namespace DorbeRex.Toolkit.Common
{
    /// <summary>
    /// Specifies whether we import users or groups
    /// </summary>
    public enum ScriptDesignerMode
    {
        /// <summary>
        /// User and group are the two modes for importing identities.
        /// </summary>
        User,
        Group
    }
}

/*
 * Holds what registering a content source returns: its target-system id and a titled edit link.
 */
#region Using Directives
using System.Web.UI;
#endregion

namespace DorbeRex.Search.Common.TargetSystems
{
    public class ContentSourceRegistrationInfo
    {
        public string TargetId { get; set; }
        public ActionUrl EditUrl { get; set; }
    }
    
    public class ActionUrl
    {
        public string Title { get; set; }
        public string Url { get; set; }
    }

}

/*
 * Pair of default scripts, one for loading users and one for loading groups.
 */
namespace RallaRen.Search.WebApp.Models
{
    public class DefaultSecurityScriptsModel
    {
        public string UserLoadScript { get; set; }
        public string GroupLoadScript { get; set; }
    }
}

/*
 * Request body carrying a single content title string.
 */
using Newtonsoft.Json;

namespace RallaRen.Search.WebApp.Models
{
    public class IndexNameActionModel
    {
        public string ContentTitle { get; set; }
    }
}

/*
 * Free-form custom parameters keyed by name, with values of any type.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RallaRen.Search.WebApp.Models
{
    public class QuickModeModel
    {
        public Dictionary<string, object> CustomParams { get; set; }
    }
}

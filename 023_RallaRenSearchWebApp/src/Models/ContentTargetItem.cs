/*
 * Minimal content target description on top of ItemBase: numeric id, title and type.
 */
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.WebApp.Models
{
    public class ContentTargetItem : ItemBase
    {

        public ContentTargetItem()
        {

        }

        public int Id { get; set; }

        public string Title { get; set; }

        public string Type { get; set; }
    }
}

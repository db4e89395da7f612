/*
 * Describes a dataset connection with a title, type, content type and timestamps on top of
 * CustomParametersItem; the constructor sets nothing.
 */
using System;

namespace DorbeRex.Search.DataAccess
{
    public class DsConnectionItem : CustomParametersItem
    {
        public DsConnectionItem()
        {
        }

        public string Title { get; set; }
        public string Type { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
        public string ContentType { get; set; }
    }
}

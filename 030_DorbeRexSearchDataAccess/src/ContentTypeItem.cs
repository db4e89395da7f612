/*
 * Describes a content type by title, connector and usage, along with the job definitions linked to
 * it.
 */
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess
{
    public class ContentTypeItem : ItemBase
    {
        public List<JobDefinitionItem> JobDefinitions { get; private set; }

        public string Title { get; set; }

        public string Connector { get; set; }

        public string Usage { get; set; }

        public ContentTypeItem()
        {
            // Created here, and the setter is private, so callers add to this list instead of
            // replacing it.
            JobDefinitions = new List<JobDefinitionItem>();
        }
    }
}

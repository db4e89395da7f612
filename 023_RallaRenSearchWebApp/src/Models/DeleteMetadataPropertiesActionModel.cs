/*
 * Ids of metadata properties to delete; the list starts empty rather than null.
 */
using System.Collections.Generic;

namespace RallaRen.Search.WebApp.Models
{
    public class DeleteMetadataPropertiesActionModel
    {
        public List<int> MetadataIds = new List<int>();
    }
}

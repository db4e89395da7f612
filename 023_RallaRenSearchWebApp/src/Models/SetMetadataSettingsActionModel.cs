/*
 * Applies one setting string to a list of metadata ids, which is empty by default.
 */
using System.Collections.Generic;

namespace RallaRen.Search.WebApp.Models
{
    public class SetMetadataSettingsActionModel
    {
        public List<int> MetadataIds = new List<int> { };
        public string Setting;
    }
}

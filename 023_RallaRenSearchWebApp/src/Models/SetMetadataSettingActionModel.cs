/*
 * A single flag for whether master metadata is duplicated.
 */
namespace RallaRen.Search.WebApp.Models
{
    public class SetMetadataSettingActionModel
    {
        public bool DuplicateMasterMetadata;
    }
}

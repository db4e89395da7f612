/*
 * A model with no members other than a parameterless constructor.
 */
namespace RallaRen.Search.WebApp.Models
{
    public class TroubleshootActionModel
    {
        public TroubleshootActionModel()
        {
        }
    }
}

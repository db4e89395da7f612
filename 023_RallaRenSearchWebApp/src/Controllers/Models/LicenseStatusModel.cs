/*
 * Holds a license check result as a message and a license state, starting empty with the state
 * ProductUnknown.
 */
using RallaRen.Licensing.Shared;
namespace RallaRen.Search.WebApp.Controllers.Models
{
    public class LicenseStatusModel
    {
        public LicenseStatusModel()
        {
            Message = string.Empty;
            State = LicenseState.ProductUnknown;
        }

        public string Message { get; set; }
        public LicenseState State { get; set; }
    }
}

// Stand-in for System.Web in PowerShell 7 (see System.Web.csproj): the one type the cmdlets load
// from it that .NET lacks, with .NET Framework's members and values, and the forward of HttpUtility
// that the runtime's own System.Web.dll carries.
using System.Runtime.CompilerServices;

[assembly: TypeForwardedTo(typeof(System.Web.HttpUtility))]

namespace System.Web.UI.WebControls
{
    public enum TextBoxMode
    {
        SingleLine, MultiLine, Password, Color, Date, DateTime, DateTimeLocal, Email, Month, Number, Range, Search, Phone, Time, Url, Week
    }
}

/*
 * Turns any object into text, giving an empty string for null.
 */
namespace RallaRen.Search.WebApp.Controllers.Common
{
    internal static class Extensions
    {
        public static string MyToString(this object obj)
        {
            return obj == null ? string.Empty : obj.ToString();
        }
    }
}

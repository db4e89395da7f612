/*
 * Extracts the host of an absolute service URL, or an empty string otherwise.
 */
using System;

namespace DorbeRex.Toolkit.Common
{
	public class Utils
	{
        #region service url
        public static string ExtractServer(string serviceUrl)
        {
            if (String.IsNullOrEmpty(serviceUrl))
                return string.Empty;
            else
            {
                Uri target;
                return Uri.TryCreate(serviceUrl,UriKind.Absolute, out target) ? target.Host : string.Empty;
            }
        }
        #endregion
    }
}

/*
 * Pulls single string claims, such as the upn or unique_name values, out of a JWT without a JSON
 * parser. GetPropertyFromToken decodes the payload segment to text and passes it to
 * GetPropertyFromJSON. That method finds the quoted key and cuts out the text up to the next comma
 * or closing brace. A missing key either returns the given fallback or throws.
 */
using System;
using System.Linq;
using System.Text;

namespace RallaRen.Search.WebApp.Util
{
    public class JWTUtils
    {
        public const string UPN_PROPERTY = "upn";
        public const string UNIQUENAME_PROPERTY = "unique_name";

        /// <summary>
        /// Takes the middle (payload) segment of a dotted token, or the whole input when there is
        /// no dot, and turns base64url into UTF-8 text.
        /// </summary>
        private static string DecodeTokenToJSON(string input)
        {
            var output = input;

            if (input.Contains('.'))
            {
                var splits = input.Split(new char[] { '.' });
                output = splits[splits.Length > 1 ? 1 : 0];
            }

            output = output.Replace('-', '+');
            output = output.Replace('_', '/');
            // Base64 needs a length divisible by four: a 6-character payload gets "==" to reach 8,
            // a 7-character one gets "=", and a remainder of 1 cannot come from valid base64url.
            switch (output.Length % 4)
            {
                case 0: break;
                case 2: output += "=="; break;
                case 3: output += "="; break;
                default: throw new FormatException("Illegal base64url string!");
            }

            var decodedOutput = Convert.FromBase64String(output);
            return Encoding.UTF8.GetString(decodedOutput);
        }

        public static string GetPropertyFromToken(string token, string propertyName, string fallback = null)
        {
            var json = DecodeTokenToJSON(token);
            return GetPropertyFromJSON(json, propertyName, true, fallback);
        }

        public static string GetPropertyFromJSON(string json, string propertyName, bool appendQuotes, string fallback = null)
        {
            var propertyText = propertyName;

            if (appendQuotes)
                propertyText = string.Format("\"{0}\"", propertyText);

            // Assumes the value of the property doesn't contain quotes
            var indexOfKeyValuePair = json.IndexOf(propertyText, StringComparison.Ordinal);
            // A match at index 0 counts as absent. In an object the first key follows the opening
            // brace, so a real key starts at index 1 or later.
            if (indexOfKeyValuePair <= 0)
            {
                if (fallback != null) return fallback;
                throw new Exception(string.Format("Invalid JSON format - couldn't find property: {0}", propertyName));
            }
            
            var textFromProperty = json.Substring(indexOfKeyValuePair);
            var indexOfPropertyEnd = textFromProperty.IndexOf(",", StringComparison.Ordinal);
            
            // The last property has no trailing comma, so the closing brace ends it instead.
            if (indexOfPropertyEnd <= 0)
            {
                indexOfPropertyEnd = textFromProperty.IndexOf("}", StringComparison.Ordinal);
                if (indexOfPropertyEnd <= 0)
                {
                    if (fallback != null) return fallback;
                    throw new Exception(string.Format("Invalid JSON format - couldn't extract key value pair for property: {0}", propertyName));
                }
            }
            
            var propertyKeyValueText = textFromProperty.Substring(0, indexOfPropertyEnd);

            // Example: {"upn":"a@b","x":1} gives the slice "upn":"a@b". The part after the colon
            // is "a@b", which is trimmed to a@b.
            if (propertyKeyValueText.Contains(':'))
                return propertyKeyValueText.Split(new char[] { ':' })[1].Trim(new char[] { '"' });
            if (fallback != null) return fallback;
            throw new Exception(string.Format("Invalid JSON format - couldn't extract value for property: {0}", propertyName));
        }
    }
}

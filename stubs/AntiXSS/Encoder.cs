// Stand-in for Microsoft.Security.Application.Encoder of the AntiXSS library (no registry serves
// it). Only the two LDAP encoders the security directories (021) call, written from RFC 4515
// (search filters) and RFC 4514 (distinguished names).
using System.Text;

namespace Microsoft.Security.Application
{
    public static class Encoder
    {
        /// <summary>
        /// Escapes a value for an LDAP search filter: '\', '*', '(', ')', NUL, control and
        /// non-ASCII characters become \xx escapes of their UTF-8 bytes.
        /// </summary>
        public static string LdapFilterEncode(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            var sb = new StringBuilder();
            foreach (char c in input)
            {
                if (c == '\\' || c == '*' || c == '(' || c == ')' || c < 0x20 || c > 0x7E)
                {
                    foreach (byte b in Encoding.UTF8.GetBytes(c.ToString()))
                        sb.AppendFormat("\\{0:x2}", b);
                }
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Escapes an attribute value of a distinguished name: the special characters
        /// , + " \ &lt; &gt; ; = get a backslash, as do a leading '#' or space and a trailing space;
        /// NUL becomes \00.
        /// </summary>
        public static string LdapDistinguishedNameEncode(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            var sb = new StringBuilder();
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (c == '\0')
                    sb.Append("\\00");
                else if (",+\"\\<>;=".IndexOf(c) >= 0
                         || (i == 0 && (c == '#' || c == ' '))
                         || (i == input.Length - 1 && c == ' '))
                    sb.Append('\\').Append(c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}

/*
 * Escapes the characters that are special in LDAP search filters by replacing each one with a
 * backslash and its two-digit hex code, building the result in a single pass.
 * FilterSpecialCharacters handles backslash, asterisk, both parentheses, NUL and forward slash.
 * FilterSpecialCharactersDN handles the same set except backslash and NUL.
 */
using System.Linq;
using System.Text;

namespace LANDETRO.Common.UserManagement.AD
{
    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/aa746475(v=vs.85).aspx
    /// Windows byte code mask \5cHex and group c of hex in \5c. http://www.ldap-compare.com/
    /// https://www.iana.org/assignments/ldap-parameters/ldap-parameters.xhtml#ldap-parameters-5
    /// </summary>
    public static class StringExtensionsLdap
    {
        /// <summary>
        /// Each input character is examined once, so an escape this method writes is never escaped
        /// again; "a*(b)" becomes "a\2a\28b\29" and "x\y" becomes "x\5cy". A null input throws at
        /// filter.Length, and an empty one returns an empty string.
        /// </summary>
        public static string FilterSpecialCharacters(this string filter)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < filter.Length; i++)
            {
                char character = filter[i];

                switch (character)
                {
                    case ('\\'):
                        // Backslash is escaped as well, so a literal backslash in the input cannot
                        // begin an escape sequence in the filter.
                        sb.Append(@"\5c");
                        break;

                    case ('*'):
                        sb.Append(@"\2a");
                        break;

                    case ('('):
                        sb.Append(@"\28");
                        break;

                    case (')'):
                        sb.Append(@"\29");
                        break;

                    case ('\x00'):
                        sb.Append(@"\00");
                        break;

                    //Forward Slash Escaping
                    case ('/'):
                        sb.Append(@"\2f");
                        break;

                    default:
                        sb.Append(character);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Backslash and NUL pass through unchanged here, so "a\2a" stays as it is while "a*"
        /// becomes "a\2a".
        /// </summary>
        public static string FilterSpecialCharactersDN(this string filter)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < filter.Length; i++)
            {
                char character = filter[i];

                switch (character)
                {
                    case '*':
                        sb.Append(@"\2a");
                        break;

                    case ('('):
                        sb.Append(@"\28");
                        break;

                    case (')'):
                        sb.Append(@"\29");
                        break;

                    //Forward Slash Escaping
                    case ('/'):
                        sb.Append(@"\2f");
                        break;

                    default:
                        sb.Append(character);
                        break;
                }
            }

            return sb.ToString();
        }
    }
}

/*
 * Turns a file wildcard pattern into an anchored regular expression.
 */
using System.Text.RegularExpressions;

namespace Utilities.Common.Extensions
{
    public static class PathEx
    {
        public static Regex? WildcardToRegex(string? pattern, RegexOptions options)
        {
            if (pattern is null)
            {
                return null;
            }

            // Escaping first keeps every other character literal; then "*.txt" becomes
            // "^.*\.txt$", and "?" matches exactly one character.
            return new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", options);
        }
    }

}

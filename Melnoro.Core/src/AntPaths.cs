/*
 * Turns Ant-style path patterns into anchored, case-insensitive regular expressions: Split breaks
 * a separated list into trimmed patterns, and AntPathsAsRegex compiles each one through
 * AntPathToRegexString.
 */
namespace Melnoro.Core
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Ant-style path patterns: "*" and "?" within one folder name, "**" across folders, either
    /// separator. "**" alone matches every path. Matching ignores case.
    /// </summary>
    public static class AntPaths
    {
        private const string Separator = @"[/\\]";
        private const string NotSeparator = @"[^/\\]";

        /// <summary>
        /// The patterns of a list; null and empty lists give none.
        /// </summary>
        public static IEnumerable<string> Split(string antPaths, char separator)
        {
            return (antPaths ?? string.Empty).Split(separator).Select(path => path.Trim()).Where(path => path.Length > 0).ToArray();
        }

        public static IEnumerable<Regex> AntPathsAsRegex(IEnumerable<string> antPaths)
        {
            return (antPaths ?? Enumerable.Empty<string>()).Select(path => new Regex(AntPathToRegexString(path), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ToArray();
        }

        public static string AntPathToRegexString(string antPath)
        {
            var regex = new StringBuilder("^");
            for (int i = 0; i < antPath.Length; i++)
            {
                char c = antPath[i];
                // A double star is consumed as one token; the i++ skips the second star.
                if (c == '*' && i + 1 < antPath.Length && antPath[i + 1] == '*')
                {
                    i++;
                    if (i + 1 < antPath.Length && (antPath[i + 1] == '/' || antPath[i + 1] == '\\'))
                    {
                        // "**/" also matches no folder at all.
                        i++;
                        regex.Append("(.*" + Separator + ")?");
                    }
                    else
                    {
                        // A "**" that is not followed by a separator, for example at the end of a
                        // pattern, matches anything, separators included.
                        regex.Append(".*");
                    }
                }
                else if (c == '*')
                {
                    regex.Append(NotSeparator + "*");
                }
                else if (c == '?')
                {
                    regex.Append(NotSeparator);
                }
                else if (c == '/' || c == '\\')
                {
                    regex.Append(Separator);
                }
                else
                {
                    // Each other character is escaped, so '.', '+' or '(' in a pattern match
                    // literally.
                    regex.Append(Regex.Escape(c.ToString()));
                }
            }

            // The anchors at both ends make the whole path match, not just a part of it.
            return regex.Append('$').ToString();
        }
    }
}

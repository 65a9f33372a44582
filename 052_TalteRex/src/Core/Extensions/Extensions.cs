/*
 * Adds a separator-taking ToString overload to string sequences; ["a","b"] with ", " yields "a,
 * b".
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Extensions {
    public static class Extensions
    {
        public static String ToString(this IEnumerable<string> list, string separator)
        {
            return string.Join(separator, list);
        }
    }
}

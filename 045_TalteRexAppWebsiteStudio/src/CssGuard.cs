/*
 * Sanitizes user-written CSS, either a bare declaration list or a whole stylesheet, and returns
 * the text with unsafe parts left out. Clean first splits the input into tokens at top-level
 * delimiters, then gives each token the id of the block it sits in and checks it. A last pass
 * rebuilds the text: it skips every block whose selector failed, drops failed declarations, and
 * drops transparent text colour in blocks where background-clip:text survived but another
 * declaration was removed. Every dropped part is added to the optional removed collection.
 */
namespace TalteRex.App.Website.Studio;

public static class CssGuard
{
    /// <summary>
    /// The behavior match needs start, whitespace, ';' or '{' before it, so a longer property name
    /// ending in "behavior" doesn't match.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Dangerous = new(
        @"expression\s*\(|javascript\s*:|vbscript\s*:|-moz-binding|(^|[\s;{])behavior\s*:|<\s*/?\s*style",
        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Group 1 is an optional quote that must also close the value, and group 2 is the lazily
    /// matched URL itself.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Url = new(
        @"url\(\s*(['""]?)(.*?)\1\s*\)", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    static readonly System.Text.RegularExpressions.Regex Import = new(
        @"^@import\s+(?:url\(\s*)?['""]?([^'""\s)]+)", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    static readonly System.Text.RegularExpressions.Regex ClipText = new(
        @"^\s*(-webkit-)?background-clip\s*:\s*text\b", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    static readonly System.Text.RegularExpressions.Regex Transparent = new(
        @"^\s*(color|-webkit-text-fill-color)\s*:\s*transparent\b", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// '{' is not a delimiter in this mode, so no nested blocks are formed and every token is
    /// judged as a declaration.
    /// </summary>
    public static string CleanDeclarations(string css, System.Collections.Generic.ICollection<string>? removed = null) =>
        Clean(css ?? "", removed, false);

    public static string CleanSheet(string css, System.Collections.Generic.ICollection<string>? removed = null) =>
        Clean(css ?? "", removed, true);

    static string Clean(string css, System.Collections.Generic.ICollection<string>? removed, bool sheet)
    {
        if (css.Length == 0) return "";
        // Removes closing style-tag sequences, ignoring case, before tokenizing.
        css = System.Text.RegularExpressions.Regex.Replace(css, @"<\s*/\s*style", "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        var tokens = new System.Collections.Generic.List<(string Text, char Delim)>();
        var current = new System.Text.StringBuilder();
        char quote = '\0';
        int groups = 0;
        // Splits at ';', '}' and, in sheet mode, '{', but never inside quotes, comments,
        // parentheses or brackets; each token keeps the delimiter that ended it.
        for (int i = 0; i < css.Length; i++)
        {
            char c = css[i];
            if (quote != '\0')
            {
                current.Append(c);
                // A backslash takes the next character with it, so an escaped quote doesn't end
                // the string; an unclosed quote runs to the end of the input.
                if (c == '\\' && i + 1 < css.Length) current.Append(css[++i]);
                else if (c == quote) quote = '\0';
                continue;
            }
            if (c == '/' && i + 1 < css.Length && css[i + 1] == '*')
            {
                int end = css.IndexOf("*/", i + 2, System.StringComparison.Ordinal);
                // An unclosed comment swallows the rest of the input.
                int stop = end < 0 ? css.Length : end + 2;
                current.Append(css, i, stop - i);
                i = stop - 1;
                continue;
            }
            if (c == '"' || c == '\'') { quote = c; current.Append(c); continue; }
            if (c == '(' || c == '[') { groups++; current.Append(c); continue; }
            // Clamped at zero, so a stray ')' can't make later delimiters count as nested.
            if (c == ')' || c == ']') { groups = System.Math.Max(0, groups - 1); current.Append(c); continue; }
            if (groups == 0 && (c == ';' || c == '}' || (sheet && c == '{')))
            {
                tokens.Add((current.ToString(), c));
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        // Trailing text with no delimiter gets '\0', which the output pass never appends.
        if (current.Length > 0) tokens.Add((current.ToString(), '\0'));

        // remove[i] is true when the token passed its check and may be kept.
        var remove = new bool[tokens.Count];
        var parent = new int[tokens.Count];
        var unsafeGroup = new System.Collections.Generic.HashSet<int>();
        var clipGroup = new System.Collections.Generic.HashSet<int>();
        // Group 0 is top level; each '{' opens a fresh id and the stack restores the outer one at
        // '}'.
        int groupId = 0, next = 1;
        var stack = new System.Collections.Generic.Stack<int>();
        for (int i = 0; i < tokens.Count; i++)
        {
            var (text, delim) = tokens[i];
            parent[i] = groupId;
            if (delim == '{')
            {
                remove[i] = IsSafePrelude(text, removed);
                stack.Push(groupId);
                groupId = next++;
            }
            else
            {
                remove[i] = IsSafeDeclaration(text, removed);
                if (!remove[i]) unsafeGroup.Add(groupId);
                if (ClipText.IsMatch(StripComments(text))) clipGroup.Add(groupId);
                // The token ending in '}' is the block's last declaration, so it is counted in the
                // inner group before the id is restored.
                if (delim == '}') groupId = stack.Count > 0 ? stack.Pop() : 0;
            }
        }

        // Groups that both lost a declaration and still use background-clip:text.
        var cover = new System.Collections.Generic.HashSet<int>(
            System.Linq.Enumerable.Where(unsafeGroup, clipGroup.Contains));
        var result = new System.Text.StringBuilder(css.Length);
        int skip = 0;
        for (int i = 0; i < tokens.Count; i++)
        {
            var (text, delim) = tokens[i];
            if (skip > 0)
            {
                // Counts nested braces so everything inside a failed selector's block is skipped,
                // up to its matching '}'.
                if (delim == '{') skip++;
                else if (delim == '}') skip--;
                continue;
            }
            if (delim == '{' && !remove[i]) { skip = 1; continue; }
            // Example: in "a{background:url(javascript:x);background-clip:text;color:transparent}"
            // the first declaration fails, so group 1 is covered and color:transparent is dropped,
            // giving "a{background-clip:text;}".
            bool drop = !remove[i] || (cover.Contains(parent[i]) && Transparent.IsMatch(text));
            // Failed tokens were already reported by their checks, so only dropped transparent
            // colours are reported here.
            if (drop && remove[i] && removed != null) removed.Add(text.Trim());
            if (!drop) result.Append(text);
            // Braces are always written back to keep blocks balanced; only the ';' of a dropped
            // token is left out.
            if (delim != '\0' && (!drop || delim != ';')) result.Append(delim);
        }
        return result.ToString();
    }

    static bool IsSafePrelude(string text, System.Collections.Generic.ICollection<string>? removed)
    {
        if (!Dangerous.IsMatch(text)) return true;
        removed?.Add(text.Trim() + " { … }");
        return false;
    }

    static bool IsSafeDeclaration(string text, System.Collections.Generic.ICollection<string>? removed)
    {
        // Comments are stripped first so they can't split a dangerous keyword and hide it from the
        // patterns.
        string clean = StripComments(text).Trim();
        if (clean.Length == 0) return true;
        bool safe = !Dangerous.IsMatch(clean);
        if (safe && clean.StartsWith("@import", System.StringComparison.OrdinalIgnoreCase))
        {
            var m = Import.Match(clean);
            // An @import is kept only when its target starts with the one allowed font-service
            // prefix; a non-matching form fails.
            safe = m.Success && m.Groups[1].Value.StartsWith("https://fonts.googleapis.com/",
                System.StringComparison.OrdinalIgnoreCase);
        }
        if (safe)
            foreach (System.Text.RegularExpressions.Match m in Url.Matches(clean))
                if (!IsSafeUrl(m.Groups[2].Value)) { safe = false; break; }
        if (!safe) removed?.Add(clean);
        return safe;
    }

    static string StripComments(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text, @"/\*.*?(\*/|$)", "",
            System.Text.RegularExpressions.RegexOptions.Singleline);

    static bool IsSafeUrl(string url)
    {
        // Whitespace and backslashes are removed before testing, so spaced or escaped scheme names
        // are still seen.
        string value = System.Text.RegularExpressions.Regex.Replace(url, @"[\s\\]", "").ToLowerInvariant();
        // Of data URLs, only image types pass.
        if (value.StartsWith("data:")) return value.StartsWith("data:image/");
        int colon = value.IndexOf(':');
        int slash = value.IndexOfAny(new[] { '/', '?', '#' });
        return colon <= 0 || (slash >= 0 && colon >= slash) || value.StartsWith("http:") || value.StartsWith("https:");
    }
}

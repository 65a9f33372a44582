/*
 * Validates a player display name in stages and returns either the cleaned name or a short error
 * code; it also makes random guest names. Runs of whitespace collapse to single spaces and the
 * result is NFC-normalized before the length and character checks. The reserved and blocked tests
 * then run on a lowercase copy, which is both split into words at spaces, underscores, hyphens and
 * dots and squashed to letters and digits only.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TalteRex.App.GameStudio.Helpers
{
    /// <summary>Display-name rules. The checked name keeps its original case; comparisons use the lowercase form.</summary>
    public static class NamePolicy
    {
        private static readonly string[] Reserved = { "admin", "administrator", "moderator", "mod", "dorravel", "official", "support", "staff", "system", "root" };
        private static readonly string[] Blocked = { "fuck", "shit", "cunt", "nigg", "hitler", "porn", "whore", "bitch" };
        /// <summary>Matched as whole words only, so longer innocent names containing them are not rejected.</summary>
        private static readonly string[] BlockedWords = { "rape", "fag", "nazi", "slut" };

        /// <summary>Returns the NFC-normalized, space-collapsed name, or an error code. <paramref name="extraBlocklist"/> adds
        /// substring entries and exempts nothing — it can never allow a built-in blocked name.</summary>
        public static (string Name, string Error) Check(string raw, System.Collections.Generic.IEnumerable<string> extraBlocklist = null)
        {
            var name = string.Join(' ', (raw ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            name = name.Normalize(NormalizationForm.FormC);
            var length = new StringInfo(name).LengthInTextElements;     // literal chars would count a surrogate pair as 2
            if (length is < 3 or > 16) return (null, "LENGTH:3-16");
            if (!char.IsLetterOrDigit(name[0])) return (null, "START");
            foreach (var c in name)
                if (!char.IsLetterOrDigit(c) && c != ' ' && c != '_' && c != '-' && c != '.') return (null, "CHARACTERS");
            var lower = Lower(name);
            var squashed = new string(lower.Where(char.IsLetterOrDigit).ToArray());
            var words = lower.Split(new[] { ' ', '_', '-', '.' }, StringSplitOptions.RemoveEmptyEntries);
            // Squashing defeats separators: "Ad_Min" becomes "admin" and is reserved, while
            // "the.mod" is caught through its word "mod".
            if (words.Any(w => Reserved.Contains(w)) || Reserved.Contains(squashed)) return (null, "RESERVED");
            if (words.Any(w => BlockedWords.Contains(w))) return (null, "BLOCKED");
            // Built-in and extra entries are matched as substrings of the squashed form. Extra
            // entries are lowercased and squashed the same way, and blank ones are skipped.
            if (Blocked.Concat((extraBlocklist ?? Array.Empty<string>()).Where(entry => !string.IsNullOrWhiteSpace(entry)).Select(entry => new string(Lower(entry.Trim()).Where(char.IsLetterOrDigit).ToArray())).Where(entry => entry.Length > 0))
                .Any(entry => squashed.Contains(entry, StringComparison.Ordinal))) return (null, "BLOCKED");
            return (name, null);
        }

        /// <summary>Culture-invariant lowercase form used for comparisons.</summary>
        public static string Lower(string name) => name.ToLowerInvariant();

        /// <summary>
        /// The upper bound is exclusive, giving 1000 to 999999. "Player 1000" has 11 elements and
        /// only allowed characters, so these names pass Check.
        /// </summary>
        public static string GuestName() => "Player " + RandomNumberGenerator.GetInt32(1000, 1_000_000).ToString(CultureInfo.InvariantCulture);
    }
}

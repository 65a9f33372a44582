/*
 * Checks a password against the Pwned Passwords range API using k-anonymity. Only the first five
 * hex characters of its SHA-1 hash are sent, and the list of suffixes that comes back is scanned
 * locally. A single shared HttpClient, with a three-second timeout and the padding header, serves
 * every call. A non-success status, a timeout or any exception returns false.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace TalteRex.Plugin.Authentication.Identity.Helpers
{
    /// <summary>
    /// k-anonymity check against Have I Been Pwned. Returns true if the password appears in a known breach.
    /// Fails open on network errors so registration still works when HIBP is unreachable.
    /// </summary>
    public static class BreachedPasswordChecker
    {
        private const string RangeApiBase = "https://api.pwnedpasswords.com/range/";

        private static readonly HttpClient Http;

        static BreachedPasswordChecker()
        {
            Http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            // Padding makes the service add fake suffixes whose count is 0, and the loop below
            // skips them.
            Http.DefaultRequestHeaders.Add("Add-Padding", "true");
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("TalteRex-Authentication");
        }

        public static async Task<bool> IsBreachedAsync(string password)
        {
            // A null or empty password returns false without any network call.
            if (string.IsNullOrEmpty(password))
            {
                return false;
            }

            try
            {
                var hash = Sha1Hex(password); // 40 uppercase hex chars
                // The 40-character hash splits into a 5-character prefix, which is sent, and a
                // 35-character suffix, which is compared locally.
                var prefix = hash.Substring(0, 5);
                var suffix = hash.Substring(5);

                using var response = await Http.GetAsync(RangeApiBase + prefix);
                if (!response.IsSuccessStatusCode)
                {
                    return false; // fail open
                }

                var content = await response.Content.ReadAsStringAsync();
                // Each line has the form "SUFFIX:COUNT", and Trim removes a trailing '\r' on CRLF
                // responses.
                foreach (var line in content.Split('\n'))
                {
                    var separator = line.IndexOf(':');
                    var candidate = (separator < 0 ? line : line.Substring(0, separator)).Trim();
                    if (!candidate.Equals(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A match with a count of 0 is padding, not a breach. A match whose count is
                    // missing or cannot be parsed still counts as breached.
                    if (separator >= 0 && int.TryParse(line.Substring(separator + 1).Trim(), out var count) && count == 0)
                    {
                        return false; // padding entry
                    }

                    return true;
                }

                return false;
            }
            catch
            {
                return false; // fail open
            }
        }

        private static string Sha1Hex(string text)
        {
            var bytes = SHA1.HashData(Encoding.UTF8.GetBytes(text));
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                // "X2" gives uppercase hex, the format the API returns, although the comparison
                // above ignores case anyway.
                sb.Append(b.ToString("X2"));
            }

            return sb.ToString();
        }
    }
}

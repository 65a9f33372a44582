/*
 * Checks a password against a public breach list by sending only the first five hex characters of
 * its SHA-1 hash. The rest of the hash is matched locally against the returned suffix list.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace TalteRex.Plugin.Authentication.Identity.Helpers;

/// <summary>
/// HIBP k-anonymity range API check. Only a 5-char SHA-1 prefix leaves the server; the full
/// password hash never leaves the box. FAIL-OPEN: any error/timeout returns false so a flaky
/// network never blocks signup/password-change (explicit choice — availability over safety net).
/// </summary>
public static class BreachedPasswordChecker
{
    private const string RangeApiBase = "https://api.pwnedpasswords.com/range/";

    private static readonly HttpClient Http;

    static BreachedPasswordChecker()
    {
        // One shared client with a three-second timeout is used for every check. A timeout
        // surfaces as an exception and therefore as false. Add-Padding asks the service to pad
        // responses with dummy rows.
        Http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        Http.DefaultRequestHeaders.Add("Add-Padding", "true");
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("TalteRex-Authentication");
    }

    public static async Task<bool> IsBreachedAsync(string? password)
    {
        if (string.IsNullOrEmpty(password)) return false;
        try
        {
            string hashHex = Sha1Hex(password);
            // The 40-character uppercase hex hash splits into a 5-character prefix sent in the URL
            // and a 35-character suffix kept local.
            string prefix = hashHex[..5];
            string suffix = hashHex[5..];

            using HttpResponseMessage response = await Http.GetAsync(RangeApiBase + prefix);
            if (!response.IsSuccessStatusCode) return false;

            string body = await response.Content.ReadAsStringAsync();
            // Each line reads SUFFIX:COUNT. The Trim calls absorb a trailing '\r' left over from
            // splitting only on '\n'.
            foreach (string line in body.Split('\n'))
            {
                int colon = line.IndexOf(':');
                string lineSuffix = colon < 0 ? line : line[..colon];
                if (!lineSuffix.Trim().Equals(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Add-Padding rows carry a count of 0 — they are NOT real breaches.
                if (colon >= 0 && int.TryParse(line[(colon + 1)..].Trim(), out int count) && count == 0)
                {
                    return false;
                }

                // A matching row whose count is nonzero or cannot be parsed is reported as
                // breached.
                return true;
            }

            return false;
        }
        catch
        {
            return false; // fail-open
        }
    }

    private static string Sha1Hex(string text)
    {
        byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(text));
        StringBuilder sb = new(hash.Length * 2);
        foreach (byte b in hash)
        {
            sb.Append(b.ToString("X2"));
        }

        return sb.ToString();
    }
}

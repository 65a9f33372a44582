using System;
using System.Linq;
using System.Text;

namespace TalteRex.Plugin.External.Auth.Google.Helpers;

/// <summary>
/// Helpers for generating spec-compliant usernames from external auth providers.
/// Username pattern: starts with letter, alphanumeric only, min 4 chars.
/// </summary>
public static class UsernameHelper
{
    private const int MinUsernameLength = 4;

    /// <summary>
    /// Derives a username from an email: local part, spec-compliant (starts with letter, alphanumeric only).
    /// Optional uniqueSuffixSource (e.g. provider user id or GUID) is used only when padding to min length.
    /// </summary>
    public static string FromEmail(string email, string? uniqueSuffixSource = null)
    {
        var localPart = email.Split('@')[0];
        var sb = new StringBuilder();
        foreach (var c in localPart)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
            }
        }
        var segment = sb.ToString();
        if (segment.Length == 0 || !char.IsLetter(segment[0]))
        {
            segment = "user" + segment;
        }
        if (segment.Length < MinUsernameLength)
        {
            segment = PadToMinLength(segment, uniqueSuffixSource ?? Guid.NewGuid().ToString("N"));
        }
        return segment;
    }

    private static string PadToMinLength(string username, string suffixSource)
    {
        var alnum = new string(suffixSource.Where(char.IsLetterOrDigit).ToArray());
        if (alnum.Length == 0)
        {
            alnum = "1234";
        }
        var need = MinUsernameLength - username.Length;
        username += alnum.Substring(0, Math.Min(need, alnum.Length));
        while (username.Length < MinUsernameLength)
        {
            username += "0";
        }
        return username;
    }
}

/*
 * Shape checks for the usernames and email addresses users sign up and sign in with.
 */
using System.Text.RegularExpressions;

namespace TalteRex.Plugin.Authentication.Identity.Helpers;

public static class Validations
{
    /// <summary>One ASCII letter followed by ASCII letters or digits only.</summary>
    public static bool IsValidUsername(string? username)
        => username != null && Regex.IsMatch(username, "^[a-zA-Z][a-zA-Z0-9]*$");

    /// <summary>A single address of the form local@domain.tld, without spaces or a display name.</summary>
    public static bool IsValidEmail(this string? email)
        => email != null && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
}

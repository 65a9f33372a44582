/*
 * Models an OAuth2 error body and supplies a fixed missing-redirect-URI error plus a helper that
 * appends an error to a redirect URI's query.
 */
using System;

namespace TalteRex.Abstractions.Providers.OAuth2;

public class OAuth2Error
{
    public string? error { get; set; }
    public string? error_description { get; set; }

    public static OAuth2Error EmptyRedirectUriError()
    {
        return new OAuth2Error
        {
            error = "redirect_uri_missing",
            error_description = "Redirect URI not provided!",
        };
    }

    /// <summary>
    /// Uses &amp; when redirect_uri already contains ? and ? otherwise, inserting both values
    /// URL-encoded; e.g. cb?x=1 becomes cb?x=1&amp;error=E&amp;error_description=D.
    /// </summary>
    public static string QueryError(OAuth2AuthorizationRequest parameters, string error, string error_description)
    {
        return parameters.redirect_uri + (parameters.redirect_uri.Contains("?") ? '&' : '?') + "error=" + Uri.EscapeDataString(error) + "&error_description=" + Uri.EscapeDataString(error_description);
    }
}

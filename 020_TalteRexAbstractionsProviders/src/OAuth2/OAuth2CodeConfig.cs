/*
 * Groups an authorization's client, user, scopes, response and access types, code challenge and
 * redirect URI; UserID defaults to Guid.Empty and the rest to null.
 */
using System;

namespace TalteRex.Abstractions.Providers.OAuth2;

public class OAuth2CodeConfig
{
    public string? ClientID { get; set; }
    public Guid UserID { get; set; }
    public string? Scopes { get; set; }
    public string? ResponseType { get; set; }
    public string? AccessType { get; set; }
    public string? CodeChallenge { get; set; }
    public string? CodeChallengeMethod { get; set; }
    public string? RedirectUri { get; set; }
}

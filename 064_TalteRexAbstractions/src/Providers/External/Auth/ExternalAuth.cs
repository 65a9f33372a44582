/*
 * Declares external sign-in: the provider takes untyped requests, and each plugin handles login,
 * linking and authentication and reports its display name and logo URL as strings.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.External.Auth;

public interface IExternalAuthProvider
{
    Task<APIResult> Login(object obj);
    Task<APIResult> Authenticate(object obj);
    Task<APIResult> GetProviders(object obj);
}

public interface IExternalAuthProviderPlugin
{
    Task<APIResult> Login();
    Task<APIResult> Link(string password, string code);
    Task<APIResult> Authenticate(string code, string idToken, string state);
    string GetDisplayName();
    string GetLogoUrl();
}

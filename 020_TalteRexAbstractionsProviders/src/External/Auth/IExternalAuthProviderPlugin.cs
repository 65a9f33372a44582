/*
 * Defines what each external sign-in plugin supplies: typed async login, link and authenticate
 * calls that return APIResult, plus a display name and logo URL read synchronously.
 */
using TalteRex.Abstractions.Core;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Providers.External.Auth;

public interface IExternalAuthProviderPlugin
{
    Task<APIResult> Login();
    Task<APIResult> Link(string? password, string? code);
    Task<APIResult> Authenticate(string? code, string? idToken, string? state);
    string GetDisplayName();
    string GetLogoUrl();
}

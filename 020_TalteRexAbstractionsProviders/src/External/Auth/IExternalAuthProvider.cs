/*
 * Exposes external sign-in as three async operations, each taking an untyped argument and
 * returning an APIResult, with names matching ExternalAuthProviderActions.
 */
using TalteRex.Abstractions.Core;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Providers.External.Auth;

public interface IExternalAuthProvider
{
    #region Provider Interface Method
    Task<APIResult> Login(object obj);
    Task<APIResult> Authenticate(object obj);
    Task<APIResult> GetProviders(object obj);
    #endregion
}

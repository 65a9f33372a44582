/*
 * Declares the dependencies shared across this partial plugin class, which the reset and refresh
 * methods use for the request context, error logging and database actions.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly ILogger<IdentityAuthenticationPlugin> _logger;
    /// <summary>
    /// Passed to JWT.IsJWTValid for token checks, and its Actions run the database update and
    /// delete requests.
    /// </summary>
    private readonly IComponentContext _componentContext;
}

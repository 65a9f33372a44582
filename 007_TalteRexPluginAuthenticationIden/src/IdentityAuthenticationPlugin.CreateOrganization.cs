/*
 * Creates an organization for the signed-in user by running checks in order, each returning its
 * own error result: session, then permission, then name validation, before creation and an audit
 * record. Exceptions never propagate from this method; they are turned into results.
 */
using System;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    public async Task<APIResult> CreateOrganization(CreateOrganizationModel? request)
    {
        try
        {
            Guid userId = CurrentUserId();
            if (userId == Guid.Empty)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).SESSION_NOT_FOUND.GetAPIResult();
            }

            // A standalone, unmanaged instance skips the permission lookup entirely; otherwise the
            // user needs the create-organization permission under this provider's code.
            bool canCreateNewOrganizationForAccount = _componentContext.Environment.IsStandalone && !_componentContext.Environment.IsManaged;
            if (!canCreateNewOrganizationForAccount && !await InstanceAccess.HasAsync(_componentContext, userId, "OBROVIK_PROVIDER_AUTHENTICATION_CREATE_ORGANIZATION", AuthenticationProviderCode))
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_CREATION_DISABLED.GetAPIResult();
            }

            // A null request reaches validation as a null name; a null return means the name was
            // rejected.
            string? validName = await ValidOrganizationNameAsync(request?.Name, userId);
            if (validName == null)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_NAME_INVALID.GetAPIResult();
            }

            var result = await CreateOrganizationForUserAsync(userId, validName);
            if (result.Success)
            {
                // The audit event is written only after a successful creation; the organization id
                // is null when Data is not an OrganizationSummary.
                await RecordAuthEventAsync("ORGANIZATION_CREATED", true, userId, validName, _contextAccessor.HttpContext, null, (result.Data as OrganizationSummary)?.Id);
            }
            return result;
        }
        catch (TalteRexException exception)
        {
            // Workspace exceptions keep their own error result, while any other exception is
            // logged and returned as a generic error carrying its message.
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, exception.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
        }
    }
}

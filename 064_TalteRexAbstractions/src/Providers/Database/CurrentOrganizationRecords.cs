/*
 * The organization the caller is working in, as the authentication provider answers it; records
 * of organization-scoped collections are read and written within it.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;

namespace TalteRex.Abstractions.Providers.Database;

public static class CurrentOrganizationRecords
{
    /// <summary>The caller's active organization; throws ORGANIZATION_REQUIRED when there is none.</summary>
    public static async Task<Guid> GetOrganizationId(IComponentActionsContext actions)
    {
        APIResult result = await actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Authentication().GetActiveOrganization,
        });
        OrganizationSummary? organization = result.Success
            ? ActionHelper.DeserializeSingleValue<OrganizationSummary>(result.Data)
            : null;
        if (organization is null || organization.Id == Guid.Empty)
        {
            throw new TalteRexException(ErrorCodes.Get().Authentication().ORGANIZATION_REQUIRED);
        }

        return organization.Id;
    }
}

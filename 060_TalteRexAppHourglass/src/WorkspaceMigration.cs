/*
 * The workspace migration that SetupOrganizations runs: records of the app's organization-owned
 * collections written before organizations existed (no Organization value) are given the default
 * organization. Records that already carry one are left alone, so a rerun changes nothing. The
 * outcome's Error is null on success and the failure's text otherwise.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Hourglass;

public partial class HourglassApp
{
    private sealed record MigrationOutcome(string? Error);

    private static class WorkspaceMigration
    {
        public static async Task<MigrationOutcome> RunAsync(IComponentActionsContext actions, ILogger logger)
        {
            APIResult found = await actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetDefaultOrganization,
            }, null);
            OrganizationSummary? organization = found.Success ? ActionHelper.DeserializeSingleValue<OrganizationSummary>(found.Data) : null;
            if (organization == null || organization.Id == Guid.Empty)
            {
                return new MigrationOutcome("The default organization does not exist yet.");
            }

            foreach (string collection in OrganizationCollections)
            {
                APIResult updated = await actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                    Data = new UpdateRecordsByConditionsModel
                    {
                        Collection = collection,
                        Data = new Dictionary<string, object> { ["Organization"] = organization.Id },
                        Parameters = [new DatabaseQuerySearchItem { Name = "Organization", Condition = AttributeCondition.Equal, Value = null }],
                    },
                }, null);
                // The provider answers RECORDS_UPDATION_FAILED without detail when no record was
                // unset, which is the goal here rather than a failure.
                if (!updated.Success && !(updated.ErrorCode == ErrorCodes.Get().Database().RECORDS_UPDATION_FAILED.Code
                    && string.IsNullOrEmpty(updated.AdditionalErrorInformation)))
                {
                    return new MigrationOutcome(updated.AdditionalErrorInformation ?? updated.Message ?? updated.ErrorCode);
                }
                logger.LogInformation("{Collection}: records without an organization given {Organization}", collection, organization.Id);
            }
            return new MigrationOutcome(null);
        }
    }
}

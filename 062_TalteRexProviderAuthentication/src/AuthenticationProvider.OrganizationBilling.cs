/*
 * Lets an allowed caller set an organization's billing plan or run organization migrations, and
 * reports the configuration check as passing. Every entry point reads the caller, returns
 * ORGANIZATION_PERMISSION_DENIED before doing any work if the caller is not allowed, and otherwise
 * hands off to the plugin or to the migration steps.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;

namespace TalteRex.Provider.Authentication
{
	public partial class AuthenticationProvider: TalteRexProviderBase, IAuthenticationProvider
	{
		public async Task<APIResult> SetOrganizationBilling(object obj)
		{
			// Permission comes from the ambient caller context; the payload is never used to
			// decide who may call.
			ActionCallerContext? caller = ActionCallerContextAccessor.CurrentContext;

			bool isPlatformCaller = caller is { Type: CallerType.Component }
				&& BillingComponents.Contains(caller.ComponentCode ?? "");

			// A user caller is accepted only when its ComponentCode parses as a Guid that the
			// environment reports as root.
			bool isRootOrg = caller is { Type: CallerType.User }
				&& Guid.TryParse(caller.ComponentCode, out Guid orgId)
				&& _componentContext.Environment.IsRoot(orgId);

			if (!isPlatformCaller && !isRootOrg)
			{
				return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
			}

			// If the payload deserializes to null, an empty model is used, so the plugin still
			// receives a request.
			SetOrganizationBillingModel request = ActionHelper.DeserializeSingleValue<SetOrganizationBillingModel>(obj)
				?? new SetOrganizationBillingModel();

			// A null PlanStatus skips the check. Otherwise it is trimmed and upper-cased only for
			// this comparison, so " active " matches an ACTIVE entry, while the request still goes
			// to the plugin unchanged.
			if (request.PlanStatus is not null && OrganizationPlanStatuses.All.Contains(request.PlanStatus.Trim().ToUpperInvariant()) == false)
			{
				return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_PERMISSION_DENIED.GetAPIResult("PlanStatus");
			}

			return await CallPlugin(plugin => plugin.SetOrganizationBilling(request));
		}

		public async Task<APIResult> MigrateOrganizations(ActionCallerContext? caller)
		{
			// A non-user caller or an unparsable code becomes Guid.Empty, and Guid.Empty is always
			// refused.
			Guid orgId = caller?.Type == CallerType.User && Guid.TryParse(caller.ComponentCode, out Guid parsed) ? parsed : Guid.Empty;

			if (orgId == Guid.Empty || !await TalteRex.Abstractions.Providers.Authorization.InstanceAccess.HasAsync(_componentContext, orgId, "OBROVIK_PROVIDER_AUTHENTICATION_SETUP_ORGANIZATIONS", "OBROVIK_PROVIDER_AUTHENTICATION"))
			{
				return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
			}

			// Organizations are migrated before organization roles, and a failure stops the run
			// before roles are touched.
			APIResult orgCode = await MigrateToOrganizationsAsync(_componentContext);
			if (!orgCode.Success)
			{
				return orgCode;
			}

			return await MigrateToOrganizationRolesAsync(_componentContext);
		}

		/// <inheritdoc />
		public override async Task<APIResult> TestConfiguration(Dictionary<string, object>? configs)
		{
			try
			{
				return CoreSuccessCodeExtension.Core(SuccessCodes.Get()).CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
			}
			catch (Exception e)
			{
				Console.WriteLine("========== AUTHENTICATION TEST CONFIGURATION ERROR ==========");
				Console.WriteLine(e.ToString());
				return CoreErrorCodeExtension.Core(ErrorCodes.Get()).INVALID_CONFIGURATION.GetAPIResult(e.Message);
			}
		}
	}
}

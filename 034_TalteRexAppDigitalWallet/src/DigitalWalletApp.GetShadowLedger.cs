/*
 * Returns the most recent credit ledger entries that one organization holds in the built-in
 * billing wallet, for staff callers only. GetShadowLedger first passes the caller through
 * ShadowCallerAsync and reads Organization and Limit from the request. It then uses
 * IsShadowOrganizationAsync to confirm that the organization's plan is flagged IsShadow. Only then
 * does it resolve the billing wallet's pool id, query the ledger collection filtered by both
 * organization and wallet, and sort, cut and project the rows into a compact reply.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Digital.Wallet.Extensions;
using System.Text.Json;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp
{
    /// <summary>
    /// Asks the authentication provider for the organization's plan and reads its IsShadow flag
    /// from the coerced record. A failed plan lookup, or a result that cannot be coerced to a
    /// dictionary, yields false.
    /// </summary>
    private async Task<bool> IsShadowOrganizationAsync(Guid organization)
    {
        var planResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Authentication().GetOrganizationPlan,
            Data = new GetOrganizationPlanModel { OrganizationId = organization }
        });

        var record = planResult.Success ? CoerceDictionary(planResult.Data) : null;
        return record != null && ReadBoolFromContext(record, "IsShadow");
    }

    public async Task<APIResult> GetShadowLedger(object? obj)
    {
        try
        {
            // The gate runs before the request is parsed, so a rejected caller gets the gate's
            // error even when the payload is malformed.
            var (_, clientGateError) = await ShadowCallerAsync(GetShadowLedgerAction);
            if (clientGateError != null)
            {
                return clientGateError;
            }

            // The payload is round-tripped to a JsonElement so both fields can be read whatever
            // shape the caller sent. A non-object payload leaves Organization empty, which fails
            // validation below. A non-string Organization value makes GetString throw, and the
            // outer catch turns that into the generic error.
            var element = JsonSerializer.SerializeToElement(ActionHelper.DeserializeSingleValue<object>(obj));

            var organization = element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty("Organization", out var organizationElement)
                && Guid.TryParse(organizationElement.GetString(), out var parsedOrganization)
                ? parsedOrganization
                : Guid.Empty;

            // Limit falls back to 50 only when it is absent or not a JSON integer. For example,
            // "Limit": "10" (a string) gives 50, while "Limit": 0 or 500 is kept and then rejected
            // by the range check.
            var limit = element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty("Limit", out var limitElement)
                && limitElement.ValueKind == JsonValueKind.Number
                && limitElement.TryGetInt32(out var parsedLimit)
                ? parsedLimit
                : 50;

            if (organization == Guid.Empty || limit < 1 || limit > 200)
            {
                return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult(
                    $"Organization and a Limit of 1-{200} are required.");
            }

            // An organization that exists but is not flagged as shadow gets the same
            // ORGANIZATION_NOT_FOUND as an unknown one. This endpoint never returns ledgers for
            // organizations that are not flagged.
            if (!await IsShadowOrganizationAsync(organization))
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_NOT_FOUND.GetAPIResult();
            }

            // Passing null with BillingWalletCode resolves the built-in billing wallet; ledger
            // rows for other wallets fall outside this query.
            var (walletResolveResult, poolId) = await ResolveWalletPoolIdAsync(null, BillingWalletCode);
            if (!walletResolveResult.Success || poolId == null)
            {
                return walletResolveResult;
            }

            var entries = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER",
                    Parameters = new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem {
                            Name = "Organization",
                            Condition = AttributeCondition.Equal,
                            Value = organization
                        },
                        new DatabaseQuerySearchItem {
                            Name = "Wallet",
                            Condition = AttributeCondition.Equal,
                            Value = poolId.Value
                        }
                    },
                    SelectSettings = new SelectSettings { Page = -1, PageSize = -1 }
                }
            });

            // A failure with error code DB712 is treated as an empty ledger and still produces a
            // success result with Total 0. Any other failure is returned unchanged.
            var ledgerRows = entries.Success
                ? entries.Data as List<Dictionary<string, object?>> ?? new List<Dictionary<string, object?>>()
                : new List<Dictionary<string, object?>>();

            if (!entries.Success && entries.ErrorCode != "DB712")
            {
                return entries;
            }

            // Rows are ordered newest first by the text form of CreatedAt, or of CreatedOn when
            // CreatedAt is missing. Rows with neither sort as empty text and come last. Total in
            // the reply counts every matching row, not just the Limit returned.
            var recent = ledgerRows
                .OrderByDescending(r => r.GetValueOrDefault("CreatedAt")?.ToString() ?? r.GetValueOrDefault("CreatedOn")?.ToString() ?? "")
                .Take(limit)
                .Select(r => new
                {
                    Amount = ReadDecimal(r, "Amount"),
                    TransactionType = r.GetValueOrDefault("TransactionType")?.ToString(),
                    Reference = r.GetValueOrDefault("ExternalReferenceId")?.ToString(),
                    CreatedAt = r.GetValueOrDefault("CreatedAt") ?? r.GetValueOrDefault("CreatedOn")
                })
                .ToList<object>();

            return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_LEDGER_LOADED.GetAPIResult(
                    new { Organization = organization, Total = ledgerRows.Count, Entries = recent });
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }
}

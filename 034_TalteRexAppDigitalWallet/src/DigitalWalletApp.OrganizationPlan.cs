/*
 * Switches the active organization's subscription plan and charges for it from a shared billing
 * wallet. Every helper reaches other components through _componentContext.Actions.RunAction rather
 * than reading their data directly. ChangeOrganizationPlan resolves the active organization and
 * checks that the caller is its owner or root, then looks the plan up in the catalogue. A free
 * plan clears the billing row; a paid plan debits price times seats and writes the billing row
 * before Authentication is told the new plan and status. The row in
 * OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING is the state shared by ChangeOrganizationPlan,
 * SettleOrganizationAsync and FindBillingAsync. Replies from Authentication are parsed as JSON,
 * and missing fields fall back to empty values.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Email;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
{
    // ---- Organization Billing -------------------------------------------
    // The ACTIVE ORGANIZATION is the paying subject. The Plan / PlanStatus
    // columns on the organization row are updated through Authentication's
    // SetOrganizationBilling action, NOT duplicated here.

    public async Task<APIResult> ChangeOrganizationPlan(object obj)
    {
        try
        {
            // The plan code is trimmed and upper-cased so that "pro " and "PRO" match the same
            // catalogue entry. A null request or null plan becomes the empty string and goes
            // through the same catalogue check as any other code.
            var req = ActionHelper.DeserializeSingleValue<ChangeOrganizationPlanModel>(obj);
            string planCode = (req?.Plan ?? "").Trim().ToUpperInvariant();

            OrganizationSummary? organization = await ActiveOrganizationAsync();
            if (organization == null)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get())
                    .ORGANIZATION_REQUIRED.GetAPIResult();
            }
            Guid actingUser = await ResolveAuthenticatedUserIdAsync();
            // Only the organization's owner, or a user the environment treats as root, may change
            // the plan. Any other member gets a permission error before anything is read or
            // charged.
            if (!organization.IsOwner && !_componentContext.Environment.IsRoot(actingUser))
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get())
                    .ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
            }

            PlanCatalogue catalogue = await ReadPlanCatalogueAsync();
            // An unknown code stops here, and the normalised code is echoed back in the error.
            if (!catalogue.Has(planCode))
            {
                return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get())
                    .OBROVIK_APP_DIGITAL_WALLET_PLAN_NOT_FOUND.GetAPIResult(planCode);
            }
            // This is the price per seat; the total charged below is this value times the seat
            // count.
            decimal price = catalogue.PriceOf(planCode);

            // The billing row is read before the same-plan check so the free path can delete it
            // and the paid path can choose between update and insert.
            Dictionary<string, object?>? billing = await FindBillingAsync(organization.Id);
            // Asking for the plan the organization already holds is reported as a success with
            // Charged 0, so a repeated request never charges again. The comparison ignores case.
            if (string.Equals((await OrganizationPlanInfoAsync(organization.Id)).Plan, planCode, StringComparison.OrdinalIgnoreCase))
            {
                return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
                    .OBROVIK_APP_DIGITAL_WALLET_PLAN_CHANGED.GetAPIResult(new { Plan = planCode, Charged = 0m });
            }

            // A price of zero or below is treated as a free plan: no debit is made and no new
            // period is recorded.
            if (price <= 0m)
            {
                // Downgrade to a free plan: take effect NOW. Terminate any
                // billing period.
                if (billing != null)
                {
                    // The row is deleted by the Id stored on the billing row that was read above.
                    await DeleteRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING", ReadGuidFromRecord(billing, "Id"));
                }
                // If Authentication rejects the change, its failure result is passed back
                // unchanged in place of the success code.
                APIResult setFree = await SetOrganizationBillingAsync(organization.Id, planCode, "ACTIVE");
                return setFree.Success
                    ? DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
                        .OBROVIK_APP_DIGITAL_WALLET_PLAN_CHANGED.GetAPIResult(new { Plan = planCode, Charged = 0m })
                    : setFree;
            }

            // Paid plan: charge the acting user now, for the live member count.
            OrganizationPlanInfo info = await OrganizationPlanInfoAsync(organization.Id);
            // Seats are the member count reported by Authentication, but never fewer than one.
            // Example: a price of 5 with 4 members gives an amount of 20; with 0 members the
            // amount is 5.
            int seats = Math.Max(1, info.MemberCount);
            // One timestamp feeds the idempotency key, the reference text and the period bounds,
            // so all three agree.
            DateTime now = DateTime.UtcNow;
            decimal amount = price * seats;
            // The key combines organization, plan and the time to the second, so a later request
            // for the same plan builds a new key. The acting user is the one debited, not the
            // owner.
            APIResult charge = await ChargeAsync(
                organization.Id,
                actingUser,
                amount,
                $"plan:{organization.Id}:{planCode}:{now:yyyyMMddHHmmss}",
                $"{planCode} from {now:yyyy-MM-dd}, {seats} seats");
            if (!charge.Success)
            {
                // When the debit fails, nothing has been written yet: there is no billing row
                // change and no plan change.
                return charge;
            }

            // The period runs one calendar month from now; AddMonths clamps to the month's end, so
            // 31 January ends on 28 or 29 February. ChargedMembers stores the parsed member ids as
            // a JSON array. It can differ from ChargedSeats: a reported count of 0 charges one
            // seat while the list may be empty.
            var values = new Dictionary<string, object?>
            {
                ["Organization"] = organization.Id,
                ["Plan"] = planCode,
                ["Status"] = "ACTIVE",
                ["PeriodStart"] = now,
                ["PeriodEnd"] = now.AddMonths(1),
                ["ChargedSeats"] = seats,
                ["ChargedMembers"] = JsonSerializer.Serialize(info.Members.Select(m => m.User).ToList()),
                ["Kind"] = PlanKind,
                ["PricePerSeat"] = price,
                ["LastError"] = "",
                ["UpdatedAt"] = now
            };
            // An existing billing row read earlier is overwritten in place with the new period;
            // otherwise a new row is inserted.
            APIResult writeBilling = billing == null
                ? await InsertRecordAsync("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING", values)
                : await UpdateRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING", ReadGuidFromRecord(billing, "Id"), values);
            if (!writeBilling.Success)
            {
                return writeBilling;
            }

            // Authentication's plan and status are set last, after the debit and the billing row.
            // The success result reports the amount debited.
            APIResult setServer = await SetOrganizationBillingAsync(organization.Id, planCode, "ACTIVE");
            return setServer.Success
                ? DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
                    .OBROVIK_APP_DIGITAL_WALLET_PLAN_CHANGED.GetAPIResult(new { Plan = planCode, Charged = amount })
                : setServer;
        }
        catch (Exception ex)
        {
            // Any exception becomes a generic error that carries only the exception message.
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Charges the organization's billing row again unless it is already ACTIVE.
    /// </summary>
    private async Task SettleOrganizationAsync(Guid organization)
    {
        Dictionary<string, object?>? row = await FindBillingAsync(organization);
        if (row == null)
        {
            return;
        }
        // A missing Status reads as empty and so is charged. The comparison is case-sensitive, so
        // a lower-case "active" is not skipped.
        if ((ReadStringFromRecord(row, "Status") ?? "") == "ACTIVE")
        {
            return;
        }
        // The catalogue is read fresh, and the current UTC time is passed on for the charge.
        await ChargeOrganizationAsync(organization, row, await ReadPlanCatalogueAsync(), DateTime.UtcNow);
    }

    /// <summary>
    /// Spends from the billing wallet on an idempotent key.
    ///
    /// <paramref name="userId"/> is the user being charged. Pass Guid.Empty for a
    /// system debit with no user to attribute; the row is then attributed to the
    /// organization's owner.
    /// </summary>
    private async Task<APIResult> ChargeAsync(Guid organization, Guid userId, decimal amount, string idempotencyKey, string? reference)
    {
        (APIResult walletLookup, Guid? wallet) = await EnsureBillingWalletAsync();
        // Without a billing wallet id no debit is attempted, and the lookup's own result is
        // returned.
        if (!walletLookup.Success || wallet == null)
        {
            return walletLookup;
        }
        // Guid.Empty falls back to the owner from OrganizationOwnerAsync. That lookup itself
        // yields Guid.Empty when Authentication gives no usable answer.
        Guid user = userId != Guid.Empty ? userId : await OrganizationOwnerAsync(organization);
        // The amount is negated so the ledger records a debit, tagged Plan_Charge and scoped to
        // the organization.
        return await ApplyLedgerMutationAsync(user, wallet.Value, -amount, "Plan_Charge", reference, idempotencyKey, true, organization);
    }

    /// <summary>
    /// The members joined with a name and an email from Authentication's user
    /// lookup. A member the lookup does not return keeps empty name and email.
    /// </summary>
    private async Task<List<object>> BillingMemberRowsAsync(List<Member> members, List<Guid> included, HashSet<Guid> restricted)
    {
        var rows = new List<object>();
        // With no members, the user lookup is skipped entirely.
        if (members.Count == 0)
        {
            return rows;
        }
        // When no explicit included list is given, every member counts as included; the ordering
        // used there has no effect on the set.
        HashSet<Guid> includedSet = included.Count > 0
            ? included.ToHashSet()
            : members.OrderBy(m => m.JoinedOn).Select(m => m.User).ToHashSet();

        // One batch lookup covers all members. A failed or non-array reply leaves every name and
        // email empty.
        APIResult users = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetUsersByIds,
            Data = new GetUsersByIdsModel { Ids = members.Select(m => m.User).ToList() }
        });
        var names = new Dictionary<Guid, (string Name, string Email)>();
        if (users.Success && users.Data != null)
        {
            JsonElement data = JsonSerializer.SerializeToElement(users.Data);
            if (data.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement row in data.EnumerateArray())
                {
                    // The id is taken from Id, else from UserId. Either may be a JSON string or
                    // another kind read through its raw text.
                    Guid id = Guid.Empty;
                    if (row.TryGetProperty("Id", out JsonElement rawId))
                    {
                        Guid.TryParse(rawId.ValueKind == JsonValueKind.String ? rawId.GetString() : rawId.ToString(), out id);
                    }
                    if (id == Guid.Empty && row.TryGetProperty("UserId", out JsonElement rawUserId))
                    {
                        Guid.TryParse(rawUserId.ValueKind == JsonValueKind.String ? rawUserId.GetString() : rawUserId.ToString(), out id);
                    }
                    // Rows with no parseable id are skipped, so those members keep empty name and
                    // email.
                    if (id == Guid.Empty)
                    {
                        continue;
                    }
                    // Fullname wins over Username. A Fullname that is present but null gives an
                    // empty name, and Username is not tried.
                    string name = row.TryGetProperty("Fullname", out JsonElement fullname)
                        ? fullname.GetString() ?? ""
                        : (row.TryGetProperty("Username", out JsonElement username) ? username.GetString() ?? "" : "");
                    string email = row.TryGetProperty("Email", out JsonElement rawEmail) ? rawEmail.GetString() ?? "" : "";
                    // A later row with the same id overwrites an earlier one.
                    names[id] = (name, email);
                }
            }
        }
        // Rows keep join order, oldest first. Members with no join date hold DateTime.MinValue, so
        // they sort first and report JoinedOn as null.
        foreach (Member member in members.OrderBy(x => x.JoinedOn))
        {
            // A member missing from the lookup gets a default tuple whose strings are null, hence
            // the ?? "" below.
            names.TryGetValue(member.User, out (string Name, string Email) who);
            rows.Add(new
            {
                User = member.User,
                Name = who.Name ?? "",
                Email = who.Email ?? "",
                JoinedOn = member.JoinedOn == DateTime.MinValue ? (DateTime?)null : member.JoinedOn,
                Included = includedSet.Contains(member.User),
                Restricted = restricted.Contains(member.User)
            });
        }
        return rows;
    }

    /// <summary>
    /// Asks the Payment Gateway for a billing portal for the active organization,
    /// returning to this app's billing page.
    /// </summary>
    public async Task<APIResult> OpenBillingPortal(object obj)
    {
        try
        {
            OrganizationSummary? organization = await ActiveOrganizationAsync();
            if (organization == null)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get())
                    .ORGANIZATION_REQUIRED.GetAPIResult();
            }
            Guid actingUser = await ResolveAuthenticatedUserIdAsync();
            // This is the same owner-or-root gate as in ChangeOrganizationPlan.
            if (!organization.IsOwner && !_componentContext.Environment.IsRoot(actingUser))
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get())
                    .ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
            }

            // The base URL is trimmed and trailing slashes are stripped, so a value ending in "/"
            // still joins with exactly one slash before app/digital-wallet/billing.
            string baseUrl = (_componentContext.Environment.GetEnv("OBROVIK_BASE_URL") ?? "").Trim().TrimEnd('/');
            if (baseUrl.Length == 0)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC
                    .GetAPIResult("OBROVIK_BASE_URL is not set on this instance.");
            }
            string returnUrl = baseUrl + "/app/digital-wallet/billing";

            // The payment gateway's reply is returned unchanged as this action's result.
            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_CREATE_BILLING_PORTAL",
                Data = new Dictionary<string, object?>
                {
                    ["OrganizationId"] = organization.Id,
                    ["ReturnUrl"] = returnUrl
                }
            });
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Asks Authentication for an organization's plan info, including its live
    /// membership.
    /// </summary>
    private async Task<OrganizationPlanInfo> OrganizationPlanInfoAsync(Guid organization)
    {
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetOrganizationPlan,
            Data = new GetOrganizationPlanModel { OrganizationId = organization }
        });
        // The reply is read twice: as a dictionary for Plan, PlanStatus and MemberCount, and as
        // JSON below for the member lists and IsDefault.
        Dictionary<string, object?>? info = result.Success ? CoerceDictionary(result.Data) : null;

        var members = new List<Member>();
        var restricted = new List<Guid>();
        bool isDefault = false;
        if (result.Success && result.Data != null)
        {
            JsonElement data = JsonSerializer.SerializeToElement(result.Data);
            if (data.ValueKind == JsonValueKind.Object)
            {
                if (data.TryGetProperty("Members", out JsonElement rawMembers) && rawMembers.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement row in rawMembers.EnumerateArray())
                    {
                        // Members without a parseable User id are dropped, so Members can be
                        // shorter than MemberCount.
                        if (row.TryGetProperty("User", out JsonElement rawId) && Guid.TryParse(rawId.GetString(), out Guid id))
                        {
                            // Join dates are parsed with the invariant culture and moved to UTC. A
                            // missing or unparseable date becomes DateTime.MinValue, which
                            // BillingMemberRowsAsync shows as null.
                            DateTime joined = row.TryGetProperty("JoinedOn", out JsonElement rawJoined)
                                && rawJoined.ValueKind == JsonValueKind.String
                                && DateTime.TryParse(rawJoined.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime when)
                                ? when : DateTime.MinValue;
                            members.Add(new Member(id, joined));
                        }
                    }
                }
                if (data.TryGetProperty("RestrictedMembers", out JsonElement rawRestricted) && rawRestricted.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement id in rawRestricted.EnumerateArray())
                    {
                        // Restricted ids that do not parse as a Guid are skipped.
                        if (Guid.TryParse(id.GetString(), out Guid guid))
                        {
                            restricted.Add(guid);
                        }
                    }
                }
                // IsDefault is true only for a JSON true; the string "true" counts as false.
                isDefault = data.TryGetProperty("IsDefault", out JsonElement rawDefault) && rawDefault.ValueKind == JsonValueKind.True;
            }
        }

        // When the call fails, every field falls back: empty plan and status, zero members and
        // empty lists. Plan and status are upper-cased to match the normalised catalogue codes.
        return new OrganizationPlanInfo(
            (ReadString(info ?? new Dictionary<string, object?>(), "Plan") ?? "").ToUpperInvariant(),
            (ReadString(info ?? new Dictionary<string, object?>(), "PlanStatus") ?? "").ToUpperInvariant(),
            (int)(ReadLong(info ?? new Dictionary<string, object?>(), "MemberCount") ?? 0L),
            members, restricted, isDefault);
    }
    private async Task<OrganizationSummary?> ActiveOrganizationAsync()
    {
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetActiveOrganization,
            Data = new { }
        });
        OrganizationSummary? summary = result.Success ? ActionHelper.DeserializeSingleValue<OrganizationSummary>(result.Data) : null;
        // Null is returned both when the call fails and when the reply has an empty Id, so callers
        // need only the null check.
        return summary != null && summary.Id != Guid.Empty ? summary : null;
    }
    private async Task<Guid> OrganizationOwnerAsync(Guid organization)
    {
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetOrganizationPlan,
            Data = new GetOrganizationPlanModel { OrganizationId = organization }
        });
        Dictionary<string, object?>? info = result.Success ? CoerceDictionary(result.Data) : null;
        // The owner comes from the same GetOrganizationPlan call as the plan info; a failed call
        // yields Guid.Empty.
        return info == null ? Guid.Empty : ReadGuid(info, "Owner");
    }

    private async Task NotifyOwnerAsync(Guid organization, (string Subject, string Body) message)
    {
        // This is best effort: any failure is written to the console and swallowed, so a
        // notification never breaks the caller.
        try
        {
            Guid owner = await OrganizationOwnerAsync(organization);
            // With no known owner, nothing is looked up or sent.
            if (owner == Guid.Empty)
            {
                return;
            }
            // One small lookup for the owner's address; without one, no mail is sent.
            APIResult user = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetUsersByIds,
                Data = new GetUsersByIdsModel { Ids = new List<Guid> { owner } }
            });
            // A default JsonElement has the Undefined kind, so a failed lookup falls through to
            // the empty address.
            JsonElement data = user.Success && user.Data != null ? JsonSerializer.SerializeToElement(user.Data) : default;
            string address = "";
            // Only the first returned row's Email is used.
            if (data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0 && data[0].TryGetProperty("Email", out JsonElement rawEmail))
            {
                address = rawEmail.GetString() ?? "";
            }
            if (address.Length == 0)
            {
                return;
            }
            await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = EmailProviderActionsExtension.Email(ProviderActionsExtension.Provider(Actions.Get())).SendEmailAsync,
                Data = new SendEmailAsyncModel
                {
                    EmailRequest = new EmailRequest { Subject = message.Subject, Body = message.Body, Receivers = new List<string> { address } }
                }
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DigitalWallet] Owner of {organization} was not told: {ex.Message}");
        }
    }
    /// <summary>
    /// The organization's billing row, or null when it has none.
    /// </summary>
    private async Task<Dictionary<string, object?>?> FindBillingAsync(Guid organization)
    {
        // Matches on the Organization column and returns the first row found, or null when there
        // is none.
        return (await GetRecordsAsync("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING", new List<DatabaseQuerySearchItem>
        {
            new() { Name = "Organization", Condition = AttributeCondition.Equal, Value = organization, CaseSensitive = false }
        }, null)).FirstOrDefault();
    }

    private async Task<decimal> OrganizationBalanceAsync(Guid organization)
    {
        Dictionary<string, object?>? wallet = await FindWalletByCodeAsync(BillingWalletCode);
        if (wallet == null) return 0m;
        // The balance is the CreditBalance of the billing wallet's row for this organization,
        // looked up with Guid.Empty as the user. A missing wallet or missing row reads as zero.
        Dictionary<string, object?>? row = await FindUserWalletRowAsync(Guid.Empty, ReadGuidFromRecord(wallet, "Id"), organization);
        return row == null ? 0m : ReadDecimal(row, "CreditBalance");
    }

    /// <summary>
    /// Returns the billing wallet's id (the seeded "dorravel_credits" row),
    /// creating the row defensively if it has not been seeded yet.
    /// </summary>
    private async Task<(APIResult Result, Guid? WalletId)> EnsureBillingWalletAsync()
    {
        // The wallet is found by its code, so every charge debits the same wallet row.
        Dictionary<string, object?>? wallet = await FindWalletByCodeAsync(BillingWalletCode);
        if (wallet == null)
        {
            APIResult insert = await InsertRecordAsync("OBROVIK_APP_DIGITAL_WALLET_WALLETS", new Dictionary<string, object?>
            {
                ["Code"] = BillingWalletCode,
                ["Name"] = BillingWalletName,
                ["IsActive"] = true,
                ["SortOrder"] = 0
            });
            // A concurrent first-spend may have inserted the same code and lost
            // the unique race; refetch rather than failing the charge.
            if (!insert.Success && !IsUniqueViolation(insert))
            {
                return (insert, null);
            }
            // The row is re-read after the insert, whether the insert succeeded or lost to a
            // unique violation, to get the stored Id.
            wallet = await FindWalletByCodeAsync(BillingWalletCode);
        }
        // If the row is still missing, the charge gets a not-found error naming the wallet code.
        return wallet == null
            ? (DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get())
                  .OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult(BillingWalletCode), null)
            : (DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
                  .OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED.GetAPIResult(), ReadGuidFromRecord(wallet, "Id"));
    }

    private async Task<APIResult> SetOrganizationBillingAsync(Guid organization, string plan, string status)
    {
        // Authentication owns the Plan and PlanStatus columns, so both changes go through its
        // SetOrganizationBilling action.
        return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).SetOrganizationBilling,
            Data = new SetOrganizationBillingModel { OrganizationId = organization, Plan = plan, PlanStatus = status }
        });
    }

    /// <summary>
    /// Inserts a record through the database provider.
    /// </summary>
    private async Task<APIResult> InsertRecordAsync(string collection, Dictionary<string, object?> data)
    {
        return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
            Data = new InsertRecordModel { Collection = collection, Data = data }
        });
    }

    /// <summary>
    /// Reads a timestamp cell as a UTC DateTime, however it is stored
    /// (a DateTime or a string). Returns null when the key is absent or the
    /// value does not parse.
    /// </summary>
    private static DateTime? ReadDate(Dictionary<string, object?> row, string key)
    {
        // An absent key and a null value both return null.
        if (!row.TryGetValue(key, out object? value) || value == null) return null;
        // A DateTime is relabelled as UTC without shifting its clock value, so a local-kind value
        // keeps the same hours.
        if (value is DateTime dt) return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        // A JsonElement is read only when it is a string; any other value uses ToString.
        string? text = value is JsonElement element ? element.ValueKind == JsonValueKind.String ? element.GetString() : null : value.ToString();
        // Text without an offset is assumed to be UTC, and text with one is converted. Example:
        // 10:00 with +02:00 becomes 08:00 UTC.
        return DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime parsed) ? parsed : null;
    }
}

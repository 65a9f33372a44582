/*
 * Runs organization billing for the wallet. A permission-checked entry point runs a one-pass
 * backfill in the system scope: it reads every organization and skips those already on a plan. For
 * each of the rest it reports the cost per seat and how long the grant lasts; on a real run it
 * also grants credits, seeds the first billing period and sets the plan. Helpers work out which
 * organization a caller may read, which one a user owns, and the names of members. For bundled
 * billing, the entitlement terms lead EnsureBundledBillingAsync to the default organization, where
 * it inserts a billing record and calls GrantAllowanceAsync. That method first expires the
 * previous period's unused credits, measured through SpentSinceAsync, and then adds the new
 * month's.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp {
    // Moves organizations that predate the wallet onto a plan, in one pass. PLAN sets each
    // organization's monthly price per member, CREDITS is the grant each one receives and
    // EXEMPT lists organizations that are not charged. A dry run returns the report and
    // changes nothing; a real run records billing and notifies each owner.
    public async Task<APIResult> MigrateOrganizationsToPlan(object obj) {
        // The try covers both the permission check and the run, so any exception comes back as a
        // GENERIC result carrying its message instead of propagating.
        try {
            Guid userId = await ResolveAuthenticatedUserIdAsync();

            // An empty id means no authenticated caller. That case and a missing permission both
            // give ORGANIZATION_PERMISSION_DENIED, before the system scope is entered.
            if (userId == Guid.Empty
                || !await InstanceAccess.HasAsync(_componentContext, userId, "OBROVIK_APP_DIGITAL_WALLET_MIGRATE_ORGANIZATIONS_TO_PLAN", "OBROVIK_APP_DIGITAL_WALLET")) {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
            }
            // The backfill reaches every organization on the instance, so it runs in the system scope.
            return await _componentContext.DataScope.RunAsSystem(
                "migrate organizations to a plan",
                () => MigrateOrganizationsToPlanAsync(obj));
        } catch (Exception ex) {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    private async Task<APIResult> MigrateOrganizationsToPlanAsync(object obj) {
        try {
            // A body that is missing or can't be read becomes a default model. The plan code is
            // trimmed and upper-cased, so "pro " and "PRO" look up the same catalogue entry.
            MigrateOrganizationsModel request = ActionHelper.DeserializeSingleValue<MigrateOrganizationsModel>(obj) ?? new MigrateOrganizationsModel();
            string planCode = (request.Plan ?? "").Trim().ToUpperInvariant();

            PlanCatalogue catalogue = await ReadPlanCatalogueAsync();

            // An unknown plan, a plan priced at zero or less, or a negative grant all return
            // PLAN_NOT_FOUND with the code. A positive price together with at least one member
            // means every monthly cost below is positive.
            if (!catalogue.Has(planCode) || catalogue.PriceOf(planCode) <= 0 || request.Credits < 0) {
                return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_PLAN_NOT_FOUND.GetAPIResult(planCode);
            }

            decimal price = catalogue.PriceOf(planCode);
            // Exempt ids go into a set, which collapses duplicates and makes the lookup for each
            // organization a constant-time check.
            HashSet<Guid> exempt = (request.Exempt ?? []).ToHashSet();

            // Every organization on the instance.
            APIResult organizations = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest {
                Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetAllOrganizations
            });

            // A failed lookup is returned as it is, so the caller sees the provider's error and
            // not an empty report.
            if (!organizations.Success || organizations.Data is null) {
                return organizations;
            }

            // The report gets a row for every organization not yet on a plan, exempt ones
            // included, on both dry and real runs; migrated counts only the organizations whose
            // plan was actually set.
            List<object> report = [];
            int migrated = 0;

            // The data is serialized to a JsonElement so it can be walked whatever its runtime
            // type. Anything other than an array yields no organizations, and the run returns an
            // empty report.
            foreach (JsonElement organization in JsonSerializer.SerializeToElement(organizations.Data).ValueKind == JsonValueKind.Array
                ? JsonSerializer.SerializeToElement(organizations.Data).EnumerateArray()
                : Enumerable.Empty<JsonElement>()) {

                // Each entry holds the organization under "Organization", with MemberCount beside
                // it. GetProperty throws when "Organization" or "Id" is missing, and the outer
                // catch then ends the whole run with a GENERIC result.
                JsonElement org = organization.GetProperty("Organization");
                string plan = org.TryGetProperty("Plan", out JsonElement planProperty) ? planProperty.GetString() ?? "" : "";
                Guid id = Guid.TryParse(org.GetProperty("Id").GetString(), out Guid guid) ? guid : Guid.Empty;
                string name = org.TryGetProperty("Name", out JsonElement nameProperty) ? nameProperty.GetString() ?? "" : "";
                // The member count is clamped to at least 1, so a count that is missing, not an
                // integer, or zero still bills one seat.
                int members = organization.TryGetProperty("MemberCount", out JsonElement memberProperty) && memberProperty.TryGetInt32(out int count) ? Math.Max(1, count) : 1;

                // An organization already on a plan is left there: overwriting it would move
                // that organization onto a tariff it never agreed to.
                if (id == Guid.Empty || plan.Length > 0) {
                    // An id that doesn't parse also skips the entry, and no report row is written
                    // for it.
                    continue;
                }

                bool isExempt = exempt.Contains(id);
                decimal monthly = price * members;
                // Gives the months the grant covers, rounded to one decimal. At price 2 with 3
                // members the monthly cost is 6: 12 credits give 2.0 months, and 10 credits give
                // 10/6, which rounds to 1.7. Exempt organizations report 0.
                decimal months = isExempt || monthly <= 0 ? 0 : Math.Round(request.Credits / monthly, 1);

                report.Add(new {
                    Organization = id,
                    Name = name,
                    Members = members,
                    MonthlyCost = isExempt ? 0 : monthly,
                    MonthsOfCredits = months,
                    Exempt = isExempt
                });

                // A dry run stops here, after the report row, so no wallet, ledger, billing
                // record, plan or notice is touched.
                if (request.DryRun) {
                    continue;
                }

                // Only organizations that are not exempt receive credits, and only when the grant
                // is positive. Exempt organizations still have their plan set below.
                if (!isExempt && request.Credits > 0) {
                    (APIResult credited, Guid? walletId) = await EnsureBillingWalletAsync();
                    if (!credited.Success || walletId is null) {
                        // If the billing wallet can't be had, the run ends with that result and
                        // the remaining organizations are not processed.
                        return credited;
                    }

                    Guid owner = await OrganizationOwnerAsync(id);
                    // Posts the grant with the owner as actor and a reference built from
                    // organization and plan, such as migrate:<id>:PRO. A failed post ends the run
                    // before any billing record is written for this organization.
                    APIResult grant = await ApplyLedgerMutationAsync(owner, (Guid)walletId, request.Credits, "Migration_Credit", "Migration to " + planCode, $"migrate:{id}:{planCode}", false, id);
                    if (!grant.Success) {
                        return grant;
                    }
                }

                if (!isExempt) {
                    // The first period is recorded with a period and a per-seat price before
                    // the plan is set on the organization.
                    DateTime now = DateTime.UtcNow;
                    // The first period runs one month from now. It charges the member count as
                    // seats at the plan's price per seat.
                    APIResult seeded = await InsertRecordAsync("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING", new Dictionary<string, object?> {
                        ["Organization"] = id,
                        ["Plan"] = planCode,
                        ["Status"] = "ACTIVE",
                        ["PeriodStart"] = now,
                        ["PeriodEnd"] = now.AddMonths(1),
                        ["ChargedSeats"] = members,
                        ["PricePerSeat"] = price,
                        ["LastError"] = "",
                        ["UpdatedAt"] = now
                    });

                    // A unique violation does not stop the run, so an existing billing record
                    // still lets the plan be set; any other insert failure ends the run.
                    if (!seeded.Success && !IsUniqueViolation(seeded)) {
                        return seeded;
                    }
                }

                // Exempt organizations get the plan as well, but without a billing record or
                // credits.
                APIResult set = await SetOrganizationBillingAsync(id, planCode, "ACTIVE");
                if (!set.Success) {
                    return set;
                }

                migrated++;

                if (!isExempt && request.Credits > 0 && monthly > 0) {
                    // The end date adds the paid first month plus 30 days for each month of
                    // credits. At 12 credits and 6 a month that is one month plus 60 days.
                    DateTime leaseEnds = DateTime.UtcNow.AddMonths(1).AddDays((double)(request.Credits / monthly * 30));
                    // The notice is sent only when credits were granted. Its wording formats the
                    // months to one decimal and the date as year-month-day.
                    await NotifyOwnerAsync(id, ($"Your organization is now on {planCode}",
                        $"<p>{name} is now on the {planCode} plan, with {request.Credits:0.##} Dorravel credits from us. Your first month is paid. " +
                        $"After that it costs {monthly:0.##} credits a month for {members} members, so the credits last about {months:0.#} months, until around {leaseEnds:yyyy-MM-dd}. " +
                        $"Buy credits before then to keep your plan.</p>"));
                }
            }

            // Organizations counts the report rows, that is, every organization not yet on a plan.
            // Migrated counts the plans actually set, which is always 0 on a dry run.
            return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_BILLING_RUN.GetAPIResult(new {
                DryRun = request.DryRun,
                Plan = planCode,
                Credits = request.Credits,
                Organizations = report.Count,
                Migrated = migrated,
                Report = report
            });
        } catch (Exception ex) {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    // The named organization, or the caller's active one when none is named.
    private async Task<Guid> PoolOrganizationAsync(Guid? named) {
        // A named, non-empty organization wins. Otherwise the caller's active organization is
        // used, or empty when there is none.
        if (named is { } chosen && chosen != Guid.Empty) {
            return chosen;
        }

        return (await ActiveOrganizationAsync())?.Id ?? Guid.Empty;
    }

    private async Task<(APIResult, Guid)> ReadableOrganizationAsync(Guid? named, Guid userId) {
        Guid organization = await PoolOrganizationAsync(named);
        // Empty happens only when no organization is named and the caller has no active one.
        if (organization == Guid.Empty) {
            return (AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_REQUIRED.GetAPIResult(), Guid.Empty);
        }

        // A named organization is readable only by its members; without a name this is the
        // caller's own pool.
        if (named is { } chosen && chosen != Guid.Empty && !await IsOrganizationMemberAsync(chosen, userId)) {
            return (AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).NOT_ORGANIZATION_MEMBER.GetAPIResult(), Guid.Empty);
        }

        // A success result is paired with the resolved id; every error is paired with an empty id.
        return (DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_BALANCE_LOADED.GetAPIResult(), organization);
    }

    private async Task<bool> IsOrganizationMemberAsync(Guid organization, Guid userId) {
        APIResult memberships = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest {
            Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).IsOrganizationMember,
            Data = new IsOrganizationMemberModel { OrganizationId = organization, UserId = userId }
        });

        // Membership counts when the provider returns a boolean true or text that parses as true,
        // such as "True". A failed call or any other data counts as not a member.
        return memberships.Success && (memberships.Data is bool member ? member : bool.TryParse(memberships.Data?.ToString(), out bool parsed) && parsed);
    }

    // The organization the user owns, other than the default and shadow ones. Unless only an
    // owned one is wanted, a user in exactly one organization gets that one.
    private async Task<Guid> OwnOrganizationAsync(Guid userId, bool ownedOnly) {
        if (userId == Guid.Empty) {
            return Guid.Empty;
        }

        APIResult memberships = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest {
            Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetUserOrganizations,
            Data = new GetUserOrganizationsModel { UserId = userId }
        });

        // A failed lookup is treated as having no memberships, and entries with an empty id are
        // dropped before any choice is made.
        List<OrganizationSummary> organizations = memberships.Success
            ? ReadList<OrganizationSummary>(memberships.Data).Where(o => o.Id != Guid.Empty).ToList()
            : [];

        // When several organizations qualify, the first one in the provider's order is returned.
        OrganizationSummary? owned = organizations.FirstOrDefault(o => o.IsOwner && !o.IsDefault && !o.IsShadow);
        if (owned is not null) {
            return owned.Id;
        }

        // The fallback ignores ownership and the default and shadow flags: with ownedOnly false, a
        // lone membership is returned even if it is the default organization.
        return !ownedOnly && organizations.Count == 1 ? organizations[0].Id : Guid.Empty;
    }

    // Adds each row's member name: the display name, or the username when there is none.
    private async Task AddMemberNamesAsync(List<Dictionary<string, object?>> rows) {
        // Ids are collected without duplicates so that one lookup covers every row; rows with no
        // user are left out.
        List<Guid> ids = rows.Select(row => ReadGuidFromRecord(row, "User")).Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0) {
            return;
        }

        APIResult users = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest {
            Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetUsersByIds,
            Data = new GetUsersByIdsModel { Ids = ids }
        });

        // A failed lookup leaves every row unchanged.
        if (!users.Success) {
            return;
        }

        // Grouping by id keeps the first user when the provider repeats one, so ToDictionary can't
        // hit a duplicate key.
        Dictionary<Guid, string> names = ReadList<UserSummary>(users.Data)
            .Where(user => user.Id != Guid.Empty)
            .GroupBy(user => user.Id)
            .ToDictionary(group => group.Key, group => string.IsNullOrWhiteSpace(group.First().DisplayName) ? group.First().Username : group.First().DisplayName);

        foreach (Dictionary<string, object?> row in rows) {
            // UserName is written only when a name that isn't blank was found; otherwise the row
            // keeps whatever it had.
            if (names.TryGetValue(ReadGuidFromRecord(row, "User"), out string? name) && !string.IsNullOrWhiteSpace(name)) {
                row["UserName"] = name;
            }
        }
    }

    // Reads a list of T from action data, given either as a JSON array or as a list.
    private static List<T> ReadList<T>(object? data) where T : class {
        // A JSON array is read case-insensitively, and null entries are dropped by OfType.
        if (data is JsonElement element && element.ValueKind == JsonValueKind.Array) {
            return JsonSerializer.Deserialize<List<T>>(element.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })?.OfType<T>().ToList() ?? [];
        }

        // Any other list goes through ActionHelper; data that is neither an array nor a list gives
        // an empty list.
        return data is System.Collections.IList ? (ActionHelper.DeserializeListValue<T>(data) ?? []).OfType<T>().ToList() : [];
    }

    // Reads the bundled organization terms from the instance's entitlements. Without
    // entitlements, on an unmanaged standalone instance, or when reading fails, nothing
    // is bundled.
    private async Task<BundledTerms> BundledTermsAsync() {
        // An unmanaged standalone instance gets no bundled terms, even when entitlements are
        // present.
        bool isUnmanagedStandalone = _componentContext.Environment.IsStandalone && !_componentContext.Environment.IsManaged;

        if (_obrovikEntitlements is null || isUnmanagedStandalone) {
            return new BundledTerms(0, 0, 0);
        }

        try {
            List<OBROVIKEntitlementItem> items = await _obrovikEntitlements.GetInstanceEntitlements();

            string badge_users = ReadEntitlementValue(items, BundledUsersEntitlement);
            // A value that doesn't parse gives 0, and a negative value is clamped to 0.
            int includedUsers = int.TryParse(badge_users, out int users) ? Math.Max(0, users) : 0;

            string badge_credits = ReadEntitlementValue(items, BundledCreditsEntitlement);
            // Invariant culture with NumberStyles.Number reads "1,000.5" as 1000.5 whatever the
            // server's locale; a negative value is clamped to zero.
            decimal monthlyCredits = decimal.TryParse(badge_credits, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal credits) ? Math.Max(decimal.Zero, credits) : decimal.Zero;

            string badge_seatPrice = ReadEntitlementValue(items, BundledSeatPriceEntitlement);
            decimal seatPrice = decimal.TryParse(badge_seatPrice, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal price) ? Math.Max(decimal.Zero, price) : decimal.Zero;

            return new BundledTerms(includedUsers, monthlyCredits, seatPrice);
        } catch (Exception ex) {
            // A failure is logged and zero terms are returned, so a read error never stops the
            // caller.
            Console.WriteLine("[DigitalWallet] Bundled organization terms not read: " + ex.Message);
            return new BundledTerms(0, decimal.Zero, decimal.Zero);
        }
    }

    // Starts bundled billing for the default organization when the bundled terms apply and
    // the organization has no billing record yet.
    private async Task EnsureBundledBillingAsync(BundledTerms terms, DateTime now) {
        // Terms that don't apply end here, before any organization lookup.
        if (!terms.Applies) {
            return;
        }

        Guid organization = await DefaultOrganizationIdAsync();

        // Without a registered default there is no bundled organization to serve.
        if (organization == Guid.Empty || await FindBillingAsync(organization) is not null) {
            return;
        }

        List<Guid> memberIds = IncludedMembers((await OrganizationPlanInfoAsync(organization)).Members, [], terms.IncludedUsers);

        // Plan and Kind both hold BundledKind. ChargedSeats is 0, and the chosen members are
        // stored as JSON in ChargedMembers. Because AllowanceGranted starts at 0, the first grant
        // has nothing to expire.
        APIResult billing = await InsertRecordAsync("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING", new Dictionary<string, object?> {
            ["Organization"] = organization,
            ["Plan"] = BundledKind,
            ["Kind"] = BundledKind,
            ["Status"] = "ACTIVE",
            ["PeriodStart"] = now,
            ["PeriodEnd"] = now.AddMonths(1),
            ["ChargedSeats"] = 0,
            ["ChargedMembers"] = JsonSerializer.Serialize(memberIds),
            ["PricePerSeat"] = terms.SeatPrice,
            ["AllowanceGranted"] = 0m,
            ["LastError"] = "",
            ["UpdatedAt"] = now
        });

        // A unique violation goes on to the grant, since a record does exist; any other failure is
        // logged and nothing is granted.
        if (!billing.Success && !IsUniqueViolation(billing)) {
            Console.WriteLine("[DigitalWallet] Bundled billing not started: " + billing.ErrorCode);
            return;
        }

        // The month's credits are granted once the billing record exists.
        Dictionary<string, object?>? billed = await FindBillingAsync(organization);
        // The record is read again so that the grant works on the stored row, including its Id.
        // The period start and now are the same moment here.
        if (billed is not null) {
            await GrantAllowanceAsync(organization, billed, terms.MonthlyCredits, now, now);
        }
    }

    // The organization flagged as the instance's default, or empty when there is none.
    private async Task<Guid> DefaultOrganizationIdAsync() {
        APIResult organizations = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest {
            Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetAllOrganizations
        });

        if (!organizations.Success || organizations.Data is null) {
            return Guid.Empty;
        }

        foreach (JsonElement entry in JsonSerializer.SerializeToElement(organizations.Data).ValueKind == JsonValueKind.Array
            ? JsonSerializer.SerializeToElement(organizations.Data).EnumerateArray()
            : Enumerable.Empty<JsonElement>()) {

            // Accepts entries wrapped under "Organization" as well as bare ones.
            JsonElement org = entry.TryGetProperty("Organization", out JsonElement inner) ? inner : entry;

            // The first entry whose IsDefault is a JSON true wins; a string "true" doesn't count.
            if (org.TryGetProperty("IsDefault", out JsonElement flag) && flag.ValueKind == JsonValueKind.True
                && Guid.TryParse(org.GetProperty("Id").GetString(), out Guid id)) {
                return id;
            }
        }

        return Guid.Empty;
    }

    // Converts earlier unused monthly allowances into expired records before granting a new
    // monthly allowance. The first allowance has no prior drawdown window, so it starts clean.
    private async Task<decimal> GrantAllowanceAsync(
        Guid organization,
        Dictionary<string, object?> billing,
        decimal credits,
        DateTime periodStart,
        DateTime now,
        bool rollOver = false) {
        (APIResult walletResult, Guid? walletId) = await EnsureBillingWalletAsync();
        if (!walletResult.Success || walletId is null) {
            // Without a wallet nothing is expired or granted, the record is left untouched, and 0
            // is returned.
            return 0;
        }

        Guid actor = await OrganizationOwnerAsync(organization);
        // Holds the grant from the previous period, which is measured against the spending since
        // that period's stored start.
        decimal granted = ReadDecimal(billing, "AllowanceGranted");
        DateTime previousStart = ReadDate(billing, "PeriodStart") ?? periodStart;

        // Expiry needs a positive earlier grant, no rollover, and a new period that starts after
        // the stored one. With 100 granted, 30 spent and a balance of 50, unused is min(50, 70),
        // which is 50.
        if (!rollOver && granted > decimal.Zero && previousStart < periodStart) {
            decimal spent = await SpentSinceAsync(organization, previousStart, periodStart);
            decimal unused = Math.Min(await OrganizationBalanceAsync(organization), Math.Max(decimal.Zero, granted - spent));

            if (unused > decimal.Zero) {
                // The unused amount is debited as a negative Allowance_Expired entry, which
                // SpentSinceAsync leaves out. Its reference is keyed on the organization and the
                // previous period's start.
                await ApplyLedgerMutationAsync(
                    actor,
                    (Guid)walletId,
                    -unused,
                    "Allowance_Expired",
                    $"Included credits from {previousStart:yyyy-MM-dd} not used",
                    $"allowance-expire:{organization}:{previousStart:yyyyMMddHHmmss}",
                    false,
                    organization);
            }
        }

        // A grant of zero skips the ledger entry but still stores 0 below, so the next period has
        // nothing to expire.
        if (credits > decimal.Zero) {
            APIResult grant = await ApplyLedgerMutationAsync(
                actor,
                (Guid)walletId,
                credits,
                "Plan_Allowance",
                $"Included credits {periodStart:yyyy-MM-dd} to {periodStart.AddMonths(1):yyyy-MM-dd}",
                $"allowance:{organization}:{periodStart:yyyyMMddHHmmss}",
                false,
                organization);

            if (!grant.Success) {
                Console.WriteLine($"[DigitalWallet] Included credits not given to {organization}: {grant.ErrorCode}");
                // A failed grant returns before the record update, so AllowanceGranted keeps the
                // previous period's value.
                return 0;
            }
        }

        // Only AllowanceGranted and UpdatedAt change here; PeriodStart stays as stored and is read
        // back by the next call.
        await UpdateRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING", ReadGuidFromRecord(billing, "Id"), new Dictionary<string, object?> {
            ["AllowanceGranted"] = credits,
            ["UpdatedAt"] = now
        });

        // The credits granted are returned, or 0 on the failure paths above.
        return credits;
    }

    // Usage debited on the organization wallet between two moments. Credits and expired
    // unused allowance are excluded. Used to reconcile whole monthly allowances.
    private async Task<decimal> SpentSinceAsync(Guid organization, DateTime from, DateTime to) {
        decimal spent = 0;

        const string table = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER";
        List<DatabaseQuerySearchItem> search = [
            new DatabaseQuerySearchItem { Name = "Organization", Condition = AttributeCondition.Equal, Value = organization, CaseSensitive = false }
        ];

        // Every ledger row of the organization is fetched, and the time window is filtered in
        // memory.
        foreach (Dictionary<string, object?> row in await GetRecordsAsync(table, search, null)) {
            decimal amount = ReadDecimal(row, "Amount");
            // CreatedAt comes first and CreatedOn is the fallback. A row with neither has a null
            // date, so both comparisons are false and it isn't counted.
            DateTime? entry = ReadDate(row, "CreatedAt") ?? ReadDate(row, "CreatedOn");
            string type = ReadStringFromRecord(row, "TransactionType") ?? "";

            // The window includes from and excludes to. Only negative amounts count, so an entry
            // of -20 adds 20.
            if (amount < 0 && entry >= from && entry < to && type != "Allowance_Expired") {
                spent += -amount;
            }
        }

        return spent;
    }
}

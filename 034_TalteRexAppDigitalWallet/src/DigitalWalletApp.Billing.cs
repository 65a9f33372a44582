/*
 * Charges organizations from their credit pool and manages shadow credits. ChargeOrganizationAsync
 * reads one billing row and takes one of two paths: bundled, which charges the seat price for
 * members outside IncludedMembers, or paid, which charges the plan price per member. It then
 * either renews the period, charges newly added members, or only runs WarnIfLowBalanceAsync. A
 * successful charge writes the prepared row update and lifts restrictions; a failed one moves the
 * row through GRACE to SUSPENDED and either restricts members or changes the organization's
 * status. SetIncludedMembers stores the owner's picks, which IncludedMembers resolves at charge
 * time, and the shadow-credit methods share ShadowCallerAsync for permission checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
{
	/// <summary>
	/// The organization's included members. The owner's picks are kept only while they are still members, capped
	/// at the included count, and padded up to that count from the oldest remaining members.
	/// </summary>
	private static List<Guid> IncludedMembers(List<Member> members,
		List<Guid> picked, int includedUsers)
	{
		// Picks of users who have left are dropped here, so they never take an included slot.
		// Example: members A, B and C joined in that order, picks [C, X, C] and two included users
		// give [C] after filtering, then A is added from the oldest, giving [C, A].
		var existing = members.Select(m => m.User).ToHashSet();
		// Distinct runs before Take, so a repeated pick cannot fill two slots.
		var chosen = picked.Where(existing.Contains).Distinct().Take(includedUsers).ToList();
		foreach (var member in members.OrderBy(m => m.JoinedOn))
		{
			// When the included count is zero or less, nobody is added and the result is empty.
			if (chosen.Count >= includedUsers)
			{
				break;
			}
			if (!chosen.Contains(member.User))
			{
				chosen.Add(member.User);
			}
		}
		return chosen;
	}

	public async Task<APIResult> SetIncludedMembers(object obj)
	{
		try
		{
			// The owner saves who the bundled licence is for. A member no longer in the organization is not
			// counted, and the picks are padded up to the included count from the oldest remaining members.
			var organization = await ActiveOrganizationAsync();
			if (organization == null)
			{
				return ErrorCodes.Get().Authentication().ORGANIZATION_REQUIRED.GetAPIResult();
			}
			var caller = await ResolveAuthenticatedUserIdAsync();
			// Only the organization's owner or the environment's root user may change the list.
			if (!organization.IsOwner && !_componentContext.Environment.IsRoot(caller))
			{
				return ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
			}
			var billing = await FindBillingAsync(organization.Id);
			// The request lives on the bundled plan's row; without that row there is nothing to configure.
			if (billing == null || ReadStringFromRecord(billing, "Kind") != BundledKind)
			{
				return ErrorCodes.Get().DigitalWalletApp()
					.OBROVIK_APP_DIGITAL_WALLET_PLAN_NOT_FOUND.GetAPIResult(BundledKind);
			}
			// A missing body becomes an empty model, so the included list is filled purely from
			// the oldest members.
			var request = ActionHelper.DeserializeSingleValue<SetIncludedMembersModel>(obj)
				?? new SetIncludedMembersModel();
			var terms = await BundledTermsAsync();
			var info = await OrganizationPlanInfoAsync(organization.Id);
			// The response list is computed here from the current members and the unfiltered
			// picks, with the same rule used at charge time.
			var included = IncludedMembers(info.Members, request.Members ?? [], terms.IncludedUsers);
			await UpdateRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING",
				ReadGuidFromRecord(billing, "Id"), new Dictionary<string, object?>
				{
					// The owner's pick stored exactly as picked, unfiltered and unpadded; only the response carries
					// the list as it applies to the current members.
					["IncludedMembers"] = JsonSerializer.Serialize(request.Members ?? []),
					["UpdatedAt"] = DateTime.UtcNow
				});
			// The restriction follows the list now rather than at the next invoice.
			if (info.Restricted.Count > 0)
			{
				// Members outside the new list who were already restricted.
				var stillRestricted = info.Members
					.Select(m => m.User)
					.Where(u => !included.Contains(u) && info.Restricted.Contains(u))
					.ToList();
				// Every member outside the new list, whether restricted or not.
				var chargeable = info.Members
					.Select(m => m.User)
					.Where(u => !included.Contains(u))
					.ToList();
				// A member put back on the list is no longer restricted; with nobody left restricted the
				// restriction is lifted.
				await SetRestrictedMembersAsync(organization.Id,
					chargeable.Count > 0 && stillRestricted.Count > 0 ? chargeable : stillRestricted);
			}
			return SuccessCodes.Get().DigitalWalletApp()
				.OBROVIK_APP_DIGITAL_WALLET_BILLING_LOADED
				.GetAPIResult(new { Included = included });
		}
		catch (Exception e)
		{
			return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
		}
	}

	/// <summary>
	/// Restrict or lift an organization's members together.
	/// </summary>
	private async Task SetRestrictedMembersAsync(Guid organization, List<Guid> members)
	{
		// The list goes through the authentication provider's SetOrganizationBilling action;
		// callers pass an empty list to lift every restriction.
		await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
		{
			Action = Actions.Get().Provider().Authentication().SetOrganizationBilling,
			Data = new SetOrganizationBillingModel { OrganizationId = organization, RestrictedMembers = members }
		});
	}

	/// <summary>
	/// Charges one organization, on the plan it was billed under: bundled pays the seat price for each member
	/// beyond its included ones, paid pays its plan's price per member. When the period ends the next month is
	/// charged for all of them; a member not yet charged within the period is charged at once up to its end.
	/// </summary>
	private async Task<BillingOutcome> ChargeOrganizationAsync(Guid organization,
		Dictionary<string, object?> billing, PlanCatalogue catalogue, DateTime now)
	{
		var billingId = ReadGuidFromRecord(billing, "Id");
		var bundled = ReadStringFromRecord(billing, "Kind") == BundledKind;
		var plan = ReadStringFromRecord(billing, "Plan") ?? "";
		var status = ReadStringFromRecord(billing, "Status") ?? "ACTIVE";
		// A row without dates falls back to now, so periodEnd equals now and the next step is a
		// monthly charge.
		var periodStart = ReadDate(billing, "PeriodStart") ?? now;
		var periodEnd = ReadDate(billing, "PeriodEnd") ?? now;
		var info = await OrganizationPlanInfoAsync(organization);
		// A paid plan never reads the bundled terms; zeroed terms stand in so the later arithmetic
		// needs no branch.
		var terms = bundled ? await BundledTermsAsync() : new BundledTerms(0, 0, 0);
		// A bundled licence whose terms no longer apply has nothing to bill under.
		if (bundled && !terms.Applies)
		{
			// The row goes, and with it any restriction on the organization's members.
			await DeleteRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING", billingId);
			await SetRestrictedMembersAsync(organization, []);
			return new BillingOutcome("REMOVED", 0,
				"The instance's licence no longer bundles users or credits");
		}
		// A row still billing a plan the organization is no longer on is stale: removed rather than charged.
		if (!bundled && !string.Equals(info.Plan, plan, StringComparison.OrdinalIgnoreCase))
		{
			await DeleteRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING", billingId);
			return new BillingOutcome("REMOVED", 0,
				$"Organization is on {info.Plan}, not {plan}");
		}
		// A bundled organization pays for the members outside its included ones; a paid organization pays for
		// every member, and with no members still pays for one seat.
		var price = bundled ? terms.SeatPrice : catalogue.PriceOf(plan);
		var included = bundled
			? IncludedMembers(info.Members,
				ParseGuids(ReadStringFromRecord(billing, "IncludedMembers")), terms.IncludedUsers)
			: [];
		var payers = info.Members
			.Select(m => m.User)
			.Where(u => !included.Contains(u))
			.ToList();
		if (!bundled && payers.Count == 0)
		{
			// Guid.Empty stands for the single seat a memberless paid organization still pays. It
			// also ends up in the stored ChargedMembers list.
			payers.Add(Guid.Empty);
		}
		// The members already charged this period, used only before the period ends.
		var charged = ChargedMembers(billing, info.Members);
		// Once the period has ended every payer is due for the next month; before that only the payers not yet
		// charged within the period are.
		var monthly = now >= periodEnd;
		// Example: bundled, seat price 5, members A to E with A and B included, and C and D
		// already charged. Mid-period, due is [E] and the amount is 5; once the period ends, due
		// is [C, D, E] and the amount is 15.
		var due = monthly ? payers : payers.Where(p => !charged.Contains(p)).ToList();
		var amount = price * due.Count;
		// These fields are written only when payment succeeds. Clearing GraceUntil means a later
		// failure starts a fresh grace period.
		var afterSuccess = new Dictionary<string, object?>
		{
			["UpdatedAt"] = now,
			["LastError"] = "",
			["GraceUntil"] = null,
			["Status"] = "ACTIVE"
		};
		string key;
		string reference;
		if (monthly)
		{
			// A bundled organization is granted its monthly credits each period.
			if (bundled)
			{
				await GrantAllowanceAsync(organization, billing, terms.MonthlyCredits, periodEnd, now,
					catalogue.HandedOutCreditsRollOver);
			}
			// The key depends only on organization and period end, so every run for the same
			// period produces the same key.
			key = $"billing:{organization}:{periodEnd:yyyyMMddHHmmss}";
			reference = $"{(bundled ? "Extra users" : plan)} {periodEnd:yyyy-MM-dd} to {periodEnd.AddMonths(1):yyyy-MM-dd}, {due.Count} members";
			afterSuccess["PeriodStart"] = periodEnd;
			afterSuccess["PeriodEnd"] = periodEnd.AddMonths(1);
			// Included members are stored as charged too, so the mid-period check does not bill
			// them later.
			afterSuccess["ChargedMembers"] = JsonSerializer.Serialize(payers.Concat(included).ToList());
			afterSuccess["ChargedSeats"] = payers.Count;
			afterSuccess["PricePerSeat"] = price;
			// A renewal re-arms the low-balance warning for the next period.
			afterSuccess["LowBalanceNotifiedFor"] = null;
		}
		else if (due.Count > 0)
		{
			// Members not yet charged within the period are charged at once up to its end; the key carries a
			// fingerprint of those members.
			key = $"billing:{organization}:{periodStart:yyyyMMddHHmmss}:members:{Fingerprint(due)}";
			reference = $"{(bundled ? "Extra users" : plan)}: {due.Count} more members to {periodEnd:yyyy-MM-dd}";
			// The period dates stay unchanged; the new members are merged into the stored list,
			// and Distinct drops any repeats.
			afterSuccess["ChargedMembers"] = JsonSerializer.Serialize(charged.Concat(due).Concat(included).Distinct().ToList());
			afterSuccess["ChargedSeats"] = charged.Count + due.Count;
		}
		else
		{
			// Nothing is due - nobody new to bill and the period is not up. The balance is still checked against
			// what the next charge will come to.
			await WarnIfLowBalanceAsync(organization, billing,
				bundled ? price * payers.Count - terms.MonthlyCredits : price * payers.Count, periodEnd, now);
			return new BillingOutcome(status, 0, "Nothing due");
		}
		// A zero amount, such as a bundled organization whose members are all included, counts as
		// paid without calling ChargeAsync, so the period still advances and the row is updated.
		var paid = amount <= 0m
			? SuccessCodes.Get().DigitalWalletApp()
				.OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEDUCTED.GetAPIResult()
			: await ChargeAsync(organization, Guid.Empty, amount, key, reference);
		// A failed charge may be covered by an automatic top-up, after which it is tried once more.
		if (!paid.Success && amount > 0m && await TryAutoTopUpAsync(organization, billing, amount))
		{
			// The retry reuses the same key and reference as the first attempt.
			paid = await ChargeAsync(organization, Guid.Empty, amount, key, reference);
		}
		if (paid.Success)
		{
			// Only now are the period, charged members and status written, so a failed charge
			// leaves the period unadvanced and the next run tries the same charge again.
			await UpdateRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING", billingId, afterSuccess);
			// A paid organization that is not ACTIVE is made active again.
			if (!bundled && !string.IsNullOrEmpty(info.Status)
				&& !string.Equals(info.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
			{
				// Only the status is passed here; the plan argument is left null.
				await SetOrganizationBillingAsync(organization, null, "ACTIVE");
			}
			// Once paid, no member stays restricted.
			if (info.Restricted.Count > 0)
			{
				// Every restriction is lifted, including any placed earlier for another period.
				await SetRestrictedMembersAsync(organization, []);
			}
			return new BillingOutcome("ACTIVE", amount, reference);
		}
		// An unpaid charge starts a grace period; once it has ended the organization is SUSPENDED.
		// A bundled organization keeps its status elsewhere: its unpaid members are restricted instead.
		var graceUntil = ReadDate(billing, "GraceUntil") ?? now.AddDays(catalogue.GraceDays);
		var next = now >= graceUntil ? "SUSPENDED" : "GRACE";
		await UpdateRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING", billingId, new Dictionary<string, object?>
		{
			["Status"] = next,
			["GraceUntil"] = graceUntil,
			["LastError"] = paid.ErrorCode ?? "",
			["UpdatedAt"] = now
		});
		// When the status is unchanged, nothing is restricted, changed or sent again, so the owner
		// hears only about transitions.
		if (string.Equals(status, next, StringComparison.OrdinalIgnoreCase))
		{
			return new BillingOutcome(next, 0, paid.ErrorCode ?? "Not paid");
		}
		if (bundled)
		{
			if (next == "SUSPENDED")
			{
				// On a monthly failure, due holds every payer, so all non-included members are
				// restricted; included members keep access.
				await SetRestrictedMembersAsync(organization, due);
			}
		}
		else
		{
			// A paid organization takes the new status.
			await SetOrganizationBillingAsync(organization, null, next);
		}
		// The failure is logged and the owner notified.
		Console.WriteLine($"[DigitalWallet] Organization {organization}: {next} ({paid.ErrorCode}), grace until {graceUntil:O}");
		// The notice explains what is lost: bundled the extra users' access, paid the plan's features.
		await NotifyOwnerAsync(organization, next == "SUSPENDED"
			? bundled
				? ("Your extra users are on Free", $"<p>The credits in your organization's pool did not pay for {due.Count} extra users this month, and the grace period has ended. Those users have the Free plan's features until you buy credits; everyone included in your plan keeps full access.</p>")
				: ("Your plan is paused", $"<p>The credits in your organization's pool did not cover this month's {amount:0.##} credits, and the grace period has ended. Only the Free plan's features work until you buy credits; then your plan comes back at once.</p>")
			: ("Your credits did not cover this month", $"<p>The credits in your organization's pool did not cover this month's {amount:0.##} credits. Everything keeps working until {graceUntil:yyyy-MM-dd}. Buy credits before then to keep it that way.</p>"));
		// A failed charge always reports zero as the amount taken.
		return new BillingOutcome(next, 0, paid.ErrorCode ?? "Not paid");
	}

	/// <summary>
	/// The advance notice about the upcoming charge, three days or less before the period ends: a pool too short
	/// to cover it gets one notice for that period.
	/// </summary>
	private async Task WarnIfLowBalanceAsync(Guid organization, Dictionary<string, object?> billing,
		decimal nextCharge, DateTime periodEnd, DateTime now)
	{
		// No warning is sent when nothing will be charged, or when more than three days remain
		// before the period end.
		if (nextCharge <= 0 || periodEnd - now > TimeSpan.FromDays(3))
		{
			return;
		}
		var notifiedFor = ReadDate(billing, "LowBalanceNotifiedFor");
		// A stored date within a minute of this period's end counts as already notified for this
		// period. A monthly renewal clears the field, which re-arms the check.
		if (notifiedFor != null && Math.Abs((notifiedFor.Value - periodEnd).TotalMinutes) < 1)
		{
			return;
		}
		var balance = await OrganizationBalanceAsync(organization);
		// Example: the period ends in two days, the next charge is 10 and the pool holds 6, so the
		// row is marked and the owner is notified.
		if (balance >= nextCharge)
		{
			return;
		}
		// The period is marked first, so the notice is sent once per period.
		await UpdateRecordByIdAsync("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING",
			ReadGuidFromRecord(billing, "Id"), new Dictionary<string, object?>
			{
				["LowBalanceNotifiedFor"] = periodEnd,
				["UpdatedAt"] = now
			});
		await NotifyOwnerAsync(organization,
			("Your credits are running low", $"<p>On {periodEnd:yyyy-MM-dd} your organization will be charged {nextCharge:0.##} credits, and its pool holds {balance:0.##}. Buy credits before then so nothing stops.</p>"));
	}

	// The users an organization's bill has been charged for, the row's stored list when there is one,
	// otherwise the ChargedSeats oldest-joined members.
	private static HashSet<Guid> ChargedMembers(Dictionary<string, object?> billing,
		List<Member> members)
	{
		// A stored list that is empty or does not parse falls through to the seat count.
		var charged = ParseGuids(ReadStringFromRecord(billing, "ChargedMembers"));
		if (charged.Count > 0)
		{
			return charged.ToHashSet();
		}
		// With charged seats but no members left, a placeholder seat keeps the set from reading as nobody charged.
		var seats = ReadInt(billing, "ChargedSeats");
		// Example: ChargedSeats 3 with five members treats the three oldest-joined as charged; a
		// count of zero or less gives an empty set.
		var set = members.OrderBy(m => m.JoinedOn).Take(seats).Select(m => m.User).ToHashSet();
		if (seats > 0 && members.Count == 0)
		{
			set.Add(Guid.Empty);
		}
		return set;
	}

	// The guids in a stored JSON list, empty when the record has none or it does not parse.
	private static List<Guid> ParseGuids(string? json)
	{
		if (string.IsNullOrWhiteSpace(json))
		{
			return [];
		}
		try
		{
			// A JSON null gives an empty list. Only JsonException is caught, and any other
			// exception goes to the caller.
			return JsonSerializer.Deserialize<List<Guid>>(json) ?? [];
		}
		catch (JsonException)
		{
			return [];
		}
	}

	// A stable key for a set of members, SHA256's head whichever order they come in.
	private static string Fingerprint(IEnumerable<Guid> members) =>
		Convert.ToHexString(SHA256.HashData(
			Encoding.UTF8.GetBytes(string.Join(",", members.OrderBy(g => g))))).Substring(0, 16);

	/// <summary>
	/// Grants shadow credits to an organization on the billing wallet.
	/// </summary>
	public Task<APIResult> GrantShadowCredits(object obj) =>
		ChangeShadowCreditsAsync(obj, GrantShadowCreditsAction, 1m, "shadow-grant");

	/// <summary>
	/// Takes shadow credits from an organization on the billing wallet.
	/// </summary>
	public Task<APIResult> DebitShadowCredits(object obj) =>
		ChangeShadowCreditsAsync(obj, DebitShadowCreditsAction, -1m, "shadow-debit");

	/// <summary>
	/// The shadow balances of the listed organizations on the billing wallet; organizations that are not
	/// shadow organizations are left out.
	/// </summary>
	public async Task<APIResult> GetShadowBalances(object obj)
	{
		try
		{
			// The caller's id is also used below to look up each organization's wallet row.
			var (callerId, denied) = await ShadowCallerAsync(GetShadowBalancesAction);
			if (denied != null)
			{
				return denied;
			}
			var body = JsonSerializer.SerializeToElement(ActionHelper.DeserializeSingleValue<object>(obj));
			// Ids that do not parse are mapped to Guid.Empty and dropped, and repeats are removed
			// before the count check.
			var organizations = body.ValueKind == JsonValueKind.Object
				&& body.TryGetProperty("Organizations", out var list)
				&& list.ValueKind == JsonValueKind.Array
				? list.EnumerateArray()
					.Select(e => Guid.TryParse(e.GetString(), out var id) ? id : Guid.Empty)
					.Where(id => id != Guid.Empty)
					.Distinct()
					.ToList()
				: new List<Guid>();
			// Both limits apply to distinct valid ids, so a request listing only bad ids is
			// rejected as empty.
			if (organizations.Count == 0 || organizations.Count > MaxShadowBalances)
			{
				return ErrorCodes.Get().DigitalWalletApp()
					.OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA
					.GetAPIResult($"Organizations must list 1-{MaxShadowBalances} ids.");
			}
			var (pool, walletId) = await ResolveWalletPoolIdAsync(null, BillingWalletCode, true);
			if (!pool.Success || walletId == null)
			{
				return pool;
			}
			var balances = new List<object>();
			foreach (var organization in organizations)
			{
				// Organizations that are not shadow organizations are skipped silently rather than
				// reported as errors.
				if (await IsShadowOrganizationAsync(organization))
				{
					var row = await FindUserWalletRowAsync(callerId, walletId.Value, organization);
					balances.Add(new
					{
						Organization = organization,
						Balance = row == null ? 0m : ReadDecimal(row, "CreditBalance")
					});
				}
			}
			return SuccessCodes.Get().DigitalWalletApp()
				.OBROVIK_APP_DIGITAL_WALLET_BALANCE_LOADED
				.GetAPIResult(balances);
		}
		catch (Exception e)
		{
			return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
		}
	}

	// Grants (sign positive) or takes (sign negative) shadow credits on an organization's billing wallet row,
	// keyed by the caller's Key so a repeated request is applied once.
	private async Task<APIResult> ChangeShadowCreditsAsync(object obj, string action, decimal sign, string keyPrefix)
	{
		try
		{
			var (callerId, denied) = await ShadowCallerAsync(action);
			if (denied != null)
			{
				return denied;
			}
			var body = JsonSerializer.SerializeToElement(ActionHelper.DeserializeSingleValue<object>(obj));
			var isObject = body.ValueKind == JsonValueKind.Object;
			var organization = isObject && body.TryGetProperty("Organization", out var organizationElement)
				&& Guid.TryParse(organizationElement.GetString(), out var organizationId)
				? organizationId
				: Guid.Empty;
			// Credits must be a JSON number that fits a decimal; anything else becomes zero and
			// fails validation below.
			var credits = isObject && body.TryGetProperty("Credits", out var creditsElement)
				&& creditsElement.ValueKind == JsonValueKind.Number
				&& creditsElement.TryGetDecimal(out var creditsValue)
				? creditsValue
				: 0m;
			// The key is trimmed before its length is checked, so a key made only of spaces counts
			// as missing.
			var key = isObject && body.TryGetProperty("Key", out var keyElement)
				? (keyElement.GetString() ?? "").Trim()
				: "";
			var reference = isObject && body.TryGetProperty("Reference", out var referenceElement)
				? referenceElement.GetString()
				: null;
			// Credits are always positive here; the direction comes only from sign.
			if (organization == Guid.Empty || credits <= 0m || key.Length == 0 || key.Length > 200)
			{
				return ErrorCodes.Get().DigitalWalletApp()
					.OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA
					.GetAPIResult("Organization, a positive Credits and a Key of up to 200 characters are required.");
			}
			// Requests for organizations that are not shadow organizations get a not-found error,
			// the same answer as for an unknown one.
			if (!await IsShadowOrganizationAsync(organization))
			{
				return ErrorCodes.Get().Authentication().ORGANIZATION_NOT_FOUND.GetAPIResult();
			}
			var (pool, walletId) = await ResolveWalletPoolIdAsync(null, BillingWalletCode, true);
			if (!pool.Success || walletId == null)
			{
				return pool;
			}
			// The prefix and organization are part of the ledger key, so the same caller Key used
			// for a grant and a debit, or for two organizations, yields different keys.
			return await ApplyLedgerMutationAsync(callerId, walletId.Value, sign * credits,
				sign > 0m ? "Shadow_Grant" : "Shadow_Usage", reference,
				$"{keyPrefix}:{organization}:{key}", false, organization);
		}
		catch (Exception e)
		{
			return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
		}
	}

	// The caller of a shadow credits action, with a permission error when nobody is signed in or the caller
	// lacks the action's permission on this app.
	private async Task<(Guid CallerId, APIResult? Denied)> ShadowCallerAsync(string action)
	{
		// The caller id is returned even when access is denied, but callers only use it when
		// Denied is null.
		var callerId = await ResolveAuthenticatedUserIdAsync();
		// An anonymous caller is refused before the permission lookup is made.
		if (callerId == Guid.Empty
			|| !await InstanceAccess.HasAsync(_componentContext, callerId, action, "OBROVIK_APP_DIGITAL_WALLET"))
		{
			return (callerId, ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult());
		}
		return (callerId, null);
	}
}

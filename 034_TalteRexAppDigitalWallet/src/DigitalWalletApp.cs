/*
 * Manages an organization's credit pool. Owners switch saved-card top-up on or off. A top-up path
 * charges the saved card and deposits the matching credit pack. An hourly sweep charges every
 * billing record, and a read endpoint assembles plan, members, balance and next charge. The
 * billing record is the shared state: SetAutoTopUp writes AutoTopUpEnabled and AutoTopUpPriceId,
 * and TryAutoTopUpAsync and GetOrganizationBilling read them back as strings. InstallUpdate has to
 * run first, since it adds those attributes and, if absent, the billing collection itself. A
 * static flag and BillingGate allow only one job registration and one sweep at a time per process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.BackgroundJobs;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.Digital.Wallet;

/// <summary>
/// The Credits app: credits that are bought, spent and refunded through a
/// named action surface, with an append-only ledger. Other apps earn shadow
/// credits; this app converts them into real balance on payment confirmation.
/// Card charges are done by the PaymentGatewayProvider,
/// invoices by the vendor Invoices app — this app owns the balance and ledger.
/// In the cloud instance the balance is organization-scoped (the data scope
/// already carries it) and the account screen walls non-owners.
/// </summary>
public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
{
    /// <summary>
    /// Provider action that charges the organization's saved payment method. TryAutoTopUpAsync
    /// sends it the organization, price ID, idempotency key and a description.
    /// </summary>
    private const string ChargeSavedCardAction = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_CHARGE_SAVED_PAYMENT_METHOD";

    public const string BillingWalletCode = "dorravel_credits";

    private const string BillingWalletName = "Dorravel Credits";
    private const string PlanCurrency = "CREDITS";
    private const string MonthlyCycle = "MONTHLY";
    private const string GraceSetting = "OBROVIK_CLOUD_CONSOLE_GRACE_PERIOD_DAYS";
    private const int DefaultGraceDays = 14;
    /// <summary>
    /// Serves both as the recurring job's name and as the action the job invokes, so each hourly
    /// trigger runs the action of the same name.
    /// </summary>
    private const string BillingJobName = "OBROVIK_APP_DIGITAL_WALLET_RUN_ORGANIZATION_BILLING";

    // Hourly sweep: a debit lands within the hour, and grace side effects
    // (suspend, then Invoices closing) land within an hour of the deadline.
    private const string BillingJobCron = "0 * * * *";

    private const string RegisterRecurringJobAction = "OBROVIK_PROVIDER_BACKGROUND_JOBS_RUN_RECCURING_BACKGOUND_JOB";
    private const string CoreOrganizationPlansAction = "OBROVIK_CORE_GET_ORGANIZATION_PLANS";
    /// <summary>
    /// With a 10 second first delay and 30 seconds before each later try, 20 attempts span about
    /// 580 seconds before registration gives up.
    /// </summary>
    private const int BillingJobRegistrationAttempts = 20;
    /// <summary>
    /// Stays 0 until registration starts. Interlocked.Exchange flips it to 1 exactly once, and
    /// because it is static it is shared by every instance in the process.
    /// </summary>
    private static int _billingJobRegistrationStarted;

    private readonly IComponentContext _componentContext;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IHWSEntitlements _obrovikEntitlements;

    private const string StripeEventCheckoutCompleted = "checkout.session.completed";
    private const string StripeEventAsyncPaymentSucceeded = "checkout.session.async_payment_succeeded";
    private const string StripeEventChargeRefunded = "charge.refunded";
    private const string StripeEventDisputeCreated = "charge.dispute.created";
    private const int BalanceUpdateAttempts = 8;
    private const string ManagedCreditsPath = "/api/v1/instance/organization-credits";
    public const string BundledUsersEntitlement = "OBROVIK_BUNDLED_ORGANIZATION_USERS";
    public const string BundledCreditsEntitlement = "OBROVIK_BUNDLED_ORGANIZATION_CREDITS";
    public const string BundledSeatPriceEntitlement = "OBROVIK_BUNDLED_ORGANIZATION_SEAT_PRICE";
    private const string BundledKind = "BUNDLED";
    private const string PlanKind = "PLAN";
    private const int LowBalanceNoticeDays = 3;
    private const string GrantShadowCreditsAction = "OBROVIK_APP_DIGITAL_WALLET_GRANT_SHADOW_CREDITS";
    private const string DebitShadowCreditsAction = "OBROVIK_APP_DIGITAL_WALLET_DEBIT_SHADOW_CREDITS";
    private const string GetShadowBalancesAction = "OBROVIK_APP_DIGITAL_WALLET_GET_SHADOW_BALANCES";
    private const int MaxShadowBalances = 500;
    private const int MaxShadowKeyLength = 200;
    private const string GetShadowLedgerAction = "OBROVIK_APP_DIGITAL_WALLET_GET_SHADOW_LEDGER";
    private const int MaxShadowLedgerEntries = 200;

    /// <summary>
    /// Stores the active organization's automatic top-up choice on its existing billing record.
    /// Only the owner or a root user may change it. An organization without a billing record gets
    /// PLAN_NOT_FOUND, and no record is created.
    /// </summary>
    public async Task<APIResult> SetAutoTopUp(object obj)
    {
        try
        {
            OrganizationSummary? organization = await ActiveOrganizationAsync();
            if (organization is null)
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_REQUIRED.GetAPIResult();
            }

            // Root users pass the check without owning the organization.
            Guid userId = await ResolveAuthenticatedUserIdAsync();
            if (!organization.IsOwner && !_componentContext.Environment.IsRoot(userId))
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
            }

            // A missing payload falls back to a default model instead of failing.
            SetAutoTopUpModel request = ActionHelper.DeserializeSingleValue<SetAutoTopUpModel>(obj) ?? new SetAutoTopUpModel();
            Dictionary<string, object?>? billing = await FindBillingAsync(organization.Id);
            if (billing is null)
            {
                return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_PLAN_NOT_FOUND.GetAPIResult();
            }

            // Enabled is stored true only when a non-blank price ID comes with it, so Enabled true
            // with PriceId "  " stores false and "". The price ID is trimmed and null becomes
            // empty, which TryAutoTopUpAsync treats as not armed.
            await UpdateRecordByIdAsync(
                "OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING",
                ReadGuidFromRecord(billing, "Id"),
                new Dictionary<string, object?>
                {
                    ["AutoTopUpEnabled"] = request.Enabled && !string.IsNullOrWhiteSpace(request.PriceId),
                    ["AutoTopUpPriceId"] = request.PriceId?.Trim() ?? "",
                    ["UpdatedAt"] = DateTime.UtcNow,
                });

            // The reply carries the request's Enabled and PriceId as received.
            return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_BILLING_LOADED.GetAPIResult(new
                {
                    Enabled = request.Enabled,
                    PriceId = request.PriceId,
                });
        }
        catch (Exception exception)
        {
            // Any exception, including one from the record lookups or update, becomes a GENERIC
            // result carrying its message.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
        }
    }

    /// <summary>
    /// Returns true only when three things succeed: the saved-card charge went through, its product
    /// maps to a credit pack, and that pack's credits were deposited. Every other path, including
    /// exceptions, returns false. The needed amount appears only in the owner's notice.
    /// </summary>
    private async Task<bool> TryAutoTopUpAsync(Guid organization, Dictionary<string, object?> billing, decimal needed)
    {
        try
        {
            // The flag is read back as text, so only a case-insensitive "true" arms top-up. A
            // missing attribute or any other value leaves it off.
            string? enabled = ReadStringFromRecord(billing, "AutoTopUpEnabled");
            bool armed = enabled is not null && enabled.Equals("true", StringComparison.OrdinalIgnoreCase);
            string priceId = ReadStringFromRecord(billing, "AutoTopUpPriceId") ?? "";
            // Both an armed flag and a non-empty price are required, matching the pair
            // SetAutoTopUp writes.
            if (!armed || priceId.Length == 0)
            {
                return false;
            }

            // One top-up per hour at most: the balance this call raises is
            // read before the ledger applies, so the debit right after sees
            // it — but a slow worker that has not written its own charge yet
            // must not buy twice (the bridged debit is what lowers the need,
            // so without this fence the next hourly run would charge again).
            string fence = $"auto-topup:{organization}:{DateTime.UtcNow:yyyyMMddHH}";
            // The fence key is per organization and per UTC hour: calls at 14:05 and 14:55 build
            // the same key, and one at 15:00 builds a new one. The same string goes to the charge
            // as its idempotency key and to the ledger mutation. Once that deposit is recorded,
            // this check stops a second purchase in the same hour.
            if (await LedgerKeyExistsAsync(fence))
            {
                return false;
            }

            // A charge failure (declined card, no card on file) is the normal
            // end of the road for many orgs — the debit just settles short.
            APIResult charged = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = ChargeSavedCardAction,
                Data = new Dictionary<string, object?>
                {
                    ["OrganizationId"] = organization,
                    ["PriceId"] = priceId,
                    ["IdempotencyKey"] = fence,
                    ["Description"] = "Dorravel credits (automatic top-up)",
                },
            });
            // A failed charge or one with no data is logged with its error code, and nothing is
            // deposited.
            if (!charged.Success || charged.Data is null)
            {
                Console.WriteLine($"[DigitalWallet] Automatic top-up for {organization} not charged: {charged.ErrorCode}");
                return false;
            }

            // The charge data is re-serialized to JSON so ProductId and PaymentIntentId can be
            // read whatever its runtime type. A missing or null property becomes an empty string.
            JsonElement written = JsonSerializer.SerializeToElement(charged.Data);
            string productId = written.TryGetProperty("ProductId", out JsonElement product) ? product.GetString() ?? "" : "";
            string intentId = written.TryGetProperty("PaymentIntentId", out JsonElement intent) ? intent.GetString() ?? "" : "";
            // The product-to-pack lookup decides how many credits the payment buys, via
            // bridge.ValueAmount.
            BridgePurchaseContext? bridge = await ResolveBridgePurchaseAsync(productId, "Stripe");
            // An empty AllowedPriceIds list accepts any price. A non-empty one must contain the
            // armed price ID, otherwise nothing is credited.
            if (bridge is null || (bridge.AllowedPriceIds.Count > 0 && !bridge.AllowedPriceIds.Contains(priceId)))
            {
                // Mismatched bridge: the money is already in Stripe — mark it
                // for manual handling instead of crediting the wrong amount.
                Console.WriteLine($"[DigitalWallet] Automatic top-up {intentId} paid for {productId}, which is not a mapped credit pack. Refund it in Stripe.");
                return false;
            }

            (APIResult wallet, Guid? walletId) = await EnsureBillingWalletAsync();
            // Without the billing wallet there is nowhere to deposit, and the method returns
            // false.
            if (!wallet.Success || walletId is null)
            {
                return false;
            }

            Guid owner = await OrganizationOwnerAsync(organization);
            // The deposit is recorded under the organization owner's ID, with the payment intent
            // ID as reference, the fence as key and the organization passed alongside.
            APIResult deposit = await ApplyLedgerMutationAsync(
                owner,
                walletId.Value,
                bridge.ValueAmount,
                "Auto_TopUp",
                intentId,
                fence,
                false,
                organization);
            if (deposit.Success)
            {
                // The owner is notified only after a successful deposit. Amounts print with at
                // most two decimals, so 12.5 shows as 12.5 and 40 as 40.
                await NotifyOwnerAsync(organization, (
                    "Credits topped up automatically",
                    $"<p>Your organization's pool was short of {needed:0.##} credits, so your saved card bought {bridge.ValueAmount:0.##} credits.</p>"));
            }

            return deposit.Success;
        }
        catch (Exception exception)
        {
            // Exceptions are logged and reported as no top-up.
            Console.WriteLine($"[DigitalWallet] Automatic top-up for {organization} failed: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Brings storage to the shape the app needs, in order: Organization attributes on wallets and
    /// ledger, extra billing attributes, the billing collection itself if the probe fails, then the
    /// billing wallet. An already existing attribute counts as done, so rerunning on an up-to-date
    /// store succeeds. Any other failure returns that result at once.
    /// </summary>
    public override async Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null)
    {
        await DeclareIsolationAsync(componentContext);

        try
        {
            // ORGANIZATION promotes a system-only collection; an attribute
            // added first would leave the collection unpromoted.
            foreach (string definitionFile in new[] { "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS", "OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER" })
            {
                APIResult result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = ProviderActionsExtension.Provider(Actions.Get()).Database().AddAttribute,
                    Data = new AddAttributeModel
                    {
                        Collection = definitionFile,
                        AttributeInfo = new AttributeInfo
                        {
                            Name = "Organization",
                            Datatype = AttributeDataType.UniqueIdentifier,
                            IsRequired = false,
                            IsUnique = false,
                            IsForeignKey = false,
                        },
                    },
                });
                // An attribute that already exists counts as success, so a second run moves on
                // instead of failing.
                if (!result.Success && result.ErrorCode != ErrorCodes.Get().Database().ATTRIBUTE_ALREADY_EXISTS.Code)
                {
                    return result;
                }
            }

            // The shared billing record grows its own attributes here, so an install built from
            // the original definition acquires them in place — the fixed ORGANIZATION_BILLINGS
            // definition is in its final release shape and cannot be altered in place later.
            foreach ((string name, AttributeDataType type) in new (string, AttributeDataType)[]
            {
                ("Kind", AttributeDataType.ShortText),
                ("ChargedMembers", AttributeDataType.LongText),
                ("IncludedMembers", AttributeDataType.LongText),
                ("AllowanceGranted", AttributeDataType.Decimal),
                ("LowBalanceNotifiedFor", AttributeDataType.DateTime),
                ("AutoTopUpEnabled", AttributeDataType.Boolean),
                ("AutoTopUpPriceId", AttributeDataType.ShortText),
            })
            {
                // Collection-level probe — the generated provider action's response type tolerates a
                // missing "Records" key, unlike the model-bound helper the bootstrap adds use.
                if ((await GetRecordsRequestAsync("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING", null, 1, null)).ErrorCode is string probeError && probeError != "DB712")
                {
                    // The probe reads one record. A null error code or DB712 lets the attribute
                    // add go ahead. Any other code stops the loop, leaving the remaining
                    // attributes unadded, and the collection check below runs next.
                    break;
                }

                // Each attribute is optional and non-unique, so billing records that already exist
                // stay valid without a value for it.
                APIResult result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = ProviderActionsExtension.Provider(Actions.Get()).Database().AddAttribute,
                    Data = new AddAttributeModel
                    {
                        Collection = "OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING",
                        AttributeInfo = new AttributeInfo
                        {
                            Name = name,
                            Datatype = type,
                            IsRequired = false,
                            IsUnique = false,
                            IsForeignKey = false,
                        },
                    },
                });
                if (!result.Success && result.ErrorCode != ErrorCodes.Get().Database().ATTRIBUTE_ALREADY_EXISTS.Code)
                {
                    return result;
                }
            }

            // Installs that were never wired to the Core "Credits" group in
            // the cloud shell fall back to creating the collection here.
            if ((await GetRecordsRequestAsync("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING", null, 1, null)).ErrorCode is string probeError2 && probeError2 != "DB712")
            {
                // The definition is read from the installation's own definition file. The same
                // object is used first to create the collection and then to register it, and a
                // failure in either step is returned.
                CollectionDefinition? definition = _componentContext.Storage.ReadFileFromInstallation("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING.json");
                APIResult createCollection = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = ProviderActionsExtension.Provider(Actions.Get()).Database().CreateCollectionUsingDefinitionFileObject,
                    Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = definition },
                });
                if (!createCollection.Success)
                {
                    return createCollection;
                }

                APIResult registerCollection = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = ProviderActionsExtension.Provider(Actions.Get()).Database().InsertCollectionInformation,
                    Data = new InsertCollectionInformationModel { CollectionDefinition = definition },
                });
                if (!registerCollection.Success)
                {
                    return registerCollection;
                }
            }

            // Make sure Dorravel credits exists from the start.
            (APIResult walletResult, _) = await EnsureBillingWalletAsync();

            // The version is reported as updated only when the billing wallet exists. Otherwise
            // the wallet's own failure result is returned.
            return walletResult.Success
                ? SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult()
                : walletResult;
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
        }
    }

    /// <summary>
    /// Registers the hourly billing job with the background-jobs provider without blocking the
    /// caller. The once-per-process flag means only the first call does any work, and later calls
    /// return at once.
    /// </summary>
    private void StartBillingJobRegistration()
    {
        if (Interlocked.Exchange(ref _billingJobRegistrationStarted, 1) == 1)
        {
            return;
        }

        // The task is discarded, so the caller never waits for the registration or sees its
        // outcome.
        _ = Task.Run(async () =>
        {
            for (int attempt = 1; attempt <= BillingJobRegistrationAttempts; attempt++)
            {
                // The delay comes before every try, the first one included.
                await Task.Delay(TimeSpan.FromSeconds(attempt == 1 ? 10 : 30));
                try
                {
                    APIResult? registered = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = RegisterRecurringJobAction,
                        Data = new RunReccuringBackgoundJobModel
                        {
                            JobName = BillingJobName,
                            Cron = BillingJobCron,
                            ActionRequest = new TalteRexComponentActionRequest
                            {
                                Action = BillingJobName,
                                Data = new Dictionary<string, object?>(),
                            },
                        },
                    });
                    // A null or unsuccessful result moves on to the next attempt without logging.
                    if (registered?.Success ?? false)
                    {
                        Console.WriteLine($"[DigitalWallet] Organization billing job registered ({BillingJobCron}, UTC)");
                        return;
                    }
                }
                catch (Exception exception)
                {
                    // Exceptions are reported only on the last attempt; earlier ones pass
                    // silently.
                    if (attempt == BillingJobRegistrationAttempts)
                    {
                        Console.WriteLine("[DigitalWallet] Organization billing job not registered: " + exception.Message);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Entry point of the hourly sweep. When another sweep holds the gate, this call returns
    /// success with Skipped = true instead of waiting. Otherwise the work runs as system through
    /// DataScope.RunAsSystem.
    /// </summary>
    public async Task<APIResult> RunOrganizationBilling(object? obj)
    {
        // The billing sweep is the heaviest routine job in the instance: per
        // tenant it enumerates plans, deletes missing accounts, debits and may
        // suspend — fanned across tenants in parallel it saturates the shared
        // pgbouncer pool and wedges other background jobs (their lease updates
        // time out against the full client pool). Admit one sweep per process;
        // the next hourly trigger picks up whatever a cancelled attempt left.
        if (!await BillingGate.WaitAsync(0))
        {
            // The skipped reply returns before the try, so the finally never releases a gate this
            // call did not take.
            return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_BILLING_RUN.GetAPIResult(new { Skipped = true });
        }

        try
        {
            return await _componentContext.DataScope.RunAsSystem("hourly organization billing", RunOrganizationBillingAsync);
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
        }
        finally
        {
            // Released on every path once acquired, exceptions included, so the next trigger can
            // enter.
            BillingGate.Release();
        }
    }

    /// <summary>
    /// Runs in a fixed order: managed credits are collected first, then the plan catalogue and
    /// bundled terms are read and bundled billing is synced. Only after that are billing records
    /// read and charged one by one.
    /// </summary>
    private async Task<APIResult> RunOrganizationBillingAsync()
    {
        await CollectManagedCreditsAsync();

        PlanCatalogue catalogue = await ReadPlanCatalogueAsync();

        // Bundled organizations work off a hidden tier costing the bundled seat price — synced here
        // so the tier's Price tracks changes made on the Terms screen.
        BundledTerms terms = await BundledTermsAsync();
        // Runs before the billing records are read below, so this sweep charges from the records
        // as they stand after that sync.
        await EnsureBundledBillingAsync(terms, DateTime.UtcNow);

        List<object> outcomes = new();
        List<Dictionary<string, object?>> billings = await GetAllRecordsAsync("OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING", null, null, 200);
        // Organizations are charged one after another. An exception from any of them leaves this
        // method and ends the sweep, and RunOrganizationBilling returns GENERIC.
        foreach (Dictionary<string, object?> billing in billings)
        {
            Guid organization = ReadGuidFromRecord(billing, "Organization");
            // A record whose Organization is the empty GUID is charged without entering an
            // organization scope. Every other record is charged inside RunInOrganization for its
            // own organization. Each charge gets the UTC time read at that moment.
            BillingOutcome outcome = organization == Guid.Empty
                ? await ChargeOrganizationAsync(organization, billing, catalogue, DateTime.UtcNow)
                : await _componentContext.DataScope.RunInOrganization(organization, () => ChargeOrganizationAsync(organization, billing, catalogue, DateTime.UtcNow));
            // The per-organization status, amount charged and reason collected here form the job's
            // reply.
            outcomes.Add(new { Organization = organization, outcome.Status, outcome.Charged, outcome.Reason });
        }

        return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
            .OBROVIK_APP_DIGITAL_WALLET_BILLING_RUN.GetAPIResult(outcomes);
    }

    /// <summary>
    /// Builds the billing summary for the caller's active organization. It needs an active
    /// organization but makes no owner check; it reports IsOwner in the reply.
    /// </summary>
    public async Task<APIResult> GetOrganizationBilling(object? obj)
    {
        try
        {
            OrganizationSummary? organization = await ActiveOrganizationAsync();
            if (organization is null)
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_REQUIRED.GetAPIResult();
            }

            PlanCatalogue catalogue = await ReadPlanCatalogueAsync();
            OrganizationPlanInfo info = await OrganizationPlanInfoAsync(organization.Id);
            Dictionary<string, object?>? billing = await FindBillingAsync(organization.Id);
            decimal balance = await OrganizationBalanceAsync(organization.Id);
            // The per-member price comes from the catalogue entry for the organization's plan.
            decimal price = catalogue.PriceOf(info.Plan);

            // A bundled organization lists its covered members read-only —
            // the cycle's coverage is locked until the period ends.
            List<Guid> included = billing is not null && ReadStringFromRecord(billing, "Kind") == BundledKind
                ? ParseGuids(ReadStringFromRecord(billing, "IncludedMembers"))
                : new List<Guid>();
            // Restricted members become a set for lookups while member rows are built.
            HashSet<Guid> restricted = info.Restricted.ToHashSet();
            List<object> members = await BillingMemberRowsAsync(info.Members, included, restricted);

            // NextCharge is the per-member price times the member count, so 5 credits × 4 members
            // gives 20. NextChargeOn is the record's PeriodEnd, and a blank plan status shows as
            // ACTIVE. Without a billing record, the dates, the bundled block and the top-up block
            // are all null. The top-up flag is read with the same case-insensitive "true" rule as
            // TryAutoTopUpAsync.
            return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_BILLING_LOADED.GetAPIResult(new
                {
                    Organization = organization.Id,
                    Name = organization.Name,
                    IsOwner = organization.IsOwner,
                    Plan = info.Plan,
                    PlanStatus = string.IsNullOrEmpty(info.Status) ? "ACTIVE" : info.Status,
                    Members = info.MemberCount,
                    MemberList = members,
                    PricePerMember = price,
                    Balance = balance,
                    NextChargeOn = billing is null ? null : ReadDate(billing, "PeriodEnd"),
                    NextCharge = price * info.MemberCount,
                    GraceUntil = billing is null ? (DateTime?)null : ReadDate(billing, "GraceUntil"),
                    GraceDays = catalogue.GraceDays,
                    Bundled = billing is not null && ReadStringFromRecord(billing, "Kind") == BundledKind
                        ? new { Terms = await BundledTermsAsync(), IncludedMembers = included, Restricted = info.Restricted }
                        : null,
                    AutoTopUp = billing is null
                        ? null
                        : new
                        {
                            Enabled = ReadStringFromRecord(billing, "AutoTopUpEnabled")?.Equals("true", StringComparison.OrdinalIgnoreCase) == true,
                            PriceId = ReadStringFromRecord(billing, "AutoTopUpPriceId") ?? "",
                        },
                    Plans = catalogue.Plans,
                });
        }
        catch (Exception exception)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
        }
    }
}

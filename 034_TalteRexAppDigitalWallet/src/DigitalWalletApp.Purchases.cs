/*
 * Turns payment events from Stripe and RevenueCat into credit-ledger rows: paid purchases become
 * positive deposits, and refunds become negated copies of those deposits. The public Stripe entry
 * first picks the data scope (the verified buying organization, or system scope) and then runs the
 * real settlement inside it. The settlement dedupes by checkout session, maps the product and
 * price to a wallet and credit amount, picks the receiving organization, and posts the deposit
 * through ApplyLedgerMutationAsync. Deposits and refunds are linked through the ledger's
 * ExternalReferenceId, which holds the session id or "revenuecat-txn:" plus the store transaction.
 * Rejected events return PURCHASE_SKIPPED results; only wallet-pool and ledger failures return
 * their own results.
 */
using System.Linq;
using TalteRex.Abstractions.Core;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;
using TalteRex.Abstractions.Providers.Database;
using CoreSuccessCodes = TalteRex.Abstractions.Core.SuccessCodes;

namespace TalteRex.App.Digital.Wallet;

/// <summary>
/// Digital wallet and credits app.
/// </summary>
public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
{
    /// <summary>
    /// Reverses a Stripe purchase when its charge is refunded or disputed: looks up the credits the
    /// settlement deposited (by checkout session id), negates them, and posts the reversal.
    /// </summary>
    private async Task<APIResult> ReverseStripePurchaseAsync(Dictionary<string, object> context, string eventType)
    {
        // The reversal is keyed by the checkout session, because the settlement stored the session
        // id as the deposit's external reference whenever one existed.
        string? sessionId = ReadString(context, "SessionId");
        // FullyRefunded arrives as text; only a value that bool.TryParse reads as true ("true" or
        // "True") counts as a full refund, so a missing or unparsable value takes the
        // partial-refund path.
        bool isFullRefund = bool.TryParse(ReadString(context, "FullyRefunded"), out bool fullyRefunded) && fullyRefunded;

        // Without a session id there is no way to find the deposit, so the event is acknowledged
        // as skipped rather than failed.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return CoreSuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED.GetAPIResult(new
            {
                Reason = "No checkout session recorded for this payment",
                EventType = eventType
            });
        }

        // A partial refund leaves the credits untouched, since no proportional amount is worked
        // out here; it is only logged so it can be handled by hand.
        if (!isFullRefund)
        {
            Console.WriteLine($"[DigitalWallet] Partial refund on session {sessionId}: credits not reversed automatically.");
            return CoreSuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED.GetAPIResult(new
            {
                Reason = "Partial refund: credits not reversed automatically",
                SessionId = sessionId
            });
        }

        // The lookup returns the first positive ledger row for the session, so an earlier reversal
        // row with a negative amount is never picked as the thing to undo.
        Dictionary<string, object>? deposit = await FindSessionDepositAsync(sessionId);
        if (deposit == null)
        {
            return CoreSuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED.GetAPIResult(new
            {
                Reason = "No wallet deposit for this session",
                SessionId = sessionId
            });
        }

        // User, wallet, organization and amount all come from the stored deposit row rather than
        // the refund event, so the reversal hits exactly the wallet and scope that were credited.
        Guid user = ReadGuidFromRecord(deposit, "User");
        Guid wallet = ReadGuidFromRecord(deposit, "Wallet");
        decimal credits = ReadDecimal(deposit, "Amount");

        // The deposited amount is negated, so a 500-credit deposit posts a -500 "Refund" row, and
        // the key "stripe-reversal:" plus the session gives the reversal its own idempotency key,
        // separate from the deposit's "stripe-session:" key.
        return await ApplyLedgerMutationAsync(
            user,
            wallet,
            -credits,
            "Refund",
            sessionId,
            "stripe-reversal:" + sessionId,
            requireSufficientBalance: false,
            organizationId: ReadGuidFromRecord(deposit, "Organization"));
    }

    /// <summary>
    /// RevenueCat deposits store "revenuecat-txn:" plus the store transaction id as their external
    /// reference, so the same prefix is added here before the shared ledger lookup.
    /// </summary>
    private Task<Dictionary<string, object>?> FindRevenueCatDepositAsync(string storeTransactionId) =>
        FindSessionDepositAsync("revenuecat-txn:" + storeTransactionId);

    /// <summary>Finds the positive deposit a Stripe/RevenueCat settlement wrote for this session/transaction.</summary>
    private async Task<Dictionary<string, object>?> FindSessionDepositAsync(string sessionId)
    {
        // Queries the credit ledger collection for rows whose ExternalReferenceId equals the given
        // reference, reading only the first page of ten rows.
        var request = new TalteRexComponentActionRequest
        {
            Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER",
                Parameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "ExternalReferenceId",
                        Condition = AttributeCondition.Equal,
                        Value = sessionId
                    }
                },
                SelectSettings = new SelectSettings { PageSize = 10, Page = 0 }
            }
        };

        // A failed database call is raised as an error rather than reported as "no deposit", so
        // callers never treat it the same as a reference that was never credited.
        APIResult lookup = await _componentContext.Actions.RunAction(request, null);
        if (!lookup.Success) throw new InvalidOperationException("Credit ledger lookup failed: " + (lookup.AdditionalErrorInformation ?? lookup.Message));

        // A refund would reference the same session with a negative amount; only the deposit counts.
        return AllRecords(lookup.Data)
            .FirstOrDefault(row => ReadDecimal(row, "Amount") > 0);
    }

    /// <summary>
    /// Called when Stripe checkout session is completed.
    /// Maps the Stripe product to a wallet and applies a credit deposit to the user.
    /// </summary>
    public async Task<APIResult> StripePurchaseComplete(object? obj)
    {
        Console.WriteLine("[DigitalWallet] HOOK_PURCHASE received: StripePurchaseComplete entry.");
        // The context is deserialized here only to choose the data scope; the inner method
        // deserializes the same payload again to do the settlement.
        Dictionary<string, object>? context = ExtractStripeContext(ActionHelper.DeserializeSingleValue<StripePurchaseCompleteModel>(obj)?.PreviousResult);

        // The settlement runs in the organization that bought (from the checkout metadata, once the Stripe
        // handler confirmed the paying customer belongs to it), so it may post ledger and usage rows under
        // that organization's scope.
        Guid organization = context != null
            && ReadNullableBool(context, "OrganizationVerified") == true
            && Guid.TryParse(ReadMetadata(context)!.GetValueOrDefault("organization_id"), out Guid organizationFromMetadata)
            ? organizationFromMetadata
            : Guid.Empty;

        // Organization scope is used only when the checkout metadata carries a parseable
        // organization_id and the Stripe handler marked it verified. Every other case, including
        // an unverified claim, runs as system.
        if (organization != Guid.Empty)
        {
            // Everything the inner method writes, including ledger rows and any settlement, runs
            // under this organization's data scope.
            return await _componentContext.DataScope.RunInOrganization(organization, () => StripePurchaseCompleteAsync(obj));
        }

        // No organization could be named (personal wallet): the settlement still has to deposit.
        return await _componentContext.DataScope.RunAsSystem(
            "Stripe purchase without an organization",
            () => StripePurchaseCompleteAsync(obj));
    }

    /// <summary>
    /// Does the actual Stripe settlement and must run inside the scope chosen by
    /// StripePurchaseComplete. The order of steps is: reversal, paid check, session dedupe,
    /// required fields, idempotency key, product and price mapping, wallet pool, organization
    /// choice, deposit, optional settle.
    /// </summary>
    private async Task<APIResult> StripePurchaseCompleteAsync(object? obj)
    {
        StripePurchaseCompleteModel? model = ActionHelper.DeserializeSingleValue<StripePurchaseCompleteModel>(obj);
        Dictionary<string, object>? context = ExtractStripeContext(model?.PreviousResult);
        Console.WriteLine($"[DigitalWallet] StripePurchaseComplete invoked. Request null={model == null}, PreviousResult null={model?.PreviousResult == null}, context null={context == null}");
        // A null context means the Stripe handler's result data did not reach this hook. This is
        // acknowledged as skipped, so nothing is deposited.
        if (context is null)
        {
            Console.WriteLine("[DigitalWallet] Stripe purchase SKIPPED: no PreviousResult.Data from the Stripe handler (is the Stripe plugin's result reaching this hook?).");
            return CoreSuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED.GetAPIResult(new { Reason = "No PreviousResult.Data from Stripe handler" });
        }

        string? eventType = ReadString(context, "EventType");
        Console.WriteLine($"[DigitalWallet] Stripe event: type={eventType}, id={ReadString(context, "EventId")}, session={ReadString(context, "SessionId")}, paymentStatus={ReadString(context, "PaymentStatus")}, amountCents={ReadLong(context, "AmountCents")}, userId={ReadString(context, "UserId")}, keys=[{string.Join(", ", context.Keys)}]");

        // A refund/chargeback means the money came back, so the credits the original purchase deposited
        // must go too. Otherwise a refunded credit pack keeps its value forever.
        if (eventType == StripeEventChargeRefunded || eventType == StripeEventDisputeCreated)
        {
            // Refunds and disputes are handled before the paid-status check, because they never
            // carry a "paid" checkout status.
            return await ReverseStripePurchaseAsync(context, eventType);
        }

        // Only the two settling event types with a status of "paid" (compared ignoring case) go on
        // to deposit; an ACH session that completes with a different status is skipped here and
        // credited later on its async_payment_succeeded event.
        string? paymentStatus = ReadString(context, "PaymentStatus");

        // Payment Links settle via checkout.session.completed; ACH (async_payment_method) Checkout Sessions
        // settle via checkout.session.async_payment_succeeded. Both carry the same metadata/amount.
        if ((eventType != StripeEventCheckoutCompleted && eventType != StripeEventAsyncPaymentSucceeded)
            || !string.Equals(paymentStatus, "paid", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine($"[DigitalWallet] Stripe purchase SKIPPED: not a paid checkout session (eventType={eventType}, paymentStatus={paymentStatus}).");
            return CoreSuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED.GetAPIResult(new
            {
                Reason = "Not a paid checkout session",
                EventType = eventType,
                PaymentStatus = paymentStatus
            });
        }

        // The event id is still required when a session id exists, because the deposit key and
        // external reference fall back to it when there is no session.
        string? eventId = ReadString(context, "EventId");
        Guid userId = ReadGuid(context, "UserId");

        // The plugin puts the user id in the checkout session metadata (Stripe Payment Link ?metadata[user_id]=...).
        if (userId == Guid.Empty)
        {
            // Parsed from the checkout metadata's user_id; an unparsable or missing value leaves
            // Guid.Empty, which the required-field check below rejects.
            userId = ReadGuidFromMetadata(context, "user_id");
        }

        // AmountCents only has to be present and positive; the credited amount comes from the
        // product mapping, not from the amount charged.
        long? amountCents = ReadLong(context, "AmountCents");
        string? sessionId = ReadString(context, "SessionId");
        // Metadata is read once here and reused for product_id, price_id, purchase_type and
        // organization_id.
        Dictionary<string, string> metadata = ReadMetadata(context)!;

        // The same purchase can settle on two events (session.completed at submit, session.async_payment_succeeded
        // for ACH); the fact that it already deposited is what counts, keyed to the session, not the event.
        if (!string.IsNullOrWhiteSpace(sessionId) && (await FindSessionDepositAsync(sessionId)) != null)
        {
            // This check finds any positive ledger row already referencing the session, which also
            // covers deposits whose idempotency key differs from the one built below.
            return CoreSuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_ALREADY_PROCESSED.GetAPIResult(new { SessionId = sessionId });
        }

        // All three values are checked together, so any one missing value skips the event and
        // reports all three for diagnosis.
        if (string.IsNullOrWhiteSpace(eventId) || userId == Guid.Empty || amountCents is null or <= 0)
        {
            Console.WriteLine($"[DigitalWallet] Stripe purchase SKIPPED: missing EventId/UserId/AmountCents (eventId={eventId}, userId={userId}, amountCents={amountCents}).");
            return CoreSuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED.GetAPIResult(new
            {
                Reason = "Missing EventId, UserId, or AmountCents",
                EventId = eventId,
                UserId = userId,
                AmountCents = amountCents
            });
        }

        // Keying the deposit by the session makes a second delivery of the same purchase a no-op.
        string depositKey = string.IsNullOrWhiteSpace(sessionId)
            ? "stripe:" + eventId
            : "stripe-session:" + sessionId;
        // The key check runs after the session lookup so that events without a session, keyed as
        // "stripe:" plus the event id, are still deduplicated.
        if (await LedgerKeyExistsAsync(depositKey))
        {
            return CoreSuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_ALREADY_PROCESSED.GetAPIResult(new { IdempotencyKey = depositKey });
        }

        // The product id comes only from the checkout metadata; ResolveBridgePurchaseAsync looks
        // it up under the "Stripe" gateway name.
        string? productId = metadata.GetValueOrDefault("product_id");
        BridgePurchaseContext? bridge = await ResolveBridgePurchaseAsync(productId, "Stripe");
        if (bridge == null)
        {
            // No mapping: treat as success so Stripe stops retrying; nothing is credited for this product.
            Console.WriteLine($"[DigitalWallet] Stripe purchase SKIPPED: product '{productId}' is not mapped in wallet_item_payment_gateways (check GatewayName, ExternalProductId, IsActive; metadata keys=[{string.Join(", ", metadata.Keys)}]).");
            return CoreSuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED.GetAPIResult(new
            {
                Reason = "Product is not mapped in wallet_item_payment_gateways",
                ProductId = productId
            });
        }

        // The checkout may sell several prices for one product (monthly/yearly, tiers); the session
        // names the exact price, so a price that is not among the mapped ones buys nothing.
        string? priceIdRaw = metadata.GetValueOrDefault("price_id");
        // An empty AllowedPriceIds list means the mapping does not restrict prices, so any price,
        // or none, is accepted.
        if (bridge.AllowedPriceIds.Count > 0)
        {
            // price_id may list several ids separated by commas; for example "price_a, price_b"
            // splits into two trimmed entries, and the session matches if either one is allowed. A
            // missing price never matches when prices are restricted.
            bool sessionMatchesMapping = !string.IsNullOrWhiteSpace(priceIdRaw)
                && priceIdRaw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Any(bridge.AllowedPriceIds.Contains);

            if (!sessionMatchesMapping)
            {
                Console.WriteLine($"[DigitalWallet] Stripe purchase SKIPPED: price '{priceIdRaw}' is not among the mapped prices [{string.Join(", ", bridge.AllowedPriceIds)}] for product {productId}.");
                return CoreSuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED.GetAPIResult(new
                {
                    Reason = "Price is not mapped for this product in wallet_item_payment_gateways",
                    ProductId = productId,
                    PriceId = priceIdRaw
                });
            }
        }

        // purchase_type defaults to "top_up" and is only passed back in the result; it does not
        // change the deposit.
        string purchaseType = metadata.GetValueOrDefault("purchase_type") ?? "top_up";
        // Each settled session deposits the mapping's fixed credit amount exactly once, whatever
        // quantity or amount was charged.
        decimal depositCredits = bridge.ValueAmount;
        string? walletCodeFromBridge = bridge.WalletCode;

        (APIResult poolResult, Guid? walletPoolId) = await ResolveWalletPoolIdAsync(null, bridge.WalletCode, true);
        // When the mapped wallet code cannot be resolved to a pool, the pool resolver's own result
        // is returned unchanged, so the caller sees that failure.
        if (!poolResult.Success || walletPoolId == null)
        {
            Console.WriteLine($"[DigitalWallet] Stripe purchase FAILED: wallet pool '{bridge.WalletCode}' could not be resolved.");
            return poolResult;
        }

        // The organization named in the checkout metadata receives the credits only when the Stripe handler
        // confirmed that the paying customer belongs to it.
        Guid organizationId = Guid.TryParse(metadata.GetValueOrDefault("organization_id"), out Guid organizationFromMetadata)
            ? organizationFromMetadata
            : Guid.Empty;

        // The named organization is checked against the verification flag the Stripe handler put
        // in the context.
        if (organizationId != Guid.Empty)
        {
            // The flag has three states: true keeps the organization, false refuses the purchase,
            // and null (not checked or not present) drops the claim.
            bool? verified = ReadNullableBool(context, "OrganizationVerified");

            // An explicit mismatch refuses the purchase; an unknown result leaves the buyer's own organization
            // to receive the credits.
            if (verified == false)
            {
                Console.WriteLine($"[DigitalWallet] Stripe purchase refused: session {sessionId} claimed organization {organizationId} but its Stripe customer does not match.");
                return CoreSuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED.GetAPIResult(new
                {
                    Reason = "The paying Stripe customer does not match the claimed organization",
                    SessionId = sessionId,
                    Organization = organizationId
                });
            }

            // Only the null case reaches this point, because false already returned; clearing the
            // organization sends the flow into the own-organization lookup below.
            if (verified != true)
            {
                Console.WriteLine($"[DigitalWallet] Stripe purchase {sessionId ?? eventId}: organization {organizationId} could not be confirmed for the paying customer; the buyer's own organization receives the credits.");
                organizationId = Guid.Empty;
            }
        }

        // Without a named organization, the buyer's own organization receives the credits.
        if (organizationId == Guid.Empty)
        {
            // When the buyer has no organization, OwnOrganizationAsync returns Guid.Empty and the
            // deposit still goes ahead with no organization.
            organizationId = await OwnOrganizationAsync(userId, false);

            if (organizationId == Guid.Empty)
            {
                Console.WriteLine($"[DigitalWallet] Stripe purchase {sessionId ?? eventId}: buyer {userId} has no organization; credits recorded in the personal wallet.");
            }
        }

        Console.WriteLine($"[DigitalWallet] Stripe purchase depositing {depositCredits} credits: user={userId}, pool={walletPoolId.Value}, organization={organizationId}, key={depositKey}");
        // The deposit is recorded as "TopUp" with the session id (or the event id when there is
        // none) as external reference, which is what FindSessionDepositAsync later matches for
        // dedupe and reversal.
        var depositResult = await ApplyLedgerMutationAsync(
            userId,
            walletPoolId.Value,
            depositCredits,
            "TopUp",
            sessionId ?? eventId,
            depositKey,
            requireSufficientBalance: false,
            organizationId: organizationId);

        // A failed deposit returns the ledger's result as is, so the settlement is not reported
        // complete and the optional settle step is skipped.
        if (!depositResult.Success)
        {
            Console.WriteLine($"[DigitalWallet] Stripe purchase deposit FAILED for key {depositKey}.");
            return depositResult;
        }

        // Billing credits bought for an organization settle that organization right away.
        if (organizationId != Guid.Empty && string.Equals(bridge.WalletCode, BillingWalletCode, StringComparison.OrdinalIgnoreCase))
        {
            // Settlement runs only for an organization and only when the mapped wallet code equals
            // BillingWalletCode, compared ignoring case; personal deposits never trigger it.
            await SettleOrganizationAsync(organizationId);
        }

        Console.WriteLine($"[DigitalWallet] Stripe purchase COMPLETE: {depositCredits} credits deposited for user {userId} (key {depositKey}).");

        // The pool record is fetched only to fill WalletCode in the result when the mapping has no
        // wallet code.
        Dictionary<string, object>? creditedPool = await FindWalletByIdAsync(walletPoolId.Value);

        // OrganizationId is sent as null rather than Guid.Empty when credits went to the personal
        // wallet.
        return CoreSuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_PURCHASE_COMPLETE.GetAPIResult(new
        {
            EventId = eventId,
            SessionId = sessionId,
            UserId = userId,
            OrganizationId = organizationId == Guid.Empty ? (Guid?)null : organizationId,
            DepositCredits = depositCredits,
            Wallet = walletPoolId.Value,
            WalletCode = walletCodeFromBridge ?? (creditedPool != null ? ReadStringFromRecord(creditedPool, "Code") : null),
            ProductId = productId,
            PriceId = priceIdRaw,
            BridgeMatched = bridge != null,
            PurchaseType = purchaseType
        });
    }

    /// <summary>
    /// RevenueCat subscription-product purchase handler. Mirrors StripePurchaseComplete.
    /// Maps App Store / Play IAP purchases to a wallet and applies a credit deposit.
    /// </summary>
    public async Task<APIResult> RevenueCatPurchaseComplete(object? obj)
    {
        Console.WriteLine("=======================================");
        Console.WriteLine("WALLET: RevenueCatPurchaseComplete INVOKED");
        Console.WriteLine($"UTC: {DateTime.UtcNow:O}");
        // RevenueCat results are read with the same Stripe model and context extractor, so the
        // RevenueCat handler's data must use the same PreviousResult shape.
        StripePurchaseCompleteModel? model = ActionHelper
            .DeserializeSingleValue<StripePurchaseCompleteModel>(obj);

        Console.WriteLine($"PreviousResult present: {model?.PreviousResult != null}");

        // Unlike the Stripe entry, this handler runs in whatever data scope it was called under;
        // it opens no organization or system scope of its own.
        Dictionary<string, object>? context = ExtractStripeContext(model?.PreviousResult);

        Console.WriteLine("Extracted context: " + (context == null ? "NULL" : string.Join(", ", context.Keys)));

        if (context == null)
        {
            Console.WriteLine("SKIP: No PreviousResult.Data from RevenueCat handler.");
            return CoreSuccessCodes.Get()
                .DigitalWalletApp()
                .OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED
                .GetAPIResult(new
                {
                    Reason = "No PreviousResult.Data from RevenueCat handler"
                });
        }

        // The store transaction id links a purchase to its refund: the deposit stores it,
        // prefixed, as its external reference, and the refund path looks it up the same way.
        string? storeTransactionId = ReadString(context, "StoreTransactionId");

        // RevenueCat refunds arrive as IsRefund. The deposit they must undo is keyed by the store
        // transaction, exactly as Stripe's is keyed by its checkout session.
        if (ReadBoolFromContext(context, "IsRefund"))
        {
            // A refund with no transaction id cannot be matched, so it is treated like a deposit
            // that was never made.
            Dictionary<string, object>? deposit = string.IsNullOrWhiteSpace(storeTransactionId)
                ? null
                : await FindRevenueCatDepositAsync(storeTransactionId);

            if (deposit == null)
            {
                return CoreSuccessCodes.Get()
                    .DigitalWalletApp()
                    .OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED
                    .GetAPIResult(new
                    {
                        Reason = "No wallet deposit for this store transaction",
                        StoreTransactionId = storeTransactionId
                    });
            }

            // Posts the negated deposit amount against the deposit's own user, wallet and
            // organization, with "revenuecat-reversal:" plus the transaction id as its idempotency
            // key.
            return await ApplyLedgerMutationAsync(
                ReadGuidFromRecord(deposit, "User"),
                ReadGuidFromRecord(deposit, "Wallet"),
                -ReadDecimal(deposit, "Amount"),
                "Refund",
                "revenuecat-txn:" + storeTransactionId,
                "revenuecat-reversal:" + storeTransactionId,
                requireSufficientBalance: false,
                organizationId: ReadGuidFromRecord(deposit, "Organization"));
        }

        // Only events the RevenueCat handler flagged as IsPurchase can deposit; any other event
        // type is acknowledged and skipped.
        bool isPurchase = ReadBoolFromContext(context, "IsPurchase");

        Console.WriteLine($"IsPurchase: {isPurchase}");

        if (!isPurchase)
        {
            Console.WriteLine("SKIP: Event is not a creditable purchase. EventType=" + ReadString(context, "EventType"));
            return CoreSuccessCodes.Get()
                .DigitalWalletApp()
                .OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED
                .GetAPIResult(new
                {
                    Reason = "Event is not a creditable purchase",
                    EventType = ReadString(context, "EventType")
                });
        }

        // Here the event id, not the transaction, is the idempotency key, so each purchase event
        // (for example each renewal) deposits once.
        string? eventId = ReadString(context, "EventId");

        Guid userId = ReadGuid(context, "UserId");

        if (userId == Guid.Empty)
        {
            // Fall back to the user id in the metadata.
            userId = ReadGuidFromMetadata(context, "user_id");
        }

        // AmountCents is only logged; RevenueCat deposits are not checked against the amount paid.
        long? amountCents = ReadLong(context, "AmountCents");

        Dictionary<string, string> metadata = ReadMetadata(context)!;

        // Top-level RevenueCat fields are preferred over metadata fallbacks.
        string? productId = ReadString(context, "ProductId") ?? metadata.GetValueOrDefault("product_id");

        // The store name decides the ledger transaction type below; an empty string, used when no
        // store is given, maps to "TopUp".
        string store = ReadString(context, "Store") ?? metadata.GetValueOrDefault("store") ?? "";

        Console.WriteLine("EventId: " + eventId);
        Console.WriteLine($"UserId: {userId}");
        Console.WriteLine($"AmountCents: {amountCents}");
        Console.WriteLine("ProductId: " + productId);
        Console.WriteLine("Store: " + store);

        // Unlike the Stripe path there is no amount check, so only a missing event id or user id
        // is skipped here.
        if (string.IsNullOrWhiteSpace(eventId) || userId == Guid.Empty)
        {
            Console.WriteLine("SKIP: Missing EventId or UserId.");
            return CoreSuccessCodes.Get()
                .DigitalWalletApp()
                .OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED
                .GetAPIResult(new
                {
                    Reason = "Missing EventId or UserId (map the RevenueCat App User Id to a workspace user, or set appUserID = workspace user id)",
                    EventId = eventId,
                    UserId = userId
                });
        }

        // The key is built only from the event id; a redelivered event finds its earlier key and
        // returns ALREADY_PROCESSED.
        string depositKey = "revenuecat:" + eventId;

        Console.WriteLine("Idempotency Key: " + depositKey);

        // This is the only duplicate check on this path; there is no lookup by transaction before
        // depositing.
        if (await LedgerKeyExistsAsync(depositKey))
        {
            Console.WriteLine("SKIP: Idempotency key already exists in ledger (already processed).");
            return CoreSuccessCodes.Get()
                .DigitalWalletApp()
                .OBROVIK_APP_DIGITAL_WALLET_ALREADY_PROCESSED
                .GetAPIResult(new { IdempotencyKey = depositKey });
        }

        // The product id is looked up under the "RevenueCat" gateway name; the top-level ProductId
        // was preferred over the metadata one above.
        BridgePurchaseContext? bridge = await ResolveBridgePurchaseAsync(productId, "RevenueCat");

        Console.WriteLine($"Bridge mapping found: {bridge != null}");

        if (bridge == null)
        {
            Console.WriteLine("SKIP: No wallet_item_payment_gateways row for GatewayName=RevenueCat, ExternalProductId=" + productId + " (check spelling/case and IsActive on both the mapping and the wallet item/wallet).");
            return CoreSuccessCodes.Get()
                .DigitalWalletApp()
                .OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED
                .GetAPIResult(new
                {
                    Reason = "Product is not mapped in wallet_item_payment_gateways for RevenueCat",
                    ProductId = productId
                });
        }

        Console.WriteLine($"Bridge WalletCode: {bridge.WalletCode}, ValueAmount: {bridge.ValueAmount}");

        // Like Stripe, the deposit is the mapping's fixed credit amount; there is no price-id
        // check on this path.
        decimal depositCredits = bridge.ValueAmount;

        (APIResult poolResult, Guid? walletPoolId) =
            await ResolveWalletPoolIdAsync(null, bridge.WalletCode, true);

        Console.WriteLine($"Wallet pool resolved: {walletPoolId}, poolResult.Success={poolResult.Success}");

        // Pool failures return the resolver's own result, matching the Stripe path.
        if (!poolResult.Success || walletPoolId == null)
        {
            Console.WriteLine("SKIP: Wallet pool resolution failed: " + (poolResult.AdditionalErrorInformation ?? poolResult.Message));
            return poolResult;
        }

        // For example PLAY_STORE or play_store becomes "IAP_Google", APP_STORE becomes
        // "IAP_Apple", and any other or missing store becomes "TopUp".
        string depositTxnType =
            store.Equals("PLAY_STORE", StringComparison.OrdinalIgnoreCase)
                ? "IAP_Google"
                : store.Equals("APP_STORE", StringComparison.OrdinalIgnoreCase)
                    ? "IAP_Apple"
                    : "TopUp";

        // The buyer's own organization receives the credits; without one they go to the personal wallet.
        Guid buyerOrganization = await OwnOrganizationAsync(userId, false);
        // Credits always go to the buyer's own organization here; RevenueCat metadata cannot name
        // another organization.
        if (buyerOrganization == Guid.Empty)
        {
            Console.WriteLine($"[DigitalWallet] RevenueCat purchase {eventId}: buyer {userId} has no organization; credits recorded in the personal wallet.");
        }

        Console.WriteLine($"Depositing {depositCredits} credits, TxnType={depositTxnType}, WalletPoolId={walletPoolId.Value}, Organization={buyerOrganization}");

        // The external reference is "revenuecat-txn:" plus the transaction id when there is one,
        // which FindRevenueCatDepositAsync matches on refund. Without a transaction id, the bare
        // event id is stored and a later refund cannot find the deposit.
        var depositResult = await ApplyLedgerMutationAsync(
            userId,
            walletPoolId.Value,
            depositCredits,
            depositTxnType,
            string.IsNullOrWhiteSpace(storeTransactionId)
                ? eventId
                : "revenuecat-txn:" + storeTransactionId,
            depositKey,
            requireSufficientBalance: false,
            organizationId: buyerOrganization);

        Console.WriteLine($"Deposit Result Success: {depositResult.Success}");

        // A failed deposit returns the ledger's result as is, so RevenueCat handling sees the
        // failure.
        if (!depositResult.Success)
        {
            Console.WriteLine("SKIP: Deposit failed: " + (depositResult.AdditionalErrorInformation ?? depositResult.Message));
            return depositResult;
        }

        Console.WriteLine("WALLET: Credit deposited successfully.");
        Console.WriteLine("=======================================");

        // The pool record is used only to supply WalletCode when the mapping left it null.
        Dictionary<string, object>? creditedPool =
            await FindWalletByIdAsync(walletPoolId.Value);

        // Unlike the Stripe result, this one adds Store, TransactionType and a fixed Gateway of
        // "RevenueCat", and OrganizationId is null for personal-wallet deposits.
        return CoreSuccessCodes.Get()
            .DigitalWalletApp()
            .OBROVIK_APP_DIGITAL_WALLET_PURCHASE_COMPLETE
            .GetAPIResult(new
            {
                EventId = eventId,
                UserId = userId,
                OrganizationId = buyerOrganization == Guid.Empty ? (Guid?)null : buyerOrganization,
                DepositCredits = depositCredits,
                Wallet = walletPoolId.Value,
                WalletCode = bridge.WalletCode ?? (creditedPool != null ? ReadStringFromRecord(creditedPool, "Code") : null),
                ProductId = productId,
                Store = store,
                TransactionType = depositTxnType,
                Gateway = "RevenueCat"
            });
    }
}

/*
 * Credits user wallets from three sources: completed Stripe checkouts, RevenueCat store purchases
 * and signup gifts, and for Stripe hybrid checkouts also debits a course price and enrolls the
 * user. Each public action pulls its context out of the deserialized request and checks whether
 * its idempotency key is already in the ledger. It then resolves a bridge row or gift record that
 * says how many credits go to which wallet pool, and calls ApplyLedgerMutationAsync. In this file
 * every balance change goes through that helper, which inserts a ledger row keyed by the
 * idempotency key before rewriting the user's balance row in that pool. Missing or unmapped input
 * returns a PURCHASE_SKIPPED success code, while failed writes return error codes.
 */
#nullable disable
using System.Globalization;
using TalteRex.App.Digital.Wallet.Constants;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
{
    /// <summary>
    /// Wired to the Stripe `purchase_complete` single-component action.
    /// The Stripe webhook handler builds a `{ Event, Session }` PreviousResult and routes
    /// through this action to credit the user's wallet (top-up or hybrid checkout).
    /// Idempotency is enforced by a unique key on OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER.
    /// </summary>
    public async Task<APIResult> StripePurchaseComplete(object obj)
    {
        // The null-conditional access hands a null PreviousResult to ExtractStripeContext instead
        // of throwing when the request itself is missing.
        StripePurchaseCompleteModel request = ActionHelper.DeserializeSingleValue<StripePurchaseCompleteModel>(obj);
        var stripeContext = ExtractStripeContext(request?.PreviousResult);
        // A missing context ends the action with a skip result before any ledger lookup, so
        // nothing is written.
        if (stripeContext == null)
        {
            return DigitalWalletAppSuccessCodeExtension
                .DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED
                .GetAPIResult(new { message = "No PreviousResult.Data from Stripe handler" });
        }

        string eventId = ReadString(stripeContext, "EventId");
        Guid userId = ReadGuid(stripeContext, "UserId");
        // The top-level UserId wins; only when it reads as Guid.Empty is the user_id entry in the
        // metadata tried instead.
        if (userId == Guid.Empty)
        {
            userId = ReadGuidFromMetadata(stripeContext, "user_id");
        }

        // AmountCents only gates the action: it must be present and positive, but the credited
        // amount comes from the bridge's ValueAmount, not from this value.
        long? amountCents = ReadLong(stripeContext, "AmountCents");
        string sessionId = ReadString(stripeContext, "SessionId");

        Dictionary<string, string> metadata = ReadMetadata(stripeContext);

        // All four conditions must pass; for example, an event with AmountCents 0 or a user id
        // that is empty in both places returns a skip with the values it saw.
        if (string.IsNullOrWhiteSpace(eventId) || userId == Guid.Empty || amountCents == null || amountCents <= 0)
        {
            return DigitalWalletAppSuccessCodeExtension
                .DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED
                .GetAPIResult(new { message = "Missing EventId, UserId, or AmountCents", eventId, userId, amountCents });
        }

        // The prefix scopes keys per gateway: event id "abc" gives "stripe:abc", which cannot
        // collide with "revenuecat:abc".
        string depositKey = $"stripe:{eventId}";
        // Returning early avoids resolving the bridge and pool for an event already in the ledger;
        // ApplyLedgerMutationAsync repeats the check, and the ledger's unique key covers
        // deliveries that race past both.
        if (await LedgerKeyExistsAsync(depositKey))
        {
            return DigitalWalletAppSuccessCodeExtension
                .DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_ALREADY_PROCESSED
                .GetAPIResult(new { idempotencyKey = depositKey });
        }

        // GetValueOrDefault yields null when metadata has no product_id, and that null is passed
        // on to the bridge lookup together with the gateway name "Stripe".
        string productId = metadata.GetValueOrDefault("product_id");
        BridgePurchaseContext bridge = await ResolveBridgePurchaseAsync(productId, "Stripe");

        // Strict bridge-only mapping: if there's no Gateway/ProductId = OBROVIK_APP_DIGITAL_WALLET_ITEMS.Code
        // mapping we MUST NOT credit—otherwise a bad product_id (or a float-amount parse) would yield
        // a wrong credit amount. Bubble up the skip so ops can fix the bridge row.
        if (bridge == null)
        {
            return DigitalWalletAppSuccessCodeExtension
                .DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED
                .GetAPIResult(new { message = "Product is not mapped in wallet_item_payment_gateways", productId });
        }

        // A missing purchase_type defaults to "top_up"; only "hybrid_checkout", in any casing,
        // changes the transaction type and triggers the course branch below.
        string purchaseType = metadata.GetValueOrDefault("purchase_type") ?? "top_up";

        // Wallet credit is always driven by the bridge:
        //   credits = ValueAmount (wallet_items.ValueAmount)
        //   wallet  = WalletCode  (wallet_items.WalletCode  → wallet_pools.Code)
        decimal depositCredits = bridge.ValueAmount;
        // Kept for the response, where it takes priority over the code read from the wallet
        // record.
        string walletCodeFromBridge = bridge.WalletCode;

        (APIResult poolResult, Guid? walletPoolId) = await ResolveWalletPoolIdAsync(walletCodeFromBridge: bridge.WalletCode, forceUseWalletCode: true);
        // Both checks are needed: a successful result with no pool id still stops here, and the
        // pool resolver's own result is returned unchanged.
        if (!poolResult.Success || walletPoolId == null)
        {
            return poolResult;
        }

        // Example: "Hybrid_Checkout" gives "Stripe_Purchase", while "top_up" or any other value
        // gives "TopUp".
        string topUpTxnType = purchaseType.Equals("hybrid_checkout", StringComparison.OrdinalIgnoreCase)
            ? "Stripe_Purchase"
            : "TopUp";

        // The deposit is written first with no balance check; the external reference prefers the
        // checkout session id and falls back to the event id.
        APIResult topUpResult = await ApplyLedgerMutationAsync(
            userId: userId,
            walletPoolId: walletPoolId.Value,
            signedAmount: depositCredits,
            transactionType: topUpTxnType,
            externalReferenceId: sessionId ?? eventId,
            idempotencyKey: depositKey,
            requireSufficientBalance: false);
        // A failed deposit returns before the hybrid branch, so no course debit or enrollment is
        // attempted.
        if (!topUpResult.Success)
        {
            return topUpResult;
        }

        object enrollmentData = null;

        // In the hybrid branch the deposit above is already written; the course price is then
        // debited from the same pool and the user is enrolled.
        if (purchaseType.Equals("hybrid_checkout", StringComparison.OrdinalIgnoreCase))
        {
            // course_id must be present, parse as a Guid and be non-empty; otherwise
            // INVALID_REQUEST_DATA is returned, and the deposit already written stays in the
            // ledger.
            if (!metadata.TryGetValue("course_id", out string courseIdRaw)
                || !Guid.TryParse(courseIdRaw, out Guid courseId)
                || courseId == Guid.Empty)
            {
                return DigitalWalletAppErrorCodeExtension
                    .DigitalWalletApp(ErrorCodes.Get())
                    .OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA
                    .GetAPIResult("hybrid_checkout requires course_id");
            }

            // The course price defaults to the deposited amount; with ValueAmount 500 and
            // credit_price "300" the debit is 300, leaving 200; "1,000.50" parses as 1000.50 under
            // NumberStyles.Number; "0" or "abc" keep 500.
            decimal courseChargeCredits = depositCredits;
            if (metadata.TryGetValue("credit_price", out string creditPriceRaw)
                && decimal.TryParse(creditPriceRaw, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal creditPrice)
                && creditPrice > 0m)
            {
                courseChargeCredits = creditPrice;
            }

            // The key is per event and per course, for example "stripe:abc:course:<courseId>", so
            // it differs from the deposit key and both ledger rows can coexist.
            string courseUnlockKey = $"stripe:{eventId}:course:{courseId}";
            // With requireSufficientBalance set, a balance below the price after the deposit
            // returns INSUFFICIENT_BALANCE and no debit row is inserted.
            APIResult debitResult = await ApplyLedgerMutationAsync(
                userId: userId,
                walletPoolId: walletPoolId.Value,
                signedAmount: -courseChargeCredits,
                transactionType: "Course_Unlock",
                externalReferenceId: courseId.ToString(),
                idempotencyKey: courseUnlockKey,
                requireSufficientBalance: true);
            if (!debitResult.Success)
            {
                return debitResult;
            }

            APIResult enrollResult = await EnrollUserInCourseAsync(userId, courseId);
            // An already-enrolled user counts as success, detected by the exact error code or by
            // ALREADY_ENROLLED anywhere in the message, both case-insensitive; any other failure
            // becomes ENROLLMENT_FAILED with the enrollment's details.
            if (!enrollResult.Success
                && !string.Equals(enrollResult.ErrorCode, "OBROVIK_APP_COURSES_USER_ALREADY_ENROLLED", StringComparison.OrdinalIgnoreCase)
                && !(enrollResult.Message?.Contains("ALREADY_ENROLLED", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                return DigitalWalletAppErrorCodeExtension
                    .DigitalWalletApp(ErrorCodes.Get())
                    .OBROVIK_APP_DIGITAL_WALLET_ENROLLMENT_FAILED
                    .GetAPIResult(enrollResult.AdditionalErrorInformation ?? enrollResult.Message);
            }

            // Enrollment data is echoed in the response; for plain top-ups it stays null.
            enrollmentData = enrollResult.Data;
        }

        // The wallet record is read only to supply a wallet code when the bridge has none.
        Dictionary<string, object> wallet = await FindWalletByIdAsync(walletPoolId.Value);

        return DigitalWalletAppSuccessCodeExtension
            .DigitalWalletApp(SuccessCodes.Get())
            .OBROVIK_APP_DIGITAL_WALLET_PURCHASE_COMPLETE
            .GetAPIResult(new
            {
                eventId,
                sessionId,
                userId,
                creditsDeposited = depositCredits,
                walletPoolId = walletPoolId.Value,
                walletCode = walletCodeFromBridge ?? (wallet != null ? ReadStringFromRecord(wallet, "Code") : null),
                productId,
                mappedFromBridge = bridge != null,
                purchaseType,
                enrollment = enrollmentData
            });
    }

    /// <summary>
    /// Wired to RevenueCat `purchase_complete` single-component action (same pipeline pattern as
    /// <see cref="StripePurchaseComplete"/>). The webhook route builds a
    /// `{ Event, Session }` PreviousResult from the RevenueCat event.
    /// Wallet credit is driven by the shared <c>wallet_item_payment_gateways</c> bridge:
    /// ProductId = store product; ValueAmount = credits; WalletCode = wallet pool.
    /// Idempotency is enforced by the unique key on OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER.
    /// </summary>
    public async Task<APIResult> RevenueCatPurchaseComplete(object obj)
    {
        // Each step and each skip reason of this action is written to standard output, framed by
        // separator lines.
        Console.WriteLine("=======================================");
        Console.WriteLine("WALLET: RevenueCatPurchaseComplete INVOKED");
        Console.WriteLine($"UTC: {DateTime.UtcNow:O}");

        // Reuses the Stripe request model and context extractor, so the upstream RevenueCat
        // handler must produce the same PreviousResult shape.
        StripePurchaseCompleteModel request = ActionHelper.DeserializeSingleValue<StripePurchaseCompleteModel>(obj);
        Console.WriteLine($"PreviousResult present: {request?.PreviousResult != null}");

        var revenueCatContext = ExtractStripeContext(request?.PreviousResult);
        Console.WriteLine("Extracted context: " + (revenueCatContext == null ? "NULL" : string.Join(", ", revenueCatContext.Keys)));

        if (revenueCatContext == null)
        {
            Console.WriteLine("SKIP: No PreviousResult.Data from RevenueCat handler.");
            return DigitalWalletAppSuccessCodeExtension
                .DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED
                .GetAPIResult(new { message = "No PreviousResult.Data from RevenueCat handler" });
        }

        // Only events flagged IsPurchase are credited; other events return a skip with their
        // EventType before any ledger lookup.
        bool isPaid = ReadBoolFromContext(revenueCatContext, "IsPurchase");
        Console.WriteLine($"IsPurchase: {isPaid}");
        if (!isPaid)
        {
            Console.WriteLine("SKIP: Event is not a creditable purchase. EventType=" + ReadString(revenueCatContext, "EventType"));
            return DigitalWalletAppSuccessCodeExtension
                .DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED
                .GetAPIResult(new { message = "Event is not a creditable purchase", eventType = ReadString(revenueCatContext, "EventType") });
        }

        string eventId = ReadString(revenueCatContext, "EventId");
        Guid userId = ReadGuid(revenueCatContext, "UserId");
        if (userId == Guid.Empty)
        {
            userId = ReadGuidFromMetadata(revenueCatContext, "user_id");
        }

        // Read and logged only: unlike the Stripe path it is neither required nor used for the
        // credit amount.
        long? amountCents = ReadLong(revenueCatContext, "AmountCents");

        Dictionary<string, string> metadata = ReadMetadata(revenueCatContext);
        // A top-level ProductId is preferred, with the metadata product_id as fallback.
        string productId = ReadString(revenueCatContext, "ProductId") ?? metadata.GetValueOrDefault("product_id");
        // Store falls back to metadata and then to an empty string, so the Equals calls that pick
        // the transaction type never run on null.
        string store = ReadString(revenueCatContext, "Store") ?? metadata.GetValueOrDefault("store") ?? "";

        Console.WriteLine("EventId: " + eventId);
        Console.WriteLine($"UserId: {userId}");
        Console.WriteLine($"AmountCents: {amountCents}");
        Console.WriteLine("ProductId: " + productId);
        Console.WriteLine("Store: " + store);

        // Only the event id and user are required here; there is no amount check.
        if (string.IsNullOrWhiteSpace(eventId) || userId == Guid.Empty)
        {
            Console.WriteLine("SKIP: Missing EventId or UserId.");
            return DigitalWalletAppSuccessCodeExtension
                .DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED
                .GetAPIResult(new { message = "Missing EventId or UserId (map the RevenueCat App User Id to a workspace user, or set appUserID = workspace user id)", eventId, userId });
        }

        // Example: event id "abc" gives "revenuecat:abc", distinct from the Stripe key space.
        string depositKey = $"revenuecat:{eventId}";
        Console.WriteLine("Idempotency Key: " + depositKey);
        if (await LedgerKeyExistsAsync(depositKey))
        {
            Console.WriteLine("SKIP: Idempotency key already exists in ledger (already processed).");
            return DigitalWalletAppSuccessCodeExtension
                .DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_ALREADY_PROCESSED
                .GetAPIResult(new { idempotencyKey = depositKey });
        }

        // Strict bridge-only mapping: no bridge row ⇒ SKIP (no guesswork about credits or wallet).
        BridgePurchaseContext bridge = await ResolveBridgePurchaseAsync(productId, "RevenueCat");
        Console.WriteLine($"Bridge mapping found: {bridge != null}");
        // Without a bridge row nothing is written; the skip result names the product id that was
        // looked up.
        if (bridge == null)
        {
            Console.WriteLine($"SKIP: No wallet_item_payment_gateways row for GatewayName=RevenueCat, ExternalProductId={productId} (check spelling/case and IsActive on both the mapping and the wallet item/wallet).");
            return DigitalWalletAppSuccessCodeExtension
                .DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_PURCHASE_SKIPPED
                .GetAPIResult(new { message = "Product is not mapped in wallet_item_payment_gateways for RevenueCat", productId });
        }
        Console.WriteLine($"Bridge WalletCode: {bridge.WalletCode}, ValueAmount: {bridge.ValueAmount}");

        // Credits come only from the bridge row's ValueAmount.
        decimal depositCredits = bridge.ValueAmount;

        (APIResult poolResult, Guid? walletPoolId) = await ResolveWalletPoolIdAsync(walletCodeFromBridge: bridge.WalletCode, forceUseWalletCode: true);
        Console.WriteLine($"Wallet pool resolved: {walletPoolId}, poolResult.Success={poolResult.Success}");

        if (!poolResult.Success || walletPoolId == null)
        {
            Console.WriteLine("SKIP: Wallet pool resolution failed: " + (poolResult.AdditionalErrorInformation ?? poolResult.Message));
            return poolResult;
        }

        // Store names compare case-insensitively: "play_store" gives "IAP_Google", "APP_STORE"
        // gives "IAP_Apple", and anything else, including the empty default, gives "TopUp".
        string depositTxnType = store.Equals("PLAY_STORE", StringComparison.OrdinalIgnoreCase)
            ? "IAP_Google"
            : store.Equals("APP_STORE", StringComparison.OrdinalIgnoreCase)
                ? "IAP_Apple"
                : "TopUp";
        Console.WriteLine($"Depositing {depositCredits} credits, TxnType={depositTxnType}, WalletPoolId={walletPoolId.Value}");

        // The external reference is the event id, since this path reads no session id.
        APIResult depositResult = await ApplyLedgerMutationAsync(
            userId: userId,
            walletPoolId: walletPoolId.Value,
            signedAmount: depositCredits,
            transactionType: depositTxnType,
            externalReferenceId: eventId,
            idempotencyKey: depositKey,
            requireSufficientBalance: false);
        Console.WriteLine($"Deposit Result Success: {depositResult.Success}");
        if (!depositResult.Success)
        {
            Console.WriteLine("SKIP: Deposit failed: " + (depositResult.AdditionalErrorInformation ?? depositResult.Message));
            return depositResult;
        }

        Console.WriteLine("WALLET: Credit deposited successfully.");
        Console.WriteLine("=======================================");

        // Used only as the wallet-code fallback when bridge.WalletCode is null.
        Dictionary<string, object> wallet = await FindWalletByIdAsync(walletPoolId.Value);

        return DigitalWalletAppSuccessCodeExtension
            .DigitalWalletApp(SuccessCodes.Get())
            .OBROVIK_APP_DIGITAL_WALLET_PURCHASE_COMPLETE
            .GetAPIResult(new
            {
                eventId,
                userId,
                creditsDeposited = depositCredits,
                walletPoolId = walletPoolId.Value,
                walletCode = bridge.WalletCode ?? (wallet != null ? ReadStringFromRecord(wallet, "Code") : null),
                productId,
                store,
                txnType = depositTxnType,
                gateway = "RevenueCat"
            });
    }

    /// <summary>
    /// Wired to the `signup_gift_complete` component action. Credits every active signup gift to the
    /// user's wallet once, keyed by <c>signup-gift:&lt;userId&gt;:&lt;giftId&gt;</c>.
    /// </summary>
    public async Task<APIResult> SignupGiftComplete(object obj)
    {
        // A missing request or empty user id is an error here, not a skip, and the error names the
        // UserId field.
        UserSignupGiftModel request = ActionHelper.DeserializeSingleValue<UserSignupGiftModel>(obj);
        if (request == null || request.UserId == Guid.Empty)
        {
            return DigitalWalletAppErrorCodeExtension
                .DigitalWalletApp(ErrorCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA
                .GetAPIResult("UserId");
        }

        // With no active gifts the action still succeeds, returning an empty gift list.
        List<Dictionary<string, object>> gifts = await ListActiveSignupGiftRecordsAsync();
        if (gifts.Count == 0)
        {
            return DigitalWalletAppSuccessCodeExtension
                .DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_SIGNUP_GIFT_COMPLETE
                .GetAPIResult(new { userId = request.UserId, gifts = Array.Empty<object>() });
        }

        List<object> applied = new List<object>();
        // Gifts are processed in the order returned, and each is credited independently under its
        // own key.
        foreach (Dictionary<string, object> gift in gifts)
        {
            Guid giftId = ReadGuidFromRecord(gift, "Id");
            Guid walletFromGift = ReadGuidFromRecord(gift, "Wallet");
            decimal giftAmount = ReadDecimal(gift, "CreditAmount");
            // Incomplete rows or non-positive amounts are skipped silently and do not appear in
            // the applied list.
            if (giftId == Guid.Empty || walletFromGift == Guid.Empty || giftAmount <= decimal.Zero)
            {
                continue;
            }

            // The key is per user and per gift, for example "signup-gift:<userId>:<giftId>", so a
            // repeat call finds the existing key instead of crediting that gift again, while other
            // gifts and users get their own rows.
            string idempotencyKey = $"signup-gift:{request.UserId}:{giftId}";

            (APIResult poolResult, Guid? walletPoolFromGift) = await ResolveWalletPoolIdAsync(walletPoolId: walletFromGift, walletCodeFromBridge: null, forceUseWalletCode: true);
            // A pool failure ends the loop; gifts credited earlier in this call keep their ledger
            // rows and balance changes, but the partial applied list is not returned.
            if (!poolResult.Success || walletPoolFromGift == null)
            {
                return poolResult;
            }

            // The external reference is the fixed text "signup"; uniqueness comes only from the
            // idempotency key.
            APIResult creditResult = await ApplyLedgerMutationAsync(
                userId: request.UserId,
                walletPoolId: walletPoolFromGift.Value,
                signedAmount: giftAmount,
                transactionType: "Signup_Gift",
                externalReferenceId: "signup",
                idempotencyKey: idempotencyKey,
                requireSufficientBalance: false);

            if (!creditResult.Success)
            {
                return creditResult;
            }

            // Looked up only to label the result with the wallet's code.
            Dictionary<string, object> walletLabel = await FindWalletByIdAsync(walletPoolFromGift.Value);
            applied.Add(new
            {
                giftId,
                giftName = ReadStringFromRecord(gift, "Name"),
                userId = request.UserId,
                creditsDeposited = giftAmount,
                walletPoolId = walletPoolFromGift.Value,
                walletCode = walletLabel != null ? ReadStringFromRecord(walletLabel, "Code") : null,
                idempotencyKey
            });
        }

        return DigitalWalletAppSuccessCodeExtension
            .DigitalWalletApp(SuccessCodes.Get())
            .OBROVIK_APP_DIGITAL_WALLET_SIGNUP_GIFT_COMPLETE
            .GetAPIResult(new { userId = request.UserId, gifts = applied });
    }

    /// <summary>
    /// Applies a signed credit change to one user's balance in one pool at most once per
    /// idempotency key. It checks the key first, then reads the balance row and computes the new
    /// balance. It inserts the ledger row before writing the balance, and the ledger's unique key
    /// turns a concurrent duplicate into ALREADY_PROCESSED.
    /// </summary>
    private async Task<APIResult> ApplyLedgerMutationAsync(
        Guid userId,
        Guid walletPoolId,
        decimal signedAmount,
        string transactionType,
        string externalReferenceId,
        string idempotencyKey,
        bool requireSufficientBalance)
    {
        // Row must exist before we can return ALREADY_PROCESSED with a balance (ledger insert is the
        // other idempotency guard for race conditions).
        if (await LedgerKeyExistsAsync(idempotencyKey))
        {
            (APIResult ensureBeforeIdempotent, Dictionary<string, object> wBeforeIdempotent) = await EnsureUserWalletRowAsync(userId, walletPoolId);
            // If the balance row cannot be ensured, that failure is returned instead of
            // ALREADY_PROCESSED.
            if (!ensureBeforeIdempotent.Success || wBeforeIdempotent == null)
            {
                return ensureBeforeIdempotent;
            }

            // The idempotent reply reports the current balance, not the amount that was originally
            // applied.
            decimal balanceAfterIdempotent = ReadDecimal(wBeforeIdempotent, "CreditBalance");
            return DigitalWalletAppSuccessCodeExtension
                .DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_ALREADY_PROCESSED
                .GetAPIResult(new
                {
                    userId,
                    walletPoolId,
                    creditBalance = balanceAfterIdempotent,
                    idempotencyKey
                });
        }

        (APIResult ensureResult, Dictionary<string, object> wallet) = await EnsureUserWalletRowAsync(userId, walletPoolId);
        // The ensured row supplies the CreditBalance that the new balance is computed from.
        if (!ensureResult.Success || wallet == null)
        {
            return ensureResult;
        }

        decimal currentBalance = ReadDecimal(wallet, "CreditBalance");
        // Example: balance 100 plus a 500 deposit gives 600; balance 100 with a course debit of
        // -150 gives -50, which is rejected when requireSufficientBalance is set and written as is
        // when it is not.
        decimal nextBalance = currentBalance + signedAmount;
        if (requireSufficientBalance && nextBalance < 0)
        {
            return DigitalWalletAppErrorCodeExtension
                .DigitalWalletApp(ErrorCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_INSUFFICIENT_BALANCE
                .GetAPIResult($"Balance {currentBalance}, requested {Math.Abs(signedAmount)}");
        }

        // One timestamp is shared by the ledger row's CreatedAt and the balance row's UpdatedAt.
        DateTime now = DateTime.UtcNow;

        // Insert ledger row first. The unique key on IdempotencyKey is the first line of defence: if a
        // gateway library, a caller bug, or gateway-side retries trigger a second invocation, the DB
        // rejects BEFORE we touch the balance row. Even if the balance update then errors out in a way
        // that leaves the row in place, a retry sees "duplicate idempotency key" and returns
        // ALREADY_PROCESSED without double-stepping the ledger.
        TalteRexComponentActionRequest ledgerActionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get()
                .Provider()
                .Database()
                .InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER",
                UserId = userId,
                Data = new Dictionary<string, object>
                {
                    ["User"] = userId,
                    ["Wallet"] = walletPoolId,
                    ["Amount"] = signedAmount,
                    ["TransactionType"] = transactionType,
                    ["ExternalReferenceId"] = externalReferenceId ?? "",
                    ["IdempotencyKey"] = idempotencyKey,
                    ["CreatedAt"] = now
                }
            }
        };

        APIResult ledgerResult = await _componentContext.Actions.RunAction(ledgerActionRequest);
        if (!ledgerResult.Success)
        {
            // Unique violation on IdempotencyKey = exactly-once enforced by the DB. Treat as success.
            if (IsUniqueViolation(ledgerResult))
            {
                // This reply carries no balance, unlike the early key check above, because no
                // wallet row is re-read on this path.
                return DigitalWalletAppSuccessCodeExtension
                    .DigitalWalletApp(SuccessCodes.Get())
                    .OBROVIK_APP_DIGITAL_WALLET_ALREADY_PROCESSED
                    .GetAPIResult(new { userId, walletPoolId, idempotencyKey });
            }

            // Any other insert failure returns LEDGER_WRITE_FAILED with the provider's detail, and
            // the balance row is not touched.
            return DigitalWalletAppErrorCodeExtension
                .DigitalWalletApp(ErrorCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_LEDGER_WRITE_FAILED
                .GetAPIResult(ledgerResult.AdditionalErrorInformation ?? ledgerResult.Message);
        }

        // The update writes the absolute nextBalance computed from the earlier read, not an
        // increment.
        TalteRexComponentActionRequest balanceActionRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get()
                .Provider()
                .Database()
                .UpdateRecordsByConditions,
            Data = new UpdateRecordsByConditionsModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS",
                Data = new Dictionary<string, object>
                {
                    ["CreditBalance"] = nextBalance,
                    ["UpdatedAt"] = now
                },
                Parameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        // Matching both User and Wallet with EqualTo limits the update to this
                        // user's row in this pool.
                        Name = "User",
                        Condition = AttributeCondition.EqualTo,
                        Value = userId,
                        CaseSensitive = false
                    },
                    new DatabaseQuerySearchItem
                    {
                        Name = "Wallet",
                        Condition = AttributeCondition.EqualTo,
                        Value = walletPoolId,
                        CaseSensitive = false
                    }
                }
            }
        };

        APIResult balanceResult = await _componentContext.Actions.RunAction(balanceActionRequest);
        if (!balanceResult.Success)
        {
            // The update's own failure result is returned, after the ledger row has already been
            // inserted.
            return balanceResult;
        }

        var mutationData = new
        {
            userId,
            walletPoolId,
            signedAmount,
            newBalance = nextBalance,
            transactionType,
            idempotencyKey,
            externalReferenceId
        };

        // Positive amounts report CREDITS_DEPOSITED; zero and negative amounts, such as a -300
        // course debit, report CREDITS_DEDUCTED.
        return signedAmount > 0
            ? DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEPOSITED.GetAPIResult(mutationData)
            : DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEDUCTED.GetAPIResult(mutationData);
    }
}

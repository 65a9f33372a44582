/*
 * Grants the configured signup gift credits to a new user's own organization, and carries out each
 * credit change as a balance update followed by a ledger insert. SignupGiftComplete reads the
 * active gift records and resolves the user's owned organization once. For each gift it resolves
 * the pool through ResolveWalletPoolIdAsync and hands the amount to ApplyLedgerMutationAsync,
 * under a key built from the user and the gift. ApplyLedgerMutationAsync checks that key first,
 * then calls MoveBalanceAsync, which repeats EnsureUserWalletRowAsync and a conditional update
 * until the stored balance still matches what it read. The balance row is always written before
 * the ledger row, and a failed ledger insert moves the balance back.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
{
    /// <summary>
    /// Runs once per signup request: each valid gift record becomes one deposit into the owner's
    /// organization sub-wallet for that gift's pool, and the response lists every deposit made or
    /// already recorded. An early return on a pool or deposit failure leaves earlier gifts
    /// deposited. Calling again does no harm, because those gifts hit their idempotency keys and
    /// come back as already processed.
    /// </summary>
    public async Task<APIResult> SignupGiftComplete(object obj)
    {
        // The payload must carry a non-empty UserId. A missing payload or a Guid.Empty user is
        // rejected before any record is read, and the error names the UserId field.
        UserSignupGiftModel? request = ActionHelper.DeserializeSingleValue<UserSignupGiftModel>(obj);
        if (request == null || request.UserId == Guid.Empty)
        {
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("UserId");
        }

        // Read the admin-configured gifts credited to every new signup. No active
        // records means no gift has been configured yet - an expected, harmless no-op.
        List<Dictionary<string, object?>> gifts = await this.ListActiveSignupGiftRecordsAsync();
        // With no active gift records the call still answers with the signup-gift success code and
        // an empty Gifts list, so the caller sees the same shape as a grant.
        if (gifts.Count == 0)
        {
            return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_SIGNUP_GIFT_COMPLETE.GetAPIResult(new { request.UserId, Gifts = Array.Empty<object>() });
        }

        // Each gift wallet scopes to its own owner's organization, so resolve the
        // signing-up user's own organization (the one they own) once for all of them.
        Guid organization = await this.OwnOrganizationAsync(request.UserId, true);
        // Guid.Empty means the user owns no organization. This is reported as success with a
        // Reason and nothing is deposited, because passing Guid.Empty on would make
        // ApplyLedgerMutationAsync treat the deposit as a legacy, organization-less one.
        if (organization == Guid.Empty)
        {
            return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_SIGNUP_GIFT_COMPLETE.GetAPIResult(new
                {
                    request.UserId,
                    Gifts = Array.Empty<object>(),
                    Reason = "The user owns no organization to receive the gift"
                });
        }

        // Collects one summary per gift processed in this call, in the order the gift records were
        // returned.
        List<object> applied = [];
        foreach (Dictionary<string, object?> gift in gifts)
        {
            Guid giftId = ReadGuidFromRecord(gift, "Id");
            Guid walletPoolId = ReadGuidFromRecord(gift, "Wallet");
            decimal giftAmount = ReadDecimal(gift, "CreditAmount");
            // A gift record missing its Id or Wallet, or with a zero or negative CreditAmount, is
            // skipped silently; a negative amount would otherwise become a deduction.
            if (giftId == Guid.Empty || walletPoolId == Guid.Empty || giftAmount <= 0)
            {
                continue;
            }

            // The key ties a deposit to one user and one gift. For example, user A and gift G give
            // signup-gift:A:G, so repeating signup for A never credits G twice, while a second
            // gift G2 gets its own key.
            string idempotencyKey = $"signup-gift:{request.UserId}:{giftId}";
            (APIResult poolResult, Guid? poolId) = await this.ResolveWalletPoolIdAsync(walletPoolId, null, true);
            // required is true, so a gift whose pool record no longer exists fails the whole call
            // with the wallet-not-found result instead of skipping that gift.
            if (!poolResult.Success || poolId == null)
            {
                return poolResult;
            }

            // requireSufficientBalance is false because these amounts are positive and cannot
            // drive the balance negative. The organization argument routes the credit to the
            // org-scoped sub-wallet rather than the user's legacy row.
            APIResult deposited = await this.ApplyLedgerMutationAsync(
                request.UserId,
                poolId.Value,
                giftAmount,
                "Signup_Gift",
                "signup",
                idempotencyKey,
                false,
                organization);
            // The already-processed answer is built from the success codes, so a replayed gift
            // falls through to the summary below like a fresh one.
            if (!deposited.Success)
            {
                return deposited;
            }

            // Only used to report the pool's Code; a pool record that cannot be found gives a null
            // WalletCode rather than an error.
            Dictionary<string, object?>? wallet = await this.FindWalletByIdAsync(poolId.Value);
            applied.Add(new
            {
                GiftId = giftId,
                GiftName = ReadStringFromRecord(gift, "Name"),
                UserId = request.UserId,
                OrganizationId = organization,
                DepositCredits = giftAmount,
                Wallet = poolId.Value,
                WalletCode = wallet == null ? null : ReadStringFromRecord(wallet, "Code"),
                IdempotencyKey = idempotencyKey
            });
        }

        // Gifts holds only gifts that reached the deposit step; skipped records never appear.
        return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
            .OBROVIK_APP_DIGITAL_WALLET_SIGNUP_GIFT_COMPLETE.GetAPIResult(new { request.UserId, Gifts = applied });
    }

    // Balance row first, then the ledger row (its unique IdempotencyKey
    // deduplicates replays). A failed ledger insert moves the balance back.
    private async Task<APIResult> ApplyLedgerMutationAsync(
        Guid userId,
        Guid walletPoolId,
        decimal signedAmount,
        string transactionType,
        string? externalReferenceId,
        string idempotencyKey,
        bool requireSufficientBalance,
        Guid? organizationId = null)
    {
        // Normalizes the target: Guid.Empty and null both become null, which selects the legacy
        // per-user row, and any other value selects the organization's sub-wallet. For example,
        // organizationId Guid.Empty gives null.
        Guid? organization = organizationId is { } org && org != Guid.Empty ? org : null;
        // A key already in the ledger means this mutation ran before, so nothing moves. The
        // current balance is read, creating a zero row if none exists, and returned under the
        // already-processed code so a replay sees the same outcome.
        if (await this.LedgerKeyExistsAsync(idempotencyKey))
        {
            (APIResult existingRow, Dictionary<string, object?>? existingWallet) = await this.EnsureUserWalletRowAsync(userId, walletPoolId, organization);
            if (!existingRow.Success || existingWallet == null)
            {
                return existingRow;
            }

            return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_ALREADY_PROCESSED.GetAPIResult(new
                {
                    UserId = userId,
                    OrganizationId = organization,
                    Wallet = walletPoolId,
                    CreditBalance = ReadDecimal(existingWallet, "CreditBalance"),
                    IdempotencyKey = idempotencyKey
                });
        }

        (APIResult balanceResult, decimal? newBalance) = await this.MoveBalanceAsync(userId, walletPoolId, organization, signedAmount, requireSufficientBalance);
        // When the balance could not move (row lookup failed, insufficient balance, a non-stale
        // update error or exhausted retries), no ledger row is written, so the ledger never
        // records a change the balance did not take.
        if (!balanceResult.Success || newBalance == null)
        {
            Console.WriteLine($"[DigitalWallet] Balance move FAILED for key {idempotencyKey} (amount {signedAmount}, user {userId}, pool {walletPoolId}): {balanceResult.Message} {balanceResult.AdditionalErrorInformation}");
            return balanceResult;
        }

        // One timestamp for the ledger row; the balance row gets its own UpdatedAt inside
        // MoveBalanceAsync.
        DateTime now = DateTime.UtcNow;
        // A null external reference is stored as an empty string. The Organization column is set
        // only for org-scoped mutations, matching how the wallet row was chosen.
        Dictionary<string, object?> ledgerRow = new()
        {
            ["User"] = userId,
            ["Wallet"] = walletPoolId,
            ["Amount"] = signedAmount,
            ["TransactionType"] = transactionType,
            ["ExternalReferenceId"] = externalReferenceId ?? "",
            ["IdempotencyKey"] = idempotencyKey,
            ["CreatedAt"] = now
        };
        if (organization != null)
        {
            ledgerRow["Organization"] = organization.Value;
        }

        TalteRexComponentActionRequest ledgerInsert = new TalteRexComponentActionRequest
        {
            Action = TalteRex.Abstractions.Providers.Database.DatabaseProviderActionsExtension
                .Database(TalteRex.Abstractions.Core.ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER",
                UserId = userId,
                Data = ledgerRow
            }
        };
        APIResult ledgerResult = await this._componentContext.Actions.RunAction(ledgerInsert);

        // The balance has already changed at this point, so it is moved back by the negated amount
        // with no sufficiency check: undoing a deposit of 10 deducts 10, and undoing a deduction
        // of 10 adds 10 back.
        if (!ledgerResult.Success)
        {
            Console.WriteLine($"[DigitalWallet] Ledger insert FAILED for key {idempotencyKey} (amount {signedAmount}, user {userId}): {ledgerResult.Message} {ledgerResult.AdditionalErrorInformation}");
            (APIResult revertResult, _) = await this.MoveBalanceAsync(userId, walletPoolId, organization, -signedAmount, false);
            // When the balance could not be moved back it still holds this call's change, so the
            // ledger row is written again to record that change under its key.
            if (!revertResult.Success && !IsUniqueViolation(ledgerResult))
            {
                ledgerResult = await this._componentContext.Actions.RunAction(ledgerInsert);
            }
        }

        if (!ledgerResult.Success)
        {
            // A unique violation means a concurrent call with the same key inserted its ledger row
            // first. That call's balance change stands and this one's has just been reversed, so
            // the result is reported as already processed, without a balance.
            if (IsUniqueViolation(ledgerResult))
            {
                return DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
                    .OBROVIK_APP_DIGITAL_WALLET_ALREADY_PROCESSED.GetAPIResult(new
                    {
                        UserId = userId,
                        OrganizationId = organization,
                        Wallet = walletPoolId,
                        IdempotencyKey = idempotencyKey
                    });
            }

            // Any other insert failure is returned as a ledger write failure, using the provider's
            // detailed error text when present and its message otherwise.
            return DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_LEDGER_WRITE_FAILED.GetAPIResult(ledgerResult.AdditionalErrorInformation ?? ledgerResult.Message);
        }

        var mutationData = new
        {
            UserId = userId,
            OrganizationId = organization,
            Wallet = walletPoolId,
            Amount = signedAmount,
            CreditBalance = newBalance.Value,
            TransactionType = transactionType,
            IdempotencyKey = idempotencyKey,
            ExternalReferenceId = externalReferenceId
        };

        // Only a positive amount counts as a deposit; zero and negative amounts are reported with
        // the deducted code.
        return signedAmount > 0
            ? DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEPOSITED.GetAPIResult(mutationData)
            : DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_CREDITS_DEDUCTED.GetAPIResult(mutationData);
    }

    /// <summary>
    /// Returns the balance after the move, or null with the failing result. The returned balance is
    /// the value this call wrote, not a fresh read.
    /// </summary>
    private async Task<(APIResult Result, decimal? NewBalance)> MoveBalanceAsync(
        Guid userId,
        Guid walletPoolId,
        Guid? organization,
        decimal signedAmount,
        bool requireSufficientBalance)
    {
        // Compare-and-swap against the value read back: concurrent moves on the
        // same pool can't lose each other's updates. A row that vanishes mid-call
        // surfaces as a plain "no rows updated" — re-read and retry.
        // Each attempt re-reads the row so the compare value is current; eight attempts bound the
        // loop under heavy contention.
        for (int attempt = 0; attempt < BalanceUpdateAttempts; attempt++)
        {
            (APIResult rowResult, Dictionary<string, object?>? walletRow) = await this.EnsureUserWalletRowAsync(userId, walletPoolId, organization);
            if (!rowResult.Success || walletRow == null)
            {
                return (rowResult, null);
            }

            // For example, a stored balance of 50 with signedAmount -80 gives -30. With
            // requireSufficientBalance set this stops here with the message Balance 50, requested
            // 80; without it the balance may go negative.
            decimal currentBalance = ReadDecimal(walletRow, "CreditBalance");
            decimal newBalance = currentBalance + signedAmount;
            if (requireSufficientBalance && newBalance < 0)
            {
                return (DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get())
                    .OBROVIK_APP_DIGITAL_WALLET_INSUFFICIENT_BALANCE.GetAPIResult($"Balance {currentBalance}, requested {Math.Abs(signedAmount)}"), null);
            }

            // The update matches only while Id and CreditBalance still equal what was read, so a
            // concurrent writer that changed the balance makes this update hit no rows instead of
            // being overwritten.
            APIResult updateResult = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Providers.Database.DatabaseProviderActionsExtension
                    .Database(TalteRex.Abstractions.Core.ProviderActionsExtension.Provider(Actions.Get())).UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel
                {
                    Collection = "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS",
                    Data = new Dictionary<string, object?>
                    {
                        ["CreditBalance"] = newBalance,
                        ["UpdatedAt"] = DateTime.UtcNow
                    },
                    Parameters =
                    [
                        new DatabaseQuerySearchItem { Name = "Id", Value = ReadGuidFromRecord(walletRow, "Id") },
                        new DatabaseQuerySearchItem { Name = "CreditBalance", Value = currentBalance }
                    ]
                }
            });

            if (updateResult.Success)
            {
                return (updateResult, newBalance);
            }

            // Only the no-rows-updated error with empty detail text counts as a lost race. Any
            // other error, including that code with detail text, ends the loop at once.
            bool staleRead = updateResult.ErrorCode == DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).RECORDS_UPDATION_FAILED.Code && string.IsNullOrEmpty(updateResult.AdditionalErrorInformation);
            if (!staleRead)
            {
                return (updateResult, null);
            }

            // A random pause from BillingJobRegistrationAttempts up to 119 milliseconds spreads
            // out competing writers before they read again.
            await System.Threading.Tasks.Task.Delay(System.Random.Shared.Next(BillingJobRegistrationAttempts, 120));
        }

        // Reached only after every attempt lost the compare, so this call has left the balance
        // unchanged.
        return (DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get())
            .OBROVIK_APP_DIGITAL_WALLET_LEDGER_WRITE_FAILED.GetAPIResult("The balance kept changing; try again"), null);
    }

    /// <summary>
    /// Always returns a stored row with its Id, because MoveBalanceAsync needs the Id for its
    /// conditional update; a newly created row starts at a zero balance.
    /// </summary>
    private async Task<(APIResult Result, Dictionary<string, object?>? Row)> EnsureUserWalletRowAsync(
        Guid userId,
        Guid walletPoolId,
        Guid? organization = null)
    {
        // Legacy wallets created before per-org sub-wallets (no Organization set):
        // fold them into the wallet of the org's single pool before the get/create
        // returns an empty zero row that would hide the credits. Skipped for an
        // explicit Organization - a legacy row is globally unique by (User, Wallet),
        // so it would block that org's own sub-wallet from being created.
        if (organization == null)
        {
            await this.MigrateLegacyWalletAsync(userId, walletPoolId);
        }

        // The lookup comes after the legacy fold, so a row just relinked to this pool is found and
        // its credits are kept instead of a new zero row being inserted.
        Dictionary<string, object?>? existing = await this.FindUserWalletRowAsync(userId, walletPoolId, organization);

        if (existing != null)
        {
            return (DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_BALANCE_LOADED.GetAPIResult(existing), existing);
        }

        Dictionary<string, object?> row = new()
        {
            ["User"] = userId,
            ["Wallet"] = walletPoolId,
            ["CreditBalance"] = 0m,
            ["UpdatedAt"] = DateTime.UtcNow
        };
        if (organization != null)
        {
            row["Organization"] = organization.Value;
        }

        // The unique index on (User, Wallet[, Organization])
        // arbitrates concurrent first writers.
        APIResult insertResult = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = TalteRex.Abstractions.Providers.Database.DatabaseProviderActionsExtension
                .Database(TalteRex.Abstractions.Core.ProviderActionsExtension.Provider(Actions.Get())).InsertRecord,
            Data = new InsertRecordModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS",
                UserId = userId,
                Data = row
            }
        });

        // A unique violation means another caller inserted the same row first. That counts as
        // success here, and the winner's row is read below.
        if (!insertResult.Success && !IsUniqueViolation(insertResult))
        {
            return (insertResult, null);
        }

        // The row is re-read rather than built from the insert data, so the returned row carries
        // the Id the store assigned.
        existing = await this.FindUserWalletRowAsync(userId, walletPoolId, organization);
        if (existing == null)
        {
            return (DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get())
                .OBROVIK_APP_DIGITAL_WALLET_LEDGER_WRITE_FAILED.GetAPIResult("Wallet row missing after insert"), null);
        }

        return (DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get())
            .OBROVIK_APP_DIGITAL_WALLET_BALANCE_LOADED.GetAPIResult(existing), existing);
    }

    /// <summary>
    /// Relinks the user's wallet rows that have no pool to the target pool. It returns nothing and
    /// stops quietly if the rows cannot be read.
    /// </summary>
    private async Task MigrateLegacyWalletAsync(Guid userId, Guid targetWalletPoolId)
    {
        // No target means there is no wallet to fold credits into -
        // migrating onto an empty pool id would corrupt the row's pool link.
        if (targetWalletPoolId == Guid.Empty)
        {
            return;
        }

        TalteRexComponentActionRequest request = new()
        {
            Action = TalteRex.Abstractions.Providers.Database.DatabaseProviderActionsExtension
                .Database(TalteRex.Abstractions.Core.ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
            Data = new GetRecordsModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS",
                Parameters =
                [
                    new DatabaseQuerySearchItem
                    {
                        // Filters on User alone, so rows of every organization come back; rows
                        // that already name a pool are skipped below.
                        Name = "User",
                        Value = userId
                    }
                ],
                SelectSettings = new SelectSettings
                {
                    PageSize = 20,
                    Page = 0
                }
            }
        };

        // Only the first page of 20 rows is examined.
        APIResult rowsResult = await this._componentContext.Actions.RunAction(request);
        if (!rowsResult.Success)
        {
            return;
        }

        foreach (Dictionary<string, object?> row in AllRecords(rowsResult.Data))
        {
            // A row counts as already linked if either its Wallet or its CreditType column holds a
            // pool id; only rows with both empty are moved.
            Guid rowWalletPoolId = ReadGuidFromRecord(row, "Wallet");
            if (rowWalletPoolId == Guid.Empty)
            {
                rowWalletPoolId = ReadGuidFromRecord(row, "CreditType");
            }

            if (rowWalletPoolId != Guid.Empty)
            {
                continue;
            }

            Guid rowId = ReadGuidFromRecord(row, "Id");
            if (rowId == Guid.Empty)
            {
                continue;
            }

            // Sets only Wallet and leaves Organization empty, so the row stays a legacy row. The
            // null-Organization lookup in FindUserWalletRowAsync then finds it for the target
            // pool.
            await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Providers.Database.DatabaseProviderActionsExtension
                    .Database(TalteRex.Abstractions.Core.ProviderActionsExtension.Provider(Actions.Get())).UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel
                {
                    Collection = "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS",
                    Data = new Dictionary<string, object?>
                    {
                        ["Wallet"] = targetWalletPoolId
                    },
                    Parameters =
                    [
                        new DatabaseQuerySearchItem { Name = "Id", Value = rowId }
                    ]
                }
            });
        }
    }

    /// <summary>
    /// Returns the first matching row or null. A failed read also gives null, which
    /// EnsureUserWalletRowAsync treats as no row and answers by inserting one.
    /// </summary>
    private async Task<Dictionary<string, object?>?> FindUserWalletRowAsync(
        Guid userId,
        Guid walletPoolId,
        Guid? organization = null)
    {
        // An explicit Organization resolves an org-scoped sub-wallet. When omitted the
        // row is the user's single LEGACY wallet (pre sub-wallet, no Organization set).
        if (organization != null)
        {
            // The org-scoped lookup matches Organization and Wallet only, not User, so every
            // caller for the same organization and pool reaches the same row.
            List<Dictionary<string, object?>?> orgRows = await this.GetRecordsAsync("OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS",
            [
                new DatabaseQuerySearchItem { Name = "Organization", Value = organization.Value },
                new DatabaseQuerySearchItem { Name = "Wallet", Value = walletPoolId }
            ]);
            return orgRows.FirstOrDefault();
        }

        // At most one legacy row exists per (User, Wallet) pair.
        TalteRexComponentActionRequest request = new()
        {
            Action = TalteRex.Abstractions.Providers.Database.DatabaseProviderActionsExtension
                .Database(TalteRex.Abstractions.Core.ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
            Data = new GetRecordsModel
            {
                Collection = "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS",
                Parameters =
                [
                    new DatabaseQuerySearchItem
                    {
                        // The null Organization condition keeps the same user's org sub-wallets
                        // for this pool out of the legacy lookup; only one row is fetched.
                        Name = "User",
                        Value = userId
                    },
                    new DatabaseQuerySearchItem
                    {
                        Name = "Wallet",
                        Value = walletPoolId
                    },
                    new DatabaseQuerySearchItem
                    {
                        Name = "Organization",
                        Value = null
                    }
                ],
                SelectSettings = new SelectSettings
                {
                    PageSize = 1,
                    Page = 0
                }
            }
        };

        APIResult rowsResult = await this._componentContext.Actions.RunAction(request);
        if (!rowsResult.Success || rowsResult.Data == null)
        {
            return null;
        }

        return FirstRecord(rowsResult.Data);
    }

    // Resolves walletId to the wallet pool id; with no id, walletCode selects the
    // pool by its code.
    private async Task<(APIResult Result, Guid? WalletId)> ResolveWalletPoolIdAsync(Guid? walletId, string? walletCode, bool required = true)
    {
        // A non-empty id wins over walletCode. The id is returned as given once the pool record is
        // confirmed to exist.
        if (walletId != null && walletId.Value != Guid.Empty)
        {
            Dictionary<string, object?>? byId = await this.FindWalletByIdAsync(walletId.Value);
            if (byId == null)
            {
                return (DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult(),
                    null);
            }

            return (DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED.GetAPIResult(),
                walletId.Value);
        }

        if (!string.IsNullOrWhiteSpace(walletCode))
        {
            // The code is trimmed before the lookup, so " GOLD " and "GOLD" select the same pool;
            // the not-found error echoes the code as received.
            Dictionary<string, object?>? byCode = await this.FindWalletByCodeAsync(walletCode.Trim());
            if (byCode == null)
            {
                return (DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult(walletCode),
                    null);
            }

            return (DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED.GetAPIResult(),
                ReadGuidFromRecord(byCode, "Id"));
        }

        // With neither selector usable, required decides between a not-found error and a success
        // carrying a null id. SignupGiftComplete always passes true.
        if (required)
        {
            return (DigitalWalletAppErrorCodeExtension.DigitalWalletApp(ErrorCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult(),
                null);
        }

        // Optional selector not given - an empty walletId resolves to no wallet too.
        return (DigitalWalletAppSuccessCodeExtension.DigitalWalletApp(SuccessCodes.Get()).OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED.GetAPIResult(), null);
    }
}

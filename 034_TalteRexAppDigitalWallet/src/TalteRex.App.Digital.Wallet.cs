/*
 * Exposes a digital wallet component that installs and removes its six database collections in
 * phases and serves wallet reads and credit changes. Install and UnInstall each run one action per
 * collection through the host's action runner, stopping at the first failed result and returning
 * it. The read methods resolve a user from the request or from the authenticated caller, then turn
 * the wallet and credit-type selectors into a wallet pool id through shared helpers before loading
 * balances or ledger rows. DepositCredits and DeductCredits validate input and hand a signed
 * amount to ApplyLedgerMutationAsync.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Digital.Wallet.Models;

namespace TalteRex.App.Digital.Wallet
{
    /// <summary>
    /// Digital Wallet App - Core application logic for wallet operations with credit ledger.
    /// </summary>
    public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
    {
        /// <summary>
        /// Held for the component's lifetime. Storage reads during installation and the ledger
        /// query go through it, while Install and UnInstall run their actions on the context passed
        /// in as a parameter.
        /// </summary>
        private readonly IComponentContext _componentContext;
        /// <summary>
        /// Not null-checked in the constructor, unlike the component context.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        public DigitalWalletApp(
            IComponentContext componentContext,
            IHttpContextAccessor httpContextAccessor)
        {
            // A null context fails construction immediately rather than at the first storage read
            // or action.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in DigitalWalletApp");
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// The returned code also identifies the component when UnInstall deletes collection
        /// information in its Data phase.
        /// </summary>
        public override string GetCode()
        {
            return "OBROVIK_APP_DIGITAL_WALLET";
        }

        public override void Load()
        {
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// Handles one phase per call; only the Schema and Data phases touch the database.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user = null)
        {
            try
            {
                // Definition file names, one per collection. Each phase walks them in this order,
                // wallets first and the credit ledger last.
                var collections = new List<string>
                {
                    "OBROVIK_APP_DIGITAL_WALLET_WALLETS.json",
                    "OBROVIK_APP_DIGITAL_WALLET_GIFTS.json",
                    "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS.json",
                    "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS.json",
                    "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS.json",
                    "OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER.json"
                };

                // The Pre phase needs no work and reports success at once.
                if (phase == OBROVIKInstallationPhase.Pre)
                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();

                if (phase == OBROVIKInstallationPhase.Schema)
                {
                    // Each definition file is read from the installation storage of the stored
                    // context, while the action runs on the context argument. A failure returns
                    // that action's result at once, so collections created earlier in the loop
                    // stay in place.
                    foreach (var collection in collections)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collection)
                            }
                        };
                        APIResult result = await componentContext.Actions.RunAction(actionRequest);
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKInstallationPhase.Data)
                {
                    // The Data phase reads the same definition files again and registers each
                    // collection's information, with the same stop-at-first-failure rule.
                    foreach (var collection in collections)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collection)
                            }
                        };
                        APIResult result = await componentContext.Actions.RunAction(actionRequest);
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                }

                // Any phase other than Pre, Schema and Data falls through to a plain installed
                // result.
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Exceptions from storage reads or actions become a generic error carrying the
                // exception message instead of propagating.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Install failed: {ex.Message}");
            }
        }

        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                // Bare collection names in the reverse of the install order, so the credit ledger
                // is handled first and the wallets collection last.
                var collections = new List<string>
                {
                    "OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER",
                    "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS",
                    "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS",
                    "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS",
                    "OBROVIK_APP_DIGITAL_WALLET_GIFTS",
                    "OBROVIK_APP_DIGITAL_WALLET_WALLETS"
                };
                string code = GetCode();

                if (phase == OBROVIKUnInstallationPhase.Pre)
                    return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();

                // The Data phase removes each collection's registered information, keyed by this
                // component's code and the collection name. The first failure stops the loop and
                // is returned.
                if (phase == OBROVIKUnInstallationPhase.Data)
                {
                    foreach (string collection in collections)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                            Data = new DeleteCollectionInformationModel
                            {
                                Code = code,
                                CollectionName = collection
                            }
                        };
                        APIResult result = await componentContext.Actions.RunAction(actionRequest);
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
                }

                // The Schema phase drops each collection by name in the same order, again
                // returning the first failed result.
                if (phase == OBROVIKUnInstallationPhase.Schema)
                {
                    foreach (var collection in collections)
                    {
                        TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollection,
                            Data = new DeleteCollectionModel { Collection = collection }
                        };
                        APIResult result = await componentContext.Actions.RunAction(actionRequest);
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
                }

                // Any other phase falls through to a plain uninstalled result without touching the
                // database.
                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Uninstall failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the balance of the selected wallet, or of every active wallet, for a user.
        /// </summary>
        public async Task<APIResult> GetWalletBalance(object obj)
        {
            GetWalletBalanceModel request = ActionHelper.DeserializeSingleValue<GetWalletBalanceModel>(obj);
            // The request's UserId is used when present; otherwise the authenticated caller's id
            // is resolved. An empty Guid from either source is rejected below.
            Guid userId = request?.UserId ?? await ResolveAuthenticatedUserIdAsync();
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_USER_REQUIRED.GetAPIResult();
            }

            // The four selector fields are collapsed into one wallet selector and one credit-type
            // selector. Reads pass allowCreditTypeCreate as false, unlike the two mutation
            // methods.
            var selector = CoalesceWalletSelector(request?.Wallet, request?.CreditType, request?.WalletCode, request?.CreditTypeCode);
            var pick = await ResolveWalletPoolIdAsync(selector.Item1, selector.Item2, allowCreditTypeCreate: false);
            if (!pick.Item1.Success)
            {
                return pick.Item1;
            }

            Guid? walletPoolId = pick.Item2;
            // A resolved, non-empty pool id means a single wallet was selected, and one balance
            // payload built from the user's row and the wallet definition is returned. A null or
            // empty id means no selection and drops to the all-wallets branch.
            if (walletPoolId.HasValue && walletPoolId.Value != Guid.Empty)
            {
                var walletRow = await EnsureUserWalletRowAsync(userId, walletPoolId.Value);
                // In single-wallet mode a failed row lookup ends the call with that lookup's
                // result.
                if (!walletRow.Item1.Success || walletRow.Item2 == null)
                {
                    return walletRow.Item1;
                }

                var definition = await FindWalletByIdAsync(walletPoolId.Value);
                return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_BALANCE_LOADED.GetAPIResult(
                    BuildBalancePayload(userId, walletRow.Item2, definition));
            }

            var balances = new List<object>();
            // Without a selection, every active wallet definition is visited and one payload is
            // added per wallet.
            List<Dictionary<string, object>> wallets = await ListWalletRecordsAsync(activeOnly: true);
            foreach (var wallet in wallets)
            {
                var walletId = ReadGuidFromRecord(wallet, "Id");
                if (walletId == Guid.Empty)
                {
                    // A wallet record without a readable Id is skipped rather than failing the
                    // call.
                    continue;
                }

                var walletRow = await EnsureUserWalletRowAsync(userId, walletId);
                if (!walletRow.Item1.Success || walletRow.Item2 == null)
                {
                    // A wallet whose user row cannot be obtained is also skipped, so the list can
                    // be shorter than the number of active wallets.
                    continue;
                }

                balances.Add(BuildBalancePayload(userId, walletRow.Item2, wallet));
            }

            // The multi-wallet payload wraps the per-wallet entries in an object carrying the user
            // id. With no active wallets, balances is an empty list.
            return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_BALANCE_LOADED.GetAPIResult(new { userId = userId, balances = balances });
        }

        /// <summary>
        /// Returns credit ledger rows for a user with optional query settings.
        /// </summary>
        public async Task<APIResult> GetCreditLedger(object obj)
        {
            GetCreditLedgerModel request = ActionHelper.DeserializeSingleValue<GetCreditLedgerModel>(obj);
            // The same user resolution and empty-id rejection as GetWalletBalance.
            Guid userId = request?.UserId ?? await ResolveAuthenticatedUserIdAsync();
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_USER_REQUIRED.GetAPIResult();
            }

            // The user filter is always applied. Both filters use And, so selecting a wallet
            // narrows the rows to that user's entries in that wallet.
            var parameters = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem
                {
                    Name = "User",
                    Condition = AttributeCondition.And,
                    Value = userId,
                    CaseSensitive = false
                }
            };

            var selector = CoalesceWalletSelector(request?.Wallet, request?.CreditType, request?.WalletCode, request?.CreditTypeCode);
            var pick = await ResolveWalletPoolIdAsync(selector.Item1, selector.Item2, allowCreditTypeCreate: false);
            if (!pick.Item1.Success)
            {
                return pick.Item1;
            }

            // Only a resolved, non-empty pool id adds the Wallet filter. Without a selection the
            // query covers all of the user's ledger rows.
            if (pick.Item2.HasValue && pick.Item2.Value != Guid.Empty)
            {
                parameters.Add(new DatabaseQuerySearchItem
                {
                    Name = "Wallet",
                    Condition = AttributeCondition.And,
                    Value = pick.Item2.Value,
                    CaseSensitive = false
                });
            }

            // SelectSettings from the request is passed through, defaulting to a fresh instance
            // when the request or its settings are null.
            TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER",
                    Parameters = parameters,
                    SelectSettings = request?.SelectSettings ?? new SelectSettings()
                }
            };

            APIResult dbResult = await _componentContext.Actions.RunAction(actionRequest);
            if (!dbResult.Success)
            {
                return dbResult;
            }

            // The database payload is returned as is under the ledger-loaded code. A failed query
            // has already returned the database result unchanged.
            return SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_LEDGER_LOADED.GetAPIResult(dbResult.Data);
        }

        /// <summary>
        /// Adds credits by inserting a ledger row with a positive amount.
        /// Requires an idempotency key.
        /// </summary>
        public async Task<APIResult> DepositCredits(object obj)
        {
            DepositCreditsModel request = ActionHelper.DeserializeSingleValue<DepositCreditsModel>(obj);
            // Unlike the read methods, mutations require an explicit UserId and never fall back to
            // the authenticated caller.
            if (request == null || request.UserId == Guid.Empty)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("UserId");
            }

            // Zero and negative amounts are rejected, because the sign is applied by the method
            // rather than by the caller.
            if (request.Amount <= 0)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_AMOUNT_INVALID.GetAPIResult();
            }

            // A blank or whitespace key is rejected before any wallet lookup. Checks run in this
            // order, so a request missing both a user and a key reports only the user error.
            if (string.IsNullOrWhiteSpace(request.IdempotencyKey))
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_IDEMPOTENCY_KEY_REQUIRED.GetAPIResult();
            }

            var selector = CoalesceWalletSelector(request.Wallet, request.CreditType, request.WalletCode, request.CreditTypeCode);
            // Mutations pass allowCreditTypeCreate as true. The pool id must resolve to a value
            // before any ledger change is attempted.
            var pick = await ResolveWalletPoolIdAsync(selector.Item1, selector.Item2, allowCreditTypeCreate: true);
            if (!pick.Item1.Success || !pick.Item2.HasValue)
            {
                return pick.Item1;
            }

            // The amount goes through as the positive value the caller sent, and the final flag is
            // false.
            return await ApplyLedgerMutationAsync(request.UserId, pick.Item2.Value, request.Amount, request.TransactionType, request.ExternalReferenceId, request.IdempotencyKey, false);
        }

        /// <summary>
        /// Deducts credits by inserting a ledger row with a negative amount.
        /// Requires an idempotency key.
        /// </summary>
        public async Task<APIResult> DeductCredits(object obj)
        {
            // Validation mirrors DepositCredits step for step: user, then amount, then idempotency
            // key, then wallet pool.
            DeductCreditsModel request = ActionHelper.DeserializeSingleValue<DeductCreditsModel>(obj);
            if (request == null || request.UserId == Guid.Empty)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA.GetAPIResult("UserId");
            }

            if (request.Amount <= 0)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_AMOUNT_INVALID.GetAPIResult();
            }

            if (string.IsNullOrWhiteSpace(request.IdempotencyKey))
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_IDEMPOTENCY_KEY_REQUIRED.GetAPIResult();
            }

            var selector = CoalesceWalletSelector(request.Wallet, request.CreditType, request.WalletCode, request.CreditTypeCode);
            var pick = await ResolveWalletPoolIdAsync(selector.Item1, selector.Item2, allowCreditTypeCreate: true);
            if (!pick.Item1.Success || !pick.Item2.HasValue)
            {
                return pick.Item1;
            }

            // Negating turns a requested 25 into -25, so a deduction takes the same ledger path as
            // a deposit with the opposite sign and the final flag set to true.
            return await ApplyLedgerMutationAsync(request.UserId, pick.Item2.Value, -request.Amount, request.TransactionType, request.ExternalReferenceId, request.IdempotencyKey, true);
        }
    }
}

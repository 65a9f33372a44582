using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace TalteRex.App.Digital.Wallet
{
    public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
    {
#if false // repeat: the build takes ReadPlanCatalogueAsync from DigitalWalletApp.Listings.cs
        private async Task<PlanCatalogue> ReadPlanCatalogueAsync()
        {
            string entitlementCode = GetCode().Trim().ToUpperInvariant();
            List<string> org = await _obrovikEntitlements.GetEntitlementCodesAsync(
                "org",
                _currentOrganizationIdForEntitlements,
                _httpContextAccessor);

            return new PlanCatalogue
            {
                OrganizationEntitlementCodes = org,
                RequestedApplicationEntitlementCode = entitlementCode
            };
        }
#endif
        
        public DigitalWalletApp(
            IComponentContext componentContext,
            IHttpContextAccessor httpContextAccessor,
            IHWSEntitlements obrovikEntitlements
            )
        {
            _obrovikEntitlements = obrovikEntitlements;

            // Ensure ComponentContext is available; strict factory expects it to be valid
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in DigitalWalletApp");

            _httpContextAccessor = httpContextAccessor;
            StartBillingJobRegistration();
        }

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

        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user = null)
        {
            try
            {
                List<string> files = new List<string>
                {
                    "OBROVIK_APP_DIGITAL_WALLET_WALLETS.json",
                    "OBROVIK_APP_DIGITAL_WALLET_GIFTS.json",
                    "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS.json",
                    "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS.json",
                    "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS.json",
                    "OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER.json",
                    "OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING.json"
                };

                if (phase == OBROVIKInstallationPhase.PreInstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKInstallationPhase.Schema)
                {
                    foreach (string file in files)
                    {
                        TalteRexComponentActionRequest createCollectionActionRequest =
                            new TalteRexComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                                Data = new CreateCollectionUsingDefinitionFileObjectModel
                                {
                                    CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(file)
                                }
                            };

                        APIResult createCollectionResult = await componentContext.Actions.RunAction(createCollectionActionRequest, null);
                        if (!createCollectionResult.Success)
                        {
                            return createCollectionResult;
                        }
                    }

                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKInstallationPhase.Data)
                {
                    foreach (string file in files)
                    {
                        TalteRexComponentActionRequest insertActionRequest =
                            new TalteRexComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                                Data = new InsertCollectionInformationModel
                                {
                                    CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(file)
                                }
                            };

                        APIResult insertResult = await componentContext.Actions.RunAction(insertActionRequest, null);
                        if (!insertResult.Success)
                        {
                            return insertResult;
                        }
                    }

                    APIResult ensureBillingWalletResult = (await EnsureBillingWalletAsync()).Item1;
                    if (!ensureBillingWalletResult.Success)
                    {
                        return ensureBillingWalletResult;
                    }

                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                }

                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Install failed: {e.Message}");
            }
        }

        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                List<string> collections = new List<string>
                {
                    "OBROVIK_APP_DIGITAL_WALLET_ORGANIZATION_BILLING",
                    "OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER",
                    "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS",
                    "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS",
                    "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEMS",
                    "OBROVIK_APP_DIGITAL_WALLET_GIFTS",
                    "OBROVIK_APP_DIGITAL_WALLET_WALLETS"
                };

                string code = GetCode();

                if (phase == OBROVIKUnInstallationPhase.PreUninstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKUnInstallationPhase.Data)
                {
                    foreach (string collection in collections)
                    {
                        TalteRexComponentActionRequest deleteInformationActionRequest =
                            new TalteRexComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                                Data = new DeleteCollectionInformationModel
                                {
                                    Code = code,
                                    CollectionName = collection
                                }
                            };

                        APIResult deleteInformationResult =
                            await componentContext.Actions.RunAction(deleteInformationActionRequest, null);
                        if (!deleteInformationResult.Success)
                        {
                            return deleteInformationResult;
                        }
                    }

                    return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKUnInstallationPhase.Schema)
                {
                    foreach (string collection in collections)
                    {
                        TalteRexComponentActionRequest deleteCollectionActionRequest =
                            new TalteRexComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database().DeleteCollection,
                                Data = new DeleteCollectionModel
                                {
                                    Collection = collection
                                }
                            };

                        APIResult deleteCollectionResult =
                            await componentContext.Actions.RunAction(deleteCollectionActionRequest, null);
                        if (!deleteCollectionResult.Success)
                        {
                            return deleteCollectionResult;
                        }
                    }

                    return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
                }

                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Uninstall failed: {e.Message}");
            }
        }

        public async Task<APIResult> GetMyWalletBalance(object obj)
        {
            GetWalletBalanceModel request = ActionHelper.DeserializeSingleValue<GetWalletBalanceModel>(obj) ?? new GetWalletBalanceModel();
            request.UserId = await ResolveAuthenticatedUserIdAsync();

            if (request.UserId == Guid.Empty)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_USER_REQUIRED.GetAPIResult();
            }

            request.OrganizationId = null;
            return await GetWalletBalance(request);
        }

        public async Task<APIResult> GetMyCreditLedger(object obj)
        {
            GetCreditLedgerModel request = ActionHelper.DeserializeSingleValue<GetCreditLedgerModel>(obj) ?? new GetCreditLedgerModel();
            request.UserId = await ResolveAuthenticatedUserIdAsync();

            if (request.UserId == Guid.Empty)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_USER_REQUIRED.GetAPIResult();
            }

            request.OrganizationId = null;
            return await GetCreditLedger(request);
        }

        public async Task<APIResult> GetWalletBalance(object obj)
        {
            GetWalletBalanceModel request = ActionHelper.DeserializeSingleValue<GetWalletBalanceModel>(obj);
            Guid userId = request?.UserId ?? await ResolveAuthenticatedUserIdAsync();
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_USER_REQUIRED.GetAPIResult();
            }

            var orgResult = await ReadableOrganizationAsync(request?.OrganizationId, userId);
            if (!orgResult.Item1.Success)
            {
                return orgResult.Item1;
            }

            Guid organization = orgResult.Item2;

            var selectorResult = CoalesceWalletSelector(
                request?.Wallet,
                request?.CreditType,
                request?.WalletCode,
                request?.CreditTypeCode);

            Guid? selectorWalletGuid = selectorResult.Item1;
            string selectorWalletCode = selectorResult.Item2;

            var resolveResult = await ResolveWalletPoolIdAsync(selectorWalletGuid, selectorWalletCode, false);
            if (!resolveResult.Item1.Success)
            {
                return resolveResult.Item1;
            }

            Guid? walletPoolId = resolveResult.Item2;

            if (walletPoolId != null && walletPoolId.Value != Guid.Empty)
            {
                var ensureResult = await EnsureUserWalletRowAsync(userId, walletPoolId.Value, organization);
                if (!ensureResult.Item1.Success || ensureResult.Item2 == null)
                {
                    return ensureResult.Item1;
                }

                Dictionary<string, object> walletDef = await FindWalletByIdAsync(walletPoolId.Value);
                return SuccessCodes.Get().DigitalWalletApp()
                    .OBROVIK_APP_DIGITAL_WALLET_BALANCE_LOADED
                    .GetAPIResult(BuildBalancePayload(userId, organization, ensureResult.Item2, walletDef));
            }

            var balances = new List<object>();
            List<Dictionary<string, object>> poolRows = await ListWalletRecordsAsync(true);

            foreach (Dictionary<string, object> pool in poolRows)
            {
                Guid poolId = ReadGuidFromRecord(pool, "Id");
                if (poolId == Guid.Empty)
                {
                    continue;
                }

                var ensureResult = await EnsureUserWalletRowAsync(userId, poolId, organization);
                if (!ensureResult.Item1.Success || ensureResult.Item2 == null)
                {
                    continue;
                }

                balances.Add(BuildBalancePayload(userId, organization, ensureResult.Item2, pool));
            }

            return SuccessCodes.Get().DigitalWalletApp()
                .OBROVIK_APP_DIGITAL_WALLET_BALANCE_LOADED
                .GetAPIResult(new { UserId = userId, OrganizationId = organization, Balances = balances });
        }

        public async Task<APIResult> GetCreditLedger(object obj)
        {
            GetCreditLedgerModel request = ActionHelper.DeserializeSingleValue<GetCreditLedgerModel>(obj);
            Guid userId = request?.UserId ?? await ResolveAuthenticatedUserIdAsync();
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_USER_REQUIRED.GetAPIResult();
            }

            var orgResult = await ReadableOrganizationAsync(request?.OrganizationId, userId);
            if (!orgResult.Item1.Success)
            {
                return orgResult.Item1;
            }

            Guid organization = orgResult.Item2;

            List<DatabaseQuerySearchItem> parameters = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem
                {
                    Name = "Organization",
                    Condition = AttributeCondition.Equal,
                    Value = organization,
                    CaseSensitive = false
                }
            };

            var selectorResult = CoalesceWalletSelector(
                request?.Wallet,
                request?.CreditType,
                request?.WalletCode,
                request?.CreditTypeCode);

            Guid? selectorWalletGuid = selectorResult.Item1;
            string selectorWalletCode = selectorResult.Item2;

            var resolveResult = await ResolveWalletPoolIdAsync(selectorWalletGuid, selectorWalletCode, false);
            if (!resolveResult.Item1.Success)
            {
                return resolveResult.Item1;
            }

            Guid? walletPoolId = resolveResult.Item2;

            if (walletPoolId != null && walletPoolId.Value != Guid.Empty)
            {
                parameters.Add(new DatabaseQuerySearchItem
                {
                    Name = "Wallet",
                    Condition = AttributeCondition.Equal,
                    Value = walletPoolId.Value,
                    CaseSensitive = false
                });
            }

            TalteRexComponentActionRequest getRecordsActionRequest =
                new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER",
                        Parameters = parameters,
                        SelectSettings = request?.SelectSettings ?? new SelectSettings()
                    }
                };

            APIResult result = await _componentContext.Actions.RunAction(getRecordsActionRequest, null);
            if (!result.Success)
            {
                return result;
            }

            var ledgerRows = result.Data as List<Dictionary<string, object>>;
            if (ledgerRows != null)
            {
                await AddMemberNamesAsync(ledgerRows);
            }

            return SuccessCodes.Get().DigitalWalletApp()
                .OBROVIK_APP_DIGITAL_WALLET_LEDGER_LOADED
                .GetAPIResult(result.Data);
        }

        public async Task<APIResult> DepositCredits(object obj)
        {
            DepositCreditsModel request = ActionHelper.DeserializeSingleValue<DepositCreditsModel>(obj);
            if (request == null || request.UserId == Guid.Empty)
            {
                return ErrorCodes.Get().DigitalWalletApp()
                    .OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA
                    .GetAPIResult("UserId");
            }

            Guid organization = await PoolOrganizationAsync(request.OrganizationId);
            if (organization == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_REQUIRED.GetAPIResult();
            }

            if (request.Amount <= 0)
            {
                return ErrorCodes.Get().DigitalWalletApp()
                    .OBROVIK_APP_DIGITAL_WALLET_AMOUNT_INVALID
                    .GetAPIResult();
            }

            if (string.IsNullOrWhiteSpace(request.IdempotencyKey))
            {
                return ErrorCodes.Get().DigitalWalletApp()
                    .OBROVIK_APP_DIGITAL_WALLET_IDEMPOTENCY_KEY_REQUIRED
                    .GetAPIResult();
            }

            var selectorResult = CoalesceWalletSelector(
                request.Wallet,
                request.CreditType,
                request.WalletCode,
                request.CreditTypeCode);

            Guid? selectorWalletGuid = selectorResult.Item1;
            string selectorWalletCode = selectorResult.Item2;

            var resolveResult = await ResolveWalletPoolIdAsync(selectorWalletGuid, selectorWalletCode, true);
            if (!resolveResult.Item1.Success || resolveResult.Item2 == null)
            {
                return resolveResult.Item1;
            }

            Guid walletPoolId = resolveResult.Item2.Value;

            return await ApplyLedgerMutationAsync(request.UserId, walletPoolId, request.Amount, request.TransactionType, request.ExternalReferenceId, request.IdempotencyKey, false, organization);
        }

        public async Task<APIResult> DeductCredits(object obj)
        {
            DeductCreditsModel request = ActionHelper.DeserializeSingleValue<DeductCreditsModel>(obj);
            if (request == null || request.UserId == Guid.Empty)
            {
                return ErrorCodes.Get().DigitalWalletApp()
                    .OBROVIK_APP_DIGITAL_WALLET_INVALID_REQUEST_DATA
                    .GetAPIResult("UserId");
            }

            Guid organization = await PoolOrganizationAsync(request.OrganizationId);
            if (organization == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().ORGANIZATION_REQUIRED.GetAPIResult();
            }

            if (request.Amount <= 0)
            {
                return ErrorCodes.Get().DigitalWalletApp()
                    .OBROVIK_APP_DIGITAL_WALLET_AMOUNT_INVALID
                    .GetAPIResult();
            }

            if (string.IsNullOrWhiteSpace(request.IdempotencyKey))
            {
                return ErrorCodes.Get().DigitalWalletApp()
                    .OBROVIK_APP_DIGITAL_WALLET_IDEMPOTENCY_KEY_REQUIRED
                    .GetAPIResult();
            }

            var selectorResult = CoalesceWalletSelector(
                request.Wallet,
                request.CreditType,
                request.WalletCode,
                request.CreditTypeCode);

            Guid? selectorWalletGuid = selectorResult.Item1;
            string selectorWalletCode = selectorResult.Item2;

            var resolveResult = await ResolveWalletPoolIdAsync(selectorWalletGuid, selectorWalletCode, true);
            if (!resolveResult.Item1.Success || resolveResult.Item2 == null)
            {
                return resolveResult.Item1;
            }

            Guid walletPoolId = resolveResult.Item2.Value;

            return await ApplyLedgerMutationAsync(request.UserId, walletPoolId, -request.Amount, request.TransactionType, request.ExternalReferenceId, request.IdempotencyKey, true, organization);
        }
    }
}

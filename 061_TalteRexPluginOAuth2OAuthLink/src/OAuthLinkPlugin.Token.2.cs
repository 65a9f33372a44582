/*
 * Serves OAuth2 scope management, access-manager policy lookups, a listing of every registered
 * component, and the token endpoint for the authorization_code and refresh_token grants. Almost
 * every public method first runs CheckOAuth2Tier and returns its failed result unchanged;
 * GetScopeComponents logs that result before doing the same. Storage and cache work is not done
 * here but sent as database or cache provider actions through _componentContext.Actions.RunAction.
 * On the token path, Token checks the grant type and hands off to one of two handlers. The
 * authorization-code handler reserves the code in a static in-process set, reads and then removes
 * its cache entry, and releases the reservation before issuing tokens. The refresh handler checks
 * the token, its client and its session, deletes the old session record and issues a new token
 * set.
 */
using System;
using System.Net;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Abstractions.Providers.Cache;
using TalteRex.Abstractions.Providers.Authentication;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;
using TalteRex.Plugin.OAuth2.OAuthLink.Models;
using TalteRex.Plugin.OAuth2.OAuthLink.Enums;
using TalteRex.Plugin.OAuth2.OAuthLink.Helpers;
using Microsoft.AspNetCore.Authentication;
using ComponentActions = TalteRex.Abstractions.Core.Actions;

namespace TalteRex.Plugin.OAuth2.OAuthLink
{
    public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
    {
        /// <summary>
        /// Used as a concurrent set of authorization codes (URL-decoded) that are being redeemed
        /// right now; the byte value is ignored. Because it is static, every instance of the plugin
        /// in the process shares it, so two parallel requests with the same code cannot both pass
        /// the reservation step.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> _authorizationCodesInUse = new ConcurrentDictionary<string, byte>();

        //2. SCOPES

        public async Task<APIResult> GetScopes(object obj)
        {
            // With filter text, the whole scope collection is loaded, filtered in memory, and the
            // select settings are applied afterwards through the ApplySettings action. Without
            // filter text, the select settings go straight to the database read.
            try
            {
                var tierCheck = await CheckOAuth2Tier();
                if (!tierCheck.Success) return tierCheck;

                GetScopesOAuthLinkModel? request = obj.DeserializeSingleValue<GetScopesOAuthLinkModel>();

                SelectSettings selectSettings = request?.SelectSettings ?? new SelectSettings();
                // A null or undeserializable request gives an empty filter and default settings,
                // so it takes the plain database path at the end.
                string filterText = request?.FilterText ?? "";

                if (!string.IsNullOrWhiteSpace(filterText))
                {
                    // No select settings are passed here, so the filter sees every record, not
                    // just one page, before paging or sorting is applied.
                    APIResult scopesResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SCOPES", null, null);
                    // If Data is not this exact list type, scopes is null, nothing is filtered,
                    // and the call ends in SCOPES_NOT_FOUND.
                    List<Dictionary<string, object?>>? scopes = scopesResult.Data as List<Dictionary<string, object?>>;
                    List<Dictionary<string, object?>> filteredScopes = new List<Dictionary<string, object?>>();

                    if (scopes?.Count > 0)
                    {
                        // A record matches when any of its column values, turned into a string,
                        // contains the filter text in any letter case. For example, the filter
                        // "READ" matches a scope whose name is "user.read" or whose description
                        // mentions "read".
                        filteredScopes = scopes
                            .Where(item =>
                                string.IsNullOrWhiteSpace(filterText) ||
                                item.Values.Any(value =>
                                    value != null &&
                                    value.ToString()!.Contains(filterText, StringComparison.OrdinalIgnoreCase)))
                            .ToList();
                    }

                    // An empty match returns the SCOPES_NOT_FOUND error, while the unfiltered path
                    // returns whatever the database action gives, even an empty list.
                    if (filteredScopes.Count > 0)
                    {
                        APIResult result = SuccessCodes.Get().OAuth2().SCOPES_FETCHED_SUCCESSFULLY.GetAPIResult(filteredScopes);
                        // The filtered list is wrapped in a success result first, because
                        // ApplySettings works on an APIResult and applies the caller's paging and
                        // sorting to it.
                        TalteRexComponentActionRequest actionRequest = new()
                        {
                            Action = ComponentActions.Get().Provider().Database().ApplySettings,
                            Data = new ApplySettingsModel
                            {
                                Result = result,
                                SelectSettings = selectSettings
                            }
                        };

                        return await _componentContext.Actions.RunAction(actionRequest);
                    }

                    return ErrorCodes.Get().OAuth2().SCOPES_NOT_FOUND.GetAPIResult();
                }




                return await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SCOPES", null, selectSettings);
            }
            catch (TalteRexException e)
            {
                // Platform exceptions keep their own error code; any other exception becomes
                // GENERIC with the exception message.
                return e.GetAPIResult();
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// There is no try/catch here, so exceptions from the tier check, deserialization or the
        /// insert reach the caller instead of becoming an APIResult. A request without Data inserts
        /// an empty dictionary.
        /// </summary>
        public async Task<APIResult> AddScope(object obj)
        {
            var tierCheck = await CheckOAuth2Tier();
                if (!tierCheck.Success) return tierCheck;

            AddScopeOAuthLinkModel? request = obj.DeserializeSingleValue<AddScopeOAuthLinkModel>();
            Dictionary<string, object?> scope = request?.Data ?? new Dictionary<string, object?>();

            return await InsertRecordActionResult("OBROVIK_PROVIDER_OAUTH2_SCOPES", scope, await GetUserId());
        }

        /// <summary>
        /// Sends a database insert action. A null userId is sent as Guid.Empty.
        /// </summary>
        public async Task<APIResult> InsertRecordActionResult(string collection, Dictionary<string, object?> data, Guid? userId = null)
        {
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = ComponentActions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = collection,
                    Data = data,
                    UserId = userId ?? Guid.Empty
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest);

            return result;
        }

        /// <summary>
        /// Sends a database read action; null parameters and null select settings are passed
        /// through as they are.
        /// </summary>
        public async Task<APIResult> GetRecordsActionResult(string collection, List<DatabaseQuerySearchItem>? parameters = null, SelectSettings? selectSettings = null)
        {
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = ComponentActions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection,
                    Parameters = parameters,
                    SelectSettings = selectSettings
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest);

            return result;
        }

        public async Task<APIResult> UpdateScope(object obj)
        {
            var tierCheck = await CheckOAuth2Tier();
                if (!tierCheck.Success) return tierCheck;

            UpdateScopeOAuthLinkModel? request = obj.DeserializeSingleValue<UpdateScopeOAuthLinkModel>();
            // A request without an Id sends Guid.Empty as the record id, and a missing Data sends
            // an empty dictionary.
            Guid scopeId = request?.Id ?? Guid.Empty;
            Dictionary<string, object?> scope = request?.Data ?? new Dictionary<string, object?>();

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = ComponentActions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = "OBROVIK_PROVIDER_OAUTH2_SCOPES",
                    Data = scope,
                    Id = scopeId
                }
            };

            return await _componentContext.Actions.RunAction(actionRequest);
        }

        public async Task<APIResult> DeleteScope(object obj)
        {
            var tierCheck = await CheckOAuth2Tier();
                if (!tierCheck.Success) return tierCheck;

            DeleteScopeOAuthLinkModel? request = obj.DeserializeSingleValue<DeleteScopeOAuthLinkModel>();
            Guid scopeId = request?.Id ?? Guid.Empty;
            var context = _httpContextAccessor.HttpContext;

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = ComponentActions.Get().Provider().Database().DeleteRecordById,
                Data = new DeleteRecordByIdModel
                {
                    Collection = "OBROVIK_PROVIDER_OAUTH2_SCOPES",
                    Id = scopeId
                }
            };

            APIResult result = await _componentContext.Actions.RunAction(actionRequest);

            return result;
        }

        /// <summary>
        /// Reads the access-manager policy collection with no conditions and no select settings.
        /// </summary>
        public async Task<APIResult> GetPolicies(){
            var tierCheck = await CheckOAuth2Tier();
                if (!tierCheck.Success) return tierCheck;

            return await GetRecordsActionResult("OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_POLICIES");
        }

        /// <summary>
        /// Turns every registered app, plugin and provider into a list of name, version and actions
        /// entries, and writes a trace line to the console at each step.
        /// </summary>
        public async Task<APIResult> GetScopeComponents(){
            Console.WriteLine("[OAuthLink][GetScopeComponents] START");
            var tierCheck = await CheckOAuth2Tier();
            Console.WriteLine($"[OAuthLink][GetScopeComponents] CheckOAuth2Tier Success={tierCheck.Success} ErrorCode='{tierCheck.ErrorCode}' Message='{tierCheck.Message}'");
            if (!tierCheck.Success){
                Console.WriteLine("[OAuthLink][GetScopeComponents] EXIT early — tier check failed");
                return tierCheck;
            }

            TalteRexComponentCollection components = _componentContext.GetAllComponents() ?? new TalteRexComponentCollection();
            // A null dictionary is printed as -1 so it can be told apart from an empty one.
            Console.WriteLine($"[OAuthLink][GetScopeComponents] Apps={components.Apps?.Count ?? -1} Plugins={components.Plugins?.Count ?? -1} Providers={components.Providers?.Count ?? -1}");

            var result = new List<object>();

            // The local function adds to the shared result list, so the output order is all apps,
            // then all plugins, then all providers, each in the dictionary's own order.
            void Collect<T>(string label, Dictionary<string, T>? source) where T : TalteRexComponentBase
            {
                if (source == null) { Console.WriteLine($"[OAuthLink][GetScopeComponents] {label}: NULL dictionary"); return; }
                Console.WriteLine($"[OAuthLink][GetScopeComponents] {label}: count={source.Count}");
                foreach (var component in source.Values)
                {
                    // A component without an action map is still listed, with an empty actions
                    // array. Each action becomes a key/value pair.
                    var actions = (component.Actions?.Actions ?? new Dictionary<string, string>())
                        .Select(a => new { key = a.Key, value = a.Value })
                        .ToList();

                    Console.WriteLine($"[OAuthLink][GetScopeComponents] {label}: name={component.GetName()} version={component.GetVersion()} actions={actions.Count}");

                    result.Add(new
                    {
                        name = component.GetName(),
                        version = component.GetVersion(),
                        actions
                    });
                }
            }
            Collect("Apps", components.Apps);
            Collect("Plugins", components.Plugins);
            Collect("Providers", components.Providers);

            Console.WriteLine($"[OAuthLink][GetScopeComponents] DONE totalComponents={result.Count}");

            // Returns success even when no component is found, with an empty list.
            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(result);

        }

        public async Task<APIResult> GetPolicyAttributeTypes()
        {
            var tierCheck = await CheckOAuth2Tier();
            if (!tierCheck.Success) return tierCheck;
            return await GetRecordsActionResult("OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTE_TYPES");
        }

        public async Task<APIResult> GetPolicyAttributes(object obj)
        {
            var tierCheck = await CheckOAuth2Tier();
            if (!tierCheck.Success) return tierCheck;
            OAuthLinkPolicyAttributesModel? request = obj.DeserializeSingleValue<OAuthLinkPolicyAttributesModel>();
            // A missing request sends an empty condition list instead of null.
            return await GetRecordsActionResult("OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTES", request?.Parameters ?? new List<DatabaseQuerySearchItem>());
        }

        /// <summary>
        /// OAuth2 protocol errors are returned as an OAuth2Error payload inside a success result,
        /// so callers must look at the data, not at Success, to tell a token from an error.
        /// Unexpected exceptions become DATA_NOT_VALID.
        /// </summary>
        public async Task<APIResult> Token(OAuth2TokenRequest parameters)
        {
            try
            {
                var tierCheck = await CheckOAuth2Tier();
            if (!tierCheck.Success) return tierCheck;

                // Validate grant_type is present, otherwise return invalid_grant error
                if (string.IsNullOrWhiteSpace(parameters.grant_type))
                {
                    var invalidGrant = new OAuth2Error { error = "invalid_grant" };
                    return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(invalidGrant);
                }

                // Only handle authorization_code and refresh_token grants
                var grantType = parameters.grant_type.Trim().ToLower();

                // The grant type is compared after trimming and lowercasing, so " Refresh_Token "
                // takes the refresh path.
                if (grantType == "refresh_token")
                {
                    return await HandleRefreshTokenGrant(parameters);
                }

                // This is a substring test, so any lowercased grant type that contains
                // "authorization_code", not just the exact value, goes to the code handler.
                if (!grantType.Contains("authorization_code"))
                {
                    var invalidGrant = new OAuth2Error { error = "invalid_grant" };
                    return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(invalidGrant);
                }

                return await HandleAuthorizationCodeGrant(parameters);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().OAuth2().DATA_NOT_VALID.GetAPIResult(ex.Message);
            }
        }

        private async Task<APIResult> HandleAuthorizationCodeGrant(OAuth2TokenRequest parameters)
        {
            // Validate code is present
            if (string.IsNullOrWhiteSpace(parameters.code))
            {
                var data = new OAuth2Error {
                    error = "invalid_request",
                    error_description = "Code not provided"
                };
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(data);
            }

            // Look up the code in the cache, URL-decoded first
            OAuth2CodeConfig? codeConfig = null;
            // The reservation key is the URL-decoded code; for example "a%2Bb" becomes "a+b". A
            // later request sending the encoded or the decoded form of the same code therefore
            // gets the same key.
            string consumeKey = WebUtility.UrlDecode(parameters.code.ToString());
            // If another request in this process already holds this code, the reservation fails
            // and this one gets invalid_grant at once. The reservation is released below when the
            // code is not found and in the finally block.
            if (!_authorizationCodesInUse.TryAdd(consumeKey, 0))
            {
                var data = new OAuth2Error { error = "invalid_grant" };
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(data);
            }

            TalteRexComponentActionRequest getCacheActionRequest = new()
            {
                Action= ComponentActions.Get().Provider().Cache().Get,
                Data= new GetCacheModel(){Key=WebUtility.UrlDecode(parameters.code.ToString())}
            };

            APIResult result=await _componentContext.Actions.RunAction(getCacheActionRequest);

            // An entry under the decoded key takes priority; the raw key is tried only when this
            // lookup fails or returns no data.
            if (result.Success && result?.Data is not null)
            {
                codeConfig = (OAuth2CodeConfig)result.Data;
            }
            else
            {
                // Get cached OAuth2CodeConfig using the raw code as the cache key
                getCacheActionRequest = new()
                {
                    Action= ComponentActions.Get().Provider().Cache().Get,
                    Data= new GetCacheModel(){Key=parameters.code.ToString()}
                };

                // The fallback handles codes that were cached under their raw, still encoded form.
                result=await _componentContext.Actions.RunAction(getCacheActionRequest);

                if (result.Success && result?.Data is not null)
                {
                    codeConfig = result.Data as OAuth2CodeConfig;
                }
            }

            // The reservation is released before returning, so the same code can be tried again
            // later if it shows up in the cache.
            if (codeConfig == null)
            {
                _authorizationCodesInUse.TryRemove(consumeKey, out _);
                var data = new OAuth2Error {
                    error = "code_not_found"
                };
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(data);
            }

            // Consume and remove the authorization code from cache before issuing tokens.
            // We first try the URL-decoded value and then the raw value.
            try
            {
                // Both the decoded and the raw key are removed, skipping null or blank ones. When
                // the code has no escapes, both are the same key and it is removed twice. The step
                // counts as done if at least one removal reports success.
                string? rawKey = parameters.code?.ToString();
                string? decodedKey = rawKey != null ? WebUtility.UrlDecode(rawKey) : null;
                bool removed = false;

                foreach (var key in new[] { decodedKey, rawKey }.Where(k => !string.IsNullOrWhiteSpace(k)))
                {
                    TalteRexComponentActionRequest removeCacheActionRequest = new()
                    {
                        Action = ComponentActions.Get().Provider().Cache().Remove,
                        Data = new SetCacheModel { Key = key! }
                    };

                    removed |= (await _componentContext.Actions.RunAction(removeCacheActionRequest)).Success;
                }

                if (!removed)
                {
                    // Throwing sends control to the catch block, which logs the failure and
                    // returns invalid_grant, so no tokens are issued for a code that could not be
                    // removed.
                    throw new InvalidOperationException("Authorization code cache key could not be removed.");
                }
            }
            catch (Exception removeEx)
            {
                _logger.LogWarning(removeEx, "[OAuth2][Token] Failed to consume authorization code cache key.");
                var data = new OAuth2Error { error = "invalid_grant" };
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(data);
            }
            finally
            {
                // Releases the in-process reservation on every way out of the removal block. From
                // then on, only the removal of the cache entry stops the same code from being
                // redeemed again.
                _authorizationCodesInUse.TryRemove(consumeKey, out _);
            }

            // Generate token response
            var response = await GenerateResponseDictionary(parameters, codeConfig);

            // The token dictionary is built from the request and the cached code config only after
            // the code has been removed from the cache.
            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(response);
        }

        /// <summary>
        /// Exchanges a refresh token for a new token set. It checks that the token parses, that its
        /// client matches and that its session still exists, then deletes the old session record
        /// before issuing new tokens.
        /// </summary>
        private async Task<APIResult> HandleRefreshTokenGrant(OAuth2TokenRequest parameters)
        {
            if (string.IsNullOrWhiteSpace(parameters.refresh_token))
            {
                var data = new OAuth2Error
                {
                    error = "invalid_request",
                    error_description = "Refresh token not provided"
                };
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(data);
            }

            var refreshToken = parameters.refresh_token.Trim();
            // On success, parsing returns the user id, session id, scopes and client id carried by
            // the token; any parse failure gives the same invalid_grant error.
            if (!TryParseRefreshToken(refreshToken, out var userId, out var sid, out var scopes, out var clientId))
            {
                var data = new OAuth2Error
                {
                    error = "invalid_grant",
                    error_description = "Refresh token is invalid or expired"
                };
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(data);
            }

            // The client check runs only when both the request and the token have a client id; if
            // either is blank, it is skipped. The request value is trimmed and compared without
            // regard to letter case.
            if (!string.IsNullOrWhiteSpace(parameters.client_id)
                && !string.IsNullOrWhiteSpace(clientId)
                && !string.Equals(parameters.client_id.Trim(), clientId, StringComparison.OrdinalIgnoreCase))
            {
                var data = new OAuth2Error
                {
                    error = "invalid_grant",
                    error_description = "Client id does not match refresh token"
                };
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(data);
            }

            // A token that parses is still refused when no session record exists for its user and
            // session id; that case is reported as revoked.
            var sessionExists = await SessionExistsInDatabase(userId, sid);
            if (!sessionExists)
            {
                var data = new OAuth2Error
                {
                    error = "invalid_grant",
                    error_description = "Refresh token has been revoked"
                };
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(data);
            }

            // The old session record is deleted before the new pair is issued, and the result of
            // the delete is not checked.
            await DeleteRefreshTokenRecord(userId, sid);
            var response = await GenerateRefreshTokenResponse(userId, scopes, clientId);
            // state is echoed back only when the request carries a non-blank value.
            if (!string.IsNullOrWhiteSpace(parameters.state))
            {
                response.Add("state", parameters.state);
            }

            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(response);
        }

        /// <summary>
        /// Issues a new refresh token, which creates a new session id, and binds the new access
        /// token to that session id.
        /// </summary>
        private async Task<Dictionary<string, object?>> GenerateRefreshTokenResponse(Guid userId, string? scopes, string? clientId){
            var (refreshToken, sid) = await IssueRefreshTokenGrant(userId, scopes, clientId);

            var response = new Dictionary<string, object?>();
            var accessToken = OAuth2JWTHelper.GenerateAccessToken(userId, scopes, sid, _componentContext);
            response.Add(JWTTokenTypes.ACCESS_TOKEN.ToString(), accessToken);
            // An ID token is added only when the scope string contains "openid" in any letter
            // case, as a plain substring test.
            if (!string.IsNullOrWhiteSpace(scopes) && scopes.ToLower().Contains("openid"))
            {
                var idToken = await GenerateIDToken(userId, clientId, scopes, _componentContext);
                response.Add(JWTTokenTypes.ID_TOKEN.ToString(), idToken);
            }

            response.Add(JWTTokenTypes.REFRESH_TOKEN.ToString(), refreshToken);
            // expires_in is always 3599 seconds and token_type is always Bearer; scope echoes the
            // token's scopes, which may be null.
            response.Add("expires_in", 3599);
            response.Add("token_type", "Bearer");
            response.Add("scope", scopes);

            return response;
        }
    }
}

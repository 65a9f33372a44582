/*
 * Serves access-manager policy tables and the scope component list, issues OAuth2 tokens, narrows
 * consent choices and wraps database and account actions for the plugin. Most public entry points
 * first run CheckOAuth2Tier and return its result unchanged when it fails. Token sends each grant
 * type to its own handler; the authorization-code handler takes the cached code record once, then
 * checks PKCE, client_id and redirect_uri in that order before building the response. OAuth2
 * protocol errors go back as an OAuth2Error payload inside a success result, while unexpected
 * exceptions become a DATA_NOT_VALID error result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Plugin.OAuth2.OAuthLink.Models;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Plugin.OAuth2.OAuthLink.Enums;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Plugin.OAuth2.OAuthLink
{
    public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
    {
        /// <summary>
        /// Asks the access manager for one collection, takes the array under its Data property and
        /// then filters the rows in memory. Only filters with an Equality condition and a non-blank
        /// Name are applied; every other filter is ignored. Example: a filter with Name "Type",
        /// Value "role" and CaseSensitive false keeps rows whose Type is "Role" or "role".
        /// </summary>
        private async Task<APIResult> GetAccessManagerTable(string collection, List<DatabaseQuerySearchItem>? filters = null)
        {
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = AccessManagerGetPolicyData,
                Data = new
                {
                    Collection = collection,
                },
            });
            // A failed action or a null payload is passed back unchanged, so the caller sees the
            // access manager's own error code and message.
            if (!result.Success || result.Data == null) return result;

            // Serializing the untyped result to a JsonElement lets the code reach the collection
            // by property name without knowing the payload's type.
            var dataToken = JsonSerializer.SerializeToElement(result.Data);
            var rows = new List<Dictionary<string, object?>>();
            // If the collection key or its Data property is missing, or Data is not an array, rows
            // stays empty and the method still reports success with an empty list.
            if (dataToken.TryGetProperty(collection, out var collectionResult)
                && collectionResult.TryGetProperty("Data", out var collectionData)
                && collectionData.ValueKind == JsonValueKind.Array)
            {
                // Values deserialized into object? are JsonElement instances, so the filter below
                // compares their ToString text, which for a JSON string is the bare string.
                rows = JsonSerializer.Deserialize<List<Dictionary<string, object?>>>(collectionData.GetRawText())
                       ?? new List<Dictionary<string, object?>>();
            }

            // Each filter narrows the list left by the one before, so several filters combine as
            // AND.
            foreach (var filter in (filters ?? new List<DatabaseQuerySearchItem>())
                .Where(f => f.Condition == AttributeCondition.Equal
                            && !string.IsNullOrWhiteSpace(f.Name)))
            {
                // A null filter value is compared as the empty string, so it matches rows where
                // that column is missing or null.
                var expected = filter.Value?.ToString() ?? "";
                rows = rows.Where(row =>
                    string.Equals(row.GetValueOrDefault(filter.Name)?.ToString() ?? "",
                        expected,
                        filter.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            // A fresh result carries the filtered rows as Data and keeps the access manager's
            // message.
            return new APIResult
            {
                Success = true,
                Data = rows,
                Message = result.Message,
            };
        }

        public async Task<APIResult> GetPolicies()
        {
            var tierResult = await CheckOAuth2Tier();
            if (!tierResult.Success) return tierResult;
            // Policies are returned without any filter.
            return await GetAccessManagerTable("OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_POLICIES");
        }

        public async Task<APIResult> GetScopeComponents()
        {
            Console.WriteLine("[OAuthLink][GetScopeComponents] START");
            var tierResult = await CheckOAuth2Tier();
            Console.WriteLine($"[OAuthLink][GetScopeComponents] CheckOAuth2Tier Success={tierResult.Success} ErrorCode='{tierResult.ErrorCode}' Message='{tierResult.Message}'");
            if (!tierResult.Success)
            {
                Console.WriteLine("[OAuthLink][GetScopeComponents] EXIT early — tier check failed");
                return tierResult;
            }

            // A null collection is replaced by an empty one so the log line and the bag calls
            // below still run; a null bag is logged with a count of -1.
            var components = _componentContext.GetAllComponents() ?? new TalteRexComponentCollection();
            Console.WriteLine($"[OAuthLink][GetScopeComponents] Apps={components.Apps?.Count ?? -1} Plugins={components.Plugins?.Count ?? -1} Providers={components.Providers?.Count ?? -1}");
            var result = new List<object>();
            // The three bags go into the same result list in the order Apps, Plugins, Providers,
            // each with its label.
            AddComponentBag("Apps", components.Apps, result);
            AddComponentBag("Plugins", components.Plugins, result);
            AddComponentBag("Providers", components.Providers, result);
            Console.WriteLine($"[OAuthLink][GetScopeComponents] DONE totalComponents={result.Count}");

            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(result);
        }

        public async Task<APIResult> GetPolicyAttributeTypes()
        {
            var tierResult = await CheckOAuth2Tier();
            if (!tierResult.Success) return tierResult;
            return await GetAccessManagerTable("OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTE_TYPES");
        }

        public async Task<APIResult> GetPolicyAttributes(object obj)
        {
            var tierResult = await CheckOAuth2Tier();
            if (!tierResult.Success) return tierResult;
            // Only the model's Parameters are used as filters; if deserialization yields null, all
            // attribute rows are returned.
            var model = ActionHelper.DeserializeSingleValue<Abstractions.Providers.OAuth2.OAuthLinkPolicyAttributesModel>(obj);
            return await GetAccessManagerTable("OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_ATTRIBUTES", model?.Parameters);
        }

        public async Task<APIResult> Token(OAuth2TokenRequest parameters)
        {
            try
            {
                var tierResult = await CheckOAuth2Tier();
                if (!tierResult.Success) return tierResult;

                // A missing grant type is answered as an invalid_grant payload inside a success
                // result, not as an API failure.
                if (string.IsNullOrWhiteSpace(parameters.grant_type))
                {
                    var error = new OAuth2Error { error = "invalid_grant" };
                    return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(error);
                }

                // Trimming and lower-casing let a value such as " Refresh_Token " match.
                var grantType = parameters.grant_type.Trim().ToLower();
                if (grantType == "refresh_token")
                {
                    return await HandleRefreshTokenGrant(parameters);
                }

                if (grantType == "client_credentials")
                {
                    return await HandleClientCredentialsGrant(parameters);
                }

                // This is a substring test, so any grant type that contains authorization_code
                // reaches the code handler.
                if (!grantType.Contains("authorization_code"))
                {
                    var error = new OAuth2Error { error = "invalid_grant" };
                    return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(error);
                }

                return await HandleAuthorizationCodeGrant(parameters);
            }
            catch (TalteRexException hwException)
            {
                // Platform exceptions keep the API result they carry.
                return hwException.GetAPIResult();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Error] {ex}");
                // Any other exception is logged and reported as DATA_NOT_VALID, so no exception
                // leaves Token.
                return ErrorCodes.Get().OAuth2().DATA_NOT_VALID.GetAPIResult();
            }
        }

        private async Task<APIResult> HandleAuthorizationCodeGrant(OAuth2TokenRequest parameters)
        {
            if (string.IsNullOrWhiteSpace(parameters.code))
            {
                var error = new OAuth2Error { error = "invalid_request", error_description = "Code not provided" };
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(error);
            }

            OAuthLinkCodeConfig? codeConfig = null;
            // The code may arrive URL-encoded, so the decoded form is tried first and the raw form
            // second. Example: "ab%2Bc" is looked up as "ab+c" and, on a miss, as "ab%2Bc"; when
            // both forms are the same, the same key is simply tried twice.
            string? rawCode = parameters.code?.ToString();
            string? decodedCode = rawCode != null ? WebUtility.UrlDecode(rawCode) : null;
            foreach (var lookupKey in (new[] { decodedCode, rawCode }).Where(k => !string.IsNullOrWhiteSpace(k)))
            {
                // GetAndRemoveAsync removes the entry as it reads it, so a code can be redeemed
                // only once, and a request that fails any later check has still used up its code.
                codeConfig = await _componentContext.Cache.GetAndRemoveAsync<OAuthLinkCodeConfig>(lookupKey!, CacheScope.Global);
                if (codeConfig != null)
                {
                    break;
                }
            }

            if (codeConfig == null)
            {
                var error = new OAuth2Error { error = "code_not_found" };
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(error);
            }

            // A code stored without a challenge is refused, so this grant always requires PKCE.
            if (string.IsNullOrWhiteSpace(codeConfig.CodeChallenge))
            {
                var error = new OAuth2Error
                {
                    error = "invalid_grant",
                    error_description = "PKCE code_challenge was not stored for this code",
                };
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(error);
            }

            if (string.IsNullOrWhiteSpace(parameters.code_verifier))
            {
                var error = new OAuth2Error
                {
                    error = "invalid_grant",
                    error_description = "code_verifier is required",
                };
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(error);
            }

            // The verifier is checked before the client identity, so a request with both a wrong
            // verifier and a wrong client_id reports the PKCE failure.
            if (!PkceS256Matches(parameters.code_verifier, codeConfig.CodeChallenge))
            {
                var error = new OAuth2Error
                {
                    error = "invalid_grant",
                    error_description = "PKCE verification failed",
                };
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(error);
            }

            // client_id is trimmed and compared without regard to case.
            if (string.IsNullOrWhiteSpace(parameters.client_id) ||
                !string.Equals(parameters.client_id.Trim(), codeConfig.ClientID, StringComparison.OrdinalIgnoreCase))
            {
                var error = new OAuth2Error
                {
                    error = "invalid_grant",
                    error_description = "client_id does not match authorization code",
                };
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(error);
            }

            // redirect_uri must equal the stored value exactly: ordinal comparison and no
            // trimming.
            if (string.IsNullOrWhiteSpace(parameters.redirect_uri) ||
                !string.Equals(parameters.redirect_uri, codeConfig.RedirectUri, StringComparison.Ordinal))
            {
                var error = new OAuth2Error
                {
                    error = "invalid_grant",
                    error_description = "redirect_uri does not match authorization request",
                };
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(error);
            }

            // The token response is built only after every check has passed, from the request and
            // the consumed code record.
            var response = await GenerateResponseDictionary(parameters, codeConfig);
            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(response);
        }

        /// <summary>
        /// Consent form'undan tikli scope'ları ve aksiyon secimini dogrular ve daraltir.
        /// Hata varsa hata sonucunu doner.
        /// </summary>
        private async Task<(APIResult? error, string partialScopes)> ApplyConsentSelectionAsync(OAuth2AuthorizationRequest parameters, Guid userId)
        {
            var query = _httpContextAccessor.HttpContext?.Request.Query;
            // Without a user, an HTTP context or a consent_scope query value, nothing is narrowed:
            // the method returns no error, an empty selection and an unchanged scope.
            if (userId == Guid.Empty || query == null || !query.ContainsKey("consent_scope")) return (null, "");

            // Requested and ticked scopes are split on spaces and deduplicated without regard to
            // case.
            var requested = DecodeScopeParam(parameters.scope)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var ticked = query["consent_scope"].ToString()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Ticking a scope that was not requested fails the whole consent. Example: requested
            // "read write" with ticked "read admin" gives "Scopes not requested: admin".
            var extra = ticked.Where(s => !requested.Contains(s, StringComparer.OrdinalIgnoreCase)).ToList();
            if (extra.Count > 0) return (Error("Scopes not requested: " + string.Join(", ", extra)), "");

            var userRes = await GetUserScopes(string.Join(" ", requested));
            // The user-scope result is read as a space-separated string; any other Data type gives
            // no allowed scopes and so nothing is granted.
            var allowed = ((userRes.Data as string) ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            // granted is the requested scopes that were ticked and that the user is allowed, kept
            // in request order; openid is never listed for ticking, so it stays when requested.
            var granted = requested.Where(s => (ticked.Contains(s, StringComparer.OrdinalIgnoreCase)
                                                || string.Equals(s, "openid", StringComparison.OrdinalIgnoreCase))
                                               && allowed.Contains(s, StringComparer.OrdinalIgnoreCase)).ToList();

            var partial = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Scope records are loaded only when an action selection was posted.
            var chosen = ParseActionSelection(query["consent_actions"].ToString());
            if (chosen.Count > 0)
            {
                var scopeResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SCOPES");
                // If loading fails or Data is not a list of dictionaries, there are no rows, and
                // every chosen slug is skipped.
                var scopeRows = scopeResult.Success
                    ? (scopeResult.Data as List<Dictionary<string, object>>) ?? new()
                    : new List<Dictionary<string, object>>();
                foreach (var (slug, actions) in chosen)
                {
                    var scope = granted.FirstOrDefault(g => string.Equals(g, slug, StringComparison.OrdinalIgnoreCase));
                    var row = scopeRows.FirstOrDefault(r =>
                        string.Equals(r.GetValueOrDefault("Slug")?.ToString()?.Trim(), slug, StringComparison.OrdinalIgnoreCase));
                    // A slug that was not granted or has no scope record is skipped without an
                    // error.
                    if (scope == null || row == null) continue;
                    var available = ScopeActionsOf(row);
                    var invalidActions = actions.Where(a => !available.Contains(a, StringComparer.OrdinalIgnoreCase)).ToList();
                    // An empty action list or any action the scope does not define aborts the
                    // consent. Example: available read and write with a chosen "files=read,delete"
                    // gives "Actions not in scope files: delete".
                    if (actions.Count == 0 || invalidActions.Count > 0)
                    {
                        return (Error("Actions not in scope " + slug + ": " + string.Join(", ", invalidActions)), "");
                    }
                    // allListed keeps the scope's own order and spelling and is stored only when
                    // it is a strict subset, so choosing every action records nothing. Example:
                    // available read, write and delete with read and write chosen stores
                    // files=read,write.
                    var allListed = available.Where(a => actions.Contains(a, StringComparer.OrdinalIgnoreCase)).ToList();
                    if (allListed.Count < available.Count) partial[scope] = allListed;
                }
            }

            // The caller's request object is changed in place, so later steps see only the granted
            // scopes.
            parameters.scope = string.Join(" ", granted);
            Console.WriteLine($"[OAuth2][Consent] granted='{parameters.scope}' partial='{FormatActionSelection(partial)}'");
            // An empty selection formats to an empty string.
            return (null, FormatActionSelection(partial));
        }

        /// <summary>
        /// Aksiyon secimini 'scope=aksiyon1,aksiyon2' ogelerinin bosluklu listesi olarak yazar.
        /// </summary>
        private static string FormatActionSelection(Dictionary<string, List<string>> selection) =>
            string.Join(" ", selection.Select(e => e.Key + "=" + string.Join(",", e.Value)));

        /// <summary>
        /// A refused consent selection, carrying its message as PARAMS_NOT_VALID.
        /// </summary>
        private static APIResult Error(string message) => ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(message);

        /// <summary>
        /// Veritabanı sağlayıcısının InsertRecord aksiyonunu çağırır.
        /// </summary>
        public async Task<APIResult> InsertRecordActionResult(string collection, Dictionary<string, object?> data, Guid? userId = null)
        {
            // A null userId is sent as Guid.Empty.
            return await _componentContext.Actions.RunAction(
                new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new Abstractions.Providers.Database.InsertRecordModel()
                    {
                        Collection = collection,
                        Data = data,
                        UserId = userId ?? Guid.Empty
                    },
                });
        }

        /// <summary>
        /// Veritabanı sağlayıcısının GetRecords aksiyonunu çağırır.
        /// </summary>
        public async Task<APIResult> GetRecordsActionResult(string collection,
            List<DatabaseQuerySearchItem>? parameters = null, SelectSettings? selectSettings = null)
        {
            return await _componentContext.Actions.RunAction(
                new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = collection,
                        Parameters = parameters,
                        SelectSettings = selectSettings,
                    },
                });
        }

        public async Task<APIResult> DeleteScope(object obj)
        {
            var tierResult = await CheckOAuth2Tier();
            if (!tierResult.Success) return tierResult;

            // Missing or unreadable input gives Guid.Empty as the id, which is passed to the
            // delete action as is; that action's result is returned unchanged.
            var idString = ActionHelper.DeserializeSingleValue<DeleteScopeOAuthLinkModel>(obj)?.Id;
            Guid id = idString ?? Guid.Empty;
            return await _componentContext.Actions.RunAction(
                new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordById,
                    Data = new DeleteRecordByIdModel()
                    {
                        Collection = "OBROVIK_PROVIDER_OAUTH2_SCOPES",
                        Id = id,
                    },
                });
        }

        /// <summary>
        /// Kullanici ID'siyle kullanici hesap satirini getirir ve satir listesi olarak doner.
        /// </summary>
        private async Task<APIResult> GetUserRowsResult(Guid userId)
        {
            var raw = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserAccountById,
                Data = new GetUserAccountByIdModel
                {
                    UserId = userId,
                },
            });
            // A single account dictionary is wrapped in a one-row list so callers always get rows.
            if (raw.Success && raw.Data is Dictionary<string, object> single)
            {
                raw.Data = new List<Dictionary<string, object>> { single };
            }
            else if (raw.Success || raw.ErrorCode == ErrorCodes.Get().Authentication().USER_NOT_FOUND.Code)
            {
                raw = new APIResult
                {
                    Success = true,
                    Data = new List<Dictionary<string, object>>(),
                };
            }
            return raw;
        }
    }
}

/*
 * Validates OAuth2 authorization request parameters and manages OAuth2 client records: fetching,
 * updating, deleting and listing clients, plus looking up a scope by id. Each management method
 * first calls CheckOAuth2Tier and returns its result unchanged if it fails. It then deserializes
 * the incoming object into a request model and builds a case-insensitive ClientId filter. Every
 * key/value in HttpContext.Items["PolicyConditions"] is added to that filter as an extra equality
 * condition, and the list runs through the database actions. Client records have ClientSecret
 * removed before they are returned. Outcomes are APIResult values built from
 * ErrorCodes/SuccessCodes; the client methods catch exceptions and turn them into results too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Plugin.OAuth2.OAuthLink.Enums;
using TalteRex.Plugin.OAuth2.OAuthLink.Models;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Plugin.OAuth2.OAuthLink
{
    public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
    {
        /// <summary>
        /// Runs the checks in a fixed order and returns PARAMS_NOT_VALID on the first failure:
        /// client_id is present, a matching client exists, redirect_uri is present and listed for
        /// that client, scope is present and every requested scope is allowed, and response_type is
        /// present with only supported values. Each error message comes from OAuth2Error.QueryError
        /// with an OAuth2-style code. Nothing here is wrapped in try/catch, so exceptions from the
        /// lookups reach the caller.
        /// </summary>
        public async Task<APIResult> ParamsValidation(OAuth2AuthorizationRequest parameters)
        {
            var httpContext = _httpContextAccessor.HttpContext;

            // Validate the request parameters
            if (string.IsNullOrWhiteSpace(parameters.client_id))
            {
                string message = OAuth2Error.QueryError(parameters, "invalid_client", "Client ID not provided!");
                return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(message);
            }

            // ClientId is matched case-insensitively, so a request with "ABC" finds a client
            // stored as "abc".
            var clientSearchParams = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem()
                {
                    Name = "ClientId",
                    CaseSensitive = false,
                    Condition = AttributeCondition.Eq,
                    Value = parameters.client_id
                }
            };

            // Get clients

            var clientSearchResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", clientSearchParams, null);

            // A failed search is reported the same way as an empty one, with invalid_client_id, so
            // the caller cannot tell the two apart.
            if (clientSearchResult.Success)
            {
                var clientsData = clientSearchResult.Data as List<Dictionary<string, object>>;

                // Validate if client has been found
                if ((clientsData?.Count ?? 0) == 0)
                {
                    string message = OAuth2Error.QueryError(parameters, "invalid_client_id", "No service with the provided client Id was found");
                    return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(message);
                }

                // Validate if redirect url has been provided
                if (string.IsNullOrWhiteSpace(parameters.redirect_uri))
                {
                    string message = OAuth2Error.QueryError(parameters, "redirect_uri_missing", "Redirect URI not provided!");
                    return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(message);
                }

                // Validate redirect url
                var clientUrls = clientsData?.SelectMany(client =>
                {
                    if (client.TryGetValue("RedirectUrls", out var redirectUrlsValue))
                    {
                        return (redirectUrlsValue as string)?.Split(" ", StringSplitOptions.RemoveEmptyEntries) ?? Enumerable.Empty<string>();
                    }
                    return Enumerable.Empty<string>();
                }).ToList();

                if (!clientUrls.Contains(parameters.redirect_uri))
                {
                    string messgae = OAuth2Error.QueryError(parameters, "invalid_url", "The provided URL is not valid");
                    return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(messgae);
                }
            }
            else
            {
                string message = OAuth2Error.QueryError(parameters, "invalid_client_id", "No service with the provided client Id was found");
                return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(message);
            }

            // Validate scope

            if (string.IsNullOrWhiteSpace(parameters.scope))
            {
                string message = OAuth2Error.QueryError(parameters, "missing_scope", "Scope not provided!");
                return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(message);
            }

            // Requested scopes are lowercased and split on single spaces. The allowed list comes
            // from GetUserScopes and is trimmed and lowercased, so the comparison ignores case.
            // Example: scope "Read write" with allowed "read profile" leaves invalidScopes =
            // ["write"], giving "Scopes not allowed: write".
            var requestedScopes = parameters.scope.ToLower().Split(' ').ToList();
            // If GetUserScopes returns Data that is not a string, the allowed list becomes a
            // single empty entry, so every non-empty requested scope is reported as not allowed.
            var allowedScopes = ((await GetUserScopes(parameters.scope)).Data as string ?? "").Split(' ').Select((scope) => scope.Trim().ToLower()).ToList();
            var invalidScopes = requestedScopes.Where(scope => !allowedScopes.Contains(scope)).ToList();

            if (invalidScopes.Any())
            {
                string message = OAuth2Error.QueryError(parameters, "invalid_scope", "Scopes not allowed: " + string.Join(", ", invalidScopes));
                return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(message);
            }


            // Validate response_type
            if (string.IsNullOrWhiteSpace(parameters.response_type))
            {
                string message = OAuth2Error.QueryError(parameters, "missing_response_type", "Response type not provided!");
                return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(message);
            }
            else
            {
                // Only these three response types are accepted. Combinations such as "code
                // id_token" pass because each space-separated part is checked on its own.
                List<string> definedResponseTypes = new() { "code", "token", "id_token" };
                List<string> responseTypeList = parameters.response_type.ToLower().Split(' ').ToList();

                if (responseTypeList.Count > 0)
                {
                    string error = "";
                    // Blank parts from repeated spaces are skipped. Every unsupported part writes
                    // the same message, so "code device foo" yields one unsupported_response_type
                    // error rather than two.
                    responseTypeList.ForEach(r =>
                    {
                        if (!string.IsNullOrWhiteSpace(r))
                        {
                            if (!definedResponseTypes.Contains(r))
                            {
                                error = OAuth2Error.QueryError(parameters, "unsupported_response_type",
                                    "Requested response type is not supported.");
                            }
                        }
                    });
                    if (!string.IsNullOrEmpty(error))
                        return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(error);
                }
            }
            // The success result carries an empty string as its data.
            return SuccessCodes.Get().OAuth2().PARAMS_ARE_VALID.GetAPIResult("");
        }

        /// <summary>
        /// Strips ClientSecret from each client dictionary in place, so the caller's list is
        /// changed directly. A null list or null entries are skipped, and a dictionary without the
        /// key is left as it is.
        /// </summary>
        private static void RemoveClientSecrets(List<Dictionary<string, object>> clients)
        {
            if (clients == null)
                return;

            foreach (var client in clients)
            {
                client?.Remove("ClientSecret");
            }
        }

        /// <summary>
        /// Builds a string of the given length from 62 alphanumeric characters. Each position is
        /// chosen independently through RandomNumberGenerator.GetInt32, whose upper bound is
        /// exclusive, so every index from 0 to 61 is possible. With the default length of 8 there
        /// are 62^8 possible outputs. Length 0 returns an empty string, and a negative length fails
        /// when the array is allocated.
        /// </summary>
        private static string GenerateRandomString(int length = 8)
        {
            // Characters allowed
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

            // Char array of desired length
            char[] randomString = new char[length];

            for (int i = 0; i < randomString.Length; i++)
            {
                // For each i, pick a random index into chars using a cryptographically secure generator
                // and assign the char at that index to randomString[i]
                randomString[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
            }

            return new string(randomString);
        }

        /// <summary>
        /// Fetches one scope record by Id through the GetRecordById database action and returns
        /// that action's result unchanged. No policy conditions are applied here and there is no
        /// try/catch.
        /// </summary>
        public async Task<APIResult> GetScope(object obj)
        {
            var tierCheck = await CheckOAuth2Tier(default(OAuth2TierLevel?), null);
            if (!tierCheck.Success)
            {
                return tierCheck;
            }

            var getScopeModel = ActionHelper.DeserializeSingleValue<GetScopeOAuthLinkModel>(obj);
            // A missing model or Id becomes Guid.Empty, which is still sent to the database action
            // rather than rejected here.
            Guid id = getScopeModel?.Id ?? Guid.Empty;

            var actionRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel()
                {
                    Collection = "OBROVIK_PROVIDER_OAUTH2_SCOPES",
                    Id = id
                }
            };

            var result = await _componentContext.Actions.RunAction(actionRequest, null);
            return result;
        }

        /// <summary>
        /// Looks up a single client by ClientId, narrowed by any policy conditions. It returns the
        /// first match with its secret removed, and otherwise returns the search result as is.
        /// </summary>
        public async Task<APIResult> GetClient(object obj)
        {
            try
            {
                var tierCheck = await CheckOAuth2Tier(default(OAuth2TierLevel?), null);
                if (!tierCheck.Success)
                {
                    return tierCheck;
                }

                var getClientModel = ActionHelper.DeserializeSingleValue<GetClientOAuthLinkModel>(obj);
                string clientId = getClientModel?.ClientId ?? "";

                HttpContext httpContext = _httpContextAccessor.HttpContext;

                var searchParameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem()
                    {
                        Name = "ClientId",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Eq,
                        Value = clientId
                    }
                };
                // Each policy condition becomes another case-insensitive equality filter in the
                // same search list as ClientId. This limits the caller to clients whose stored
                // fields match those values.
                var PolicyConditions = httpContext?.Items["PolicyConditions"] as Dictionary<string, object>;
                if ((PolicyConditions?.Count ?? 0) > 0)
                {
                    foreach (var condtion in PolicyConditions)
                    {
                        searchParameters.Add(new DatabaseQuerySearchItem()
                        {
                            Name = condtion.Key,
                            Value = condtion.Value,
                            Condition = AttributeCondition.Eq,
                            CaseSensitive = false
                        });
                    }
                }

                var result = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", searchParameters, null);

                // Only the first matching record is returned when several match.
                if (result.Success && ((result.Data as List<Dictionary<string, object>>)?.Count ?? 0) > 0)
                {
                    var clientInfo = (result.Data as List<Dictionary<string, object>>)[0];

                    // Never expose the client secret
                    clientInfo.Remove("ClientSecret");

                    return new APIResult()
                    {
                        Success = true,
                        Data = clientInfo
                    };
                }

                // Reached when the search failed or found nothing. An empty but successful search
                // is returned as is, so the caller sees success with no data rather than a
                // not-found code.
                return result;
            }
            catch (TalteRexException e)
            {
                return e.GetAPIResult();
            }
            catch (Exception e)
            {
                // Any other exception is reported through the generic error code, with its message
                // passed through to the caller.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }

        //OAuth Client Update
        public async Task<APIResult> UpdateClient(object obj)
        {
            // Updates a client's Name, DisplayName and RedirectUrls. The update is applied only if
            // the same ClientId and policy filters first find at least one record.
            try
            {
                var tierCheck = await CheckOAuth2Tier(default(OAuth2TierLevel?), null);
                if (!tierCheck.Success)
                {
                    return tierCheck;
                }

                AddUpdateClientOAuthLinkModel addUpdateClientModel = ActionHelper.DeserializeSingleValue<AddUpdateClientOAuthLinkModel>(obj);

                HttpContext httpContext = _httpContextAccessor.HttpContext;

                //client info to be updated
                Dictionary<string, object> clientInfo = new();

                // An absent ClientId falls back to an empty string, which is then searched for
                // like any other value.
                List<DatabaseQuerySearchItem> searchParameters = new List<DatabaseQuerySearchItem>() {
                    new DatabaseQuerySearchItem(){Name = "ClientId", Value = addUpdateClientModel?.ClientId ?? "",CaseSensitive = false, Condition = AttributeCondition.Eq},

                };
                var PolicyConditions = httpContext.Items["PolicyConditions"] as Dictionary<string, object>;
                if ((PolicyConditions?.Count ?? 0) > 0)
                {
                    foreach (var condtion in PolicyConditions)
                    {
                        searchParameters.Add(new DatabaseQuerySearchItem()
                        {
                            Name = condtion.Key,
                            Value = condtion.Value,
                            Condition = AttributeCondition.Eq,
                            CaseSensitive = false
                        });
                    }

                }

                // Only non-blank fields are put into the update data, so sending an empty
                // DisplayName does not include DisplayName in the update.
                if (!string.IsNullOrWhiteSpace(addUpdateClientModel.Name))
                    clientInfo.Add("Name", addUpdateClientModel.Name);

                if (!string.IsNullOrWhiteSpace(addUpdateClientModel.DisplayName))
                    clientInfo.Add("DisplayName", addUpdateClientModel.DisplayName);

                if (!string.IsNullOrWhiteSpace(addUpdateClientModel.RedirectUrls))
                    clientInfo.Add("RedirectUrls", addUpdateClientModel.RedirectUrls);

                // Default attributes are added to the update data using the id of the current
                // user.
                Attributes.AppendDefaultAttributes(clientInfo, await GetUserId(), false);

                // The existence check uses the same filters as the update itself, so a client
                // hidden by policy conditions gives CLIENT_NOT_FOUND instead of a silent no-op
                // update.
                var clientSearchResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", searchParameters, null);
                // This branch is taken when the search failed, returned null data, or returned an
                // empty list.
                if (!(clientSearchResult.Success && clientSearchResult.Data is not null) || (clientSearchResult.Data as List<Dictionary<string, object>>).Count == 0)
                {
                    return ErrorCodes.Get().OAuth2().CLIENT_NOT_FOUND.GetAPIResult("");
                }

                // The update is applied by conditions rather than by id, so every record matching
                // ClientId and all policy conditions receives the same data.
                var updateActionRequest = new UpdateRecordsByConditionsModel()
                {
                    Collection = "OBROVIK_PROVIDER_OAUTH2_CLIENTS",
                    Data = clientInfo,
                    Parameters = searchParameters
                };

                var actionRequestUpdate = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                    Data = updateActionRequest
                };

                // Only the success flag of the database result is used; callers get a fixed
                // success or failure code without the underlying details.
                var result = await _componentContext.Actions.RunAction(actionRequestUpdate, null);
                if (result.Success)
                    return SuccessCodes.Get().OAuth2().CLIENT_UPDATED_SUCCESSFULLY.GetAPIResult();
                else
                    return ErrorCodes.Get().OAuth2().CLIENT_CANNOT_BE_UPDATED.GetAPIResult("");
            }
            catch (TalteRexException e)
            {
                return e.GetAPIResult();
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }

        //OAuth Client Delete
        public async Task<APIResult> DeleteClient(object obj)
        {
            // Deletes clients matching ClientId plus policy conditions. It first checks that a
            // matching client exists, so callers get CLIENT_NOT_FOUND instead of a delete that
            // matched nothing.
            try
            {
                var tierCheck = await CheckOAuth2Tier(default(OAuth2TierLevel?), null);
                if (!tierCheck.Success)
                {
                    return tierCheck;
                }

                DeleteClientOAuthLinkModel deleteClientModel = ActionHelper.DeserializeSingleValue<DeleteClientOAuthLinkModel>(obj);
                string clientId = deleteClientModel?.ClientId ?? "";

                HttpContext httpContext = _httpContextAccessor.HttpContext;

                List<DatabaseQuerySearchItem> searchParameters = new List<DatabaseQuerySearchItem>() {
                    new DatabaseQuerySearchItem(){Name = "ClientId", Value = clientId, CaseSensitive = false, Condition = AttributeCondition.Eq},
                };
                var PolicyConditions = httpContext.Items["PolicyConditions"] as Dictionary<string, object>;
                if ((PolicyConditions?.Count ?? 0) > 0)
                {
                    foreach (var condtion in PolicyConditions)
                    {
                        searchParameters.Add(new DatabaseQuerySearchItem()
                        {
                            Name = condtion.Key,
                            Value = condtion.Value,
                            Condition = AttributeCondition.Eq,
                            CaseSensitive = false
                        });
                    }
                }

                var clientSearchResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", searchParameters, null);
                if (!(clientSearchResult.Success && clientSearchResult.Data is not null) || (clientSearchResult.Data as List<Dictionary<string, object>>).Count == 0)
                {
                    return ErrorCodes.Get().OAuth2().CLIENT_NOT_FOUND.GetAPIResult("");
                }

                // The delete uses the same filter list as the existence check, so every record
                // matching all conditions is removed, not just the first.
                var deleteResult = await DeleteRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", searchParameters, null);
                if (deleteResult.Success)
                    return SuccessCodes.Get().OAuth2().CLIENT_DELETED_SUCCESSFULLY.GetAPIResult();
                else
                    return ErrorCodes.Get().OAuth2().CLIENT_CANNOT_BE_DELETED.GetAPIResult("");
            }
            catch (TalteRexException e)
            {
                return e.GetAPIResult();
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }

        //OAuth Clients List
        public async Task<APIResult> GetClients(object obj)
        {
            // Lists clients visible under the policy conditions with secrets removed. It
            // optionally keeps only those where some field contains filterText, then passes the
            // result through the ApplySettings database action with the caller's selectSettings.
            try
            {
                var tierCheck = await CheckOAuth2Tier(default(OAuth2TierLevel?), null);
                if (!tierCheck.Success)
                {
                    return tierCheck;
                }

                GetClientsOAuthLinkModel getClientsModel = ActionHelper.DeserializeSingleValue<GetClientsOAuthLinkModel>(obj);
                // A missing model gives default SelectSettings and an empty filter, which takes
                // the unfiltered path below.
                SelectSettings selectSettings = getClientsModel?.SelectSettings ?? new SelectSettings();
                string filterText = getClientsModel?.FilterText ?? "";

                HttpContext httpContext = _httpContextAccessor.HttpContext;

                // With no policy conditions the search list stays null, and that null is what the
                // record query receives.
                List<DatabaseQuerySearchItem> searchParameters = null;
                var PolicyConditions = httpContext?.Items["PolicyConditions"] as Dictionary<string, object>;
                if ((PolicyConditions?.Count ?? 0) > 0)
                {
                    searchParameters = new List<DatabaseQuerySearchItem>();
                    foreach (var condtion in PolicyConditions)
                    {
                        searchParameters.Add(new DatabaseQuerySearchItem()
                        {
                            Name = condtion.Key,
                            Value = condtion.Value,
                            Condition = AttributeCondition.Eq,
                            CaseSensitive = false
                        });
                    }
                }

                if (!string.IsNullOrWhiteSpace(filterText))
                {
                    // The filtered path does not check clientsResult.Success. A failed query gives
                    // null data and ends in CLIENTS_NOT_FOUND.
                    var clientsResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", searchParameters, null);
                    var clients = clientsResult.Data as List<Dictionary<string, object>>;
                    // Secrets are removed before filtering, so filter text can never match a
                    // ClientSecret value and make a client appear in the results.
                    RemoveClientSecrets(clients);
                    List<Dictionary<string, object>> filteredClients = new();

                    // Keep clients where any value contains the filter text
                    if ((clients?.Count ?? 0) > 0)
                    {
                        // The match is a case-insensitive substring test on the string form of
                        // every field value. For example, filterText "web" keeps a client whose
                        // DisplayName is "MyWebApp".
                        filteredClients = clients.Where(item =>
                            item.Values.Any(value => value != null && value.ToString().IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                    }

                    if (filteredClients.Count > 0)
                    {
                        // The filtered list is wrapped as a success result so ApplySettings can
                        // apply selectSettings to it, the same as the unfiltered path.
                        var result = SuccessCodes.Get().OAuth2().CLIENTS_FETCHED_SUCCESSFULLY.GetAPIResult(filteredClients);

                        var actionRequest = new TalteRexComponentActionRequest()
                        {
                            Action = Actions.Get().Provider().Database().ApplySettings,
                            Data = new ApplySettingsModel()
                            {
                                Result = result,
                                SelectSettings = selectSettings
                            }
                        };

                        return await _componentContext.Actions.RunAction(actionRequest, null);
                    }

                    // An empty filtered result gives CLIENTS_NOT_FOUND. The unfiltered path
                    // instead passes an empty list through ApplySettings.
                    return ErrorCodes.Get().OAuth2().CLIENTS_NOT_FOUND.GetAPIResult("");
                }

                var allClientsResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", searchParameters, null);
                // On the unfiltered path a failed query is returned directly, without
                // ApplySettings.
                if (!allClientsResult.Success)
                    return allClientsResult;

                // The secrets are removed in place inside allClientsResult.Data, so the result
                // handed to ApplySettings no longer contains them.
                RemoveClientSecrets(allClientsResult.Data as List<Dictionary<string, object>>);

                var allClientsRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().ApplySettings,
                    Data = new ApplySettingsModel()
                    {
                        Result = allClientsResult,
                        SelectSettings = selectSettings
                    }
                };

                return await _componentContext.Actions.RunAction(allClientsRequest, null);
            }
            catch (TalteRexException e)
            {
                return e.GetAPIResult();
            }
            catch (Exception e)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }
    }
}

/*
 * Implements the administrator actions of the provider over two record collections, clients and
 * scopes, plus the expansion that turns granted scope names into token scopes. Every public action
 * first runs the OAuth2 tier check and returns its result unchanged when it fails. Each action
 * then deserializes its input model from the action payload and reaches storage through the record
 * helpers or database component actions, reporting outcomes as APIResult codes. Client reads strip
 * ClientSecret, while client updates and deletes narrow their match with policy conditions taken
 * from the current HTTP request. AddScope validates and rewrites a scope's ActionList before
 * inserting it, and TokenScopesAsync later reads those stored lists, optionally narrowed by a
 * consent selection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Linq;
using System.Xml.Serialization;

using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Plugin.OAuth2.OAuthLink.Enums;
using TalteRex.Plugin.OAuth2.OAuthLink.Extensions;
using TalteRex.Plugin.OAuth2.OAuthLink.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TalteRex.Plugin.OAuth2.OAuthLink
{
    /// <summary>
    /// Hosted OAuth provider for the workspace.
    /// </summary>
    public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
    {
        #region Plugin actions

        #region GetClient action
        /// <summary>
        /// Returns one client by workspace client id.
        /// action: Provider.OAuth2.OAuthLink.Plugin.GetClient
        /// Input model { ClientId }.
        /// </summary>
        public async Task<APIResult> GetClient(object obj)
        {
            try
            {
                // The tier check comes before any input is read, so a refused tier never touches
                // the client collection.
                APIResult tierResult = await CheckOAuth2Tier();

                if (!tierResult.Success)
                {
                    return tierResult;
                }

                var input = ActionHelper.DeserializeSingleValue<GetClientOAuthLinkModel>(obj);
                // A missing model or ClientId becomes an empty string, which the case-insensitive
                // equality search simply fails to match.
                string clientId = input?.ClientId ?? "";
                var searchParameters = new List<DatabaseQuerySearchItem>()
                {
                    new DatabaseQuerySearchItem()
                    {
                        Name = "ClientId",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equal,
                        Value = clientId,
                    }
                };

                APIResult result = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", searchParameters);

                if (result.Success)
                {
                    var clientData = result.Data as List<Dictionary<string, object>>;

                    // Only the first match is returned; ClientId is matched with equality, so more
                    // than one row is not expected.
                    if ((clientData?.Count ?? 0) > 0)
                    {
                        var client = clientData[0];
                        // The secret is removed from the record dictionary itself before it is
                        // returned, so it never leaves this action.
                        client.Remove("ClientSecret");

                        return new APIResult() { Success = true, Data = client };
                    }
                }

                // A failed lookup, or a successful one with no rows, is passed back as the raw
                // record result rather than a not-found code.
                return result;
            }
            catch (TalteRexException exception)
            {
                // Workspace exceptions carry their own result code; any other exception falls
                // through to the generic code with its message.
                return exception.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }
        #endregion

        #region UpdateClient action
        /// <summary>
        /// Updates one oauth provider client by action selector client id.
        /// action: Provider.OAuth2.OAuthLink.Plugin.UpdateClient
        ///
        /// Only the non-empty Name, DisplayName and RedirectUrls values are updated.
        /// </summary>
        public async Task<APIResult> UpdateClient(object obj)
        {
            try
            {
                APIResult tierResult = await CheckOAuth2Tier();

                if (!tierResult.Success)
                {
                    return tierResult;
                }

                // The model is used without a null check below, so an unreadable payload ends in
                // the generic error catch.
                AddUpdateClientOAuthLinkModel client = ActionHelper.DeserializeSingleValue<AddUpdateClientOAuthLinkModel>(obj);
                HttpContext httpContext = _httpContextAccessor.HttpContext;
                var updatedClientInfo = new Dictionary<string, object>();
                var searchParameters = new List<DatabaseQuerySearchItem>()
                {
                    new DatabaseQuerySearchItem()
                    {
                        Name = "ClientId",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equal,
                        Value = client?.ClientId ?? "",
                    }
                };

                // Policy conditions placed in the request items become extra equality filters, so
                // both the existence check and the update only reach clients that also match them.
                // For example, a condition such as Owner equal to a given id limits the change to
                // that owner's clients.
                Dictionary<string, object> policyConditions = httpContext.Items["PolicyConditions"] as Dictionary<string, object>;

                if ((policyConditions?.Count ?? 0) > 0)
                {
                    foreach (KeyValuePair<string, object> conditionItem in policyConditions)
                    {
                        searchParameters.Add(new DatabaseQuerySearchItem()
                        {
                            Name = conditionItem.Key,
                            Value = conditionItem.Value,
                            Condition = AttributeCondition.Equal,
                            CaseSensitive = false,
                        });
                    }
                }

                // Blank or whitespace values are left out, so sending only DisplayName changes
                // just that column and keeps the others.
                if (!string.IsNullOrWhiteSpace(client.Name)) { updatedClientInfo.Add("Name", client.Name); }
                if (!string.IsNullOrWhiteSpace(client.DisplayName)) { updatedClientInfo.Add("DisplayName", client.DisplayName); }
                if (!string.IsNullOrWhiteSpace(client.RedirectUrls)) { updatedClientInfo.Add("RedirectUrls", client.RedirectUrls); }
                Guid userId = await GetUserId();
                // The current user id goes into the default attributes appended to the update
                // data.
                Attributes.AppendDefaultAttributes(updatedClientInfo, userId, false);

                // The existence check uses the same parameters as the update, so a client hidden
                // by the policy conditions reports CLIENT_NOT_FOUND rather than an update failure.
                APIResult alreadyExists = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", searchParameters);
                if (!alreadyExists.Success || alreadyExists.Data == null || (alreadyExists.Data as List<Dictionary<string, object>>).Count == 0)
                {
                    return ErrorCodes.Get().OAuth2().CLIENT_NOT_FOUND.GetAPIResult("");
                }

                // The update runs as a database component action keyed by the same conditions, not
                // by a record id.
                TalteRexComponentActionRequest updateRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                    Data = new UpdateRecordsByConditionsModel()
                    {
                        Collection = "OBROVIK_PROVIDER_OAUTH2_CLIENTS",
                        Data = updatedClientInfo,
                        Parameters = searchParameters
                    }
                };

                APIResult updateResult = await _componentContext.Actions.RunAction(updateRequest);

                // Any failure from the update action is collapsed into CLIENT_CANNOT_BE_UPDATED;
                // its own error detail is not passed on.
                if (updateResult.Success)
                {
                    return SuccessCodesExtensions.GetAPIResult(SuccessCodes.Get().OAuth2().CLIENT_UPDATED_SUCCESSFULLY);
                }

                return ErrorCodes.Get().OAuth2().CLIENT_CANNOT_BE_UPDATED.GetAPIResult("");
            }
            catch (TalteRexException exception)
            {
                return exception.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }
        #endregion

        #region DeleteClient action
        /// <summary>
        /// Deletes one oauth provider client by action selector client id.
        /// action: Provider.OAuth2.OAuthLink.Plugin.DeleteClient
        /// </summary>
        public async Task<APIResult> DeleteClient(object obj)
        {
            try
            {
                APIResult tierResult = await CheckOAuth2Tier();

                if (!tierResult.Success)
                {
                    return tierResult;
                }

                var client = ActionHelper.DeserializeSingleValue<DeleteClientOAuthLinkModel>(obj);
                // A missing model yields an empty ClientId, which then reports CLIENT_NOT_FOUND
                // through the existence check.
                string clientId = client?.ClientId ?? "";
                HttpContext httpContext = _httpContextAccessor.HttpContext;
                var searchParameters = new List<DatabaseQuerySearchItem>()
                {
                    new DatabaseQuerySearchItem()
                    {
                        Name = "ClientId",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equal,
                        Value = clientId,
                    }
                };

                // As in UpdateClient, request policy conditions are added to the filters so a
                // delete can only remove clients they allow.
                Dictionary<string, object> policyConditions = httpContext.Items["PolicyConditions"] as Dictionary<string, object>;

                if ((policyConditions?.Count ?? 0) > 0)
                {
                    foreach (KeyValuePair<string, object> conditionItem in policyConditions)
                    {
                        searchParameters.Add(new DatabaseQuerySearchItem()
                        {
                            Name = conditionItem.Key,
                            Value = conditionItem.Value,
                            Condition = AttributeCondition.Equal,
                            CaseSensitive = false,
                        });
                    }
                }

                // Checking first lets a missing or out-of-policy client report CLIENT_NOT_FOUND
                // instead of a silent delete of zero rows.
                APIResult alreadyExists = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", searchParameters);
                if (!alreadyExists.Success || alreadyExists.Data == null || (alreadyExists.Data as List<Dictionary<string, object>>).Count == 0)
                {
                    return ErrorCodes.Get().OAuth2().CLIENT_NOT_FOUND.GetAPIResult("");
                }

                // The delete uses the full condition list, so every row that matches both ClientId
                // and the policy conditions is removed.
                APIResult deleteResult = await DeleteRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", searchParameters);

                if (deleteResult.Success)
                {
                    return SuccessCodesExtensions.GetAPIResult(SuccessCodes.Get().OAuth2().CLIENT_DELETED_SUCCESSFULLY);
                }

                return ErrorCodes.Get().OAuth2().CLIENT_CANNOT_BE_DELETED.GetAPIResult("");
            }
            catch (TalteRexException exception)
            {
                return exception.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }
        #endregion

        #region GetClients action
        /// <summary>
        /// Returns the registered oauth provider clients.
        /// action: Provider.OAuth2.OAuthLink.Plugin.GetClients
        /// </summary>
        public async Task<APIResult> GetClients(object obj)
        {
            try
            {
                APIResult tierResult = await CheckOAuth2Tier();

                if (!tierResult.Success)
                {
                    return tierResult;
                }

                var input = ActionHelper.DeserializeSingleValue<GetClientsOAuthLinkModel>(obj);
                // Without a model, default select settings and an empty filter are used, which
                // takes the unfiltered branch.
                SelectSettings selectSettings = input?.SelectSettings ?? new SelectSettings();
                string filterText = input?.FilterText ?? "";

                if (!string.IsNullOrWhiteSpace(filterText))
                {
                    // With a filter, every client is fetched without select settings, because
                    // paging must apply to the filtered list, not to the whole table.
                    List<Dictionary<string, object>> records = ((await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", null))
                        .Data as List<Dictionary<string, object>>);
                    // Secrets are stripped before filtering, so filter text can never match a
                    // secret value and no secret reaches the result.
                    RemoveClientSecrets(records);
                    List<Dictionary<string, object>> filteredRecords = new List<Dictionary<string, object>>();

                    if ((records?.Count ?? 0) > 0)
                    {
                        // A record matches when any of its values, as text, contains the filter
                        // ignoring case; for example "port" matches a Name of "Portal".
                        filteredRecords = records
                            .Where(item => string.IsNullOrWhiteSpace(filterText)
                                || item.Values.Any(value => value != null && value.ToString().IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0))
                            .ToList();
                    }

                    if (filteredRecords.Count > 0)
                    {
                        // The filtered list is wrapped as a success result and handed to the
                        // database ApplySettings action, which applies the caller's select
                        // settings to it.
                        APIResult successResult = SuccessCodes.Get().OAuth2().CLIENTS_FETCHED_SUCCESSFULLY.GetAPIResult(filteredRecords);
                        TalteRexComponentActionRequest applySettingsRequest = new TalteRexComponentActionRequest()
                        {
                            Action = Actions.Get().Provider().Database().ApplySettings,
                            Data = new ApplySettingsModel()
                            {
                                Result = successResult,
                                SelectSettings = selectSettings
                            }
                        };

                        return await _componentContext.Actions.RunAction(applySettingsRequest);
                    }

                    // An empty match list yields CLIENTS_NOT_FOUND rather than an empty success.
                    return ErrorCodes.Get().OAuth2().CLIENTS_NOT_FOUND.GetAPIResult("");
                }
                else
                {
                    // Without a filter, the database applies the select settings directly.
                    APIResult clientsResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", null, selectSettings);
                    // The cast refers to the same list held by the result, so removing secrets
                    // here also removes them from the returned result.
                    RemoveClientSecrets(clientsResult?.Data as List<Dictionary<string, object>>);

                    return clientsResult;
                }

            }
            catch (TalteRexException exception)
            {
                return exception.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Removes the ClientSecret value from each client record in the list.
        /// </summary>
        private static void RemoveClientSecrets(List<Dictionary<string, object>> records)
        {
            // A null list, for example from a failed lookup, is ignored rather than throwing.
            if (records == null)
            {
                return;
            }

            foreach (Dictionary<string, object> record in records)
            {
                // Null entries in the list are skipped by the conditional call.
                record?.Remove("ClientSecret");
            }
        }
        #endregion

        #region GetScopes action
        /// <summary>
        /// Returns the registered oauth provider scopes.
        /// action: Provider.OAuth2.OAuthLink.Plugin.GetScopes
        /// </summary>
        public async Task<APIResult> GetScopes(object obj)
        {
            try
            {
                APIResult tierResult = await CheckOAuth2Tier();

                if (!tierResult.Success)
                {
                    return tierResult;
                }

                var input = ActionHelper.DeserializeSingleValue<GetScopesOAuthLinkModel>(obj);
                SelectSettings selectSettings = input?.SelectSettings ?? new SelectSettings();
                string filterText = input?.FilterText ?? "";

                // Scopes follow the same two paths as clients but keep every column, since scope
                // records have no secret to remove.
                if (!string.IsNullOrWhiteSpace(filterText))
                {
                    // All scopes are fetched without select settings so that paging applies after
                    // filtering.
                    List<Dictionary<string, object>> records = ((await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SCOPES", null))
                        .Data as List<Dictionary<string, object>>);
                    List<Dictionary<string, object>> filteredRecords = new List<Dictionary<string, object>>();

                    if ((records?.Count ?? 0) > 0)
                    {
                        // Matching is a case-insensitive substring test over every non-null value,
                        // so "read" also matches an ActionList of "ReadAll".
                        filteredRecords = records
                            .Where(item => string.IsNullOrWhiteSpace(filterText)
                                || item.Values.Any(value => value != null && value.ToString().Contains(filterText, StringComparison.OrdinalIgnoreCase)))
                            .ToList();
                    }

                    if (filteredRecords.Count > 0)
                    {
                        // The filtered list goes through ApplySettings so paging and sorting match
                        // the unfiltered path.
                        APIResult successResult = SuccessCodes.Get().OAuth2().SCOPES_FETCHED_SUCCESSFULLY.GetAPIResult(filteredRecords);
                        TalteRexComponentActionRequest applySettingsRequest = new TalteRexComponentActionRequest()
                        {
                            Action = Actions.Get().Provider().Database().ApplySettings,
                            Data = new ApplySettingsModel()
                            {
                                Result = successResult,
                                SelectSettings = selectSettings
                            }
                        };

                        return await _componentContext.Actions.RunAction(applySettingsRequest);
                    }

                    // No match gives SCOPES_NOT_FOUND rather than an empty list.
                    return ErrorCodes.Get().OAuth2().SCOPES_NOT_FOUND.GetAPIResult("");
                }
                else
                {
                    return await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SCOPES", null, selectSettings);
                }

            }
            catch (TalteRexException exception)
            {
                return exception.GetAPIResult();
            }
            catch (Exception exception)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(exception.Message);
            }
        }
        #endregion

        #region AddScope action
        /// <summary>
        /// Adds one scope to the registered oauth provider scopes.
        /// action: Provider.OAuth2.OAuthLink.Plugin.AddScope
        ///
        /// The ActionList cell may hold workspace action names (one per line, space or comma separated).
        /// When it is missing or empty the scope is added without any actions. Every listed action must be a
        /// real action of the component selected by the scope Slug, otherwise the add is refused.
        /// </summary>
        public async Task<APIResult> AddScope(object obj)
        {
            APIResult tierResult = await CheckOAuth2Tier();

            if (!tierResult.Success)
            {
                return tierResult;
            }

            var scope = ActionHelper.DeserializeSingleValue<AddScopeOAuthLinkModel>(obj);
            // A missing model becomes an empty record, which has no ActionList and so passes
            // normalisation unchanged.
            var data = scope?.Data ?? new Dictionary<string, object>();

            // Normalisation edits the data dictionary in place; a non-null result is an error and
            // stops the insert, so a refused scope is never stored.
            APIResult actionListResult = NormalizeScopeActionList(data);
            if (actionListResult != null)
            {
                return actionListResult;
            }

            Guid userId = await GetUserId();
            // The inserted record carries the rewritten ActionList, so stored lists are always
            // validated and space separated.
            APIResult insertResult = await InsertRecordActionResult("OBROVIK_PROVIDER_OAUTH2_SCOPES", data, userId);

            return insertResult;
        }

        /// <summary>
        /// Normalises the ActionList field of a scope. The stored ActionList is the single source of
        /// truth for the scope actions and is rewritten here as the validated, space separated list.
        /// Returns an error result when the scope slug cannot be resolved or an action is unknown.
        /// </summary>
        private APIResult NormalizeScopeActionList(Dictionary<string, object> data)
        {
            // A null return means success; a record with no ActionList key is inserted untouched,
            // while an empty value is normalised to an empty string.
            if (!data.TryGetValue("ActionList", out object raw))
            {
                return null;
            }

            // For example "read, Write\nREAD" splits to read and Write, because duplicates are
            // dropped ignoring case.
            List<string> actions = SplitActionList(raw);

            if (actions.Count == 0)
            {
                // An all-separator value is stored as an empty string, and the slug is not checked
                // in that case.
                data["ActionList"] = "";
                return null;
            }

            string innerName = "";
            string componentCode = "";
            // A missing or null Slug becomes an empty string, which is then given to the slug
            // parser.
            string scopeSlug = data.TryGetValue("Slug", out object slugRaw) ? slugRaw?.ToString()?.Trim() ?? "" : "";
            // A slug that does not parse, or whose inner name is the wildcard, is refused;
            // wildcard scopes may not carry an explicit action list.
            if (!TryParseComponentScope(scopeSlug, out componentCode, out innerName) || innerName == "*")
            {
                return ErrorCodes.Get().OAuthLink().SCOPE_NAME_NOT_VALID.GetAPIResult("");
            }

            // The allowed names come from the component named by the slug, so the same action text
            // can be valid under one slug and invalid under another.
            List<string> componentActions = GetComponentPolicyActions(componentCode);
            var validated = new List<string>();
            foreach (string action in actions)
            {
                // Matching ignores case, but the component's own spelling is kept, so "read" is
                // stored as the component's "Read".
                string match = componentActions
                    .FirstOrDefault(a => string.Equals(a, action, StringComparison.OrdinalIgnoreCase));

                if (match == null)
                {
                    APIResult invalid = ErrorCodes.Get().OAuthLink().SCOPE_ACTION_NOT_IN_COMPONENT.GetAPIResult("");
                    // The first unknown action is reported in AdditionalErrorInformation, and
                    // later actions are not checked.
                    invalid.AdditionalErrorInformation = action;
                    return invalid;
                }

                validated.Add(match);
            }

            // This looks at every action known to the component context, not just the slug's
            // component.
            bool wronglySpecifiedComponentAction = (_componentContext.GetAllActions() ?? new List<TalteRexComponentAction>())
                .Any(a => string.Equals(a.Name, innerName, StringComparison.OrdinalIgnoreCase));

            // If the slug's inner name is itself an action name, that action must be in the list.
            // For example, an inner name of "Delete" with ActionList "Read" is refused, while
            // "Read Delete" is accepted.
            if (wronglySpecifiedComponentAction && !validated.Any(a => string.Equals(a, innerName, StringComparison.OrdinalIgnoreCase)))
            {
                return ErrorCodes.Get().OAuthLink().SCOPE_NAME_NOT_VALID.GetAPIResult("");
            }

            // Input that was comma or line separated is stored space separated from here on.
            data["ActionList"] = string.Join(" ", validated);

            return null;
        }

        /// <summary>
        /// Splits an ActionList value (space, comma or line separated) into distinct action names.
        /// </summary>
        private static List<string> SplitActionList(object raw)
        {
            // A null cell gives an empty string and so an empty list.
            string value = raw?.ToString() ?? "";

            // Empty pieces from runs of separators are dropped, and Distinct keeps the first
            // spelling of each name in its original order.
            return value.Split(new[] { ' ', ',', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns the actions listed in the ActionList cell of a stored scope, or an empty list when
        /// the cell is missing.
        /// </summary>
        private static List<string> ActionListOf(Dictionary<string, object> scope)
        {
            // A missing cell and an empty cell both give an empty list, so callers cannot tell
            // them apart.
            if (!scope.TryGetValue("ActionList", out object raw))
            {
                return new List<string>();
            }

            return SplitActionList(raw);
        }

        /// <summary>
        /// Expands a space separated grant into the scopes written into a token. Granted names that
        /// have no consent selection are kept as they are. Each stored scope whose slug is granted
        /// and parses as a component scope adds one FormatScope entry per action, built from the
        /// slug's component code. With a selection entry, the scope name itself is dropped and only
        /// the chosen actions it really grants are added; without one, its stored ActionList is
        /// used.
        /// </summary>
        private async Task<string> TokenScopesAsync(string grantedScopes, string actionSelection = null)
        {
            List<string> granted = (grantedScopes ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

            if (granted.Count == 0)
            {
                // An empty or whitespace grant is returned unchanged, and null becomes an empty
                // string, without loading any scope records.
                return grantedScopes ?? "";
            }

            // Selection keys match scope slugs ignoring case, because the dictionary is built with
            // a case-insensitive comparer.
            Dictionary<string, List<string>> selection = ParseActionSelection(actionSelection);

            APIResult scopes = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SCOPES", null);
            // If loading the scopes fails, no expansion happens and only the granted names without
            // a selection survive.
            List<Dictionary<string, object>> scopeRecords = scopes.Success
                ? (scopes.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>())
                : new List<Dictionary<string, object>>();

            // For example, with the grant "profile reports" and the selection "reports=View", this
            // starts as just profile.
            List<string> tokenScopes = granted.Where(g => !selection.ContainsKey(g)).ToList();

            foreach (Dictionary<string, object> scope in scopeRecords)
            {
                string scopeName = scope.TryGetValue("Slug", out object scopeRaw) ? scopeRaw?.ToString()?.Trim() ?? "" : "";
                // Granted names are compared ignoring case, and slugs that fail to parse are
                // skipped, so plain names like profile only pass through.
                if (!granted.Contains(scopeName, StringComparer.OrdinalIgnoreCase)
                    || !TryParseComponentScope(scopeName, out string componentCode, out _))
                {
                    continue;
                }

                // Chosen actions are limited to ScopeActionsOf, which lets a wildcard scope offer
                // every component action. Unselected scopes use only their ActionList, so a
                // wildcard scope with an empty list adds nothing. A selection such as "reports="
                // selects nothing and so grants no actions.
                IEnumerable<string> grantedActions = selection.TryGetValue(scopeName, out List<string> chosen)
                    ? chosen.Where(a => ScopeActionsOf(scope).Contains(a, StringComparer.OrdinalIgnoreCase))
                    : ActionListOf(scope);

                // If reports stores "View Export", the earlier example yields profile plus the
                // formatted View scope only.
                tokenScopes.AddRange(grantedActions.Select(action => ActionScopeHelper.FormatScope(componentCode, action)));
            }

            // Duplicates are removed ignoring case, keeping the first spelling, so two scopes
            // granting the same action yield one token scope.
            return string.Join(" ", tokenScopes.Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Resolves the actions a scope record actually grants: its ActionList cell, falling back (for
        /// legacy scopes) to the wildcard of the component named in its slug.
        /// </summary>
        private List<string> ScopeActionsOf(Dictionary<string, object> scope)
        {
            // A non-empty ActionList always wins, even on a wildcard slug.
            List<string> actionList = ActionListOf(scope);

            if (actionList.Count > 0)
            {
                return actionList;
            }

            string scopeName = scope.GetValueOrDefault("Slug")?.ToString()?.Trim() ?? "";

            // Only a wildcard slug falls back to every policy action of its component; any other
            // slug with an empty list grants nothing.
            return TryParseComponentScope(scopeName, out string componentCode, out string innerName) && innerName == "*"
                ? GetComponentPolicyActions(componentCode)
                : new List<string>();
        }

        /// <summary>
        /// Parses a consent action selection given as space separated "scope=action1,action2" pairs.
        /// </summary>
        private static Dictionary<string, List<string>> ParseActionSelection(string value)
        {
            // Later pairs for the same scope, in any case, replace earlier ones.
            var selection = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (string token in (value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // The last '=' splits each pair, so "a=b=c" gives the key "a=b" and the single
                // action "c".
                int separator = token.LastIndexOf('=');

                // Tokens with no '=' or with nothing before it are ignored.
                if (separator <= 0)
                {
                    continue;
                }

                // Empty action names from doubled commas are dropped, and repeated names are
                // reduced to their first spelling.
                List<string> actions = token.Substring(separator + 1)
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // A key is stored even when its action list is empty, which later removes that
                // scope from the token entirely.
                selection[token.Substring(0, separator)] = actions;
            }

            return selection;
        }
        #endregion
        #endregion
    }
}

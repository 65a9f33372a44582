/*
 * Validates OAuth2 authorization requests and the plugin's JWT signing settings, reports uninstall
 * as successful, and updates scope records. ParamsValidation runs its checks in a fixed order and
 * returns at the first failure: client id, client lookup, redirect URI against the client's
 * registered list, scopes against the catalogue, PKCE parameters for code flows, then response
 * types. Client and scope data live in database collections reached through the inherited record
 * and action helpers. UpdateScope must pass the tier check and the scope normalization before it
 * writes anything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Plugin.OAuth2.OAuthLink.Enums;
using TalteRex.Plugin.OAuth2.OAuthLink.Models;
using TalteRex.Plugin.OAuth2.OAuthLink.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace TalteRex.Plugin.OAuth2.OAuthLink;

public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
{

    #region Installation

    /// <summary>
    /// Both settings are optional. An absent or blank issuer or key skips its checks, so only a
    /// value that is actually provided can fail validation.
    /// </summary>
    public async Task<APIResult> ValidatePluginConfigurations(Dictionary<string, object>? configs)
    {
        try
        {
            configs ??= new Dictionary<string, object>();
            // These are the names of the two configuration entries, not their values, so the
            // dictionary is looked up by the configured names rather than by fixed strings.
            var issuerKey = OBROVIKConfiguration.Get().Plugin().OAuthlinkPlugin().JwtTokenIssuer;
            var secretKey = OBROVIKConfiguration.Get().Plugin().OAuthlinkPlugin().JwtTokenSecretKey;

            var issuer = configs.GetValueOrDefault(issuerKey)?.ToString();
            var key = configs.GetValueOrDefault(secretKey)?.ToString();

            bool isIssuerProvided = !string.IsNullOrWhiteSpace(issuer);
            bool isKeyProvided = !string.IsNullOrWhiteSpace(key);

            if (isIssuerProvided)
            {
                // The issuer is measured without trimming, so "ab" fails but " ab " passes the
                // three-character minimum.
                if (issuer.Length < 3)
                {
                    return ErrorCodes.Get().OAuthLink().ISSUER_TOO_SHORT.GetAPIResult("");
                }
            }

            if (isKeyProvided)
            {
                // Trimming comes before measuring, so surrounding spaces neither count toward the
                // length nor make it fail.
                key = key.Trim();
                // The only accepted lengths are 16, 32, 64, 128, 256 and 512. For example, 32 & 31
                // is 0 and passes, while 48 & 47 is 32 and is rejected as an invalid length.
                int keyLength = key.Length;

                // Check minimum length (16 characters for 128-bit)
                if (keyLength < 16)
                {
                    return ErrorCodes.Get().OAuthLink().JWT_SECRET_KEY_TOO_SHORT.GetAPIResult("");
                }

                // Check maximum length (512 characters for 4096-bit)
                if (keyLength > 512)
                {
                    return ErrorCodes.Get().OAuthLink().JWT_SECRET_KEY_TOO_LARGE.GetAPIResult("");
                }

                // Check power of two (16, 32, 64, 128, 256, ..., 512)
                if ((keyLength & (keyLength - 1)) != 0)
                {
                    return ErrorCodes.Get().OAuthLink().INVALID_JWT_SECRET_KEY_LENGTH.GetAPIResult("");
                }
            }

            return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
        }
        catch (Exception exception)
        {
            // Any exception is written to the console and reported as an invalid configuration
            // instead of being thrown to the caller.
            Console.WriteLine($"[Error] {exception}");
            return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult("");
        }
    }

    /// <summary>
    /// Nothing is released here, and the call always reports the component as uninstalled.
    /// </summary>
    public async Task<APIResult> ForceUninstall(object? obj)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + e.Message);
        }
    }

    #endregion

    /// <summary>
    /// Returns PARAMS_NOT_VALID carrying the first failing check, or PARAMS_ARE_VALID when every
    /// check passes. Most failures wrap an OAuth2Error built from the request parameters.
    /// </summary>
    public async Task<APIResult> ParamsValidation(OAuth2AuthorizationRequest parameters)
    {
        if (string.IsNullOrWhiteSpace(parameters.client_id))
        {
            var error = OAuth2Error.QueryError(parameters, "invalid_client", "Client ID not provided!");
            return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(error);
        }
        else
        {
            // Finds client records whose ClientId equals the requested one, ignoring case. A
            // failed lookup is reported the same way as finding no match.
            APIResult clientsResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem
                {
                    Name = "ClientId",
                    CaseSensitive = false,
                    Condition = AttributeCondition.Equal,
                    Value = parameters.client_id,
                }
            });

            if (clientsResult.Success)
            {
                // If Data holds any other type, clients ends up null and the request is treated as
                // having no matching client.
                var clients = clientsResult.Data as List<Dictionary<string, object>>;

                if (clients == null || clients.Count == 0)
                {
                    var error = OAuth2Error.QueryError(parameters, "invalid_client_id", "No service with the provided client Id was found");
                    return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(error);
                }

                if (string.IsNullOrWhiteSpace(parameters.redirect_uri))
                {
                    var error = OAuth2Error.QueryError(parameters, "redirect_uri_missing", "Redirect URI not provided!");
                    return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(error);
                }

                // Every matched record contributes its RedirectUrls string, split on spaces. A
                // record without that field, or with a non-string value, adds nothing. For
                // example, two addresses separated by a space yield two allowed entries.
                var allowedRedirectUris = clients?
                    .SelectMany(client =>
                    {
                        if (!client.TryGetValue("RedirectUrls", out var redirectUrls))
                        {
                            return Enumerable.Empty<string>();
                        }

                        var add = (redirectUrls as string)?.Split(" ", StringSplitOptions.RemoveEmptyEntries);
                        return add ?? Enumerable.Empty<string>();
                    })
                    .ToList();

                // IsRedirectUriAllowed receives the combined list gathered from all matched client
                // records.
                if (!OAuthLinkPlugin.IsRedirectUriAllowed(parameters.redirect_uri, allowedRedirectUris))
                {
                    var error = OAuth2Error.QueryError(parameters, "invalid_url", "The provided URL is not valid");
                    return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(error);
                }
            }
            else
            {
                var error = OAuth2Error.QueryError(parameters, "invalid_client_id", "No service with the provided client Id was found");
                return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(error);
            }

        }

        if (string.IsNullOrWhiteSpace(parameters.scope))
        {
            var error = OAuth2Error.QueryError(parameters, "missing_scope", "Scope not provided!");
            return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(error);
        }

        // The scope parameter is decoded, lowercased and split on spaces, with empty pieces
        // dropped. For example, "openid  Profile" gives ["openid", "profile"]. If the catalogue
        // lacks "profile", the error reads "Scopes not allowed: profile", and every rejected name
        // is listed, not just the first.
        var requestedNames = DecodeScopeParam(parameters.scope).ToLower()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .ToList();
        // The set ignores case, so catalogue slugs match whatever case they are stored in.
        var catalog = new HashSet<string>(await CatalogScopeSlugsAsync(), StringComparer.OrdinalIgnoreCase);
        var rejectedScopes = requestedNames.Where(s => !catalog.Contains(s.ToLower())).ToList();
        if (rejectedScopes.Any())
        {
            var error = OAuth2Error.QueryError(parameters, "invalid_scope", "Scopes not allowed: " + string.Join(", ", rejectedScopes));
            return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(error);
        }

        // PKCE (RFC 7636) is mandatory at the OAuthLink authorize endpoint for authorization-code flow.
        if (!string.IsNullOrWhiteSpace(parameters.response_type) && parameters.response_type.Contains("code", StringComparison.OrdinalIgnoreCase))
        {
            // The PKCE check uses a substring match on the raw response_type. So "code" and "code
            // id_token" require a challenge, while "token" alone does not. This block runs before
            // the response-type checks below, so a missing challenge is reported even when the
            // response type is also invalid.
            if (string.IsNullOrWhiteSpace(parameters.code_challenge))
            {
                var error = OAuth2Error.QueryError(parameters, "invalid_request", "code_challenge is required");
                return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(error);
            }
            // Only S256 passes, in any letter case, and a missing method fails as well.
            if (!string.Equals(parameters.code_challenge_method, "S256", StringComparison.OrdinalIgnoreCase))
            {
                var error = OAuth2Error.QueryError(parameters, "invalid_request", "code_challenge_method must be S256");
                return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(error);
            }
        }

        // An empty response_type skips the PKCE block above and fails here.
        if (string.IsNullOrWhiteSpace(parameters.response_type))
        {
            var error = OAuth2Error.QueryError(parameters, "missing_response_type", "Response type not provided!");
            return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(error);
        }

        var definedResponseTypes = new List<string>
        {
            "code",
            "token",
            "id_token"
        };

        // The value is lowercased and split on single spaces before each entry is checked against
        // the three defined types.
        var types = parameters.response_type.ToLower().Split(' ').ToList();
        var seenResponseTypes = new List<string>();
        string err = "";

        // Every entry is checked, and err keeps only the last problem found. For example, "code
        // code" ends with "Response type 'code' is already defined", while "code foo" ends with
        // "Response type 'foo' is not defined".
        types.ForEach(incomingResponseType =>
        {
            if (!definedResponseTypes.Contains(incomingResponseType))
            {
                err = $"Response type '{incomingResponseType}' is not defined";
            }
            else
            {
                if (seenResponseTypes.Contains(incomingResponseType))
                {
                    err = $"Response type '{incomingResponseType}' is already defined";
                }
                else
                {
                    seenResponseTypes.Add(incomingResponseType);
                }
            }
        });


        // This result carries the bare message string rather than an OAuth2Error built from the
        // request.
        if (!string.IsNullOrWhiteSpace(err))
        {
            return ErrorCodes.Get().OAuth2().PARAMS_NOT_VALID.GetAPIResult(err);
        }

        return SuccessCodes.Get().OAuth2().PARAMS_ARE_VALID.GetAPIResult("");
    }

    /// <summary>
    /// If the tier check fails, its own result is returned before the input is read.
    /// </summary>
    public async Task<APIResult> UpdateScope(object obj)
    {
        var checkResult = await CheckOAuth2Tier();
        if (!checkResult.Success)
        {
            return checkResult;
        }
        var model = obj.DeserializeSingleValue<UpdateScopeOAuthLinkModel>();
        // A missing model or Id yields Guid.Empty, and missing Data yields an empty dictionary, so
        // later steps always receive non-null values.
        var id = model?.Id ?? Guid.Empty;
        var dataCandidate = model?.Data ?? new Dictionary<string, object>();

        // A non-null result from normalization is a rejection and is returned as it is. Null means
        // the data may be written.
        var normalizeResult = NormalizeScopeActionList(dataCandidate);
        if (normalizeResult != null)
        {
            return normalizeResult;
        }

        var updateRecordByIdModel = new UpdateRecordByIdModel
        {
            Collection = "OBROVIK_PROVIDER_OAUTH2_SCOPES",
            Data = dataCandidate,
            Id = id
        };
        var updateRequest = new TalteRexComponentActionRequest
        {
            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).UpdateRecordById,
            Data = updateRecordByIdModel
        };
        // The update runs as a database provider action through the component context, and its
        // result is returned unchanged.
        return await _componentContext.Actions.RunAction(updateRequest, null);
    }

}

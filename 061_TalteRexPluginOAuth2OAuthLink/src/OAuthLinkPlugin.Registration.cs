/*
 * Serves the OAuth2 authorization-server side of the plugin: RFC 8414 discovery metadata, RFC 7591
 * dynamic client registration, access-token verification and entitlement checks, plus the helpers
 * they share. RegisterClient and GetAuthorizationServerMetadata both start with CheckOAuth2Tier.
 * Registration then validates the JSON body through ReadString, ReadStringArray and
 * TryGetProperty, counts the existing dynamic clients and inserts a record. Registered clients get
 * a Name built from DynamicClientNamePrefix, and IsDynamicClientName tests that prefix, so
 * CheckMaxClients and CountDynamicClientsAsync count the two kinds of client separately. Endpoint
 * URLs are rooted at the base URL that GetRequestBaseUrl rebuilds from proxy headers.
 */
using Microsoft.AspNetCore.Http;
using System.IdentityModel.Tokens.Jwt;
using System.IO.Compression;
using System.Runtime.Intrinsics.X86;
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.OAuth2.OAuthLink.Enums;
using TalteRex.Plugin.OAuth2.OAuthLink.Extensions;
using Microsoft.IdentityModel.Tokens;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Plugin.OAuth2.OAuthLink.Helpers;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Security.Cryptography;
using System.Buffers.Text;
using Microsoft.Extensions.Primitives;

namespace TalteRex.Plugin.OAuth2.OAuthLink;

public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
{
    /// <summary>
    /// Asks the media provider to download mediaId. A URL, normalized against the request, is
    /// preferred over inline bytes, and bytes become a data URI with image/jpeg as the default
    /// type. A failed action, other data, or a result with neither gives an empty string.
    /// </summary>
    private async Task<string> FetchLogo(Guid mediaId, HttpContext? httpContext = null)
    {
        var mediaDownloadRequest = new TalteRexComponentActionRequest
        {
            Action = MediaProviderActionsExtension.Media(ProviderActionsExtension.Provider(Actions.Get())).Download,
            Data = new DownloadMediaModel()
            {
                Id = mediaId
            }
        };
        APIResult fileResult = await _componentContext.Actions.RunAction(mediaDownloadRequest);
        if (fileResult.Success && fileResult.Data is FileContentResult fileContentResult)
        {
            if (!string.IsNullOrWhiteSpace(fileContentResult.UrlResult))
            {
                return NormalizeLogoUrl(fileContentResult.UrlResult, httpContext);
            }

            if (fileContentResult.BytesResult != null && fileContentResult.BytesResult.Length > 0)
            {
                string contentType = string.IsNullOrWhiteSpace(fileContentResult.ContentType) ? "image/jpeg" : fileContentResult.ContentType;
                string base64 = Convert.ToBase64String(fileContentResult.BytesResult);
                return $"data:{contentType};base64,{base64}";
            }
        }

        return "";
    }

    /// <summary>
    /// Rebuilds the public-facing base URL (scheme://host), honoring reverse-proxy headers so the
    /// issuer and endpoint URLs are not built with an internal host.
    /// </summary>
    /// <remarks>
    /// X-Forwarded-Host and X-Forwarded-Proto are consulted first. An http scheme is upgraded to https
    /// when the request itself is HTTPS or a proxy signals TLS through X-Forwarded-Ssl,
    /// Front-End-Https: on, or X-Forwarded-Port: 443.
    /// </remarks>
    private static string GetRequestBaseUrl(HttpContext? httpContext)
    {
        if (httpContext?.Request == null)
        {
            return string.Empty;
        }

        var request = httpContext.Request;

        // Only the first value of each forwarded header is read.
        string host = request.Headers["X-Forwarded-Host"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(host))
        {
            host = request.Host.Value;
        }

        string scheme = request.Headers["X-Forwarded-Proto"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(scheme))
        {
            scheme = request.IsHttps ? "https" : request.Scheme;
        }

        // Example: X-Forwarded-Proto http with X-Forwarded-Ssl on yields https, while
        // X-Forwarded-Ssl with any other value does not upgrade.
        if (scheme.Equals("http", StringComparison.OrdinalIgnoreCase) &&
            (request.IsHttps
            || request.Headers["X-Forwarded-Ssl"].ToString().Equals("on", StringComparison.OrdinalIgnoreCase)
            || request.Headers["Front-End-Https"].ToString().Equals("on", StringComparison.OrdinalIgnoreCase)
            || request.Headers["X-Forwarded-Port"].ToString() == "443"))
        {
            scheme = "https";
        }

        return $"{scheme}://{host}";
    }


    /// <summary>
    /// Encrypts a random string of the given length under a new AES key and IV that are created per
    /// call and not kept, and returns the ciphertext as Base64. Example: 64 single-byte characters
    /// pad to 80 bytes under the default PKCS7 padding, giving 108 characters.
    /// </summary>
    private static string GenerateCode(int length = 64)
    {
        var code = GenerateRandomString(length);
        using var aes = System.Security.Cryptography.Aes.Create();
        var codeBytes = System.Text.Encoding.UTF8.GetBytes(code);
        using var encryptor = aes.CreateEncryptor();
        return Convert.ToBase64String(encryptor.TransformFinalBlock(codeBytes, 0, codeBytes.Length));

    }

    /// <summary>
    /// Runs the database provider's delete-by-conditions action for the collection and returns its
    /// APIResult as is.
    /// </summary>
    public async Task<APIResult> DeleteRecordsActionResult(
        string collection,
        List<DatabaseQuerySearchItem>? parameters = null,
        HttpContext? httpContext = null)
    {
        var request = new TalteRexComponentActionRequest
        {
            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByConditions,
            Data = new DeleteRecordsByConditionsModel()
            {
                Collection = collection,
                Parameters = parameters
            }
        };
        return await _componentContext.Actions.RunAction(request);
    }

    /// <summary>
    /// Rejects a token unless it is non-blank, valid by OAuth2JWTHelper, unexpired and of type
    /// access_token in any case. A token carrying both a user id and a session id must also be
    /// backed by a stored session. All of these refusals share one TOKEN_NOT_VALID result.
    /// </summary>
    public async Task<APIResult> VerifyJWTToken(string token)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return OAuth2ErrorCodeExtension.OAuth2(ErrorCodes.Get()).TOKEN_NOT_VALID.GetAPIResult("Token");
            }

            if (!OAuth2JWTHelper.IsJWTValid(token, _componentContext))
            {
                return OAuth2ErrorCodeExtension.OAuth2(ErrorCodes.Get()).TOKEN_NOT_VALID.GetAPIResult("Token");
            }

            if (OAuth2JWTHelper.IsJWTExpired(token))
            {
                return OAuth2ErrorCodeExtension.OAuth2(ErrorCodes.Get()).TOKEN_NOT_VALID.GetAPIResult("Token");
            }

            string tokenType = OAuth2JWTHelper.GetTokenTypeFromToken(token);
            if (!string.Equals(tokenType, JWTTokenTypes.access_token.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return OAuth2ErrorCodeExtension.OAuth2(ErrorCodes.Get()).TOKEN_NOT_VALID.GetAPIResult("Token");
            }

            Guid userId = OAuth2JWTHelper.GetUserIdFromToken(token);
            Guid sid = OAuth2JWTHelper.GetSidFromToken(token);

            // A token lacking either id is not checked against the session store.
            if (userId != Guid.Empty && sid != Guid.Empty)
            {
                if (!await SessionExistsInDatabase(userId, sid))
                {
                    return OAuth2ErrorCodeExtension.OAuth2(ErrorCodes.Get()).TOKEN_NOT_VALID.GetAPIResult("Token");
                }
            }

            return new APIResult() { Success = true, Message = "Token is valid." };
        }
        catch (SecurityTokenExpiredException)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Token has expired.");
        }
        catch (SecurityTokenInvalidSignatureException)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Invalid token signature.");
        }
        catch (Exception ex)
        {
            // Expired and bad-signature exceptions get fixed messages; any other exception has its
            // message passed through in the result.
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult($"Token verification failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads OBROVIK_OAUTH2_TIER, trims and upper-cases it, and maps BASIC, ADVANCED or ENTERPRISE
    /// to a tier; anything else, including a missing entitlement, is NONE.
    /// </summary>
    private async Task<OAuth2TierLevel> GetTierLevel()
    {
        var tierItem = await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_OAUTH2_TIER");
        if (tierItem == null)
            return OAuth2TierLevel.NONE;
        var tierStr = tierItem.Value?.ToString()?.Trim()?.ToUpper() ?? string.Empty;
        return tierStr switch
        {
            "BASIC" => OAuth2TierLevel.BASIC,
            "ADVANCED" => OAuth2TierLevel.ADVANCED,
            "ENTERPRISE" => OAuth2TierLevel.ENTERPRISE,
            _ => OAuth2TierLevel.NONE
        };
    }

    /// <summary>
    /// Checks the OAuth2 tier entitlement and, when a tier is required, that the current tier reaches it.
    /// Returns a success result carrying the current tier, or an error result.
    /// </summary>
    public async Task<APIResult> CheckOAuth2Tier(OAuth2TierLevel? requiredTier = null, string featureName = null)
    {
        OAuth2TierLevel tier = await GetTierLevel();

        if (tier == OAuth2TierLevel.NONE)
            return OAuthLinkPluginErrorCodeExtension.OAuthLink(ErrorCodes.Get()).ENTITLEMENT_INSUFICENT.GetAPIResult("");

        // Tiers compare by their enum values. Example: ADVANCED passes when BASIC is required, but
        // refuses against ENTERPRISE and names featureName.
        if (requiredTier.HasValue && tier < requiredTier.Value)
        {
            return OAuthLinkPluginErrorCodeExtension.OAuthLink(ErrorCodes.Get()).ENTITLEMENT_INSUFICENT.GetAPIResult($"Your plan does not allow {featureName}. Upgrade to {requiredTier} or higher.");
        }
        // The success payload exposes the tier name under CurrentTier.
        return OAuthLinkPluginSuccessCodeExtension.OAuthLink(SuccessCodes.Get()).ENTITLEMENT_VERIFIED.GetAPIResult(new { CurrentTier = tier.ToString() });
    }

    /// <summary>
    /// Compares the number of hand-configured clients with the OBROVIK_OAUTH2_MAX_CLIENTS
    /// entitlement; a missing entitlement refuses.
    /// </summary>
    public async Task<APIResult> CheckMaxClients()
    {
        OBROVIKEntitlementItem? maxClientsEntitlement = await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_OAUTH2_MAX_CLIENTS");
        int? maxClients = maxClientsEntitlement?.GetInt(int.MaxValue);
        if (maxClients == null)
        {
            return OAuthLinkPluginErrorCodeExtension.OAuthLink(ErrorCodes.Get()).ENTITLEMENT_INSUFICENT.GetAPIResult("");
        }
        TalteRexComponentActionRequest getRecordsRequest = new TalteRexComponentActionRequest
        {
            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
            Data = new GetRecordsModel()
            {
                Collection = "OBROVIK_PROVIDER_OAUTH2_CLIENTS"
            }
        };
        APIResult getRecordsActionResult = await _componentContext.Actions.RunAction(getRecordsRequest);
        // A failed read or non-list data counts as no clients.
        List<Dictionary<string, object>> records = getRecordsActionResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
        // Dynamically registered clients, whose Name starts with DynamicClientNamePrefix, are left
        // out, so registration does not use up this limit. Example: a limit of 3 with 3 manual and
        // 10 registered clients refuses, while 2 manual clients pass.
        if (records.Count(row => !IsDynamicClientName(row.GetValueOrDefault("Name")?.ToString())) >= (int)maxClients)
        {
            return OAuthLinkPluginErrorCodeExtension.OAuthLink(ErrorCodes.Get()).ENTITLEMENT_INSUFICENT.GetAPIResult($"YOU_CANNOT_ADD_MORE_CLIENTS_THAN_MAX_CLIENTS_ALLOWED : {maxClients}");
        }
        return OAuthLinkPluginSuccessCodeExtension.OAuthLink(SuccessCodes.Get()).ENTITLEMENT_VERIFIED.GetAPIResult();
    }

    /// <summary>
    /// Normalizes the scope parameter of an authorization request. Scopes are a space-delimited
    /// list (RFC 6749, Appendix A.4): the value is unescaped up to two times, "+" is turned into a
    /// space, and a stray "%" left behind by a double-encoded space is repaired.
    /// </summary>
    private static string DecodeScopeParam(string scope)
    {
        if (string.IsNullOrWhiteSpace(scope))
        {
            // Blank input yields an empty string.
            return string.Empty;
        }
        string decoded = scope.Trim();
        // Decode up to two passes so double-encoded input ("%2520") also heals on its own.
        try {
            // If unescaping throws, decoded stays as the trimmed input, since the assignment
            // happens only after both calls return.
            decoded = Uri.UnescapeDataString(Uri.UnescapeDataString(decoded));
        } catch (Exception ex) {
            Console.WriteLine($"[OAuth2] DecodeScopeParam Unescape failed for '{scope}': {ex.Message}");
        }
        // Plus becomes space after unescaping, so an encoded "%2B" also ends up as a space.
        decoded = decoded.Replace('+', ' ');

        // Turn a "%" that is not a valid escape, followed later by a leftover "20", back into a space.
        // This runs after the plus-to-space conversion.
        string repaired = Regex.Replace(decoded, @"%(?![0-9A-Fa-f]{2})([^\s]*?)20([A-Za-z_][^\s]*)", "$1 $2");
        // Example of the repair: "read%x20write" becomes "readx write". The "%" is dropped, the
        // text up to the first "20" is kept, and the word after it must start with a letter or
        // underscore.
        if (!string.Equals(repaired, decoded, StringComparison.Ordinal))
        {
            Console.WriteLine($"[OAuth2] DecodeScopeParam repaired mangled scope: '{decoded}' → '{repaired}'");
            decoded = repaired;
        }
        // A final trim removes spaces left at the ends, such as one made from a trailing '+'.
        return decoded.Trim();
    }

    /// <summary>
    /// True only for a non-blank name that starts with DynamicClientNamePrefix, compared ordinally,
    /// so case matters.
    /// </summary>
    public static bool IsDynamicClientName(string name)
        => !string.IsNullOrWhiteSpace(name) && name.StartsWith(DynamicClientNamePrefix, StringComparison.Ordinal);

    /// <summary>
    /// Advertises this server's OAuth endpoints for RFC 8414 discovery.
    /// </summary>
    public async Task<APIResult> GetAuthorizationServerMetadata()
    {
        // No required tier is passed, so any tier except NONE can read the metadata.
        APIResult tierCheck = await CheckOAuth2Tier();
        if (!tierCheck.Success)
        {
            return tierCheck;
        }

        // Without a current request the base is empty, so issuer is an empty string and the
        // endpoints become relative paths such as /OAuth2/Token.
        string baseUrl = GetRequestBaseUrl(_httpContextAccessor.HttpContext);

        // Example for scopes_supported: the slugs "Profile" and "OBROVIK:Read" are listed as
        // "profile" and "OBROVIK:Read", since slugs with a colon keep their case and all others
        // are lower-cased.
        var metadata = new Dictionary<string, object?>
        {
            // Issuer without a trailing slash.
            ["issuer"] = baseUrl,
            ["authorization_endpoint"] = baseUrl + "/OAuth2/Authorize",
            ["token_endpoint"] = baseUrl + "/OAuth2/Token",
            ["registration_endpoint"] = baseUrl + "/OAuth2/Register",
            ["userinfo_endpoint"] = baseUrl + "/OAuth2/UserInfo",
            // Catalog scope slugs, de-duplicated since RFC 8414 requires unique values in scopes_supported.
            ["scopes_supported"] = (await CatalogScopeSlugsAsync())
                .Select(slug => slug.Contains(':') ? slug : slug.ToLowerInvariant())
                .Distinct(StringComparer.Ordinal)
                .ToList(),
            ["response_types_supported"] = new[] { "code" },
            ["response_modes_supported"] = new[] { "query" },
            ["grant_types_supported"] = new[] { "authorization_code", "refresh_token" },
            // Public clients with PKCE S256 only, so no client secret.
            ["token_endpoint_auth_methods_supported"] = new[] { "none" },
            ["code_challenge_methods_supported"] = new[] { "S256" },
        };

        return OAuth2SuccessCodeExtension.OAuth2(SuccessCodes.Get()).OPEN_ID_CONFIG_LOADED.GetAPIResult(metadata);
    }

    /// <summary>
    /// Reads the distinct, non-empty scope slugs from the scope catalog.
    /// </summary>
    private async Task<List<string>> CatalogScopeSlugsAsync()
    {
        // A failed read gives an empty list, so discovery then advertises no scopes instead of
        // failing.
        APIResult scopesResult = await GetRecordsActionResult(
            "OBROVIK_PROVIDER_OAUTH2_SCOPES", null, null);
        var records = scopesResult.Success
            ? scopesResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>()
            : new List<Dictionary<string, object>>();

        // Slugs are trimmed, blanks are dropped, and duplicates are removed ignoring case, keeping
        // the first spelling found.
        return records
            .Select(row => (row.GetValueOrDefault("Slug")?.ToString() ?? "").Trim())
            .Where(slug => slug.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Counts the client rows whose Name carries the dynamic prefix; a failed read or non-list data
    /// counts as zero, which lets registration go ahead.
    /// </summary>
    private async Task<int> CountDynamicClientsAsync()
    {
        APIResult recordsResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS");
        if (recordsResult.Data is not List<Dictionary<string, object>> rows)
        {
            return 0;
        }
        return rows.Count(row => IsDynamicClientName(row.GetValueOrDefault("Name")?.ToString()));
    }

    /// <summary>
    /// Registers a client per RFC 7591 dynamic client registration and answers with the RFC's
    /// response document. Every refusal uses the RFC's own error codes; unexpected failures carry
    /// the underlying exception message.
    /// </summary>
    public async Task<APIResult> RegisterClient(object obj)
    {
        // Checks run from cheap to costly: tier, body shape, redirect URIs, then grant and
        // response types, then the dynamic-client count, and only then the insert, so a refused
        // request writes nothing.
        try
        {
            APIResult tierCheck = await CheckOAuth2Tier();
            if (!tierCheck.Success)
            {
                return tierCheck;
            }

            // A null body becomes an empty object and then fails on the missing redirect_uris. A
            // body that serializes to anything but an object, such as a string or an array, is
            // refused here.
            JsonElement request = JsonSerializer.SerializeToElement(obj ?? new { });
            if (request.ValueKind != JsonValueKind.Object)
            {
                return RegistrationRefused("invalid_client_metadata",
                    "The request body must be a JSON object.");
            }

            List<string> redirectUris = ReadStringArray(request, "redirect_uris");
            if (redirectUris.Count == 0)
            {
                return RegistrationRefused("invalid_redirect_uri",
                    "redirect_uris is required.");
            }
            // The limit applies after blanks and exact duplicates are removed, so two identical
            // URIs count as one.
            if (redirectUris.Count > MaxRedirectUris)
            {
                return RegistrationRefused("invalid_redirect_uri",
                    $"At most {MaxRedirectUris} redirect_uris are allowed.");
            }
            // The first URI that fails IsRegistrableRedirectUri refuses the whole request, and the
            // message states the rule without naming the URI.
            string? unsafeUri = redirectUris.FirstOrDefault(uri => !IsRegistrableRedirectUri(uri));
            if (unsafeUri is not null)
            {
                return RegistrationRefused("invalid_redirect_uri",
                    "Each redirect URI must be an https URL, or an http URL on localhost, 127.0.0.1 or [::1], with no fragment.");
            }

            // An absent or empty grant_types defaults to both supported grants. An explicit list
            // is compared case-sensitively, so ["authorization_code"] alone is accepted and echoed
            // back, while "Authorization_Code" is refused.
            List<string> grantTypes = ReadStringArray(request, "grant_types");
            if (grantTypes.Count == 0)
            {
                grantTypes = new List<string> { "authorization_code", "refresh_token" };
            }
            string? unsupportedGrant = grantTypes.FirstOrDefault(g => g != "authorization_code" && g != "refresh_token");
            if (unsupportedGrant is not null)
            {
                return RegistrationRefused("invalid_client_metadata",
                    $"grant_type '{unsupportedGrant}' is not supported; use authorization_code and refresh_token.");
            }

            // An absent response_types defaults to code; any other value, compared
            // case-sensitively, refuses.
            List<string> responseTypes = ReadStringArray(request, "response_types");
            if (responseTypes.Count == 0)
            {
                responseTypes = new List<string> { "code" };
            }
            if (responseTypes.Any(r => r != "code"))
            {
                return RegistrationRefused("invalid_client_metadata",
                    "Only the 'code' response type is supported.");
            }

            // This limit, MaxDynamicClients, is separate from the one CheckMaxClients enforces and
            // counts only prefixed names.
            if (await CountDynamicClientsAsync() >= MaxDynamicClients)
            {
                return OAuthLinkPluginErrorCodeExtension.OAuthLink(ErrorCodes.Get()).CLIENT_REGISTRATION_LIMIT_REACHED
                    .GetAPIResult("This workspace has reached its limit of dynamically registered clients.");
            }

            // The client id is a new GUID in its default hyphenated form, and it also forms the
            // stored Name.
            string clientId = Guid.NewGuid().ToString();
            string clientName = CleanClientName(ReadString(request, "client_name"));

            // Redirect URIs are stored as one space-separated string, and since the URI check
            // rejects whitespace, the string can be split back without ambiguity.
            var client = new Dictionary<string, object?>
            {
                [nameof(OAuth2ProviderPluginClientModel.ClientId)] = clientId,
                // Prefixed so CheckMaxClients can tell registered clients from hand-configured ones.
                [nameof(OAuth2ProviderPluginClientModel.Name)] = DynamicClientNamePrefix + clientId,
                [nameof(OAuth2ProviderPluginClientModel.DisplayName)] = clientName,
                [nameof(OAuth2ProviderPluginClientModel.Description)] = "",
                [nameof(OAuth2ProviderPluginClientModel.RedirectUrls)] = string.Join(" ", redirectUris),
            };

            // A failed insert is returned as is, before anything is logged or answered.
            APIResult saved = await InsertRecordActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", client);
            if (!saved.Success)
            {
                return saved;
            }

            Console.WriteLine($"[OAuth2][Register] client '{clientId}' name='{clientName}' redirects='{string.Join(" ", redirectUris)}' from {_httpContextAccessor.HttpContext?.Connection.RemoteIpAddress}");

            // The response echoes the validated lists, including any defaults filled in above, and
            // reports token_endpoint_auth_method none; client_id_issued_at is the current Unix
            // time in seconds.
            var result = new Dictionary<string, object?>
            {
                ["client_id"] = clientId,
                ["client_id_issued_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["client_name"] = clientName,
                ["redirect_uris"] = redirectUris,
                ["grant_types"] = grantTypes,
                ["response_types"] = responseTypes,
                ["token_endpoint_auth_method"] = "none",
            };
            return OAuth2SuccessCodeExtension.OAuth2(SuccessCodes.Get()).CLIENT_CREATED_SUCCESSFULLY.GetAPIResult(result);
        }
        catch (TalteRexException ex)
        {
            // A TalteRexException carries its own APIResult; other exceptions are logged in full
            // and returned with their message.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[OAuth2][Register] failed: {ex}");
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Logs the refusal and joins the RFC error code and description into one message, e.g.
    /// "invalid_redirect_uri: redirect_uris is required.".
    /// </summary>
    private static APIResult RegistrationRefused(string error, string description)
    {
        Console.WriteLine($"[OAuth2][Register] refused: {error} — {description}");
        return OAuthLinkPluginErrorCodeExtension.OAuthLink(ErrorCodes.Get()).CLIENT_REGISTRATION_NOT_VALID
            .GetAPIResult($"{error}: {description}");
    }

    /// <summary>
    /// Accepts an absolute https URL, or an http URL on a loopback host or localhost, with no
    /// whitespace, fragment or userinfo and within the length limit.
    /// </summary>
    private static bool IsRegistrableRedirectUri(string value)
    {
        // Rejects blanks, values over MaxRedirectUriLength, any whitespace, non-absolute URIs, and
        // any fragment or userinfo, all before the scheme is looked at.
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaxRedirectUriLength
            || value.Any(char.IsWhiteSpace) || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || !string.IsNullOrEmpty(uri.Fragment) || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }
        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            return true;
        }
        // http is accepted only on a host that IsLoopbackHost accepts, or on localhost in any
        // case. Any other scheme, including custom app schemes, returns false. Example: http on
        // localhost port 3000 passes, while http on any other named host fails.
        return uri.Scheme == Uri.UriSchemeHttp && (IsLoopbackHost(uri.Host) || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Cleans an untrusted client name: control characters become spaces, runs of spaces collapse,
    /// and the length is capped; an empty result falls back to a default name.
    /// </summary>
    private static string CleanClientName(string value)
    {
        // Example: "  My\tApp\n " has its tab and newline turned into spaces and collapses to "My
        // App". Only the plain space splits words, so other whitespace such as a non-breaking
        // space is kept.
        string cleaned = new string((value ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        cleaned = string.Join(" ", cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Cutting at MaxClientNameLength may leave a trailing space, which TrimEnd removes, so the
        // result can be shorter than the cap.
        if (cleaned.Length > MaxClientNameLength)
        {
            cleaned = cleaned.Substring(0, MaxClientNameLength).TrimEnd();
        }
        // Null, empty or all-control input falls back to "MCP client".
        return cleaned.Length == 0 ? "MCP client" : cleaned;
    }

    /// <summary>
    /// A missing property or a non-string value, such as a number, gives null.
    /// </summary>
    private static string? ReadString(JsonElement request, string name)
        => TryGetProperty(request, name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Returns an empty list for a missing or non-array property. Example: ["code", " code ", 5,
    /// ""] gives ["code"], because non-strings are skipped, items are trimmed, blanks are dropped
    /// and exact duplicates are removed.
    /// </summary>
    private static List<string> ReadStringArray(JsonElement request, string name)
    {
        if (!TryGetProperty(request, name, out JsonElement value) || value.ValueKind != JsonValueKind.Array)
        {
            return new List<string>();
        }
        return value.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString()?.Trim() ?? "")
            .Where(item => item.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Matches property names ignoring case and returns the first match, so "Redirect_URIs" is read
    /// as redirect_uris. The request must be a JSON object, which RegisterClient checks before any
    /// read.
    /// </summary>
    private static bool TryGetProperty(JsonElement request, string name, out JsonElement value)
    {
        foreach (JsonProperty property in request.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }
}

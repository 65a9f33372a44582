/*
 * Turns a media id into a logo string, builds the public base URL of a request, makes one-off
 * opaque codes, deletes records, and checks tokens, the OAuth2 tier and the client-count
 * entitlement. Record reads and deletes go through component actions run by _componentContext, and
 * entitlement values come from _obrovikEntitlements. FetchLogo tries the media provider's download
 * first and reads the raw media record only as a fallback, handing any URL to NormalizeLogoUrl
 * with the same HttpContext. DecodeScopeParam normalizes incoming scope strings, and
 * AddScopeComponents flattens component packages into anonymous objects for a scope listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Bunny;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Plugin.OAuth2.OAuthLink.Helpers;
using TalteRex.Plugin.OAuth2.OAuthLink.Enums;
using TalteRex.Plugin.OAuth2.OAuthLink.Extensions;
using TalteRex.Plugin.OAuth2.OAuthLink.Models;
using Microsoft.AspNetCore.Http;
using System.Collections.Concurrent;

namespace TalteRex.Plugin.OAuth2.OAuthLink
{
    public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
    {
        /// <summary>
        /// Returns a displayable logo. A URL from the download action wins over inline bytes, and
        /// bytes become a data URI. When the download fails or returns neither, the media record
        /// itself is read, and that fallback may return an empty string.
        /// </summary>
        private async Task<string> FetchLogo(Guid mediaId, HttpContext? httpContext = null)
        {
            FileContentResult? fileContentResult = null;
            TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Media().Download,
                Data =  new DownloadMediaModel()
                {
                    Id = mediaId,
                }
            };
            APIResult result = await this._componentContext.Actions.RunAction(actionRequest);
            // A failed result, or any other Data type, leaves fileContentResult null and sends
            // control to the collection fallback.
            if (result.Success && result.Data is FileContentResult fileResult)
            {
                fileContentResult = fileResult;
            }
            if (fileContentResult != null) {
                if (!string.IsNullOrWhiteSpace(fileContentResult.UrlResult)) {
                    return NormalizeLogoUrl(fileContentResult.UrlResult, httpContext);
                }
                if (fileContentResult.BytesResult != null && fileContentResult.BytesResult.Length > 0) {
                    string contentType = string.IsNullOrWhiteSpace(fileContentResult.ContentType) ? "image/jpeg" : fileContentResult.ContentType;
                    // Example: the bytes 0xFF 0xD8 with no content type give
                    // "data:image/jpeg;base64,/9g=".
                    return $"data:{contentType};base64,{Convert.ToBase64String(fileContentResult.BytesResult)}";
                }
            }
            return await FetchLogoFromMediaCollection(mediaId, httpContext);
        }
        /// <summary>
        /// Reads the media record by Id and turns its stored data into a logo string. Inline data
        /// is checked before URLs: database-stored uint arrays, then byte arrays, then a local file
        /// path, then a Bunny or local URL. Only the first returned row is used, and no row, or a
        /// source not handled below, gives an empty string.
        /// </summary>
        private async Task<string> FetchLogoFromMediaCollection(Guid mediaId, HttpContext? httpContext)
        {
            List<DatabaseQuerySearchItem> mediaParams = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem
                {
                    Name = "Id",
                    CaseSensitive = false,
                    Condition = AttributeCondition.IsEqualTo,
                    Value = mediaId
                }
            };
            APIResult mediaResult = await GetRecordsActionResult("OBROVIK_PROVIDER_MEDIA", mediaParams);
            // Data that is not a list of rows, or an empty list, gives null here.
            Dictionary<string, object>? mediaRecord = (mediaResult.Data as List<Dictionary<string, object>>)?.FirstOrDefault();
            if (mediaRecord == null || mediaRecord.Count == 0)
            {
                return "";
            }
            // MediaSource picks the branch below; a null value matches none of the source checks,
            // so only the byte-array branch can still return data.
            string? mediaSource = mediaRecord["MediaSource"]?.ToString();

            if (mediaSource == "OBROVIK_PLUGIN_MEDIA_DATABASE" 
                && mediaRecord["Data"] is uint[] uintData 
                && uintData.Length > 0)
            {
                // The uint array is converted by DataHelper and labelled image/jpeg whatever the
                // record's content type.
                return $"data:image/jpeg;base64,{DataHelper.UintArrayToBase64(uintData)}";
            }
            // This branch does not look at MediaSource, so byte data of any source is inlined,
            // using the record's ContentType when it has one.
            if (mediaRecord["Data"] is byte[] byteData && byteData.Length > 0)
            {
                string contentType = mediaRecord["ContentType"]?.ToString() ?? "image/jpeg";
                return $"data:{contentType};base64,{Convert.ToBase64String(byteData)}";
            }
            string? mediaUrl = mediaRecord["URL"]?.ToString();
            if (string.IsNullOrWhiteSpace(mediaUrl))
            {
                return "";
            }
            // For local media the URL is a file path. An existing file is inlined as image/jpeg,
            // while a missing one falls through, and its path goes to NormalizeLogoUrl below.
            if (mediaSource == "OBROVIK_PLUGIN_MEDIA_LOCAL" && System.IO.File.Exists(mediaUrl))
            {
                byte[] bytes = await System.IO.File.ReadAllBytesAsync(mediaUrl);
                return $"data:image/jpeg;base64,{Convert.ToBase64String(bytes)}";
            }
            if (mediaSource == "OBROVIK_PLUGIN_MEDIA_BUNNY" || mediaSource == "OBROVIK_PLUGIN_MEDIA_LOCAL")
            {
                return NormalizeLogoUrl(mediaUrl, httpContext);
            }
            // A URL from any other source gives an empty string.
            return "";
        }

        private static string GetRequestBaseUrl(HttpContext? httpContext)
        {
            if (httpContext?.Request == null)
            {
                return string.Empty;
            }

            HttpRequest request = httpContext.Request;

            // Only the first value of a multi-valued forwarded header is used.
            string? host = request.Headers["X-Forwarded-Host"].FirstOrDefault();
            if (string.IsNullOrWhiteSpace(host))
            {
                host = request.Host.Value;
            }
            string? scheme = request.Headers["X-Forwarded-Proto"].FirstOrDefault();
            if (string.IsNullOrWhiteSpace(scheme))
            {
                scheme = request.IsHttps ? "https" : request.Scheme;
            }

            // An http scheme is raised to https when the request is HTTPS, when an X-Forwarded-Ssl
            // header is present with any value, when Front-End-Https is "on", or when
            // X-Forwarded-Port is exactly "443". Example: X-Forwarded-Proto http plus
            // X-Forwarded-Port 443 yields an https base.
            if (scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
                && (request.IsHttps
                    || request.Headers.ContainsKey("X-Forwarded-Ssl") ||
                        request.Headers["Front-End-Https"].ToString().Equals("on", StringComparison.OrdinalIgnoreCase) ||
                            request.Headers["X-Forwarded-Port"].ToString() == "443"))
            {
                scheme = "https";
            }

            return $"{scheme}://{host}";
        }
        /// <summary>
        /// Produces an opaque Base64 value by encrypting a random string of the given length under
        /// a fresh AES key and IV that are not kept. With the default CBC mode and PKCS7 padding,
        /// 64 single-byte characters fill four 16-byte blocks plus one padding block, so the result
        /// is 80 bytes, or 108 Base64 characters.
        /// </summary>
        private static string GenerateCode(int length = 64) {
            string randomString = GenerateRandomString(length);
            using Aes aes = Aes.Create();
            byte[] inputBytes = Encoding.UTF8.GetBytes(randomString);
            using ICryptoTransform encryptor = aes.CreateEncryptor();
            byte[] inputEncryptedBytes = encryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
            return Convert.ToBase64String(inputEncryptedBytes);
        }

        /// <summary>
        /// Runs the database provider's DeleteRecordsByConditions action on the collection and
        /// returns its result unchanged; parameters are passed as given, including null.
        /// </summary>
        public async Task<APIResult> DeleteRecordsActionResult(string collection, List<DatabaseQuerySearchItem>? parameters = null, HttpContext? httpContext = null)
        {
            TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data =  new DeleteRecordsByConditionsModel()
                {
                    Collection = collection,
                    Parameters = parameters
                }
            };
            APIResult result = await this._componentContext.Actions.RunAction(actionRequest);
            return result;
        }

        /// <summary>
        /// Checks an access token in this order: it is present, valid by OAuth2JWTHelper, not
        /// expired and of the access-token type, and tokens with both ids must have a stored
        /// session. Every failed check returns the same TOKEN_NOT_VALID result with "Token", so
        /// callers cannot tell which check failed; only exceptions produce distinct messages.
        /// </summary>
        public async Task<APIResult> VerifyJWTToken(string token)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    return ErrorCodes.Get().OAuth2().TOKEN_NOT_VALID.GetAPIResult("Token");
                }

                bool isValid = OAuth2JWTHelper.IsJWTValid(token, _componentContext);
                if (!isValid)
                {
                    return ErrorCodes.Get().OAuth2().TOKEN_NOT_VALID.GetAPIResult("Token");
                }

                bool isExpired = OAuth2JWTHelper.IsJWTExpired(token);
                if (isExpired)
                {
                    return ErrorCodes.Get().OAuth2().TOKEN_NOT_VALID.GetAPIResult("Token");
                }

                string tokenType = OAuth2JWTHelper.GetTokenTypeFromToken(token);
                // The type comparison ignores case, so the enum name in any casing passes.
                if (!string.Equals(tokenType, JWTTokenTypes.AccessToken.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return ErrorCodes.Get().OAuth2().TOKEN_NOT_VALID.GetAPIResult("Token");
                }

                // A token that carries both a user id and a session id must still have its session stored.
                Guid userId = OAuth2JWTHelper.GetUserIdFromToken(token);
                Guid sid = OAuth2JWTHelper.GetSidFromToken(token);
                // A token missing either the user id or the session id skips the session lookup
                // and is accepted if the earlier checks passed.
                if (userId != Guid.Empty && sid != Guid.Empty && !await SessionExistsInDatabase(userId, sid))
                {
                    return ErrorCodes.Get().OAuth2().TOKEN_NOT_VALID.GetAPIResult("Token");
                }

                return new APIResult
                {
                    Success = true,
                    Message = "Token is valid."
                };
            }
            catch (Microsoft.IdentityModel.Tokens.SecurityTokenExpiredException)
            {
                // Expired and bad-signature exceptions thrown by the helpers map to generic
                // results with fixed messages; any other exception has its message passed through.
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Token has expired.");
            }
            catch (Microsoft.IdentityModel.Tokens.SecurityTokenInvalidSignatureException)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Invalid token signature.");
            }
            catch (Exception ex)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Token verification failed: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Maps the OBROVIK_OAUTH2_TIER entitlement to a tier; a missing entitlement, a null value
        /// or an unknown string gives NONE.
        /// </summary>
        private async Task<OAuth2TierLevel> GetTierLevel()
        {
            OBROVIKEntitlementItem? entitlement = await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_OAUTH2_TIER");
            if (entitlement == null)
            {
                return OAuth2TierLevel.NONE;
            }
            // The value is trimmed and upper-cased before matching, so " advanced " becomes
            // ADVANCED.
            string tier = entitlement.Value?.ToString()?.Trim()?.ToUpper() ?? string.Empty;
            return tier switch
            {
                "BASIC"      => OAuth2TierLevel.BASIC,
                "ADVANCED"   => OAuth2TierLevel.ADVANCED,
                "ENTERPRISE" => OAuth2TierLevel.ENTERPRISE,
                _            => OAuth2TierLevel.NONE,
            };
        }
        /// <summary>
        /// NONE always refuses. A requiredTier, if given, is compared by the tiers' numeric enum
        /// values. Example: a current BASIC tier with ENTERPRISE required refuses and names
        /// featureName in the message. With no requiredTier, any tier other than NONE succeeds and
        /// returns its name under "tier".
        /// </summary>
        public async Task<APIResult> CheckOAuth2Tier(OAuth2TierLevel? requiredTier = null, string? featureName = null)
        {

            OAuth2TierLevel currentTier = await GetTierLevel();
            if (currentTier == OAuth2TierLevel.NONE)
            {
                return OAuthLinkPluginErrorCodeExtension.OAuthLink(ErrorCodes.Get()).ENTITLEMENT_INSUFICENT.GetAPIResult("");
            }
            if (requiredTier.HasValue && currentTier < requiredTier.Value)
            {
                return OAuthLinkPluginErrorCodeExtension.OAuthLink(ErrorCodes.Get()).ENTITLEMENT_INSUFICENT.GetAPIResult(
                    $"Your plan does not allow {featureName}. Upgrade to {requiredTier} or higher."
                );
            }
            
            return OAuthLinkPluginSuccessCodeExtension.OAuthLink(SuccessCodes.Get())
                .ENTITLEMENT_VERIFIED.GetAPIResult(new { tier = currentTier.ToString() }, null, "");
        }

        /// <summary>
        /// Checks whether provisioning another client application is allowed by the current tier.
        /// </summary>
        public async Task<APIResult> CheckMaxClients()
        {
            // A missing entitlement gives null, and the request is then refused outright rather
            // than treated as unlimited.
            int? maxClients = (await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_OAUTH2_MAX_CLIENTS"))?.GetInt(int.MaxValue);
            if (!maxClients.HasValue)
            {
                return OAuthLinkPluginErrorCodeExtension.OAuthLink(ErrorCodes.Get()).ENTITLEMENT_INSUFICENT.GetAPIResult("");
            }

            TalteRexComponentActionRequest getRecordsRequest = new()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel { Collection = "OBROVIK_PROVIDER_OAUTH2_CLIENTS" }
            };
            APIResult recordsResult = await _componentContext.Actions.RunAction(getRecordsRequest);
            // A failed read or non-list data counts as zero clients.
            List<Dictionary<string, object>> existingRecords = recordsResult.Data as List<Dictionary<string, object>> ?? new();

            int currentClientCount = existingRecords.Count;
            // Every row of the client collection counts toward the limit. Example: a limit of 5
            // with 5 rows refuses, so a new client is allowed only while the count is below the
            // limit.
            if (currentClientCount >= maxClients.Value)
            {
                return OAuthLinkPluginErrorCodeExtension.OAuthLink(ErrorCodes.Get()).ENTITLEMENT_INSUFICENT.GetAPIResult(
                    "YOU_CANNOT_ADD_MORE_CLIENTS_THAN_MAX_CLIENTS_ALLOWED : " + maxClients.Value
                );
            }

            return OAuthLinkPluginSuccessCodeExtension.OAuthLink(SuccessCodes.Get()).ENTITLEMENT_VERIFIED.GetAPIResult(null, null, "");
        }

        /// <summary>
        /// Decodes a scope string that may arrive percent-encoded (possibly twice),
        /// turns '+' into spaces and repairs spaces that were mangled into a stray "%...20".
        /// </summary>
        private static string DecodeScopeParam(string scope)
        {
            // Null, empty or whitespace input gives an empty string.
            if (string.IsNullOrWhiteSpace(scope)) return string.Empty;
            string normalized = scope.Trim();
            // Decode twice so double-encoded values (e.g. %2520 → %20 → space) are resolved.
            try
            {
                // If unescaping throws, the error is logged and the trimmed input carries on
                // unchanged, because normalized is reassigned only after both calls return.
                string decoded = Uri.UnescapeDataString(normalized);
                normalized = Uri.UnescapeDataString(decoded);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[OAuth2] DecodeScopeParam Unescape failed for '{scope}': {ex.Message}");
            }
            // Convert any literal + (not valid in URLs as space representation) to space
            normalized = normalized.Replace('+', ' ');
            // Try to repair scopes where a space was mangled into '2': "_%20OBROVIK" → "_2OBROVIK"
            string repaired = System.Text.RegularExpressions.Regex.Replace(normalized, @"%(?![0-9A-Fa-f]{2})([^\s]*?)20([A-Za-z_][^\s]*)", "$1 $2");
            // The pattern takes a "%" not followed by two hex digits, the shortest non-space text
            // after it, a "20", and a word that starts with a letter or underscore, and it drops
            // the "%". Example: "a%z20b" becomes "az b". Since '+' was already turned into a
            // space, an encoded "%2B" also ends up as a space.
            if (!string.Equals(repaired, normalized, StringComparison.Ordinal))
            {
                Console.WriteLine($"[OAuth2] DecodeScopeParam repaired mangled scope: '{normalized}' → '{repaired}'");
                normalized = repaired;
            }
            // The final trim removes spaces left at either end, such as one made from a trailing
            // '+'.
            return normalized.Trim();
        }

        private static void AddScopeComponents(
            string group,
            IEnumerable<TalteRexComponentPackage>? packages,
            List<object> result)
        {
            // Appends one entry to result per package with a non-empty Code; null packages are
            // logged and leave result unchanged.
            if (packages == null) { Console.WriteLine($"[OAuthLink][GetScopeComponents] {group}: packages is null"); return; }
            foreach (TalteRexComponentPackage c in packages)
            {
                if (string.IsNullOrWhiteSpace(c.Code)) continue;
                // Named backend actions become {name} objects; a package with no Backend or no
                // Actions gets an empty list.
                List<object> actions = (c.Backend?.Actions ?? new())
                    .Where(a => !string.IsNullOrWhiteSpace(a.Name))
                    .Select(a => (object)new { name = a.Name })
                    .ToList();
                Console.WriteLine($"[OAuthLink][GetScopeComponents] {group}: Code='{c.Code}' Actions={actions.Count}");
                // The display name falls back to Code when Name is blank.
                result.Add(new { code = c.Code, name = string.IsNullOrWhiteSpace(c.Name) ? c.Code : c.Name, actions });
            }
        }
            
    }
}

/*
 * Reads a signed-in user's identity from a ClaimsPrincipal, removes expired refresh tokens, and
 * writes authentication events to an audit collection. Each claim reader wraps its value in an
 * APIResult built from a success code. GetClaimByPolicyAttribute picks a reader by attribute name,
 * and GetIsRootUser builds on GetUserId. RecordAuthEventAsync builds a sparse audit record and
 * asks AuditOrganizationAsync which organization to attribute it to. That method tries an explicit
 * id, then the instance-wide event list, then the user's own session, and finally an organization
 * lookup. CleanOldSessions stands alone: it loads every token record and deletes the expired ones
 * in one batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.Plugin.Authentication.Identity.Extensions;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        /// <summary>
        /// Picks refresh tokens whose expiry has passed and deletes them in one action. Any
        /// exception, from the load, the scan or the delete, is logged and swallowed, so callers
        /// never see a failure.
        /// </summary>
        public async Task CleanOldSessions()
        {
            try
            {
                var result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS", null, null, null);
                if (result.Success)
                {
                    // Copies the loaded list, or starts with an empty one when Data isn't a list
                    // of dictionaries, so a null or unexpected payload means there is nothing to
                    // clean.
                    var tokens = new List<Dictionary<string, object>>(result.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>());
                    var expiredTokenIds = new List<Guid>();

                    // Each record is viewed through dynamic values, so the TokenType comparison
                    // and the ToString calls below bind at run time.
                    foreach (Dictionary<string, dynamic> token in tokens)
                    {
                        // Only refresh tokens are considered; records of another type, or lacking
                        // either key, are left alone.
                        if (token.ContainsKey("TokenExpireOn") && token.ContainsKey("TokenType") && token["TokenType"] == TalteRexTokenTypesConstant.RefreshToken)
                        {
                            dynamic? tokenExpireOnRaw = token["TokenExpireOn"];
                            // The expiry is turned into text and parsed back, so a value that
                            // doesn't parse as a date leaves the token in place.
                            dynamic? tokenExpireOnValue = tokenExpireOnRaw != null ? tokenExpireOnRaw.ToString() : null;
                            if (tokenExpireOnValue != null)
                            {
                                DateTime expireOn;
                                if (DateTime.TryParse(tokenExpireOnValue, out expireOn))
                                {
                                    // The comparison is strict: a token expiring exactly now stays
                                    // until a later run.
                                    if (expireOn < DateTime.Now)
                                    {
                                        Guid tokenId;
                                        dynamic? tokenIdRaw = token["Id"];
                                        dynamic? tokenIdValue = tokenIdRaw != null ? tokenIdRaw.ToString() : null;
                                        // A record whose Id isn't a valid Guid is skipped rather
                                        // than deleted.
                                        if (Guid.TryParse(tokenIdValue, out tokenId))
                                        {
                                            expiredTokenIds.Add(tokenId);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // No delete action is sent when nothing has expired.
                    if (expiredTokenIds.Count > 0)
                    {
                        var deleteAction = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                            Data = new DeleteRecordsByIdsModel
                            {
                                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                                Ids = expiredTokenIds
                            }
                        };
                        await _componentContext.Actions.RunAction(deleteAction);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cleaning old sessions");
            }
        }

        /// <summary>
        /// Returns Guid.Empty inside the result when there is no Id claim. With several Id claims
        /// the first one is used, and a value that isn't a Guid makes Guid.Parse throw
        /// FormatException.
        /// </summary>
        public APIResult GetUserId(ClaimsPrincipal user)
        {
            Guid UserId = Guid.Empty;
            if (user.HasClaim(c => c.Type == JWTClaimTypes.Id.ToString()))
            {
                UserId = Guid.Parse(user.Claims.First(c => c.Type == JWTClaimTypes.Id.ToString()).Value ?? "");
            }
            return SuccessCodes.Get().Authentication().USER_ID_LOADED.GetAPIResult(UserId);
        }

        /// <summary>
        /// Reads only the first role claim and expects comma-separated Guids: a value of two Guids
        /// joined by a comma yields a two-element list. An empty or non-Guid entry makes Guid.Parse
        /// throw.
        /// </summary>
        public APIResult GetRoleIds(ClaimsPrincipal User)
        {
            List<Guid> Roles = new List<Guid>();
            if (User.HasClaim(c => c.Type == ClaimTypes.Role))
            {
                string? roleClaim = User.Claims.First(c => c.Type == ClaimTypes.Role)?.Value;
                // A blank claim value leaves the list empty instead of being parsed.
                if (!string.IsNullOrWhiteSpace(roleClaim))
                {
                    Roles = roleClaim
                        .Split(",")
                        .Select(x => Guid.Parse(x))
                        .ToList();
                }
            }
            return SuccessCodes.Get().IdentityAuthentication().ROLES_LOADED.GetAPIResult(Roles);
        }

        /// <summary>
        /// A missing claim, or a value that bool.TryParse rejects, both yield false; "True" and
        /// "true" are both accepted.
        /// </summary>
        public APIResult GetIsEmailVerified(ClaimsPrincipal User)
        {
            bool isEmailVerified = false;
            Claim? emailVerifiedClaim = User.Claims.FirstOrDefault(c => c.Type == "EmailVerified");
            if (emailVerifiedClaim != null && bool.TryParse(emailVerifiedClaim.Value, out bool parsed))
            {
                isEmailVerified = parsed;
            }
            return SuccessCodes.Get().Authentication().IS_EMAIL_VERIFIED_LOADED.GetAPIResult(isEmailVerified);
        }

        public APIResult GetClaimByPolicyAttribute(ClaimsPrincipal User, string attribute)
        {
            Claim? claim = null;

            // Attribute names match regardless of case, so "Email" and "EMAIL" reach the same
            // branch.
            switch (attribute.ToLower())
            {
                // Username, email and fullname match on a substring of the claim type, so long
                // URI-style types containing those fragments are found; the first match wins.
                case "username":
                    claim = User.Claims.FirstOrDefault(c => c.Type.EndsWith("claims/name"));
                    break;
                case "email":
                    claim = User.Claims.FirstOrDefault(c => c.Type.Contains("emailaddress"));
                    break;
                case "fullname":
                    claim = User.Claims.FirstOrDefault(c => c.Type.Contains("nameidentifier"));
                    break;
                // These cases return the dedicated reader's typed result with its own success
                // code, not a string wrapped in CLAIM_LOADED.
                case "userid":
                    return GetUserId(User);
                case "isverified":
                    return GetIsEmailVerified(User);
                case "isroot":
                    return GetIsRootUser(User);
                case "role":
                    return GetRoleIds(User);
                default:
                    // Any other attribute must equal a claim type exactly, apart from case.
                    claim = User.Claims.FirstOrDefault(c => c.Type.ToLower() == attribute.ToLower());
                    break;
            }

            // A claim that isn't found comes back as an empty string, not null.
            return SuccessCodes.Get().Authentication().CLAIM_LOADED.GetAPIResult(claim?.Value ?? "");
        }

        /// <summary>
        /// Takes the first claim whose type contains "Scope" (case-sensitive), lowercases it and
        /// splits it on spaces: "Read Write" gives ["read", "write"].
        /// </summary>
        public APIResult GetScopes(ClaimsPrincipal User)
        {
            List<string> Scopes = new List<string>();
            if (User.HasClaim(c => c.Type.Contains("Scope")))
            {
                string? scopeClaim = User.Claims.First(c => c.Type.Contains("Scope"))?.Value;
                if (!string.IsNullOrWhiteSpace(scopeClaim))
                {
                    Scopes = scopeClaim
                        .ToLower()
                        .Split(" ")
                        .ToList();
                }
            }
            return SuccessCodes.Get().Authentication().SCOPES_LOADED.GetAPIResult(Scopes);
        }

        /// <summary>
        /// An absent Id claim gives Guid.Empty, which skips the environment lookup and reports
        /// false.
        /// </summary>
        public APIResult GetIsRootUser(ClaimsPrincipal User)
        {
            bool isRoot = false;
            object? result = GetUserId(User).Data;
            if (result is Guid UserId && UserId != Guid.Empty)
            {
                isRoot = _componentContext.Environment.IsRoot(UserId);
            }
            return SuccessCodes.Get().Authentication().IS_ROOT_USER_LOADED.GetAPIResult(isRoot);
        }

        // ============================================================
        // Audit logging
        // ============================================================

        private async Task RecordAuthEventAsync(
            string eventType,
            bool success,
            Guid? userId = null,
            string? identifier = null,
            HttpContext? httpContext = null,
            string? additionalInfo = null,
            Guid? organizationId = null)
        {
            // Optional fields are added only when they carry a value, so missing data leaves the
            // key out instead of storing null or Guid.Empty. Any exception is logged as a warning
            // and not rethrown, so a failed audit write doesn't interrupt the caller.
            try
            {
                string ipAddress = GetClientIp(httpContext);
                // Without a context the user agent is empty and is therefore left out of the
                // entry.
                string userAgent = httpContext?.Request.Headers.UserAgent.ToString() ?? "";

                var entry = new Dictionary<string, object>
                {
                    { "EventType", eventType },
                    { "Success", success },
                };
                if (userId.HasValue && userId.Value != Guid.Empty)
                    entry["UserId"] = userId.Value;
                if (!string.IsNullOrWhiteSpace(identifier))
                    entry["Identifier"] = identifier!;
                if (!string.IsNullOrWhiteSpace(ipAddress))
                    entry["IpAddress"] = ipAddress;
                if (!string.IsNullOrWhiteSpace(userAgent))
                    entry["UserAgent"] = userAgent;
                if (!string.IsNullOrWhiteSpace(additionalInfo))
                    entry["AdditionalInfo"] = additionalInfo!;

                // The organization the event belongs to, when it can be found.
                // Account-level events such as a failed login attempt have no
                // session to read it from, so it is derived from the account.
                Guid resolvedOrg = await AuditOrganizationAsync(
                    eventType, organizationId, userId, httpContext);
                // When no organization can be found, the record is stored without the Organization
                // key.
                if (resolvedOrg != Guid.Empty)
                    entry["Organization"] = resolvedOrg;

                await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_AUTH_AUDIT_LOG", entry);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to record auth audit event {EventType}", eventType);
            }
        }

        // ============================================================
        // Per-organization identities (OAuth-linked accounts)
        // ============================================================

        private async Task EnsureLocalIdentityAsync(Guid userId)
        {
            // Local accounts are registered under the local provider, with the user's own id as
            // the provider-side key.
            await EnsureIdentityRowAsync(userId, LocalIdentityProvider, userId.ToString());
        }

        /// <summary>
        /// A blank or missing header gives "unknown". A 300-character agent keeps its first 250
        /// characters, so the same browser always yields the same string.
        /// </summary>
        private static string ComputeDeviceFingerprint(HttpContext? httpContext)
        {
            // User-Agent is the only stable browser header. Truncate to a sane length
            // since it is stored in a single column.
            string ua = httpContext?.Request.Headers.UserAgent.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(ua)) return "unknown";
            return ua.Length > 250 ? ua[..250] : ua;
        }

        /// <summary>
        /// Organization an audit event is attributed to. Instance-wide events and
        /// events not tied to a signed-in user return no organization.
        /// </summary>
        private async Task<Guid> AuditOrganizationAsync(
            string eventType,
            Guid? organizationId,
            Guid? userId,
            HttpContext? httpContext)
        {
            // The order matters. An explicit organization id wins, even for instance-wide events.
            // Next, events listed in InstanceAuditEvents get none, and then events without a user
            // get none.
            if (organizationId.HasValue && organizationId.Value != Guid.Empty)
                return organizationId.Value;

            if (InstanceAuditEvents.Contains(eventType))
                return Guid.Empty;

            if (!userId.HasValue || userId.Value == Guid.Empty)
                return Guid.Empty;

            Guid user = userId.Value;

            // The user's own session still holds their workspace, so trust it
            // only when it belongs to the same user.
            if (CurrentUserId() == user)
            {
                // Falls back to the ambient request when the caller passed no context.
                Guid fromSession = SessionOrganizationId(httpContext ?? _contextAccessor.HttpContext);
                if (fromSession != Guid.Empty)
                    return fromSession;
            }

            // Otherwise resolve the user's organization.
            var org = await ResolveOrganizationAsync(user, Guid.Empty);
            // Uses the "Id" value of the resolved organization, or Guid.Empty when the lookup
            // finds none.
            return org.HasValue ? IdOf(org.Value.Organization, "Id") : Guid.Empty;
        }
    }
}

/*
 * Handles a signed-in user's sign-in identities and refresh-token sessions, and wraps the
 * encryption provider for two-factor secrets. Each public action first resolves the user from the
 * current HttpContext and answers SESSION_EXPIRED when that yields Guid.Empty. Reads go through
 * GetRecordsActionResult, and deletes or updates are sent as component action requests through
 * _componentContext.Actions. A session is a refresh-token row whose Token column holds the session
 * id. GetCurrentRefreshSid reads that id from the caller's refresh-token cookie so the current
 * session can be marked or spared, and IsSessionRevokedAsync does the reverse lookup from a sid to
 * a row. Failures come back as APIResult values rather than thrown exceptions.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authentication.Models;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Encryption;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        /// <summary>
        /// Checks run in a fixed order: signed-in user, non-blank provider, step-up verification,
        /// identity lookup, root-password guard, last-identity guard, then row Id parsing. Only
        /// after all of them does it delete the identity row, clear the local password when the
        /// provider is local, and write an audit event. Because step-up runs before any lookup, a
        /// caller who fails re-verification gets the same answer whether or not the named identity
        /// exists.
        /// </summary>
        public async Task<APIResult> DisconnectIdentity(object obj)
        {
            try
            {
                DisconnectIdentityModel model = ActionHelper.DeserializeSingleValue<DisconnectIdentityModel>(obj);
                // A null model or null provider becomes an empty string, so the whitespace check
                // below returns IDENTITY_NOT_FOUND instead of throwing.
                string provider = model?.Provider?.Trim() ?? "";
                HttpContext? httpContext = _contextAccessor.HttpContext;
                // Guid.Empty from ResolveCurrentUserId is treated as "no signed-in user" by every
                // action in this class.
                Guid userId = ResolveCurrentUserId(httpContext);
                if (userId == Guid.Empty)
                    return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();
                if (string.IsNullOrWhiteSpace(provider))
                    return ErrorCodes.Get().IdentityAuthentication().IDENTITY_NOT_FOUND.GetAPIResult();
                // Password and Code are passed through as possibly null, and
                // VerifyStepUpCredentialAsync decides which of them it needs.
                if (!await VerifyStepUpCredentialAsync(userId, model?.Password, model?.Code))
                {
                    // The failed attempt is audited with the "disconnect_identity" context before
                    // the error is returned, so rejected re-verifications leave a trace.
                    await RecordAuthEventAsync("STEP_UP_FAILED", false, userId, "disconnect_identity", httpContext);
                    return ErrorCodes.Get().Authentication().STEP_UP_VERIFICATION_FAILED.GetAPIResult();
                }

                // All of the user's identity rows are loaded, not just the requested one, because
                // their count drives the last-identity guard further down.
                APIResult r = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES", new List<DatabaseQuerySearchItem>
                {
                    new() { Name = "User", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId },
                });
                // A failed query or data of an unexpected shape becomes an empty list, which ends
                // in IDENTITY_NOT_FOUND rather than an exception.
                List<Dictionary<string, object?>> rows =
                    r.Success && r.Data is List<Dictionary<string, object?>> list ? list : [];
                // Provider names match case-insensitively, and a row without a Provider key
                // compares as null and never matches. If several rows share a provider, only the
                // first one is selected and deleted.
                Dictionary<string, object?>? target = rows.FirstOrDefault(row =>
                    string.Equals(row.TryGetValue("Provider", out object? prov)
                        ? prov?.ToString()
                        : null, provider, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                    return ErrorCodes.Get().IdentityAuthentication().IDENTITY_NOT_FOUND.GetAPIResult();
                // A root user can never drop the local password, even when other identities exist.
                // This check comes before the count check, so a root user with a single local
                // identity gets this more specific code.
                if (string.Equals(provider, LocalIdentityProvider, StringComparison.OrdinalIgnoreCase)
                    && await IsRootUser(userId))
                    return ErrorCodes.Get().IdentityAuthentication().CANNOT_DISCONNECT_ROOT_PASSWORD.GetAPIResult();
                // The count includes the target row itself. With two identities, for example a
                // local password and one external provider, the count is 2 and removal proceeds,
                // leaving one. With a count of 1 it stops, so this action never deletes a user's
                // only identity row.
                if (rows.Count <= 1)
                    return ErrorCodes.Get().IdentityAuthentication().CANNOT_DISCONNECT_LAST_IDENTITY.GetAPIResult();
                // The target's Id must parse as a Guid. If it does not, nothing is deleted and the
                // caller sees IDENTITY_NOT_FOUND.
                if (!Guid.TryParse(target.TryGetValue("Id", out object? rowId)
                        ? rowId?.ToString()
                        : null, out Guid identityId))
                    return ErrorCodes.Get().IdentityAuthentication().IDENTITY_NOT_FOUND.GetAPIResult();

                // The delete matches on the row Id alone. That Id came from rows already filtered
                // by this user, so the row is the user's own.
                TalteRexComponentActionRequest deleteRequest = new()
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                    Data = new DeleteRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new()
                            {
                                Name = "Id",
                                CaseSensitive = false,
                                Condition = AttributeCondition.Equal,
                                Value = identityId,
                            },
                        },
                    },
                };
                await _componentContext.Actions.RunAction(deleteRequest);

                // Runs only after the identity row is removed. It blanks the Password column on
                // the user record so no local password remains tied to the account once the local
                // identity is gone.
                if (string.Equals(provider, LocalIdentityProvider, StringComparison.OrdinalIgnoreCase))
                {
                    TalteRexComponentActionRequest cleanupRequest = new()
                    {
                        Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                        Data = new UpdateRecordsByConditionsModel
                        {
                            Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                            Parameters = new List<DatabaseQuerySearchItem>
                            {
                                new()
                                {
                                    Name = "Id",
                                    CaseSensitive = false,
                                    Condition = AttributeCondition.Equal,
                                    Value = userId,
                                },
                            },
                            Data = new Dictionary<string, object?>
                            {
                                { "Password", "" },
                            },
                        },
                    };
                    await _componentContext.Actions.RunAction(cleanupRequest);
                }

                // The audit event carries the disconnected provider name as its detail.
                await RecordAuthEventAsync("IDENTITY_DISCONNECTED", true, userId, provider, httpContext);
                return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get())
                    .IDENTITY_DISCONNECTED.GetAPIResult();
            }
            catch (TalteRexException e)
            {
                // Platform exceptions already carry their own APIResult and are returned
                // unchanged.
                return e.GetAPIResult();
            }
            catch (Exception e)
            {
                // Any other exception is logged and wrapped as a GENERIC error that includes the
                // exception message.
                _logger.LogError(e, e.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Returns the session id from the caller's refresh-token cookie. It gives Guid.Empty when
        /// the cookie is missing or blank, the token fails the JWT validity or expiry checks, no
        /// usable claim is present, or anything throws. Callers read Guid.Empty as "current session
        /// unknown".
        /// </summary>
        private Guid GetCurrentRefreshSid(HttpContext? httpContext)
        {
            try
            {
                if (httpContext?.Request?.Cookies == null)
                    return Guid.Empty;
                if (!httpContext.Request.Cookies.TryGetValue(
                        TalteRexCookie.RefreshToken.ToString(), out string? refreshToken)
                    || string.IsNullOrWhiteSpace(refreshToken)
                    || !JWT.IsJWTValid(refreshToken, _componentContext)
                    || JWT.IsJWTExpired(refreshToken))
                    return Guid.Empty;

                // The validity and expiry checks come from the JWT calls above; ReadJwtToken here
                // only decodes the token so its claims can be read.
                JwtSecurityTokenHandler handler = new();
                JwtSecurityToken jwt = handler.ReadJwtToken(refreshToken);
                // Takes the first claim whose type contains "sid" as a substring. A claim value
                // that is not a Guid yields Guid.Empty.
                Claim? sidClaim = jwt.Claims.FirstOrDefault(c => c.Type.Contains("sid"));
                return Guid.TryParse(sidClaim?.Value, out Guid sid) ? sid : Guid.Empty;
            }
            catch
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Lists the user's refresh-token rows as sessions, flags the one matching the cookie, and
        /// returns the current session first, then the rest from newest to oldest.
        /// </summary>
        public async Task<APIResult> GetActiveSessions()
        {
            try
            {
                HttpContext? httpContext = _contextAccessor.HttpContext;
                Guid userId = ResolveCurrentUserId(httpContext);
                if (userId == Guid.Empty)
                    return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();

                // When this is Guid.Empty, no session is flagged current, but the list is still
                // returned.
                Guid currentSid = GetCurrentRefreshSid(httpContext);

                APIResult tokensResult = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                    new List<DatabaseQuerySearchItem>
                    {
                        new()
                        {
                            Name = "User",
                            CaseSensitive = false,
                            Condition = AttributeCondition.Equal,
                            Value = userId,
                        },
                        new()
                        {
                            Name = "TokenType",
                            CaseSensitive = false,
                            Condition = AttributeCondition.Equal,
                            Value = TalteRexTokenTypesConstant.RefreshToken,
                        },
                    });

                List<Dictionary<string, object?>> rows =
                    tokensResult.Success
                    && tokensResult.Data is List<Dictionary<string, object?>> data
                        ? data
                        : [];

                // Sorting puts IsCurrent first, then orders by LastSeenOn descending, with
                // non-DateTime values sorting as MinValue, i.e. last. Example: rows created at
                // 10:00 (current), 12:00 and 11:00 come out as 10:00, 12:00, 11:00.
                List<Dictionary<string, object?>> normalized = rows
                    .Select(r =>
                    {
                        // Refresh token row's `Token` column is the SID.
                        bool isCurrent = false;
                        // A row counts as current only when the cookie sid is known and the row's
                        // Token parses to that same Guid.
                        if (currentSid != Guid.Empty
                            && r.TryGetValue("Token", out object? storedToken)
                            && Guid.TryParse(storedToken?.ToString(), out Guid rowSid))
                            isCurrent = rowSid == currentSid;

                        // Each row is projected to a fixed six-key shape. Missing columns default
                        // to "" or DateTime.MinValue, so clients always receive every key.
                        // LastSeenOn is the token row's CreatedOn value.
                        return new Dictionary<string, object?>
                        {
                            { "Id", r.TryGetValue("Id", out object? id) ? id?.ToString() ?? "" : "" },
                            { "LastSeenOn", r.TryGetValue("CreatedOn", out object? seen) ? seen : DateTime.MinValue },
                            { "ExpiresOn", r.TryGetValue("TokenExpireOn", out object? exp) ? exp : DateTime.MinValue },
                            { "IsCurrent", isCurrent },
                            { "IpAddress", r.TryGetValue("IpAddress", out object? ip) ? ip?.ToString() ?? "" : "" },
                            { "UserAgent", r.TryGetValue("UserAgent", out object? ua) ? ua?.ToString() ?? "" : "" },
                        };
                    })
                    .OrderByDescending(s => (bool)s["IsCurrent"]!)
                    .ThenByDescending(s => s["LastSeenOn"] is DateTime t ? t : DateTime.MinValue)
                    .ToList();

                // An empty session list is still returned as a success.
                return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get())
                    .SESSIONS_FETCHED.GetAPIResult(normalized);
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Deletes a single refresh-token row by its record Id. Because the delete also requires
        /// the current user and the refresh-token type, an Id belonging to another user or to a
        /// different kind of token matches no row.
        /// </summary>
        public async Task<APIResult> RevokeSession(object obj)
        {
            try
            {
                RevokeSessionModel model = ActionHelper.DeserializeSingleValue<RevokeSessionModel>(obj);
                HttpContext? httpContext = _contextAccessor.HttpContext;
                Guid userId = ResolveCurrentUserId(httpContext);
                if (userId == Guid.Empty)
                    return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();

                // SessionId is the row "Id" exposed by GetActiveSessions, not the sid claim. A
                // missing, unparsable or empty Guid is rejected as SESSION_NOT_FOUND.
                if (!Guid.TryParse(model?.SessionId, out Guid sessionRowId) || sessionRowId == Guid.Empty)
                    return ErrorCodes.Get().IdentityAuthentication().SESSION_NOT_FOUND.GetAPIResult();

                TalteRexComponentActionRequest request = new()
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                    Data = new DeleteRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new()
                            {
                                Name = "Id",
                                CaseSensitive = false,
                                Condition = AttributeCondition.Equal,
                                Value = sessionRowId,
                            },
                            new()
                            {
                                Name = "User",
                                CaseSensitive = false,
                                Condition = AttributeCondition.Equal,
                                Value = userId,
                            },
                            new()
                            {
                                Name = "TokenType",
                                CaseSensitive = false,
                                Condition = AttributeCondition.Equal,
                                Value = TalteRexTokenTypesConstant.RefreshToken,
                            },
                        },
                    },
                };
                await _componentContext.Actions.RunAction(request);
                // Logged as SESSION_REVOKED with no extra detail, which tells it apart from the
                // bulk revoke below.
                await RecordAuthEventAsync("SESSION_REVOKED", true, userId, null, httpContext);
                return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get())
                    .SESSION_REVOKED.GetAPIResult();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Loads all of the user's refresh-token rows and deletes them one at a time, skipping only
        /// the row whose Token equals the caller's cookie sid.
        /// </summary>
        public async Task<APIResult> RevokeOtherSessions()
        {
            try
            {
                HttpContext? httpContext = _contextAccessor.HttpContext;
                Guid userId = ResolveCurrentUserId(httpContext);
                if (userId == Guid.Empty)
                    return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();

                // If the cookie sid cannot be read, currentSid is Guid.Empty and the skip below
                // never fires, so every session is deleted, including the caller's own.
                Guid currentSid = GetCurrentRefreshSid(httpContext);

                APIResult tokensResult = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                    new List<DatabaseQuerySearchItem>
                    {
                        new()
                        {
                            Name = "User",
                            CaseSensitive = false,
                            Condition = AttributeCondition.Equal,
                            Value = userId,
                        },
                        new()
                        {
                            Name = "TokenType",
                            CaseSensitive = false,
                            Condition = AttributeCondition.Equal,
                            Value = TalteRexTokenTypesConstant.RefreshToken,
                        },
                    });

                List<Dictionary<string, object?>> sessions =
                    tokensResult.Success
                    && tokensResult.Data is List<Dictionary<string, object?>> data
                        ? data
                        : [];
                // A row whose Token does not parse gets Guid.Empty, so it is never treated as the
                // current session and is deleted like the rest.
                foreach (Dictionary<string, object?> sessionRow in sessions)
                {
                    // Token column for Refresh tokens IS the SID.
                    Guid rowSid = sessionRow.TryGetValue("Token", out object? t)
                        && Guid.TryParse(t?.ToString(), out Guid parsed) ? parsed : Guid.Empty;
                    if (currentSid != Guid.Empty && rowSid == currentSid)
                        continue;
                    // A row without a parsable Id is left in place, because there is nothing to
                    // match the delete on.
                    if (!sessionRow.TryGetValue("Id", out object? idObj)
                        || !Guid.TryParse(idObj?.ToString(), out Guid rowRecordId))
                        continue;

                    // TokenType is not repeated in this delete because every row here already came
                    // from the refresh-token query above.
                    TalteRexComponentActionRequest request = new()
                    {
                        Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                        Data = new DeleteRecordsByConditionsModel
                        {
                            Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                            Parameters = new List<DatabaseQuerySearchItem>
                            {
                                new()
                                {
                                    Name = "Id",
                                    CaseSensitive = false,
                                    Condition = AttributeCondition.Equal,
                                    Value = rowRecordId,
                                },
                                new()
                                {
                                    Name = "User",
                                    CaseSensitive = false,
                                    Condition = AttributeCondition.Equal,
                                    Value = userId,
                                },
                            },
                        },
                    };
                    // Deletes run sequentially. An exception partway through leaves the earlier
                    // deletions in place and returns a GENERIC error.
                    await _componentContext.Actions.RunAction(request);
                }

                // The "revoke_others" detail marks this as a bulk revoke in the audit trail.
                await RecordAuthEventAsync("SESSION_REVOKED", true, userId, null, httpContext, "revoke_others");
                return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get())
                    .SESSION_REVOKED.GetAPIResult();
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Returns true if the supplied session id (`sid` JWT claim) corresponds to a refresh
        /// token row that no longer exists in the DB — meaning the session was revoked.
        /// Returns false if sid is empty (legacy token, no claim) so unaffected on transition.
        /// DB errors fail-open: ambiguous infra problems shouldn't lock users out.
        /// </summary>
        public async Task<bool> IsSessionRevokedAsync(Guid userId, Guid sid)
        {
            // An empty sid or user id returns false at once, without querying the database.
            if (sid == Guid.Empty || userId == Guid.Empty)
                return false;

            try
            {
                // Looks for a refresh-token row of this user whose Token column equals the sid,
                // matching the way GetActiveSessions pairs rows with the cookie sid.
                APIResult result = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                    new List<DatabaseQuerySearchItem>
                    {
                        new()
                        {
                            Name = "User",
                            CaseSensitive = false,
                            Condition = AttributeCondition.Equal,
                            Value = userId,
                        },
                        new()
                        {
                            Name = "Token",
                            CaseSensitive = false,
                            Condition = AttributeCondition.Equal,
                            Value = sid,
                        },
                        new()
                        {
                            Name = "TokenType",
                            CaseSensitive = false,
                            Condition = AttributeCondition.Equal,
                            Value = TalteRexTokenTypesConstant.RefreshToken,
                        },
                    });

                // A failed query is reported as not revoked. Otherwise a session counts as live only
                // when the query returns at least one row. For example, after RevokeSession deletes
                // a row, that row's sid finds zero rows here and the method returns true.
                if (!result.Success)
                {
                    _logger.LogWarning("Session revocation check failed; allowing request");
                    return false;
                }
                bool exists = result.Success
                    && result.Data is List<Dictionary<string, object?>> rows
                    && rows.Count > 0;
                return !exists;
            }
            catch (Exception e)
            {
                // Exceptions are logged as a warning and the session is reported as not revoked.
                _logger.LogWarning(e,
                    "Session revocation check failed; allowing request");
                return false;
            }
        }

        /// <summary>
        /// Encrypts a plain two-factor secret under MfaSecretEncryptionKeyName and returns the
        /// provider's result as a string. It returns null when the action fails, so callers must
        /// handle null instead of storing it.
        /// </summary>
        private async Task<string?> EncryptMfaSecretAsync(string plainSecret)
        {
            TalteRexComponentActionRequest request = new()
            {
                Action = Actions.Get().Provider().Encryption().Encrypt,
                Data = new EncryptRequestModel
                {
                    Text = plainSecret,
                    KeyName = MfaSecretEncryptionKeyName,
                    // Auto-create the key on first use.
                    CreateIfNotExist = true
                }
            };
            APIResult result = await _componentContext.Actions.RunAction(request);
            return result.Success ? result.Data?.ToString() : null;
        }

        private async Task<string?> DecryptMfaSecretAsync(string encryptedSecret)
        {
            // Null or empty input returns null without calling the encryption provider.
            if (string.IsNullOrEmpty(encryptedSecret))
                return null;

            TalteRexComponentActionRequest request = new()
            {
                Action = Actions.Get().Provider().Encryption().Decrypt,
                Data = new DecryptRequestModel
                {
                    EncryptedText = encryptedSecret,
                    KeyName = MfaSecretEncryptionKeyName,
                }
            };
            APIResult result = await _componentContext.Actions.RunAction(request);
            // Returns null for a failed decrypt, the same value as for empty input, so callers see
            // both cases identically.
            return result.Success ? result.Data?.ToString() : null;
        }

    }
}

/*
 * Signs users in and links external identities against the authentication collections, then builds
 * the signed-in profile. LoginSSO finds a user first through a "provider:subject" identity record
 * and then by email, and passes that user's row to CompleteLoginOrChallengeForMfaAsync. Linking
 * takes two calls. CreateLinkIntent runs inside a live session after a password or code re-check
 * and stores a ten-minute, one-use token of type LinkIdentityToken. LinkExternalIdentity later
 * redeems that token to bind a provider subject to the token's user. GetUserInfo turns a user
 * record into the profile, replaces the refresh token record, issues tokens and cookies, and
 * records new devices, and every method returns failures as APIResult values instead of throwing.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        /// <summary>
        /// A match on an identity record wins without the email being consulted at all. Only when
        /// that path finds nothing does the method fall back to an exact, case-insensitive email
        /// match.
        /// </summary>
        public async Task<APIResult> LoginSSO(LoginSSOModel request, ActionCallerContext actionCallerContext)
        {
            try
            {
                // Calls that don't come from an allowed external auth caller stop here with
                // INVALID_SSO_PROVIDER, before any lookup.
                if (!await IsAllowedExternalAuthCallerAsync(actionCallerContext))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).INVALID_SSO_PROVIDER.GetAPIResult();
                }

                HttpContext httpContext = _contextAccessor.HttpContext;

                string email = request.Email;
                // Provider and subject are trimmed and nulls become empty, so " oidc " and "oidc"
                // give the same key. An empty value in either one skips the identity lookup.
                string provider = request.Provider?.Trim() ?? "";
                string subjectId = request.SubjectId?.Trim() ?? "";

                if (!string.IsNullOrEmpty(provider) && !string.IsNullOrEmpty(subjectId))
                {
                    // The key is the provider, a colon, then the subject: provider "oidc" with
                    // subject "12345" gives "oidc:12345". LinkExternalIdentity builds the same
                    // key, so both paths must keep this format.
                    string providerSubjectKey = provider + ":" + subjectId;
                    APIResult identityLookup = await GetRecordsActionResult(
                        "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
                        new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "ProviderSubjectKey",
                                CaseSensitive = false,
                                Condition = AttributeCondition.Equal,
                                Value = providerSubjectKey,
                            },
                        });

                    // A failed query, an unexpected Data type or an empty result all fall through
                    // to the email lookup instead of returning an error.
                    if (identityLookup.Success && identityLookup.Data is List<Dictionary<string, object>> identityRecords && identityRecords.Count > 0)
                    {
                        // The user id is read from the identity row under the column named by
                        // UserRoleName. A missing or unparsable value also falls through to the
                        // email path.
                        object userIdObj = identityRecords[0].TryGetValue(UserRoleName, out var u) ? u : null;
                        if (Guid.TryParse(userIdObj?.ToString(), out Guid resolvedUserId))
                        {
                            APIResult userLookup = await GetRecordsActionResult(
                                "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                                new List<DatabaseQuerySearchItem>
                                {
                                    new DatabaseQuerySearchItem
                                    {
                                        Name = "Id",
                                        CaseSensitive = false,
                                        Condition = AttributeCondition.Equal,
                                        Value = resolvedUserId,
                                    },
                                });

                            // When the identity points at a user id with no user row, the code
                            // again falls through to the email lookup.
                            if (userLookup.Success && userLookup.Data is List<Dictionary<string, object>> userByIdRecords && userByIdRecords.Count > 0)
                            {
                                return await CompleteLoginOrChallengeForMfaAsync(userByIdRecords[0], httpContext);
                            }
                        }
                    }
                }

                List<DatabaseQuerySearchItem> searchFields = new List<DatabaseQuerySearchItem>();

                // The email check comes only after the identity path. A caller with a known
                // identity needs no email, while anyone else without one gets USER_NOT_FOUND
                // naming the Email field.
                if (string.IsNullOrEmpty(email))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult("Email");
                }

                searchFields.Add(new DatabaseQuerySearchItem
                {
                    Name = "Email",
                    Condition = AttributeCondition.Equal,
                    Value = email,
                    CaseSensitive = false
                });

                APIResult result = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                    searchFields);

                // A failed user query is returned as it is, so the caller sees the database error
                // rather than USER_NOT_FOUND.
                if (!result.Success)
                {
                    return result;
                }

                List<Dictionary<string, object>> dataModels = result.Data as List<Dictionary<string, object>>;

                // Only the first matching row is used. dataModels?.Count > 0 is false for both a
                // null list and an empty one.
                if (dataModels?.Count > 0)
                {
                    // When a provider and subject are present, an email match also records the
                    // identity against that user's Id. The next sign-in from that provider then
                    // takes the identity path at the top.
                    if (!string.IsNullOrEmpty(provider) && !string.IsNullOrEmpty(subjectId)
                        && Guid.TryParse(dataModels[0].TryGetValue("Id", out object userIdForIdentity) ? userIdForIdentity?.ToString() : null,
                            out Guid resolvedUserId))
                    {
                        await EnsureIdentityRowAsync(resolvedUserId, provider, subjectId);
                    }

                    // CompleteLoginOrChallengeForMfaAsync decides whether a session is issued or
                    // an MFA challenge is returned. LoginSSO only hands it the user row and the
                    // current HttpContext.
                    return await CompleteLoginOrChallengeForMfaAsync(dataModels[0], httpContext);
                }

                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult("Email");
            }
            catch (TalteRexException error)
            {
                // Platform exceptions carry their own APIResult, so only their message is logged.
                // Any other exception is logged with its stack trace and reported as GENERIC with
                // its message.
                _logger.LogError(error.Message);
                return error.GetAPIResult();
            }
            catch (Exception error)
            {
                _logger.LogError(error, error.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(error.Message);
            }
        }

        /// <summary>
        /// Needs a signed-in session. The returned LinkIntentToken belongs to the user signed in
        /// here, and it is what LinkExternalIdentity later accepts.
        /// </summary>
        public async Task<APIResult> CreateLinkIntent(CreateLinkIntentModel request)
        {
            try
            {
                HttpContext httpContext = _contextAccessor.HttpContext;
                Guid currentUserId = ResolveCurrentUserId(httpContext);

                // A current user that can't be resolved comes back as Guid.Empty and is reported
                // as SESSION_EXPIRED before any credential check.
                if (currentUserId == Guid.Empty)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).SESSION_EXPIRED.GetAPIResult();
                }

                // The request, its Password and its Code may each be null. They are passed on as
                // null, and VerifyStepUpCredentialAsync decides whether the re-check passes.
                if (!await VerifyStepUpCredentialAsync(currentUserId, request?.Password, request?.Code))
                {
                    // A failed re-check is stored as a STEP_UP_FAILED auth event tagged
                    // "create_link_intent" before the error is returned.
                    await RecordAuthEventAsync("STEP_UP_FAILED", false, currentUserId, "create_link_intent", httpContext);
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).STEP_UP_VERIFICATION_FAILED.GetAPIResult();
                }

                // The intent token is a fresh random Guid. A token created at 12:00 UTC expires at
                // 12:10 UTC, and LinkExternalIdentity checks that time against the stored
                // TokenExpireOn.
                Guid linkIntentToken = Guid.NewGuid();
                DateTime expireOn = DateTime.UtcNow.AddMinutes(10);

                // The token is stored among the user token records with the LinkIdentityToken
                // type, so only a lookup that filters on that type can redeem it.
                await InsertUserTokenRecord(
                    currentUserId,
                    linkIntentToken,
                    expireOn,
                    TalteRexTokenTypesConstant.LinkIdentityToken,
                    httpContext);

                return AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get()).LINK_INTENT_CREATED.GetAPIResult(new Dictionary<string, object>
                {
                    { "LinkIntentToken", linkIntentToken.ToString() },
                });
            }
            catch (Exception error)
            {
                _logger.LogError(error, error.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(error.Message);
            }
        }

        /// <summary>
        /// Needs no session, because the link intent token alone names the user. A signed-in,
        /// re-verified user must therefore call CreateLinkIntent first.
        /// </summary>
        public async Task<APIResult> LinkExternalIdentity(LinkExternalIdentityModel request, ActionCallerContext actionCallerContext)
        {
            try
            {
                if (!await IsAllowedExternalAuthCallerAsync(actionCallerContext))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).INVALID_SSO_PROVIDER.GetAPIResult();
                }

                // A null request or a token that isn't a Guid gets the same LINK_INTENT_INVALID as
                // an unknown or expired token, so callers can't tell these cases apart.
                if (!Guid.TryParse(request?.LinkIntentToken, out Guid linkToken))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).LINK_INTENT_INVALID.GetAPIResult();
                }

                // Token and type are matched together, so a refresh token or any other token Guid
                // can't be redeemed as a link intent. The same list is reused below to delete
                // exactly this token.
                List<DatabaseQuerySearchItem> tokenParams = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Token",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equal,
                        Value = linkToken,
                    },
                    new DatabaseQuerySearchItem
                    {
                        Name = "TokenType",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equal,
                        Value = TalteRexTokenTypesConstant.LinkIdentityToken,
                    },
                };

                APIResult tokenResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS", tokenParams);
                // The user comes from the token row's User column. A failed query, an empty result
                // or an unparsable user id all end as LINK_INTENT_INVALID.
                if (!tokenResult.Success
                    || tokenResult.Data is not List<Dictionary<string, object>> tokens
                    || tokens.Count == 0
                    || !Guid.TryParse(tokens[0].TryGetValue("User", out object linkUserIdObj) ? linkUserIdObj?.ToString() : null, out Guid linkUserId))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).LINK_INTENT_INVALID.GetAPIResult();
                }

                object expireOnObj = tokens[0].TryGetValue("TokenExpireOn", out var eo) ? eo : null;
                // A token whose parsed TokenExpireOn is earlier than the current UTC time is
                // rejected.
                if (DateTime.TryParse(expireOnObj?.ToString(), out DateTime expireOn) && expireOn < DateTime.UtcNow)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).LINK_INTENT_INVALID.GetAPIResult();
                }

                string provider = request.Provider.Trim();
                string subject = request.Subject.Trim();
                // Built the same way as in LoginSSO, so an identity linked here is found by the
                // identity lookup there.
                string providerSubjectKey = provider + ":" + subject;

                APIResult existingResult = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
                    new List<DatabaseQuerySearchItem>
                    {
                        new DatabaseQuerySearchItem
                        {
                            Name = "ProviderSubjectKey",
                            CaseSensitive = false,
                            Condition = AttributeCondition.Equal,
                            Value = providerSubjectKey,
                        },
                    });

                // An identity key that is already linked passes only when its owner is this same
                // user. An owner that is missing, unparsable or different gives
                // IDENTITY_ALREADY_LINKED_TO_ANOTHER_ACCOUNT, and the intent token is not
                // consumed.
                if (existingResult.Success
                    && existingResult.Data is List<Dictionary<string, object>> existing
                    && existing.Count > 0)
                {
                    object ownerObj = existing[0].TryGetValue("User", out var o) ? o : null;
                    if (!Guid.TryParse(ownerObj?.ToString(), out Guid owner) || owner != linkUserId)
                    {
                        return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).IDENTITY_ALREADY_LINKED_TO_ANOTHER_ACCOUNT.GetAPIResult();
                    }
                }
                else
                {
                    // A new identity row stores the provider and subject separately, next to the
                    // combined key that lookups use. Linking the same identity to the same user
                    // again inserts nothing but still succeeds.
                    APIResult inserted = await InsertRecordActionResult(
                        "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
                        new Dictionary<string, object>
                        {
                            { "User", linkUserId },
                            { "Provider", provider },
                            { "Subject", subject },
                            { "ProviderSubjectKey", providerSubjectKey },
                        },
                        linkUserId);
                    if (!inserted.Success)
                    {
                        return inserted;
                    }
                }

                // Deleting by the same Token and TokenType conditions consumes the intent, so each
                // link intent token can complete only one link.
                TalteRexComponentActionRequest deleteTokenRequest = new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByConditions,
                    Data = new DeleteRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                        Parameters = tokenParams,
                    },
                };
                await _componentContext.Actions.RunAction(deleteTokenRequest);

                // The event is logged against the linked user, with the provider name as its
                // detail.
                await RecordAuthEventAsync("IDENTITY_LINKED", true, linkUserId, provider, _contextAccessor.HttpContext);
                return AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get()).IDENTITY_LINKED.GetAPIResult();
            }
            catch (TalteRexException error)
            {
                // Unlike LoginSSO, this method returns platform exceptions without logging them.
                return error.GetAPIResult();
            }
            catch (Exception error)
            {
                _logger.LogError(error, error.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(error.Message);
            }
        }

        /// <summary>
        /// Builds the signed-in profile from a user record. The two flags let a caller skip issuing
        /// tokens or cookies. existingRefreshToken is the token being replaced, and
        /// requestedOrganizationId overrides the session's organization.
        /// </summary>
        public async Task<APIResult> GetUserInfo(
            Dictionary<string, object> data,
            HttpContext httpContext,
            bool isAppendAuthTokens = true,
            bool isAppendAuthCookies = true,
            string existingRefreshToken = null,
            Guid? requestedOrganizationId = null)
        {
            // The stopwatch and the AuthTrace console lines only report the elapsed milliseconds
            // at each step and don't change the result.
            Stopwatch trace = Stopwatch.StartNew();
            try
            {
                Console.WriteLine($"[AuthTrace] Identity.GetUserInfo START appendTokens={isAppendAuthTokens} appendCookies={isAppendAuthCookies}");
                var entitlements = await _obrovikEntitlements.GetInstanceEntitlements();
                Console.WriteLine($"[AuthTrace] Identity.GetUserInfo GetInstanceEntitlements count={entitlements.Count} +{trace.ElapsedMilliseconds}ms");
                string entitlementIds = "";
                if (entitlements.Count > 0)
                {
                    // Entitlement ids are joined into one comma-separated string, so ids a and b
                    // give "a,b". With no entitlements the string stays empty and goes into the
                    // token data that way.
                    entitlementIds = string.Join(",", entitlements.Select(e => e.Id));
                }

                // Edits a copy of data, so removing Password here leaves the caller's dictionary
                // unchanged. data must not already hold Status, IsRoot, Roles, InstanceId,
                // AccessToken or RefreshToken, because Add throws on a duplicate key and that ends
                // in the GENERIC error.
                Dictionary<string, object> result = data.ToDictionary(entry => entry.Key, entry => entry.Value) ?? new Dictionary<string, object>();
                result.Remove("Password");
                result.Add("Status", "SIGNED_IN");

                // result["Id"] throws if there is no Id key. An Id that isn't a Guid leaves userId
                // empty, which skips the organization work below.
                Guid.TryParse(result["Id"]?.ToString(), out Guid userId);

                // Determine the active organization (the requested one, else the session's).
                var organizationDecision = userId != Guid.Empty
                    ? await ResolveOrganizationAsync(
                        userId,
                        requestedOrganizationId ?? SessionOrganizationId(httpContext, existingRefreshToken, true))
                    : null;
                // With no user or no organization decision, activeOrganizationId stays null, and
                // roles and allowed actions are then resolved without an organization.
                Guid? activeOrganizationId = organizationDecision == null
                    ? null
                    : IdOf(organizationDecision.Value.Organization, "Id");

                // jwtData holds a reference to result, not a copy, so keys added to result
                // afterwards are visible through jwtData too.
                Dictionary<string, object> jwtData = await GetUserRoleBasedJWTData(result, activeOrganizationId);
                Console.WriteLine($"[AuthTrace] Identity.GetUserInfo GetUserRoleBasedJWTData +{trace.ElapsedMilliseconds}ms");
                // The parse check short-circuits, so IsRootUser is only called when the Id is a
                // real Guid.
                bool isRoot = Guid.TryParse(result["Id"]?.ToString(), out _) && await IsRootUser(userId);
                Console.WriteLine($"[AuthTrace] Identity.GetUserInfo IsRootUser={isRoot} +{trace.ElapsedMilliseconds}ms");
                // IsRoot is included in JWT
                jwtData.Add("IsRoot", isRoot);
                jwtData.Add("Entitlements", entitlementIds);
                result.Add("IsRoot", isRoot);
                // Roles and AllowedActions both come from the roles entry GetUserRoleBasedJWTData
                // put into jwtData. That entry is an empty list when the role lookup failed, so
                // the key is always there.
                result.Add("Roles", jwtData["OBROVIK_PROVIDER_AUTHENTICATION_ROLES"]);
                result["AllowedActions"] = await GetAllowedActionNames(result, jwtData["OBROVIK_PROVIDER_AUTHENTICATION_ROLES"], activeOrganizationId);
                Console.WriteLine($"[AuthTrace] Identity.GetUserInfo AllowedActions +{trace.ElapsedMilliseconds}ms");

                string instanceId = _componentContext.Environment.InstanceId;
                if (!string.IsNullOrWhiteSpace(instanceId))
                {
                    result.Add("InstanceId", instanceId);
                }
                if (userId != Guid.Empty)
                {
                    result["Organizations"] = await OrganizationSummariesForUserAsync(userId);
                    // Root users can always create organizations. Other users can only on a
                    // standalone instance that isn't managed.
                    result["CanCreateOrganization"] = isRoot
                        || (_componentContext.Environment.IsStandalone && !_componentContext.Environment.IsManaged);
                    if (organizationDecision != null)
                    {
                        Dictionary<string, object> active = organizationDecision.Value.Organization;
                        Dictionary<string, object> membership = organizationDecision.Value.Membership;
                        // The organization id must be written into jwtData before the tokens are
                        // generated below, or the tokens would not carry it.
                        jwtData["Organization"] = IdOf(active, "Id");
                        // The summary shows the membership's Role next to the active organization.
                        result["ActiveOrganization"] = ToOrganizationSummary(active, TextOf(membership, "Role"), null, membership);
                    }
                }

                string refreshToken = "";
                // Access tokens last 30 minutes from now. This one instant feeds the
                // AccessTokenExpireOn value, its cookie and the sign-in properties, written as
                // .NET ticks wherever a string is needed.
                DateTime accessTokenExpireOn = DateTime.UtcNow.AddMinutes(30);
                // When tokens aren't issued, sessionSid stays Guid.Empty and refreshToken stays
                // empty, and the cookie step below uses those values.
                Guid sessionSid = Guid.Empty;
                if (isAppendAuthTokens)
                {
                    // One session id links both tokens: the access token embeds it and the
                    // refresh token record carries it as its token.
                    sessionSid = Guid.NewGuid();

                    // The existing refresh token record is removed before the new one is inserted,
                    // so each call replaces the stored token rather than adding another.
                    await RemoveUserTokenRecord(httpContext, existingRefreshToken);
                    Console.WriteLine($"[AuthTrace] Identity.GetUserInfo RemoveUserTokenRecord +{trace.ElapsedMilliseconds}ms");
                    string accessToken = JWT.GenerateAccessJWT(jwtData, sessionSid, _componentContext);
                    result.Add("AccessToken", accessToken);
                    result.Add("AccessTokenExpireOn", accessTokenExpireOn.Ticks.ToString());

                    Guid refreshTokenSid = sessionSid;
                    DateTime refreshTokenExpireOn = DateTime.UtcNow.AddDays(7);
                    // Guid.Parse throws here if Id isn't a Guid, which ends in the GENERIC error.
                    // The parsed id is passed to the insert as its third argument.
                    Guid sso = Guid.Parse(result["Id"]?.ToString());
                    // The record's Token is the same session id the access token embeds, which
                    // ties a refresh token to its session.
                    Dictionary<string, object> refreshTokenData = new Dictionary<string, object>() {
                        { UserRoleName, result["Id"] },
                        { "TokenType", TalteRexTokenTypesConstant.RefreshToken },
                        { "Token", refreshTokenSid },
                        { "TokenExpireOn", refreshTokenExpireOn },
                        { "IpAddress", GetClientIp(httpContext) ?? "" },
                        { "UserAgent", ComputeDeviceFingerprint(httpContext) }
                    };
                    APIResult insertResult = await InsertRecordActionResult(
                        "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                        refreshTokenData,
                        sso);
                    // If the insert fails, retry without the optional IpAddress/UserAgent columns.
                    if (insertResult == null || !insertResult.Success)
                    {
                        refreshTokenData.Remove("IpAddress");
                        refreshTokenData.Remove("UserAgent");
                        await InsertRecordActionResult(
                            "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                            refreshTokenData,
                            sso);
                    }
                    Console.WriteLine($"[AuthTrace] Identity.GetUserInfo Insert UserTokens +{trace.ElapsedMilliseconds}ms");
                    // The refresh JWT is built from the same jwtData and session id as the access
                    // token, with the expiry value that was stored in the record.
                    refreshToken = JWT.GenerateRefreshJWT(jwtData, refreshTokenSid, refreshTokenExpireOn, _componentContext);
                    result.Add("RefreshToken", refreshToken);
                }

                // Cookies need an HttpContext. When there is none, the profile and any tokens are
                // still returned, just without cookies.
                if (isAppendAuthCookies && httpContext is not null)
                {
                    // Signs in under the scheme named by AccessToken, with claims built from
                    // jwtData and sessionSid. The sign-in persists until the 30-minute access
                    // expiry.
                    await httpContext.SignInAsync(
                        TalteRexCookie.AccessToken.ToString(),
                        new ClaimsPrincipal(
                            new ClaimsIdentity(
                                JWT.GenerateAccessJWTClaims(jwtData, sessionSid), TalteRexCookie.AccessToken.ToString()
                            )
                        ),
                        new AuthenticationProperties
                        {
                            AllowRefresh = true,
                            ExpiresUtc = accessTokenExpireOn,
                            IsPersistent = true,
                        }
                    );

                    string domain = await GetAuthCookieDomainAsync();

                    // The expiry cookie holds the access expiry as a ticks string. It is HttpOnly
                    // and Secure, and shares its domain and SameSite mode with the refresh cookie.
                    httpContext.Response.Cookies.Append(TalteRexCookie.AccessTokenExpiry.ToString(), accessTokenExpireOn.Ticks.ToString(), new CookieOptions
                    {
                        Domain = domain,
                        Secure = true,
                        SameSite = GetAuthCookieSameSiteMode(),
                        Path = "/",
                        HttpOnly = true,
                        Expires = accessTokenExpireOn,
                    });

                    // The refresh cookie lasts 7 days, against 30 minutes for the access cookie.
                    // It holds the empty string when no tokens were issued.
                    httpContext.Response.Cookies.Append(TalteRexCookie.RefreshToken.ToString(), refreshToken, new CookieOptions
                    {
                        Domain = domain,
                        Secure = true,
                        SameSite = GetAuthCookieSameSiteMode(),
                        Path = "/",
                        HttpOnly = true,
                        Expires = DateTime.UtcNow.AddDays(7),
                    });
                }

                // Record this device and, when it is a new one, log an auth event and email the user.
                if (Guid.TryParse(result.TryGetValue("Id", out object signedInUserIdObj)
                    ? signedInUserIdObj?.ToString() : null, out Guid signedInUserId))
                {
                    // TrackKnownDeviceAsync runs for every user whose Id is a Guid. The auth
                    // event and the email follow only when it reports a new device.
                    if (await TrackKnownDeviceAsync(httpContext, signedInUserId))
                    {
                        // A missing or null Email is passed on as an empty string.
                        string signedInEmail = result.TryGetValue("Email", out var em) ? em?.ToString() ?? "" : "";
                        await RecordAuthEventAsync("NEW_DEVICE_SIGN_IN", true, signedInUserId, signedInEmail, httpContext);
                        await SendNewDeviceEmailAsync(result, httpContext);
                    }
                }

                Console.WriteLine($"[AuthTrace] Identity.GetUserInfo TOTAL +{trace.ElapsedMilliseconds}ms");
                // The whole profile dictionary becomes the data of USER_LOGGED_IN.
                return AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get()).USER_LOGGED_IN.GetAPIResult(result);
            }
            catch (TalteRexException error)
            {
                Console.WriteLine($"[AuthTrace] Identity.Login TalteRexException +{trace.ElapsedMilliseconds}ms");
                return error.GetAPIResult();
            }
            catch (Exception error)
            {
                Console.WriteLine($"[AuthTrace] Identity.Login EXCEPTION {error.GetType().Name}: {error.Message} +{trace.ElapsedMilliseconds}ms");
                _logger.LogError(error, error.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(error.Message);
            }
        }

        /// <summary>
        /// Returns the two-key dictionary that tokens are built from. The user record sits under
        /// the users collection name, and its roles sit under the roles collection name, scoped to
        /// the given organization when one is set.
        /// </summary>
        private async Task<Dictionary<string, object>> GetUserRoleBasedJWTData(Dictionary<string, object> result, Guid? organizationId = null)
        {
            // A null Id throws ArgumentNullException and a non-Guid Id throws in Guid.Parse. Both
            // reach GetUserInfo's generic catch.
            string userId = result["Id"]?.ToString() ?? throw new ArgumentNullException("Id is required");
            Guid userGuid = Guid.Parse(userId);

            APIResult rolesResult = await GetUserRoles(userGuid, organizationId);

            // A failed role lookup, or one with null data, becomes an empty list, so callers can
            // index the roles key without checking.
            return new Dictionary<string, object>()
            {
                { "OBROVIK_PROVIDER_AUTHENTICATION_USERS", result },
                { "OBROVIK_PROVIDER_AUTHENTICATION_ROLES", rolesResult.Success && rolesResult.Data is not null ? rolesResult.Data : new List<Dictionary<string, object>>() }
            };
        }
    }
}

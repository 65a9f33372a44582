/*
 * Signs users in through external identity providers, links provider identities to existing
 * accounts, and builds the signed-in payload with tokens and cookies. LoginSSO first looks for a
 * stored identity row keyed by provider and subject, falls back to an email match in the users
 * collection, and passes the user row to CompleteLoginOrChallengeForMfaAsync. Linking takes two
 * calls: CreateLinkIntent, made by a signed-in user after step-up verification, stores a
 * short-lived link token, and LinkExternalIdentity later redeems that token to write the identity
 * row and delete the token. GetUserInfo turns a user row into the login payload, adding role data,
 * JWT access and refresh tokens, a stored refresh-token record, auth cookies and a new-device
 * check. Each public method catches exceptions and returns them as APIResult values.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Authentication.Identity.Constants;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    /// <summary>
    /// Finds the account for an external sign-in by provider identity first, then by email, and
    /// returns whatever CompleteLoginOrChallengeForMfaAsync produces for the first matching user
    /// row.
    /// </summary>
    public async Task<APIResult> LoginSSO(
        LoginSSOModel request,
        ActionCallerContext actionCallerContext
    )
    {
        try
        {
            // The caller check runs before any lookup, so a disallowed caller gets
            // INVALID_SSO_PROVIDER without touching the database.
            if (!await IsAllowedExternalAuthCallerAsync(actionCallerContext))
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get())
                    .INVALID_SSO_PROVIDER.GetAPIResult();
            }

            // The null-forgiving operator assumes the method runs inside an HTTP request; the
            // context is later passed to CompleteLoginOrChallengeForMfaAsync.
            HttpContext httpContext = _contextAccessor.HttpContext!;
            string? email = request.Email;
            // Provider and subject are trimmed and null becomes empty, so whitespace-only values
            // skip the identity lookup below.
            string provider = request.Provider?.Trim() ?? "";
            string subjectId = request.SubjectId?.Trim() ?? "";

            if (!string.IsNullOrEmpty(provider) && !string.IsNullOrEmpty(subjectId))
            {
                // The key joins provider and subject with a colon, e.g. provider " oidc " and
                // subject "abc" give "oidc:abc"; LinkExternalIdentity builds the same form, so an
                // identity it linked is found here.
                string providerSubjectKey = provider + ":" + subjectId;
                APIResult identityResult = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
                    [
                        new()
                        {
                            Name = "ProviderSubjectKey",
                            CaseSensitive = false,
                            Condition = AttributeCondition.Equals,
                            Value = providerSubjectKey,
                        },
                    ]
                );

                // Any miss along this path (unsuccessful query, unexpected data type, no rows,
                // unparsable User value or no user row) falls through to the email lookup instead
                // of returning an error.
                if (identityResult.Success && identityResult.Data is List<Dictionary<string, object?>> identityRows)
                {
                    // Only the first identity row is used, and its User field must parse as a Guid
                    // to be followed.
                    if (
                        identityRows.Count > 0
                        && identityRows[0].TryGetValue("User", out object? userVal)
                        && userVal?.ToString() is { } userIdStr
                        && Guid.TryParse(userIdStr, out Guid linkedUserId)
                    )
                    {
                        APIResult userResult = await GetRecordsActionResult(
                            "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                            [
                                new()
                                {
                                    Name = "Id",
                                    CaseSensitive = false,
                                    Condition = AttributeCondition.Equals,
                                    Value = linkedUserId,
                                },
                            ]
                        );
                        if (
                            userResult.Success
                            && userResult.Data is List<Dictionary<string, object?>> linkedUserRows
                            && linkedUserRows.Count > 0
                        )
                        {
                            // An identity match returns here, so the request's email plays no part
                            // once the identity is linked.
                            return await CompleteLoginOrChallengeForMfaAsync(
                                linkedUserRows[0],
                                httpContext
                            );
                        }
                    }
                }
            }

            // Reached when there was no provider identity or it did not resolve to a user; without
            // an email there is nothing left to match on.
            if (string.IsNullOrEmpty(email))
            {
                return AuthenticationErrorCodesExtension.Authentication(
                    ErrorCodes.Get()
                ).USER_NOT_FOUND.GetAPIResult("Email");
            }

            List<DatabaseQuerySearchItem> searchItems = [];
            if (email is not null && email.Length > 0)
                searchItems.Add(
                    new()
                    {
                        Name = "Email",
                        Condition = AttributeCondition.Equals,
                        Value = email,
                        CaseSensitive = false,
                    }
                );

            // The email match is case-insensitive; if several users match, only the first row is
            // signed in.
            APIResult result = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                searchItems
            );
            // A failed query result is passed back to the caller unchanged.
            if (!result.Success)
            {
                return result;
            }
            List<Dictionary<string, object?>>? userResults =
                result.Data as List<Dictionary<string, object?>>;
            if (userResults?.Count > 0)
            {
                return await CompleteLoginOrChallengeForMfaAsync(
                    userResults[0],
                    httpContext
                );
            }

            return AuthenticationErrorCodesExtension.Authentication(
                ErrorCodes.Get()
            ).USER_NOT_FOUND.GetAPIResult("Email");
        }
        catch (TalteRexException exception)
        {
            // Platform exceptions carry their own APIResult; any other exception becomes a GENERIC
            // error carrying its message.
            _logger.LogError(exception.Message);
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, exception.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                exception.Message
            );
        }
    }

    /// <summary>
    /// Issues a one-time token that lets the currently signed-in user link an external identity;
    /// LinkExternalIdentity redeems it.
    /// </summary>
    public async Task<APIResult> CreateLinkIntent(CreateLinkIntentModel request)
    {
        try
        {
            HttpContext httpContext = _contextAccessor.HttpContext!;
            Guid userId = ResolveCurrentUserId(httpContext);
            // An empty Guid from ResolveCurrentUserId is treated as having no valid session.
            if (userId == Guid.Empty)
            {
                return AuthenticationErrorCodesExtension.Authentication(
                    ErrorCodes.Get()
                ).SESSION_EXPIRED.GetAPIResult();
            }

            // Re-verification uses the password or code from the request; a null request passes
            // nulls, and the outcome is decided by VerifyStepUpCredentialAsync.
            if (
                !await VerifyStepUpCredentialAsync(
                    userId,
                    request?.Password,
                    request?.Code
                )
            )
            {
                // The failed attempt is recorded as an auth event before the error is returned.
                await RecordAuthEventAsync(
                    "STEP_UP_FAILED",
                    false,
                    userId,
                    "create_link_intent",
                    httpContext
                );
                return AuthenticationErrorCodesExtension.Authentication(
                    ErrorCodes.Get()
                ).STEP_UP_VERIFICATION_FAILED.GetAPIResult();
            }

            Guid linkIntentToken = Guid.NewGuid();
            // The intent is valid for ten minutes, e.g. one created at 12:00 UTC expires at 12:10
            // UTC; LinkExternalIdentity compares this stored expiry with the current UTC time.
            DateTime expireOn = DateTime.UtcNow.AddMinutes(10);
            await InsertUserTokenRecord(
                userId,
                linkIntentToken,
                expireOn,
                TalteRexTokenTypesConstant.LinkIdentityToken,
                httpContext
            );

            // The token is returned as a string under LinkIntentToken, and the caller must pass it
            // back to LinkExternalIdentity.
            return AuthenticationSuccessCodeExtension.Authentication(
                SuccessCodes.Get()
            ).LINK_INTENT_CREATED.GetAPIResult(
                new Dictionary<string, object>
                {
                    { "LinkIntentToken", linkIntentToken.ToString() },
                }
            );
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, exception.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                exception.Message
            );
        }
    }

    /// <summary>
    /// Redeems a link-intent token and attaches the provider identity to the token's user,
    /// rejecting identities already owned by a different account.
    /// </summary>
    public async Task<APIResult> LinkExternalIdentity(
        LinkExternalIdentityModel request,
        ActionCallerContext actionCallerContext
    )
    {
        try
        {
            if (!await IsAllowedExternalAuthCallerAsync(actionCallerContext))
            {
                return AuthenticationErrorCodesExtension.Authentication(
                    ErrorCodes.Get()
                ).INVALID_SSO_PROVIDER.GetAPIResult();
            }

            // A missing or non-Guid token is rejected before any database query.
            if (!Guid.TryParse(request?.LinkIntentToken, out Guid tokenGuid))
            {
                return AuthenticationErrorCodesExtension.Authentication(
                    ErrorCodes.Get()
                ).LINK_INTENT_INVALID.GetAPIResult();
            }

            // The same parameters are reused for the delete below, so the row removed is the one
            // matched here by both token value and LinkIdentityToken type; a token of another type
            // with the same Guid would not match.
            List<DatabaseQuerySearchItem> tokenParams =
            [
                new()
                {
                    Name = "Token",
                    CaseSensitive = false,
                    Condition = AttributeCondition.Equals,
                    Value = tokenGuid,
                },
                new()
                {
                    Name = "TokenType",
                    CaseSensitive = false,
                    Condition = AttributeCondition.Equals,
                    Value = TalteRexTokenTypesConstant.LinkIdentityToken,
                },
            ];
            APIResult tokenResult = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                tokenParams
            );
            // The token must exist and its User field must parse as a Guid; that user is the one
            // who created the intent.
            if (
                !tokenResult.Success
                || tokenResult.Data is not List<Dictionary<string, object?>> tokenRows
                || tokenRows.Count == 0
                || !Guid.TryParse(
                    tokenRows[0].TryGetValue(
                        "User",
                        out object? userIdVal
                    )
                        ? userIdVal?.ToString()
                        : null,
                    out Guid linkUserId
                )
            )
            {
                return AuthenticationErrorCodesExtension.Authentication(
                    ErrorCodes.Get()
                ).LINK_INTENT_INVALID.GetAPIResult();
            }

            // An expiry that parses and lies in the past rejects the token, e.g. one stored for
            // 12:10 UTC is refused at 12:11 UTC; the expired row is left in place.
            if (
                tokenRows[0].TryGetValue(
                    "TokenExpireOn",
                    out object? expObj
                )
                && DateTime.TryParse(expObj?.ToString(), out DateTime expireOn)
                && expireOn < DateTime.UtcNow
            )
            {
                return AuthenticationErrorCodesExtension.Authentication(
                    ErrorCodes.Get()
                ).LINK_INTENT_INVALID.GetAPIResult();
            }

            // Provider and Subject are trimmed before building the key, matching the trimming in
            // LoginSSO so both produce the same key.
            string provider = request.Provider.Trim();
            string subject = request.Subject.Trim();
            string providerSubjectKey = provider + ":" + subject;

            APIResult identityClaim = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
                [
                    new()
                    {
                        Name = "ProviderSubjectKey",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equals,
                        Value = providerSubjectKey,
                    },
                ]
            );
            // An existing identity row decides the outcome: the same owner means the link already
            // exists, while a different or unreadable owner means a conflict.
            if (
                identityClaim.Success
                && identityClaim.Data is List<Dictionary<string, object?>> claimRows
                && claimRows.Count > 0
            )
            {
                // When the stored owner equals the token's user, nothing is inserted and the flow
                // goes on to delete the token.
                if (
                    Guid.TryParse(
                        claimRows[0].TryGetValue("User", out object? claimUserVal)
                            ? claimUserVal?.ToString()
                            : null,
                        out Guid existingUser
                    )
                    && existingUser == linkUserId
                )
                {
                    // already linked — idempotent; still consume token
                }
                else
                {
                    // Returning here leaves the link token in the collection until it is used
                    // again or expires.
                    return AuthenticationErrorCodesExtension.Authentication(
                        ErrorCodes.Get()
                    ).IDENTITY_ALREADY_LINKED_TO_ANOTHER_ACCOUNT.GetAPIResult();
                }
            }
            else
            {
                // The new row stores the user, provider, subject and the combined key that
                // LoginSSO searches on.
                APIResult? insertIdentityResult = await InsertRecordActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
                    new Dictionary<string, object>
                    {
                        { "User", linkUserId },
                        { "Provider", provider },
                        { "Subject", subject },
                        { "ProviderSubjectKey", providerSubjectKey },
                    },
                    linkUserId
                );
                // A null result becomes a GENERIC error naming the identities collection, a failed
                // result is returned as it is, and in both cases the token stays in place.
                if (insertIdentityResult is null || !insertIdentityResult.Success)
                {
                    return insertIdentityResult
                        ?? GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                            "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES"
                        );
                }
            }

            // Removes the redeemed token using the same conditions that found it.
            TalteRexComponentActionRequest deleteRequest = new()
            {
                Action = TalteRex.Abstractions.Providers.Database.DatabaseProviderActionsExtension.Database(TalteRex.Abstractions.Core.ProviderActionsExtension.Provider(TalteRex.Abstractions.Core.Actions.Get())).DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                    Parameters = tokenParams,
                },
            };
            await _componentContext.Actions.RunAction(deleteRequest);

            // The event records the provider name as its detail.
            await RecordAuthEventAsync(
                "IDENTITY_LINKED",
                true,
                linkUserId,
                provider,
                _contextAccessor.HttpContext
            );

            return AuthenticationSuccessCodeExtension.Authentication(
                SuccessCodes.Get()
            ).IDENTITY_LINKED.GetAPIResult();
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, exception.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                exception.Message
            );
        }
    }

    /// <summary>
    /// Builds the signed-in payload from a user row: strips the password, adds status, roles, root
    /// flag and instance id, and optionally issues tokens and sets cookies.
    /// </summary>
    public async Task<APIResult> GetUserInfo(
        Dictionary<string, object?> data,
        HttpContext? httpContext,
        bool isAppendAuthTokens = true,
        bool isAppendAuthCookies = true,
        string? existingRefreshToken = null
    )
    {
        System.Diagnostics.Stopwatch trace = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            System.Console.WriteLine($"[AuthTrace] Identity.GetUserInfo START appendTokens={isAppendAuthTokens} appendCookies={isAppendAuthCookies}");
        
            // Entitlement ids are joined with commas, e.g. ids A and B give "A,B"; with no
            // entitlements the JWT value is an empty string.
            string entitlementIds = "";
            List<OBROVIKEntitlementItem> entitlements =
                await _obrovikEntitlements.GetInstanceEntitlements();
            System.Console.WriteLine($"[AuthTrace] Identity.GetUserInfo GetInstanceEntitlements count={entitlements.Count} +{trace.ElapsedMilliseconds}ms");
                
            if (entitlements.Count > 0)
            {
                entitlementIds = string.Join(
                    ",",
                    entitlements.Select(e => e.Id)
                );
            }

            // The payload is a copy, so removing Password and adding fields leaves the caller's
            // dictionary as it was.
            Dictionary<string, object?> result =
                data.ToDictionary(entry => entry.Key, entry => entry.Value)
                ?? [];
            result.Remove("Password");
            // Add throws if the row already holds Status or any other key added below, and that
            // exception becomes a GENERIC result.
            result.Add("Status", "SIGNED_IN");
            // Role lookup needs an Id in the row; GetUserRoleBasedJWTData throws when it is absent
            // or null.
            Dictionary<string, object?> jwtData = await GetUserRoleBasedJWTData(result);
            System.Console.WriteLine($"[AuthTrace] Identity.GetUserInfo GetUserRoleBasedJWTData +{trace.ElapsedMilliseconds}ms");
            // IsRootUser is only consulted when the Id parses as a Guid; otherwise IsRoot is
            // false.
            bool isRoot =
                Guid.TryParse(result?["Id"]?.ToString(), out Guid userId)
                && await IsRootUser(userId);
            System.Console.WriteLine($"[AuthTrace] Identity.GetUserInfo IsRootUser={isRoot} +{trace.ElapsedMilliseconds}ms");
            jwtData.Add("IsRoot", isRoot);
            jwtData.Add("Entitlements", entitlementIds);
            result.Add("IsRoot", isRoot);
            // Roles in the response are the same object stored in the JWT data under the roles
            // collection name.
            result.Add("Roles", jwtData["OBROVIK_PROVIDER_AUTHENTICATION_ROLES"]);
            string? workspaceId = _componentContext.Environment.InstanceId;
            if (!string.IsNullOrWhiteSpace(workspaceId))
            {
                result.Add("InstanceId", workspaceId);
            }

            // Generate JWT
            string refreshToken = "";
            // The access token lives 30 minutes, and this single time feeds AccessTokenExpireOn,
            // the sign-in expiry and the expire-time cookie.
            DateTime accessTokenExpireOn = DateTime.UtcNow.AddMinutes(30);
            // sessionSid stays empty when tokens are not issued, and that empty value is what the
            // cookie claims receive.
            Guid sessionSid = Guid.Empty;
            if (isAppendAuthTokens)
            {
                // One new Guid serves as the access token's session id and as the refresh token's
                // jti and stored Token value, tying the pair together.
                sessionSid = Guid.NewGuid();
                // Called with the incoming refresh token before the new pair is issued.
                await RemoveUserTokenRecord(httpContext, existingRefreshToken);
                System.Console.WriteLine($"[AuthTrace] Identity.GetUserInfo RemoveUserTokenRecord +{trace.ElapsedMilliseconds}ms");
                string accessToken = Helpers.JWT.GenerateAccessJWT(jwtData, sessionSid, _componentContext);
                result.Add("AccessToken", accessToken);
                // Expiry is sent as DateTime ticks (100-nanosecond units), not as a formatted
                // date.
                result.Add("AccessTokenExpireOn", accessTokenExpireOn.Ticks.ToString());

                Guid refreshJti = sessionSid;
                DateTime refreshExpireUtc = DateTime.UtcNow.AddDays(7);

                // Guid.Parse throws if Id is not a Guid, and the exception becomes a GENERIC
                // result.
                Guid refreshUserId = Guid.Parse(result["Id"]!.ToString()!);
                Dictionary<string, object> refreshTokenData = new()
                {
                    { "User", result["Id"]! },
                    {
                        "TokenType",
                        TalteRexTokenTypesConstant.RefreshToken
                    },
                    { "Token", refreshJti },
                    { "TokenExpireOn", refreshExpireUtc },
                    { "IpAddress", GetClientIp(httpContext) ?? "" },
                    { "UserAgent", ComputeDeviceFingerprint(httpContext) },
                };
                APIResult? insertRefreshResult = await InsertRecordActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                    refreshTokenData,
                    refreshUserId
                );
                // If the insert fails, it is tried once more without UserAgent and IpAddress;
                // whatever the retry returns, the refresh JWT is still issued.
                if (insertRefreshResult is null || !insertRefreshResult.Success)
                {
                    refreshTokenData.Remove("UserAgent");
                    refreshTokenData.Remove("IpAddress");
                    await InsertRecordActionResult(
                        "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                        refreshTokenData,
                        refreshUserId
                    );
                }
                System.Console.WriteLine($"[AuthTrace] Identity.GetUserInfo Insert UserTokens +{trace.ElapsedMilliseconds}ms");
                // The refresh JWT expires at the same instant as the stored record, seven days
                // out.
                refreshToken = Helpers.JWT.GenerateRefreshJWT(
                    jwtData,
                    refreshJti,
                    refreshExpireUtc,
                    _componentContext
                );
                result.Add("RefreshToken", refreshToken);
            }

            // Cookies are skipped without an HttpContext even when they were requested.
            if (isAppendAuthCookies && httpContext is not null)
            {
                // Set Auth Cookies
                await httpContext.SignInAsync(
                    TalteRexCookie.AccessToken.ToString(),
                    new ClaimsPrincipal(
                        new ClaimsIdentity(
                            Helpers.JWT.GenerateAccessJWTClaims(jwtData, sessionSid),
                            TalteRexCookie.AccessToken.ToString()
                        )
                    ),
                    new AuthenticationProperties
                    {
                        AllowRefresh = true,
                        ExpiresUtc = accessTokenExpireOn,
                        IsPersistent = true,
                    }
                );

                // Both extra cookies share the configured domain, are HttpOnly and Secure, and use
                // SameSite None so browsers send them on cross-site requests.
                string authCookieDomain = await GetAuthCookieDomainAsync();
                httpContext.Response.Cookies.Append(
                    TalteRexCookie.AccessTokenExpireTime.ToString(),
                    accessTokenExpireOn.Ticks.ToString(),
                    new CookieOptions
                    {
                        Domain = authCookieDomain,
                        Secure = true,
                        SameSite = SameSiteMode.None,
                        Path = "/",
                        HttpOnly = true,
                        Expires = accessTokenExpireOn,
                    }
                );

                // The refresh cookie holds the refresh JWT and expires seven days from now.
                httpContext.Response.Cookies.Append(
                    TalteRexCookie.RefreshToken.ToString(),
                    refreshToken,
                    new CookieOptions
                    {
                        Domain = authCookieDomain,
                        Secure = true,
                        SameSite = SameSiteMode.None,
                        Path = "/",
                        HttpOnly = true,
                        Expires = DateTime.UtcNow.AddDays(7),
                    }
                );
            }

            // The new-device check runs for any row with a Guid Id, whether or not tokens or
            // cookies were issued.
            if (
                result.TryGetValue("Id", out object? signedInUserIdVal)
                && Guid.TryParse(signedInUserIdVal?.ToString(), out Guid signedInUserId)
            )
            {
                // A new device triggers both an auth event carrying the email as detail and a
                // notification email.
                bool isNewDevice = await CheckAndRecordDeviceAsync(signedInUserId, httpContext);
                if (isNewDevice)
                {
                    string signInEmail = result.TryGetValue("Email", out object? e) ? e?.ToString() ?? "" : "";
                    await RecordAuthEventAsync("NEW_DEVICE_SIGN_IN", true, signedInUserId, signInEmail, httpContext);
                    await SendNewDeviceEmailAsync(result, httpContext);
                }
            }

            System.Console.WriteLine($"[AuthTrace] Identity.GetUserInfo TOTAL +{trace.ElapsedMilliseconds}ms");
            // The returned data is the full payload, including tokens when they were issued.
            return AuthenticationSuccessCodeExtension.Authentication(
                SuccessCodes.Get()
            ).USER_LOGGED_IN.GetAPIResult(result);
        }
        catch (TalteRexException workflowException)
        {
            System.Console.WriteLine($"[AuthTrace] Identity.Login TalteRexException +{trace.ElapsedMilliseconds}ms");
            return workflowException.GetAPIResult();
        }
        catch (Exception exception)
        {
            System.Console.WriteLine($"[AuthTrace] Identity.Login EXCEPTION {exception.GetType().Name}: {exception.Message} +{trace.ElapsedMilliseconds}ms");
            _logger.LogError(exception, exception.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(
                exception.Message
            );
        }
    }

    /// <summary>
    /// Packs the user row and the user's roles into the shape the JWT helpers consume, keyed by
    /// collection names.
    /// </summary>
    private async Task<Dictionary<string, object?>> GetUserRoleBasedJWTData(
        Dictionary<string, object?> result
    )
    {
        // The indexer throws KeyNotFoundException if Id is absent; a null Id throws
        // ArgumentNullException.
        string? id =
            result["Id"]?.ToString()
            ?? throw new ArgumentNullException("Id is required");
        Guid userId = Guid.Parse(id);

        APIResult userRoles = await GetUserRoles(userId);

        // A failed or empty role lookup yields an empty list, so the roles entry is never null.
        return new()
        {
            {
                "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                result
            },
            {
                "OBROVIK_PROVIDER_AUTHENTICATION_ROLES",
                userRoles.Success && userRoles.Data is not null
                    ? userRoles.Data
                    : new List<Dictionary<string, object?>>()
            },
        };
    }

    /// <summary>
    /// Reads a key as a Guid, accepting Guid values, Guid strings, or any value whose ToString
    /// parses; a null record, missing key or null value gives null.
    /// </summary>
    private static Guid? TryGetGuid(Dictionary<string, object?> record, string key)
    {
        if (
            record is null
            || !record.TryGetValue(key, out object? rawValue)
            || rawValue is null
        )
        {
            return null;
        }

        // Guid values return directly; e.g. "not-a-guid" fails both the string case and the final
        // parse and yields null.
        switch (rawValue)
        {
            case Guid guid:
                return guid;
            case string s when Guid.TryParse(s, out Guid fromString):
                return fromString;
        }

        return Guid.TryParse(rawValue.ToString(), out Guid parsed) ? parsed : null;
    }
}

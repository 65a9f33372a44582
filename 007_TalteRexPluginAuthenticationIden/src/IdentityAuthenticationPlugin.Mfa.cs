/*
 * Exposes workspace actions for app-based two-step login and for linked sign-in providers, each
 * taking its request as a loosely typed object and returning an APIResult. Setup confirmation,
 * status and disabling work on the caller's row in the user MFA collection, found by the user id
 * resolved from the current session. Login verification instead starts from a challenge token,
 * matches it to a stored token row, throttles by user and client IP, accepts a TOTP code or a
 * recovery code, then deletes the challenge row and builds the normal login result. Listing
 * identities may first add a local identity row for password users.
 */
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Models;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    #region Mfa

    /// <summary>
    /// Turns on MFA for the signed-in user once they prove that their authenticator app holds the
    /// secret already stored in their MFA row; the row must exist and still be disabled.
    /// </summary>
    public async Task<APIResult> ConfirmMfaSetup(object obj)
    {
        try
        {
            MfaConfirmSetupModel requestData = ActionHelper.DeserializeSingleValue<MfaConfirmSetupModel>(obj);

            HttpContext httpContext = _contextAccessor.HttpContext!;
            // An empty Guid means no user could be resolved from the session, so every action here
            // returns SESSION_EXPIRED before touching the database.
            Guid userId = ResolveCurrentUserId(httpContext);

            if (userId == Guid.Empty)
                return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();

            APIResult mfaResult = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                [new() { Name = UserRoleName, Value = userId }]);

            // A failed query and a result with no rows are treated alike: both mean there is no
            // MFA record to confirm.
            List<Dictionary<string, object?>>? mfaRows = mfaResult.Success ? mfaResult.Data as List<Dictionary<string, object?>> : null;

            if (mfaRows == null || mfaRows.Count == 0)
                return ErrorCodes.Get().IdentityAuthentication().MFA_SETUP_NOT_PENDING.GetAPIResult();

            Dictionary<string, object?> mfaRow = mfaRows[0];

            // A missing "Enabled" key parses the literal "false"; a null value gives a null
            // string, which bool.TryParse rejects, so it also counts as disabled. A stored "True"
            // or "true" parses as enabled.
            bool enabledVal = bool.TryParse(mfaRow.TryGetValue("Enabled", out object? enabledObj) ? enabledObj?.ToString() : "false", out bool parsedEnabled) && parsedEnabled;
            if (enabledVal)
                return ErrorCodes.Get().IdentityAuthentication().MFA_ALREADY_ENABLED.GetAPIResult();

            string encryptedSecret = mfaRow.TryGetValue("EncryptedSecret", out object? secretObj) ? secretObj?.ToString() ?? "" : "";

            // An empty stored secret or a failed decryption both give an empty result, reported as
            // MFA_SECRET_ENCRYPTION_FAILED rather than as a bad code.
            string? encodedSecret = await DecryptMfaSecretAsync(encryptedSecret);
            if (string.IsNullOrEmpty(encodedSecret))
                return ErrorCodes.Get().IdentityAuthentication().MFA_SECRET_ENCRYPTION_FAILED.GetAPIResult();

            byte[] secret = Totp.Base32Decode(encodedSecret);
            // A null request body becomes an empty code, which then fails validation instead of
            // throwing.
            string submittedCode = requestData?.Code ?? "";
            if (!Totp.ValidateCode(secret, submittedCode))
                return ErrorCodes.Get().IdentityAuthentication().MFA_CODE_INVALID.GetAPIResult();

            // Only after the code checks out is the row flipped to enabled, with a UTC
            // confirmation time; earlier failures leave the row unchanged, so the user can retry.
            await UpdateRecordsByConditionsAsync(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                [new() { Name = UserRoleName, Value = userId }],
                new Dictionary<string, object?>
                {
                    { "Enabled", true },
                    { "ConfirmedOn", DateTime.UtcNow }
                });

            await RecordAuthEventAsync("MFA_ENABLED", success: true, userId: userId, httpContext: httpContext);

            return SuccessCodes.Get().IdentityAuthentication().MFA_ENABLED.GetAPIResult();
        }
        catch (TalteRexException hex)
        {
            // Workspace exceptions already carry their own error code and are returned as they
            // are; any other exception is logged and mapped to the generic error.
            return hex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Removes MFA for the signed-in user, including all recovery codes, but only after a step-up
    /// check with a password or a current code.
    /// </summary>
    public async Task<APIResult> DisableMfa(object obj)
    {
        try
        {
            MfaDisableModel requestData = ActionHelper.DeserializeSingleValue<MfaDisableModel>(obj);

            HttpContext httpContext = _contextAccessor.HttpContext!;
            Guid userId = ResolveCurrentUserId(httpContext);

            if (userId == Guid.Empty)
                return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();

            // Disabling MFA is step-up gated: a stolen session must not be
            // able to strip MFA off an account without re-proof, password or
            // a current TOTP code.
            if (!await VerifyStepUpCredentialAsync(userId, requestData?.Password, requestData?.Code))
            {
                await RecordAuthEventAsync("STEP_UP_FAILED", success: false, userId: userId, additionalInfo: "disable_mfa", httpContext: httpContext);
                return ErrorCodes.Get().Authentication().STEP_UP_VERIFICATION_FAILED.GetAPIResult();
            }

            // This lookup runs after the step-up check, so a caller who fails that check gets
            // STEP_UP_VERIFICATION_FAILED whether or not MFA is set up.
            APIResult exists = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                [new() { Name = UserRoleName, Value = userId }]);

            var existingRows = exists.Success ? exists.Data as List<Dictionary<string, object?>> : null;
            if (existingRows == null || existingRows.Count == 0)
                return ErrorCodes.Get().IdentityAuthentication().MFA_NOT_ENABLED.GetAPIResult();

            // Both collections are cleared for the user, so re-enabling later starts from a fresh
            // setup with no old recovery codes left.
            await DeleteAllRowsForUserAsync("OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA", userId);
            await DeleteAllRowsForUserAsync("OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA_RECOVERY_CODES", userId);

            await RecordAuthEventAsync("MFA_DISABLED", success: true, userId: userId, httpContext: httpContext);

            return SuccessCodes.Get().IdentityAuthentication().MFA_DISABLED.GetAPIResult();
        }
        catch (TalteRexException hex)
        {
            return hex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> GetMfaStatus()
    {
        try
        {
            Guid userId = ResolveCurrentUserId(_contextAccessor.HttpContext);

            if (userId == Guid.Empty)
                return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();

            APIResult result = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                [new() { Name = UserRoleName, Value = userId }]);

            // Reports false for a failed query, no rows, a missing or null "Enabled" value, or any
            // value that does not parse as true.
            bool enabled = result.Success
                && result.Data is List<Dictionary<string, object?>> rows && rows.Count > 0
                && bool.TryParse(rows[0].TryGetValue("Enabled", out object? v) ? v?.ToString() : "false", out bool b)
                && b;

            return SuccessCodes.Get().IdentityAuthentication().MFA_STATUS_LOADED.GetAPIResult(new Dictionary<string, object?>
            {
                { "Enabled", enabled }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Completes the second login step: the client sends back the challenge token it received after
    /// the first step, plus a TOTP or recovery code.
    /// </summary>
    public async Task<APIResult> VerifyMfaLogin(object obj)
    {
        try
        {
            MfaVerifyLoginModel requestData = ActionHelper.DeserializeSingleValue<MfaVerifyLoginModel>(obj);

            string challengeToken = requestData?.ChallengeToken ?? "";

            HttpContext httpContext = _contextAccessor.HttpContext!;

            if (string.IsNullOrWhiteSpace(challengeToken))
                return ErrorCodes.Get().IdentityAuthentication().MFA_CHALLENGE_INVALID.GetAPIResult();

            // The token must be a valid JWT of the MFA challenge type, so other token types such
            // as access tokens are refused here.
            if (!JWT.IsJWTValid(challengeToken, _componentContext)
                || JWT.GetTokenType(challengeToken) != JWTTokenTypes.mfa_challenge_token.ToString())
                return ErrorCodes.Get().IdentityAuthentication().MFA_CHALLENGE_INVALID.GetAPIResult();

            Guid userId = JWT.GetUserId(challengeToken);
            Guid sid = JWT.GetSid(challengeToken);

            if (userId == Guid.Empty || sid == Guid.Empty)
                return ErrorCodes.Get().IdentityAuthentication().MFA_CHALLENGE_INVALID.GetAPIResult();

            // The challenge is live only while a token row matches the user, the sid claim and the
            // challenge token type; the same list is reused later to delete that row.
            var challengeParams = new List<DatabaseQuerySearchItem>
            {
                new() { Name = UserRoleName, Value = userId },
                new() { Name = "Token", Value = sid },
                new() { Name = "TokenType", Value = TalteRexTokenTypesConstant.MfaChallengeToken }
            };

            APIResult dbResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS", challengeParams);

            var challengeRows = dbResult.Success ? dbResult.Data as List<Dictionary<string, object?>> : null;
            if (challengeRows == null || challengeRows.Count == 0)
                return ErrorCodes.Get().IdentityAuthentication().MFA_CHALLENGE_INVALID.GetAPIResult();

            string clientIp = GetClientIp(httpContext);
            // Attempts are counted under a key built from the user id, such as "mfa:" followed by
            // the Guid, together with the client IP.
            string mfaThrottleKey = $"mfa:{userId}";
            // The throttle is checked before the secret is read, so a blocked caller never reaches
            // code validation; a non-zero delay slows each further attempt.
            var decision = PasswordThrottle.Evaluate(mfaThrottleKey, clientIp);
            if (decision.Blocked)
                return ErrorCodes.Get().IdentityAuthentication().MFA_TOO_MANY_ATTEMPTS.GetAPIResult();
            if (decision.Delay > TimeSpan.Zero)
                await Task.Delay(decision.Delay);

            APIResult mfaResult = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                [new() { Name = UserRoleName, Value = userId }]);

            bool enabledVal = false;
            List<Dictionary<string, object?>>? mfaRows = mfaResult.Success ? mfaResult.Data as List<Dictionary<string, object?>> : null;
            // Both must hold: the value must parse and be true. A user whose MFA is disabled
            // cannot complete a challenge, which gives the same error as a bad token.
            var enabledOk = mfaRows != null && mfaRows.Count > 0 && bool.TryParse(mfaRows[0].TryGetValue("Enabled", out object? enabledObj) ? enabledObj?.ToString() : "false", out enabledVal);
            if (!(enabledOk && enabledVal))
                return ErrorCodes.Get().IdentityAuthentication().MFA_CHALLENGE_INVALID.GetAPIResult();

            // The null-forgiving operator holds because the enabled check above already required
            // at least one row.
            string encryptedSecret = mfaRows![0].TryGetValue("EncryptedSecret", out object? secretObj) ? secretObj?.ToString() ?? "" : "";

            string? encodedSecret = await DecryptMfaSecretAsync(encryptedSecret);

            string code = requestData?.Code?.Trim() ?? "";
            bool codeValid = false;
            // If the secret cannot be decrypted, TOTP is skipped and only a recovery code can
            // succeed.
            if (!string.IsNullOrEmpty(encodedSecret))
                codeValid = Totp.ValidateCode(Totp.Base32Decode(encodedSecret), code);

            if (!codeValid)
            {
                // Fallback: accept a single-use recovery code in place of a TOTP code.
                codeValid = await TryConsumeRecoveryCodeAsync(userId, code);
            }

            if (!codeValid)
            {
                // A failure is recorded only when both the TOTP code and the recovery code are
                // rejected, so a valid recovery code never counts against the limit.
                PasswordThrottle.RecordFailure(mfaThrottleKey, clientIp);
                await RecordAuthEventAsync("MFA_CODE_REJECTED", success: false, userId: userId, httpContext: httpContext);
                return ErrorCodes.Get().IdentityAuthentication().MFA_CODE_INVALID.GetAPIResult();
            }

            PasswordThrottle.RecordSuccess(mfaThrottleKey, clientIp);

            // Deleting the challenge row after success makes the token single-use: a replay fails
            // the token-row lookup even while the JWT itself is still valid.
            TalteRexComponentActionRequest deleteChallenge = new()
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                    Parameters = challengeParams
                }
            };

            await _componentContext.Actions.RunAction(deleteChallenge);

            var userParams = new List<DatabaseQuerySearchItem>
            {
                new() { Name = "Id", Value = userId }
            };

            APIResult userResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", userParams);

            // A failed query and an empty result both map to USER_NOT_FOUND, even though the
            // challenge has already been consumed.
            if (!userResult.Success)
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();

            var userRows = userResult.Data as List<Dictionary<string, object?>>;

            if (userRows == null || userRows.Count == 0)
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();

            // The success event is recorded before the login result is built from the first user
            // row.
            await RecordAuthEventAsync("LOGIN_SUCCESS", true, userId, null, httpContext, "mfa_verified");
            APIResult mfaLoginResult = await GetUserInfo(userRows[0], httpContext);

            // A successful login cancels a pending deletion of the account.
            if (mfaLoginResult.Success)
            {
                bool restored = await TryCancelPendingAccountDeletionOnLogin(userId);
                // The flag from the deletion check is passed along so the result can mark the
                // account as restored.
                return AnnotateAccountRestored(mfaLoginResult, restored);
            }

            return mfaLoginResult;
        }
        catch (TalteRexException hex)
        {
            return hex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    #endregion

    #region Connected identities

    /// <summary>
    /// Lists the provider names and creation times of identities linked to the signed-in user.
    /// </summary>
    public async Task<APIResult> GetConnectedIdentities()
    {
        try
        {
            Guid userId = ResolveCurrentUserId(_contextAccessor.HttpContext);

            if (userId == Guid.Empty)
                return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();

            APIResult result = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
                [new() { Name = UserRoleName, Value = userId }]);

            var rows = result.Success && result.Data is List<Dictionary<string, object?>> r
                ? r
                : new List<Dictionary<string, object?>>();

            // The provider name is compared with LocalIdentityProvider ignoring case, so "Local"
            // and "local" count as the same row.
            if (!rows.Any(row => string.Equals(row.TryGetValue("Provider", out object? p) ? p?.ToString() : null, LocalIdentityProvider, StringComparison.OrdinalIgnoreCase)))
            {
                var userParams = new List<DatabaseQuerySearchItem>
                {
                    new() { Name = "Id", Value = userId }
                };

                APIResult userResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", userParams);

                // A local identity is added only for users with a non-blank stored password, since
                // only they can sign in locally.
                if (userResult.Success && userResult.Data is List<Dictionary<string, object?>> userRows
                    && userRows.Count > 0
                    && !string.IsNullOrWhiteSpace(userRows[0].TryGetValue("Password", out object? pw) ? pw?.ToString() : null))
                {
                    await EnsureLocalIdentityAsync(userId);

                    result = await GetRecordsActionResult(
                        "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
                        [new() { Name = UserRoleName, Value = userId }]);

                    // If the re-read fails, the list read before stays in use, so the call still
                    // succeeds without the local row.
                    rows = result.Success && result.Data is List<Dictionary<string, object?>> r2
                        ? r2
                        : rows;
                }
            }

            // Only Provider and CreatedOn are returned, and every other column of each row is
            // dropped; a missing creation time shows as DateTime.MinValue and a missing provider
            // as an empty string.
            var safeRows = rows.Select(row => new Dictionary<string, object?>
            {
                { "Provider", row.TryGetValue("Provider", out object? p) ? p?.ToString() ?? "" : "" },
                { "CreatedOn", row.TryGetValue("CreatedOn", out object? c) ? c : DateTime.MinValue }
            }).ToList();

            return SuccessCodes.Get().IdentityAuthentication().IDENTITIES_FETCHED.GetAPIResult(safeRows);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    #endregion
}

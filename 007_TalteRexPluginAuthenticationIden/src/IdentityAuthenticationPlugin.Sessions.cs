/*
 * Handles account-security actions for the signed-in user. It removes one linked sign-in identity,
 * lists and ends refresh-token sessions, checks whether a session still exists, and encrypts or
 * decrypts two-factor secrets. Every public action first resolves the user with
 * ResolveCurrentUserId on the current HttpContext and returns SESSION_EXPIRED when that gives an
 * empty Guid. A session is one of the user's refresh-token rows in
 * OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS. The current session is found by matching the sid claim
 * of the refresh-token cookie against each row's Token column. Writes are sent through the
 * component action runner as delete or update requests filtered by conditions.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Encryption;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Linq;


namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
	/// <summary>
	/// Checks run in a fixed order before anything is deleted: signed-in user, provider name,
	/// step-up credential, identity exists, root local password, last remaining identity. A
	/// TalteRexException becomes its own result, and any other exception is logged and
	/// returned as GENERIC.
	/// </summary>
	public async Task<APIResult> DisconnectIdentity(object obj)
	{
		try
		{
			DisconnectIdentityModel? model = ActionHelper.DeserializeSingleValue<DisconnectIdentityModel>(obj);

			// A null model or provider gives an empty string, so the next check returns
			// IDENTITY_NOT_FOUND.
			string provider = model?.Provider?.Trim() ?? "";
			HttpContext? httpContext = _contextAccessor.HttpContext;
			Guid userId = ResolveCurrentUserId(httpContext);

			if (userId == Guid.Empty)
				return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();

			if (string.IsNullOrWhiteSpace(provider))
				return ErrorCodes.Get().IdentityAuthentication().IDENTITY_NOT_FOUND.GetAPIResult();

			// Step-up runs before the identity lookup, so a wrong password or code is recorded as
			// STEP_UP_FAILED even when the provider is not linked.
			if (!await VerifyStepUpCredentialAsync(userId, model?.Password, model?.Code))
			{
				await RecordAuthEventAsync("STEP_UP_FAILED", false, userId, "disconnect_identity", httpContext);
				return ErrorCodes.Get().Authentication().STEP_UP_VERIFICATION_FAILED.GetAPIResult();
			}

			// Loads every identity of the user. The same rows are used to find the target and to
			// count how many identities remain.
			APIResult identitiesResult = await GetRecordsActionResult(
				"OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
				new()
				{
					new DatabaseQuerySearchItem
					{
						Name = UserRoleName,
						CaseSensitive = false,
						Condition = AttributeCondition.Equal,
						Value = userId,
					},
				});

			// A failed query or an unexpected data shape gives an empty list, which ends in
			// IDENTITY_NOT_FOUND rather than an exception.
			List<Dictionary<string, object>> rows = identitiesResult.Success
				? identitiesResult.Data as List<Dictionary<string, object>> ?? []
				: [];

			// Provider names match case-insensitively, so "Google" finds a row stored as "google".
			// If several rows share a provider, the first one wins.
			Dictionary<string, object>? target = rows.FirstOrDefault(r =>
			{
				object? providerValue;
				string? rowProvider = r.TryGetValue("Provider", out providerValue) ? providerValue?.ToString() : null;
				return string.Equals(rowProvider, provider, StringComparison.OrdinalIgnoreCase);
			});

			bool identityMissing = target == null;
			if (identityMissing)
				return ErrorCodes.Get().IdentityAuthentication().IDENTITY_NOT_FOUND.GetAPIResult();

			// IsRootUser is awaited only for the local provider. The root user's local password
			// can never be unlinked, but other users may unlink theirs.
			bool isRootPassword = string.Equals(provider, LocalIdentityProvider, StringComparison.OrdinalIgnoreCase);
			if (isRootPassword)
				isRootPassword = await IsRootUser(userId);
			if (isRootPassword)
				return ErrorCodes.Get().IdentityAuthentication().CANNOT_DISCONNECT_ROOT_PASSWORD.GetAPIResult();

			// The count includes the target. With one identity (count 1) the request is refused;
			// with two, one may be removed.
			bool isLastIdentity = rows.Count <= 1;
			if (isLastIdentity)
				return ErrorCodes.Get().IdentityAuthentication().CANNOT_DISCONNECT_LAST_IDENTITY.GetAPIResult();

			object? idValue;
			// The row's Id must parse as a Guid; otherwise the identity is treated as not found.
			string? owner = target!.TryGetValue("Id", out idValue) ? idValue?.ToString() : null;
			bool parsed = Guid.TryParse(owner, out Guid identityId);
			if (!parsed)
				return ErrorCodes.Get().IdentityAuthentication().IDENTITY_NOT_FOUND.GetAPIResult();

			TalteRexComponentActionRequest deleteRequest = new()
			{
				Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
				Data = new DeleteRecordsByConditionsModel
				{
					Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
					Parameters = new()
					{
						new DatabaseQuerySearchItem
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

			// Removing the local identity also blanks the user's stored Password, so the password
			// can no longer be used once its identity row is gone.
			if (string.Equals(provider, LocalIdentityProvider, StringComparison.OrdinalIgnoreCase))
			{
				TalteRexComponentActionRequest clearPasswordRequest = new()
				{
					Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
					Data = new UpdateRecordsByConditionsModel
					{
						Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
						Parameters = new()
						{
							new DatabaseQuerySearchItem
							{
								Name = "Id",
								CaseSensitive = false,
								Condition = AttributeCondition.Equal,
								Value = userId,
							},
						},
						Data = new()
						{
							{ "Password", "" },
						},
					},
				};
				await _componentContext.Actions.RunAction(clearPasswordRequest);
			}

			// The provider name is written as the event detail.
			await RecordAuthEventAsync("IDENTITY_DISCONNECTED", true, userId, provider, httpContext);

			return SuccessCodes.Get().IdentityAuthentication().IDENTITY_DISCONNECTED.GetAPIResult();
		}
		catch (TalteRexException ex)
		{
			return ex.GetAPIResult();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, ex.Message);
			return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
		}
	}

	/// <summary>
	/// Returns the session id of the caller's refresh token, or Guid.Empty when the cookie is
	/// missing, fails JWT.IsJWTValid, is expired, has no parsable sid, or throws. Callers read
	/// Guid.Empty as "current session unknown".
	/// </summary>
	private Guid GetCurrentRefreshSid(HttpContext? httpContext)
	{
		try
		{
			string? refreshToken = httpContext?.Request?.Cookies?.TryGetValue(TalteRexCookie.RefreshToken.ToString(), out string? rt) == true ? rt : null;
			if (string.IsNullOrWhiteSpace(refreshToken) || !JWT.IsJWTValid(refreshToken, _componentContext) || JWT.IsJWTExpired(refreshToken))
				return Guid.Empty;

			JwtSecurityTokenHandler handler = new();
			JwtSecurityToken token = handler.ReadJwtToken(refreshToken);
			// Matches by Contains, so both a short "sid" and a longer claim type containing "sid"
			// are accepted; the first such claim is used.
			Claim? claim = token.Claims.FirstOrDefault(c => c.Type.Contains("sid"));
			return Guid.TryParse(claim?.Value, out Guid sid) ? sid : Guid.Empty;
		}
		catch
		{
			return Guid.Empty;
		}
	}

	public async Task<APIResult> GetActiveSessions()
	{
		try
		{
			HttpContext? httpContext = _contextAccessor.HttpContext;
			Guid userId = ResolveCurrentUserId(httpContext);
			if (userId == Guid.Empty)
				return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();

			// A Guid.Empty here leaves every session with IsCurrent false.
			Guid currentSid = GetCurrentRefreshSid(httpContext);

			APIResult tokensResult = await GetRecordsActionResult(
				"OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
				new()
				{
					new DatabaseQuerySearchItem
					{
						Name = UserRoleName,
						CaseSensitive = false,
						Condition = AttributeCondition.Equal,
						Value = userId,
					},
					new DatabaseQuerySearchItem
					{
						Name = "TokenType",
						CaseSensitive = false,
						Condition = AttributeCondition.Equal,
						Value = TalteRexTokenTypesConstant.RefreshToken,
					},
				});

			List<Dictionary<string, object>> rows = tokensResult.Success
				? tokensResult.Data as List<Dictionary<string, object>> ?? []
				: [];

			// Each token row becomes a flat dictionary. LastSeenOn comes from the row's CreatedOn,
			// missing dates become DateTime.MinValue, and missing strings become empty.
			List<Dictionary<string, object>> sessions = rows
				.Select(r =>
				{
					bool isCurrent = false;
					if (currentSid != Guid.Empty)
					{
						object? tokVal;
						// The stored Token column holds the sid that is compared with the cookie's
						// sid claim.
						bool tokParsed = Guid.TryParse(r.TryGetValue("Token", out tokVal) ? tokVal?.ToString() : null, out Guid storedSid);
						isCurrent = tokParsed && storedSid == currentSid;
					}
					return new Dictionary<string, object>
					{
						{ "Id", r.TryGetValue("Id", out object? v0) ? v0?.ToString() ?? "" : "" },
						{ "LastSeenOn", r.TryGetValue("CreatedOn", out object? v1) ? v1! : DateTime.MinValue },
						{ "ExpiresOn", r.TryGetValue("TokenExpireOn", out object? v2) ? v2! : DateTime.MinValue },
						{ "IsCurrent", isCurrent },
						{ "IpAddress", r.TryGetValue("IpAddress", out object? v3) ? v3?.ToString() ?? "" : "" },
						{ "UserAgent", r.TryGetValue("UserAgent", out object? v4) ? v4?.ToString() ?? "" : "" },
					};
				})
				.OrderByDescending(s => (bool)s["IsCurrent"]!)
				.ThenByDescending(s => s["LastSeenOn"] is DateTime dt ? dt : DateTime.MinValue)
				.ToList();

			return SuccessCodes.Get().IdentityAuthentication().SESSIONS_FETCHED.GetAPIResult(sessions);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, ex.Message);
			return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
		}
	}

	public async Task<APIResult> RevokeSession(object obj)
	{
		try
		{
			RevokeSessionModel? model = ActionHelper.DeserializeSingleValue<RevokeSessionModel>(obj);
			HttpContext? httpContext = _contextAccessor.HttpContext;
			Guid userId = ResolveCurrentUserId(httpContext);
			if (userId == Guid.Empty)
				return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();

			// A missing, unparsable or empty session id returns SESSION_NOT_FOUND without touching
			// the database.
			bool parsed = Guid.TryParse(model?.SessionId, out Guid sessionId);
			if (!parsed || sessionId == Guid.Empty)
				return ErrorCodes.Get().IdentityAuthentication().SESSION_NOT_FOUND.GetAPIResult();

			// The delete also requires the owner and the refresh-token type. An Id belonging to
			// another user, or to a row of another token type, matches nothing.
			TalteRexComponentActionRequest deleteRequest = new()
			{
				Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
				Data = new DeleteRecordsByConditionsModel
				{
					Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
					Parameters = new()
					{
						new DatabaseQuerySearchItem
						{
							Name = "Id",
							CaseSensitive = false,
							Condition = AttributeCondition.Equal,
							Value = sessionId,
						},
						new DatabaseQuerySearchItem
						{
							Name = UserRoleName,
							CaseSensitive = false,
							Condition = AttributeCondition.Equal,
							Value = userId,
						},
						new DatabaseQuerySearchItem
						{
							Name = "TokenType",
							CaseSensitive = false,
							Condition = AttributeCondition.Equal,
							Value = TalteRexTokenTypesConstant.RefreshToken,
						},
					},
				},
			};
			// The delete result is not inspected, so an Id that matches no row still returns
			// SESSION_REVOKED.
			await _componentContext.Actions.RunAction(deleteRequest);

			await RecordAuthEventAsync("SESSION_REVOKED", true, userId, null, httpContext);

			return SuccessCodes.Get().IdentityAuthentication().SESSION_REVOKED.GetAPIResult();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, ex.Message);
			return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
		}
	}

	/// <summary>
	/// Deletes the user's refresh-token rows one at a time and keeps only the row whose Token
	/// equals the caller's sid.
	/// </summary>
	public async Task<APIResult> RevokeOtherSessions()
	{
		try
		{
			HttpContext? httpContext = _contextAccessor.HttpContext;
			Guid userId = ResolveCurrentUserId(httpContext);
			if (userId == Guid.Empty)
				return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();

			Guid currentSid = GetCurrentRefreshSid(httpContext);

			APIResult tokensResult = await GetRecordsActionResult(
				"OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
				new()
				{
					new DatabaseQuerySearchItem
					{
						Name = UserRoleName,
						CaseSensitive = false,
						Condition = AttributeCondition.Equal,
						Value = userId,
					},
					new DatabaseQuerySearchItem
					{
						Name = "TokenType",
						CaseSensitive = false,
						Condition = AttributeCondition.Equal,
						Value = TalteRexTokenTypesConstant.RefreshToken,
					},
				});

			List<Dictionary<string, object>> rows = tokensResult.Success
				? tokensResult.Data as List<Dictionary<string, object>> ?? []
				: [];

			foreach (var row in rows)
			{
				// When the current sid is unknown, nothing is skipped and every session is
				// deleted, including the one making this request.
				if (currentSid != Guid.Empty)
				{
					object? tokVal;
					bool tokParsed = Guid.TryParse(row.TryGetValue("Token", out tokVal) ? tokVal?.ToString() : null, out Guid storedSid);
					if (tokParsed && storedSid == currentSid)
						continue;
				}

				object? idVal;
				// Rows whose Id is not a Guid are skipped and left in place.
				if (Guid.TryParse(row.TryGetValue("Id", out idVal) ? idVal?.ToString() : null, out Guid revokeId))
				{
					// Each delete filters by row Id and owner, but not by token type.
					TalteRexComponentActionRequest deleteRequest = new()
					{
						Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
						Data = new DeleteRecordsByConditionsModel
						{
							Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
							Parameters = new()
							{
								new DatabaseQuerySearchItem
								{
									Name = "Id",
									CaseSensitive = false,
									Condition = AttributeCondition.Equal,
									Value = revokeId,
								},
								new DatabaseQuerySearchItem
								{
									Name = UserRoleName,
									CaseSensitive = false,
									Condition = AttributeCondition.Equal,
									Value = userId,
								},
							},
						},
					};
					await _componentContext.Actions.RunAction(deleteRequest);
				}
			}

			// The extra "revoke_others" argument tells this event apart from a single-session
			// revoke.
			await RecordAuthEventAsync("SESSION_REVOKED", true, userId, null, httpContext, "revoke_others");

			return SuccessCodes.Get().IdentityAuthentication().SESSION_REVOKED.GetAPIResult();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, ex.Message);
			return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
		}
	}


	/// <summary>
	/// Reports a session as revoked when no refresh-token row for this user has Token equal to sid.
	/// Example: after RevokeSession deletes the row whose Token is S, the query finds zero rows,
	/// exists is false, and the method returns true. An empty userId or sid returns false without a
	/// query.
	/// </summary>
	public async Task<bool> IsSessionRevokedAsync(Guid userId, Guid sid)
	{
		if (sid == Guid.Empty || userId == Guid.Empty)
			return false;
		try
		{
			APIResult tokensResult = await GetRecordsActionResult(
				"OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
				new()
				{
					new DatabaseQuerySearchItem
					{
						Name = UserRoleName,
						CaseSensitive = false,
						Condition = AttributeCondition.Equal,
						Value = userId,
					},
					new DatabaseQuerySearchItem
					{
						Name = "Token",
						CaseSensitive = false,
						Condition = AttributeCondition.Equal,
						Value = sid,
					},
					new DatabaseQuerySearchItem
					{
						Name = "TokenType",
						CaseSensitive = false,
						Condition = AttributeCondition.Equal,
						Value = TalteRexTokenTypesConstant.RefreshToken,
					},
				});

			// A failed query also leaves exists false, so it counts as revoked, the same as a
			// thrown exception below.
			bool exists = tokensResult.Success &&
				tokensResult.Data is List<Dictionary<string, object>> rows &&
				rows.Count > 0;
			return !exists;
		}
		catch (Exception ex)
		{
			// Errors fail closed: the session is reported as revoked.
			_logger.LogWarning(ex, "Session revocation check failed; treating session as revoked");
			return true;
		}
	}

	/// <summary>
	/// Encrypts under MfaSecretEncryptionKeyName, with CreateIfNotExist so the key is made on first
	/// use. Returns the provider's output as a string, or null when the action fails.
	/// </summary>
	private async Task<string?> EncryptMfaSecretAsync(string plainSecret)
	{
		TalteRexComponentActionRequest encryptRequest = new()
		{
			Action = Actions.Get().Provider().Encryption().Encrypt,
			Data = new EncryptRequestModel
			{
				Text = plainSecret,
				KeyName = MfaSecretEncryptionKeyName,
				CreateIfNotExist = true,
			},
		};
		APIResult result = await _componentContext.Actions.RunAction(encryptRequest);
		return result.Success ? result.Data?.ToString() : null;
	}

	/// <summary>
	/// An empty or null input returns null without calling the provider.
	/// </summary>
	private async Task<string?> DecryptMfaSecretAsync(string encryptedSecret)
	{
		if (string.IsNullOrEmpty(encryptedSecret))
			return null;

		// Uses the same key name as encryption but never creates the key. Returns null when the
		// action fails.
		TalteRexComponentActionRequest decryptRequest = new()
		{
			Action = Actions.Get().Provider().Encryption().Decrypt,
			Data = new DecryptRequestModel
			{
				EncryptedText = encryptedSecret,
				KeyName = MfaSecretEncryptionKeyName,
			},
		};
		APIResult result = await _componentContext.Actions.RunAction(decryptRequest);
		return result.Success ? result.Data?.ToString() : null;
	}
}

/*
 * Links a workspace user to an external provider identity, builds an avatar link for a stored
 * media row, and lists roles and authentication audit entries with paging. All four methods read
 * through GetRecordsActionResult, and the identity helper writes only when its lookup finds no
 * matching key. The two listing methods default missing paging values to -1. Workspace exceptions
 * come back as their own results, while other exceptions are logged and become a generic error.
 */
using System.Security.Cryptography;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Plugin.Authentication.Identity.Models;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
	/// <summary>
	/// Repeat calls with the same key add no second row, and failures are logged rather than
	/// thrown.
	/// </summary>
	private async Task EnsureUserIdentityRowAsync(Guid userId, string provider, string subject)
	{
		if (userId == Guid.Empty || string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(subject)) return;
		try {
			// Provider "oidc" and subject "42" give the key "oidc:42".
			var key = $"{provider}:{subject}";
			var existing = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES", new List<DatabaseQuerySearchItem> {
				new DatabaseQuerySearchItem { Name = "ProviderSubjectKey", Condition = AttributeCondition.EqualTo, Value = key, CaseSensitive = false }
			});
			// Only a successful lookup with at least one row stops the insert, so a failed lookup
			// falls through and inserts.
			if (existing.Success && existing.Data is List<Dictionary<string, object>> rows && rows.Count > 0) return;
			var values = new Dictionary<string, object> {
				{ "User", userId }, { "Provider", provider }, { "Subject", subject }, { "ProviderSubjectKey", key }
			};
			await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES", values, userId);
		} catch (Exception ex) { _logger.LogWarning(ex, "Failed to ensure UserIdentities row for user {UserId} provider {Provider}", userId, provider); }
	}

	private async Task<string> BuildAvatarUrlAsync(Guid mediaId)
	{
		var mediaResult = await GetRecordsActionResult("OBROVIK_PROVIDER_MEDIA_MEDIA", new List<DatabaseQuerySearchItem> {
			new DatabaseQuerySearchItem { Name = "Id", CaseSensitive = false, Condition = AttributeCondition.EqualTo, Value = mediaId }
		});
		// A result that is not a row list, or a missing or empty first row, gives an empty string.
		if (!(mediaResult.Data is List<Dictionary<string, object>> rows) || (rows.FirstOrDefault()?.Count ?? 0) == 0) return "";
		var baseUrl = _componentContext.Environment.GetEnv("OBROVIK_BASE_URL");
		// Trimming trailing slashes keeps a base such as ".../" from producing a double slash
		// before "media".
		return string.IsNullOrWhiteSpace(baseUrl) ? "" : $"{baseUrl.TrimEnd('/')}/media/{mediaId}";
	}

	private async Task<APIResult> GetRolesAuthenticationActionResult(object? obj)
	{
		try {
			var args = ActionHelper.DeserializeSingleValue<GetRolesModel>(obj);
			// A missing model or missing paging values become -1.
			var pageSize = args?.PageSize ?? -1;
			var page = args?.Page ?? -1;
			var result = await GetRecordsActionResult(
				"OBROVIK_PROVIDER_AUTHENTICATION_ROLES",
				null,
				new SelectSettings { PageSize = pageSize, Page = page }
			);
			if (!result.Success)
				return result;
			// These four names are returned as they are and are not checked against the caller.
			var supported = new List<string> { "Read", "Write", "Update", "Delete" };
			return Extensions.IdentityAuthenticationPluginSuccessCodeExtension
				.IdentityAuthentication(SuccessCodes.Get())
				.ROLES_FETCHED
				.GetAPIResult(new {
					SupportedAccessPermissions = supported,
					Roles = result.Data as List<Dictionary<string, object>>
				});
		} catch (TalteRexException e) {
			// Workspace exceptions keep their own result code instead of becoming a generic error.
			return e.GetAPIResult();
		} catch (Exception e) {
			_logger.LogError(e, e.Message);
			return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
		}
	}

	private async Task<APIResult> GetAuthenticationAuditLogActionResult(object? obj)
	{
		try {
			var args = ActionHelper.DeserializeSingleValue<GetAuthAuditLogModel>(obj);
			var filter = args?.FilterText;
			var pageSize = args?.PageSize ?? -1;
			var page = args?.Page ?? -1;
			List<DatabaseQuerySearchItem>? search = null;
			// A blank filter leaves the search null, so every audit row is read; otherwise
			// Identifier is matched with Like, ignoring case.
			if (!string.IsNullOrWhiteSpace(filter))
			{
				search = new List<DatabaseQuerySearchItem>
				{
					new DatabaseQuerySearchItem { Name = "Identifier", Condition = AttributeCondition.Like, Value = filter, CaseSensitive = false }
				};
			}
			var settings = new SelectSettings
			{
				PageSize = pageSize,
				Page = page,
				OrderBy = null,
				OrderDescendingBy = "CreatedOn",
				GroupBy = null
			};
			var result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_AUTH_AUDIT_LOG", search, settings);
			if (!result.Success)
				return result;
			return Extensions.IdentityAuthenticationPluginSuccessCodeExtension
				.IdentityAuthentication(SuccessCodes.Get())
				.AUTH_AUDIT_LOG_FETCHED
				.GetAPIResult(result.Data, result.Meta);
		} catch (TalteRexException e) {
			return e.GetAPIResult();
		} catch (Exception e) {
			_logger.LogError(e, e.Message);
			return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
		}
	}
}

/*
 * Keeps one user wallet row for each user and wallet pool, creating it on demand after first
 * moving any of the user's legacy rows that name no pool onto the requested pool. Pools are
 * resolved from an explicit id or a trimmed code, ledger idempotency keys are looked up, and a
 * course enrollment action can be sent. Database calls go through
 * _componentContext.Actions.RunAction. AllRecords, FirstRecord and CoerceDictionary unpack the
 * loosely typed Data into dictionaries, and the Read helpers take Guid, string, decimal and
 * metadata values from them.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Digital.Wallet.Extensions;
using TalteRex.App.Digital.Wallet.Interfaces;
using TalteRex.App.Digital.Wallet.Models;
using TalteRex.App.Digital.Wallet.Payloads;
using TalteRex.App.Digital.Wallet.Enums;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using System.Text.Json;

namespace TalteRex.App.Digital.Wallet;

public partial class DigitalWalletApp : TalteRexAppBase, IDigitalWalletApp
{
	/// <summary>
	/// Returns the result together with the row: BALANCE_LOADED and the row on success, or the
	/// failing result and a null row. The insert is followed by a fresh read, so two requests that
	/// create the same row at once both end with the stored row.
	/// </summary>
	private async Task<(APIResult result, Dictionary<string, object>? userWalletRow)> EnsureUserWalletRowAsync(
		Guid userId,
		Guid walletPoolId)
	{
		// Migration runs first so that a legacy row without a pool is claimed by this pool and
		// found below, instead of a second row being inserted beside it.
		await MigrateLegacyWalletAsync(userId, walletPoolId);
		var existing = await FindUserWalletRowAsync(userId, walletPoolId);
		if (existing is not null)
		{
			return (SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_BALANCE_LOADED.GetAPIResult(data: existing), existing);
		}

		// The new row starts with a zero balance and is stamped with the UTC time of the insert.
		var insertNow = DateTime.UtcNow;
		var insert = new TalteRexComponentActionRequest
		{
			Action = Actions.Get().Provider().Database().InsertRecord,
			Data = new InsertRecordModel
			{
				Collection = "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS",
				UserId = userId,
				Data = new Dictionary<string, object?>
				{
					["User"] = userId,
					["Wallet"] = walletPoolId,
					["CreditBalance"] = 0m,
					["UpdatedAt"] = insertNow
				}
			}
		};

		var insertResult = await _componentContext.Actions.RunAction(insert);
		// A uniqueness conflict is not treated as an error, because it means the row now exists.
		// The code goes on to read it back, as it does after a successful insert.
		if (!insertResult.Success && !IsUniqueViolation(insertResult))
		{
			return (insertResult, null);
		}

		// The returned row always comes from this read, so it carries what the database stored,
		// such as its Id.
		existing = await FindUserWalletRowAsync(userId, walletPoolId);
		if (existing is null)
		{
			return (ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_LEDGER_WRITE_FAILED.GetAPIResult("User wallet row missing after insert"), null);
		}

		return (SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_BALANCE_LOADED.GetAPIResult(data: existing), existing);
	}

	/// <summary>
	/// Swallows all errors: a failed search just returns, and update results are not checked.
	/// </summary>
	private async Task MigrateLegacyWalletAsync(Guid userId, Guid targetWalletPoolId)
	{
		// An empty target would not assign the rows to any pool, so nothing is done.
		if (targetWalletPoolId == Guid.Empty)
		{
			return;
		}

		// Only page 0 with a size of 20 is read, so each call examines at most 20 of the user's
		// rows.
		var getRows = new TalteRexComponentActionRequest
		{
			Action = Actions.Get().Provider().Database().GetRecords,
			Data = new GetRecordsModel
			{
				Collection = "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS",
				Parameters =
				[
					new DatabaseQuerySearchItem
					{
						Name = "User",
						Condition = AttributeCondition.EqualTo,
						Value = userId
					}
				],
				SelectSettings = new SelectSettings
				{
					PageSize = 20,
					Page = 0
				}
			}
		};

		var searchResult = await _componentContext.Actions.RunAction(getRows);
		if (!searchResult.Success)
		{
			return;
		}

		foreach (var row in AllRecords(searchResult.Data))
		{
			var currentWallet = ReadGuidFromRecord(row, "Wallet");
			if (currentWallet == Guid.Empty)
			{
				currentWallet = ReadGuidFromRecord(row, "CreditType");
			}

			// A row that already points to a pool, under either key, is left alone.
			if (currentWallet != Guid.Empty)
			{
				continue;
			}

			// Rows without a readable Id cannot be targeted by the update and are skipped.
			var rowId = ReadGuidFromRecord(row, "Id");
			if (rowId == Guid.Empty)
			{
				continue;
			}

			var update = new TalteRexComponentActionRequest
			{
				Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
				Data = new UpdateRecordsByConditionsModel
				{
					Collection = "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS",
					Data = new Dictionary<string, object?>
					{
						["Wallet"] = targetWalletPoolId
					},
					Parameters =
					[
						new DatabaseQuerySearchItem
						{
							Name = "Id",
							Condition = AttributeCondition.EqualTo,
							Value = rowId
						}
					]
				}
			};

			await _componentContext.Actions.RunAction(update);
		}
	}

	/// <summary>
	/// Matches on both User and Wallet and reads one row. A failed query and a missing match both
	/// return null.
	/// </summary>
	private async Task<Dictionary<string, object>?> FindUserWalletRowAsync(Guid userId, Guid walletPoolId)
	{
		var getRows = new TalteRexComponentActionRequest
		{
			Action = Actions.Get().Provider().Database().GetRecords,
			Data = new GetRecordsModel
			{
				Collection = "OBROVIK_APP_DIGITAL_WALLET_USER_WALLETS",
				Parameters =
				[
					new DatabaseQuerySearchItem
					{
						Name = "User",
						Condition = AttributeCondition.EqualTo,
						Value = userId
					},
					new DatabaseQuerySearchItem
					{
						Name = "Wallet",
						Condition = AttributeCondition.EqualTo,
						Value = walletPoolId
					}
				],
				SelectSettings = new SelectSettings
				{
					PageSize = 1,
					Page = 0
				}
			}
		};

		var searchResult = await _componentContext.Actions.RunAction(getRows);
		if (!searchResult.Success || searchResult.Data is null)
		{
			return null;
		}

		return FirstRecord(searchResult.Data);
	}

	private async Task<(APIResult result, Guid? walletPoolId)> ResolveWalletPoolIdAsync(
		Guid? walletId,
		string? walletCode,
		bool required)
	{
		// A non-empty explicit id wins over any code and is checked for existence. Otherwise the
		// trimmed code is looked up, so (null, " GOLD ", true) searches for "GOLD", and the pool
		// id comes from that row's Id.
		if (walletId is { } explicitId && explicitId != Guid.Empty)
		{
			var walletRow = await FindWalletByIdAsync(explicitId);
			if (walletRow is null)
			{
				return (ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult(), null);
			}
			return (SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED.GetAPIResult(), explicitId);
		}

		if (!string.IsNullOrWhiteSpace(walletCode))
		{
			var walletRow = await FindWalletByCodeAsync(walletCode.Trim());
			if (walletRow is null)
			{
				return (ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult(walletCode), null);
			}
			return (SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED.GetAPIResult(), ReadGuidFromRecord(walletRow, "Id"));
		}

		// With neither selector, required gives WALLET_NOT_FOUND. When it is not required, the
		// result is success with a null id, meaning no pool was chosen.
		if (required)
		{
			return (ErrorCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLET_NOT_FOUND.GetAPIResult(), null);
		}

		return (SuccessCodes.Get().DigitalWalletApp().OBROVIK_APP_DIGITAL_WALLET_WALLETS_LOADED.GetAPIResult(), null);
	}

	/// <summary>
	/// Only existence matters, so one row is enough. The match ignores case, and a failed query
	/// reads the same as an unused key.
	/// </summary>
	private async Task<bool> LedgerKeyExistsAsync(string idempotencyKey)
	{
		var getRows = new TalteRexComponentActionRequest
		{
			Action = Actions.Get().Provider().Database().GetRecords,
			Data = new GetRecordsModel
			{
				Collection = "OBROVIK_APP_DIGITAL_WALLET_CREDIT_LEDGER",
				Parameters =
				[
					new DatabaseQuerySearchItem
					{
						Name = "IdempotencyKey",
						Condition = AttributeCondition.EqualTo,
						Value = idempotencyKey,
						CaseSensitive = false
					}
				],
				SelectSettings = new SelectSettings
				{
					PageSize = 1,
					Page = 0
				}
			}
		};

		var searchResult = await _componentContext.Actions.RunAction(getRows);
		return searchResult.Success && FirstRecord(searchResult.Data) is not null;
	}

	/// <summary>
	/// Sends the enrollment action by its name with the user, the course and the current UTC time,
	/// and returns its result unchanged.
	/// </summary>
	private async Task<APIResult> EnrollUserInCourseAsync(Guid userId, Guid courseId)
	{
		var enrollment = new TalteRexComponentActionRequest
		{
			Action = "OBROVIK_APP_COURSES_CREATE_USER_ENROLLMENT",
			Data = new Dictionary<string, object?>
			{
				["User"] = userId,
				["Course"] = courseId,
				["EnrolledOn"] = DateTime.UtcNow
			}
		};

		var enrollmentResult = await _componentContext.Actions.RunAction(enrollment);
		return enrollmentResult;
	}

	private async Task<Guid> ResolveAuthenticatedUserIdAsync()
	{
		// Without an HTTP context an empty ClaimsPrincipal is sent, so the provider sees an
		// anonymous user.
		var principal = _httpContextAccessor?.HttpContext?.User ?? new ClaimsPrincipal();
		var getUserId = new TalteRexComponentActionRequest
		{
			Action = Actions.Get().Provider().Authentication().GetUserId,
			Data = new GetUserIdModel { User = principal }
		};

		var result = await _componentContext.Actions.RunAction(getUserId);
		if (result.Success && result.Data is Guid guid)
			return guid;
		// Data that is not a boxed Guid is parsed from its text. Any other outcome gives
		// Guid.Empty.
		if (result.Success && result.Data is not null && Guid.TryParse(result.Data.ToString(), out var parsed))
			return parsed;
		return Guid.Empty;
	}

	private static (Guid? wallet, string? walletCode) CoalesceWalletSelector(
		Guid? wallet,
		Guid? creditTypeAlias,
		string? walletCode,
		string? creditTypeCodeAlias)
	{
		// The wallet id wins over creditTypeAlias whenever it is set. walletCode wins unless it is
		// null, empty or whitespace, so (null, X, "  ", "GOLD") yields (X, "GOLD").
		var resolvedWallet = wallet ?? creditTypeAlias;
		var resolvedCode = !string.IsNullOrWhiteSpace(walletCode) ? walletCode : creditTypeCodeAlias;
		return (resolvedWallet, resolvedCode);
	}

	private static object BuildBalancePayload(
		Guid userId,
		Dictionary<string, object> userWalletRow,
		Dictionary<string, object>? poolRow)
	{
		// The pool id falls back from Wallet to CreditType, and a missing CreditBalance reads as 0
		// through ReadDecimal.
		var walletId = ReadGuidFromRecord(userWalletRow, "Wallet");
		if (walletId == Guid.Empty)
		{
			walletId = ReadGuidFromRecord(userWalletRow, "CreditType");
		}
		return new
		{
			User = userId,
			Wallet = walletId,
			WalletCode = poolRow is not null ? ReadStringFromRecord(poolRow, "Code") : null,
			WalletName = poolRow is not null ? ReadStringFromRecord(poolRow, "Name") : null,
			CreditBalance = ReadDecimal(userWalletRow, "CreditBalance"),
			UpdatedAt = userWalletRow.GetValueOrDefault("UpdatedAt")
		};
	}

	/// <summary>
	/// An APIResult yields its Data, and a JSON object yields its Data property or, without one,
	/// itself. Any other object is coerced and unwrapped one level through a Data key.
	/// </summary>
	private static Dictionary<string, object>? ExtractStripeContext(object? previousResult)
	{
		if (previousResult is null)
		{
			return null;
		}

		if (previousResult is APIResult apiResult)
		{
			return CoerceDictionary(apiResult.Data);
		}

		if (previousResult is JsonElement element)
		{
			if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty("Data", out var dataElement))
			{
				return CoerceDictionary(dataElement);
			}

			return CoerceDictionary(element);
		}

		var dict = CoerceDictionary(previousResult);
		if (dict is not null && dict.TryGetValue("Data", out var data))
		{
			// If Data is present but is not object-shaped, such as a plain string, the outer
			// dictionary is returned instead of null.
			return CoerceDictionary(data) ?? dict;
		}

		return dict;
	}

	private static Dictionary<string, object>? CoerceDictionary(object? value)
	{
		if (value is null)
		{
			return null;
		}

		// An existing dictionary of this type is returned as the same instance and keeps its own
		// key comparer. Dictionaries built below compare keys case-insensitively.
		if (value is Dictionary<string, object> typedOriginal)
		{
			return typedOriginal;
		}

		if (value is Dictionary<string, object?> nullableDict)
		{
			return nullableDict.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
		}

		if (value is JsonElement jsonElement && jsonElement.ValueKind == JsonValueKind.Object)
		{
			var converted = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			foreach (var property in jsonElement.EnumerateObject())
			{
				converted[property.Name] = JsonElementToObject(property.Value);
			}
			return converted;
		}

		// Other objects, such as anonymous types, are round-tripped through JSON to read their
		// public properties. A value that serializes to a non-object, or that cannot be
		// serialized, gives null.
		try
		{
			var json = JsonSerializer.Serialize(value);
			using var document = JsonDocument.Parse(json);
			if (document.RootElement.ValueKind == JsonValueKind.Object)
			{
				var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
				foreach (var property in document.RootElement.EnumerateObject())
				{
					dict[property.Name] = JsonElementToObject(property.Value);
				}
				return dict;
			}
		}
		catch
		{
			// Ignore serialization issues and return null.
		}

		return null;
	}

	private static object? JsonElementToObject(JsonElement element)
	{
		// Whole numbers become long and other numbers decimal, so 42 reads as 42L and 4.5 as 4.5m.
		// Nested objects become case-insensitive dictionaries, and arrays become lists.
		return element.ValueKind switch
		{
			JsonValueKind.String => element.GetString(),
			JsonValueKind.Number => element.TryGetInt64(out var i64) ? i64 : element.GetDecimal(),
			JsonValueKind.True => true,
			JsonValueKind.False => false,
			JsonValueKind.Null => null,
			JsonValueKind.Object => CoerceDictionary(element),
			JsonValueKind.Array => element.EnumerateArray().Select(JsonElementToObject).ToList(),
			_ => element.ToString()
		};
	}

	private static Dictionary<string, object>? FirstRecord(object? data)
	{
		return AllRecords(data).FirstOrDefault();
	}

	private static List<Dictionary<string, object>> AllRecords(object? data)
	{
		var output = new List<Dictionary<string, object>>();
		if (data is null)
		{
			return output;
		}

		// A list of exactly this type is returned as the same instance, so changes to the result
		// also change the caller's list.
		if (data is List<Dictionary<string, object>> typed)
		{
			return typed;
		}

		if (data is IEnumerable<object> enumerable)
		{
			foreach (var item in enumerable.Cast<object>())
			{
				if (item is Dictionary<string, object> directDict)
				{
					output.Add(directDict);
					continue;
				}

				// Other items are coerced and copied into new case-insensitive dictionaries. Items
				// that are not object-shaped are dropped.
				var converted = CoerceDictionary(item);
				if (converted is not null)
				{
					output.Add(converted.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase));
				}
			}
			return output;
		}

		// JSON arrays are handled the same way. Null and any other shape give the empty list.
		if (data is JsonElement jsonElement && jsonElement.ValueKind == JsonValueKind.Array)
		{
			foreach (var item in jsonElement.EnumerateArray())
			{
				var converted = CoerceDictionary(item);
				if (converted is not null)
				{
					output.Add(converted.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase));
				}
			}
		}

		return output;
	}

	/// <summary>
	/// Builds string pairs with case-insensitive keys. Null values are dropped and all others are
	/// stored by ToString, so a number 5 becomes "5". A missing or non-object Metadata entry gives
	/// an empty dictionary.
	/// </summary>
	private static Dictionary<string, string> ReadMetadata(Dictionary<string, object> context)
	{
		if (context.TryGetValue("Metadata", out var value) && value is not null)
		{
			if (value is Dictionary<string, string> metadata)
			{
				return new Dictionary<string, string>(metadata, StringComparer.OrdinalIgnoreCase);
			}

			var dict = CoerceDictionary(value);
			if (dict is null)
			{
				return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			}

			return dict
				.Where(kv => kv.Value is not null)
				.ToDictionary(kv => kv.Key, kv => kv.Value.ToString() ?? "", StringComparer.OrdinalIgnoreCase);
		}

		return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	}

	private static Guid ReadGuidFromMetadata(Dictionary<string, object> context, string key)
	{
		var metadata = ReadMetadata(context);
		// An absent key or text that is not a Guid gives Guid.Empty.
		if (metadata.TryGetValue(key, out var raw) && Guid.TryParse(raw, out var guid))
		{
			return guid;
		}

		return Guid.Empty;
	}

	private static string? ReadString(Dictionary<string, object> context, string key)
	{
		if (!context.TryGetValue(key, out var value))
		{
			return null;
		}

		// A missing key and a stored null both give null.
		return value?.ToString();
	}

	private static string? ReadStringFromRecord(Dictionary<string, object> record, string key)
	{
		if (!record.TryGetValue(key, out var value))
		{
			return null;
		}

		return value?.ToString();
	}

	private static Guid ReadGuid(Dictionary<string, object> context, string key)
	{
		if (!context.TryGetValue(key, out var value) || value is null)
		{
			return Guid.Empty;
		}

		if (value is Guid guid)
		{
			return guid;
		}

		// A Guid is returned as it is, and any other value is parsed from its text.
		return Guid.TryParse(value.ToString(), out var parsed) ? parsed : Guid.Empty;
	}

	private static Guid ReadGuidFromRecord(Dictionary<string, object> record, string key)
	{
		if (!record.TryGetValue(key, out var value) || value is null)
		{
			return Guid.Empty;
		}

		if (value is Guid guid)
		{
			return guid;
		}

		// A reference object that carries an Id property yields that nested Id. A plain string
		// does not coerce to an object, so it falls through and is parsed directly below.
		var dict = CoerceDictionary(value);
		if (dict is not null && dict.TryGetValue("Id", out var nested) && nested is not null)
		{
			if (nested is Guid nestedGuid)
			{
				return nestedGuid;
			}

			return Guid.TryParse(nested.ToString(), out var parsedNested) ? parsedNested : Guid.Empty;
		}

		return Guid.TryParse(value.ToString(), out var parsed) ? parsed : Guid.Empty;
	}
}

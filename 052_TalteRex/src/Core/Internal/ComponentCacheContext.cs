/*
 * Serves a component's cache calls by running provider actions for a local tier (L1) and a shared
 * tier (L2), both addressed by one namespaced key. BuildKey forms that key from the instance, the
 * component and the caller's key, plus parts taken from the current HttpContext that depend on the
 * scope. GetOrCreateAsync checks L1 first, then sends misses through a process-wide single-flight
 * map into LoadMissAsync, which reads L2, promotes hits to L1, and otherwise runs the factory and
 * fills the tiers. Every public method calls the verify callback first. A null profile definition
 * means the value is never cached, and each failing tier call is logged and treated as a miss or a
 * skipped write.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.L1Cache;
using TalteRex.Abstractions.Providers.L2Cache;
using TalteRex.Abstractions.Providers.LayeredCache;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Core.Internal;

internal sealed class ComponentCacheContext : IComponentCacheContext
{
	/// <summary>
	/// Static, so it is shared by every context instance and component. Each Lazy lets only one
	/// factory run per key, even when GetOrAdd builds more than one wrapper under contention.
	/// </summary>
	private static readonly ConcurrentDictionary<string, Lazy<Task<object>>> InFlight =
		new ConcurrentDictionary<string, Lazy<Task<object>>>();

	private readonly string _componentCode;
	private readonly IComponentActionsContext _actions;
	private readonly IComponentEnvironmentContext _environment;
	private readonly IHttpContextAccessor _httpContextAccessor;
	private readonly Func<TalteRexProviderType, bool> _isProviderAvailable;
	private readonly Action _verifyContext;
	private readonly ILogger _logger;

	/// <summary>
	/// Per-instance flag that limits the missing-L2 warning to one log line per context.
	/// </summary>
	private bool _l2UnavailableLogged = false;

	public ComponentCacheContext(
		string componentCode,
		IComponentActionsContext actions,
		IComponentEnvironmentContext environment,
		IHttpContextAccessor httpContextAccessor,
		Func<TalteRexProviderType, bool> isProviderAvailable,
		Action verifyContext,
		ILogger logger)
	{
		this._componentCode = componentCode;
		this._actions = actions;
		this._environment = environment;
		this._httpContextAccessor = httpContextAccessor;
		// Wraps the availability check so that a throwing check counts as "unavailable", which
		// makes callers fall back to the factory or skip the tier.
		this._isProviderAvailable = type =>
		{
			try { return isProviderAvailable(type); } catch { return false; }
		};
		this._verifyContext = verifyContext;
		this._logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
	}

	public async Task<T> GetOrCreateAsync<T>(string key, Func<Task<T>> factory, CacheProfile profile = CacheProfile.Standard, CacheScope scope = CacheScope.PerCaller) where T : class
	{
		this._verifyContext();

		// A null definition is the uncached profile, so the factory runs on every call.
		CacheProfileDefinition definition = CacheProfiles.Get(profile);
		if (definition is null)
		{
			// Control plane: engine-internal, no caching at all.
			return await factory();
		}

		string namespacedKey = this.BuildKey(key, scope);

		// A tier is used only when the profile defines it and its provider is present. When
		// neither applies, the factory result is returned without being stored.
		bool useL1 = definition.L1 is not null && this._isProviderAvailable(TalteRexProviderType.L1_Cache);
		bool useL2 = definition.L2 is not null && this._isProviderAvailable(TalteRexProviderType.L2_Cache);

		if (!useL1 && !useL2)
		{
			return await factory();
		}

		if (useL1)
		{
			// L1 is read before the single-flight map, so hits never touch the shared dictionary.
			T l1Hit = await this.TryGetL1Async<T>(namespacedKey);
			if (l1Hit is not null) return l1Hit;
		}

		// Single flight per key within this process: concurrent misses run
		// the factory once and share the result.
		Lazy<Task<object>> load = InFlight.GetOrAdd(
			namespacedKey,
			_ => new Lazy<Task<object>>(() => this.LoadMissAsync<T>(namespacedKey, useL1, useL2, factory, definition), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication));

		try
		{
			// Concurrent callers await the same task. A factory exception reaches all of them, and
			// none of them stores a value.
			object value = await load.Value;
			// The shared task is typed as object because one static dictionary serves every T, so
			// the result is cast back here.
			return value as T;
		}
		finally
		{
			// The first caller to finish drops this load's entry, so a later miss starts a fresh load
			// instead of reusing a finished or faulted task.
			InFlight.TryRemove(new KeyValuePair<string, Lazy<Task<object>>>(namespacedKey, load));
		}
	}

	/// <summary>
	/// Ignores profiles and reads whichever tiers are present. An L2 hit found here is returned
	/// without being copied into L1.
	/// </summary>
	public async Task<T> GetAsync<T>(string key, CacheScope scope = CacheScope.PerCaller) where T : class
	{
		this._verifyContext();

		string namespacedKey = this.BuildKey(key, scope);

		if (this._isProviderAvailable(TalteRexProviderType.L1_Cache))
		{
			T l1Hit = await this.TryGetL1Async<T>(namespacedKey);
			if (l1Hit is not null) return l1Hit;
		}

		if (this._isProviderAvailable(TalteRexProviderType.L2_Cache))
		{
			return await this.TryGetL2Async<T>(namespacedKey);
		}

		return null;
	}

	public async Task SetAsync<T>(string key, T value, CacheProfile profile = CacheProfile.Standard, CacheScope scope = CacheScope.PerCaller, TimeSpan? l2TtlOverride = null) where T : class
	{
		this._verifyContext();

		CacheProfileDefinition definition = CacheProfiles.Get(profile);
		// Null values are never stored, so storing null cannot be used to clear an entry.
		// RemoveAsync does that.
		if (definition is null || value is null) return;

		string namespacedKey = this.BuildKey(key, scope);

		if (definition.L1 is not null && this._isProviderAvailable(TalteRexProviderType.L1_Cache))
		{
			await this.TrySetL1Async<T>(namespacedKey, value, definition.L1);
		}

		if (definition.L2 is not null && this._isProviderAvailable(TalteRexProviderType.L2_Cache))
		{
			// The override affects only L2, and TrySetL2Async ignores it for tiers that use
			// version invalidation.
			await this.TrySetL2Async<T>(namespacedKey, value, definition.L2, l2TtlOverride);
		}
		else if (definition.L2 is not null && !this._l2UnavailableLogged)
		{
			this._l2UnavailableLogged = true;
			this._logger.LogWarning("L2 cache unavailable for {Component}; L2-only values (e.g. Volatile) are not stored", this._componentCode);
		}
	}

	/// <summary>
	/// Clears both tiers whenever their providers exist, whatever profile wrote the entry. Each
	/// removal is attempted independently and failures are only logged.
	/// </summary>
	public async Task RemoveAsync(string key, CacheScope scope = CacheScope.PerCaller)
	{
		this._verifyContext();

		string namespacedKey = this.BuildKey(key, scope);

		if (this._isProviderAvailable(TalteRexProviderType.L1_Cache))
		{
			try
			{
				await this._actions.RunAction(new TalteRexComponentActionRequest
				{
					Action = Abstractions.Core.Actions.Get().Provider().L1Cache().Remove,
					Data = new RemoveL1CacheModel { Key = namespacedKey },
				});
			}
			catch (Exception ex)
			{
				this._logger.LogWarning(ex, "L1 remove failed for {Key}", namespacedKey);
			}
		}

		if (this._isProviderAvailable(TalteRexProviderType.L2_Cache))
		{
			try
			{
				await this._actions.RunAction(new TalteRexComponentActionRequest
				{
					Action = Abstractions.Core.Actions.Get().Provider().L2Cache().Remove,
					Data = new RemoveL2CacheModel { Key = namespacedKey },
				});
			}
			catch (Exception ex)
			{
				this._logger.LogWarning(ex, "L2 remove failed for {Key}", namespacedKey);
			}
		}
	}

	public async Task<T> GetAndRemoveAsync<T>(string key, CacheScope scope = CacheScope.PerCaller) where T : class
	{
		this._verifyContext();

		string namespacedKey = this.BuildKey(key, scope);

		// L2 is the one operation that needs an atomic verb: a
		// check-then-delete would double-resume on concurrent OTPs.
		if (this._isProviderAvailable(TalteRexProviderType.L2_Cache))
		{
			try
			{
				APIResult result = await this._actions.RunAction(new TalteRexComponentActionRequest
				{
					Action = Abstractions.Core.Actions.Get().Provider().L2Cache().GetAndDelete,
					Data = new GetL2CacheModel { Key = namespacedKey },
				});
				// A successful call with no data is a miss and falls through to the fallback
				// below. A row whose shape no longer matches returns null here.
				if (result.Success && result.Data is not null)
				{
					T taken = CachePayloadShape.Deserialize<T>(result.Data.ToString());
					// The L1 copy goes too, so a second take cannot find the value there.
					await this.RemoveAsync(key, scope);
					return taken;
				}
			}
			catch (Exception ex)
			{
				this._logger.LogWarning(ex, "L2 get-and-delete failed for {Key}; falling back", namespacedKey);
			}
		}

		// Best-effort promise: without a verb both steps are
		// check-then-delete, so concurrent takers can both receive the
		// value. Serialized takers (the common case) never race. Every
		// caller re-validates the value against the authoritative row and
		// performs a one-time mutation (row delete/consume), which bounds
		// the race to a benign duplicate that fails cleanly downstream.
		T existing = await this.GetAsync<T>(key, scope);
		// Removal runs only when a value was found, so a miss triggers no delete calls.
		if (existing is not null)
		{
			await this.RemoveAsync(key, scope);
		}

		return existing;
	}

	// One miss path for every profile:
	// read L1 -> read L2 (promote to L1 on hit) -> factory -> fill every
	// configured tier.
	private async Task<object> LoadMissAsync<T>(string namespacedKey, bool useL1, bool useL2, Func<Task<T>> factory, CacheProfileDefinition profile) where T : class
	{
		// L2 is consulted only on this single-flight path, after GetOrCreateAsync has already
		// missed L1.
		if (useL2)
		{
			T l2Hit = await this.TryGetL2Async<T>(namespacedKey);
			if (l2Hit is not null)
			{
				if (useL1 && profile.L1 is not null)
				{
					await this.TrySetL1Async<T>(namespacedKey, l2Hit, profile.L1);
				}
				return l2Hit;
			}
		}

		T loaded = await factory();
		// A null factory result is neither cached nor shared as a value, so the next call runs the
		// factory again.
		if (loaded is null) return null;

		if (useL1 && profile.L1 is not null)
		{
			await this.TrySetL1Async<T>(namespacedKey, loaded, profile.L1);
		}

		if (useL2 && profile.L2 is not null)
		{
			await this.TrySetL2Async<T>(namespacedKey, loaded, profile.L2);
		}

		return loaded;
	}

	/// <summary>
	/// Parts are appended in a fixed order whatever order the flags were set in. For example,
	/// instance "i1", component "menu", key "items", scope User|Locale, user "42" and header
	/// "de-DE,en;q=0.8" give "i1:menu:items:u:42:l:de-DE".
	/// </summary>
	private string BuildKey(string key, CacheScope scope)
	{
		// A blank instance id maps to "unknown", so every blank-id instance shares one namespace.
		string instanceId = string.IsNullOrWhiteSpace(this._environment.InstanceId) ? "unknown" : this._environment.InstanceId;

		List<string> parts = new List<string>
		{
			instanceId,
			this._componentCode,
			key,
		};

		HttpContext http = this._httpContextAccessor.HttpContext;

		if (scope.HasFlag(CacheScope.PerCaller))
		{
			parts.Add("u:" + (ResolveUserId(http) ?? "anon"));
		}

		if (scope.HasFlag(CacheScope.PerRole))
		{
			parts.Add("r:" + ResolveRoleDigest(http));
		}

		// Either organization flag adds the same single "o:" part, so the two scopes produce
		// identical keys.
		if ((scope & (CacheScope.Organization | CacheScope.OrganizationLocal)) != 0)
		{
			parts.Add("o:" + ResolveOrganization(http));
		}

		if (scope.HasFlag(CacheScope.PerBinding))
		{
			parts.Add("b:" + ResolveBinding(http));
		}

		if (scope.HasFlag(CacheScope.PerLocale))
		{
			parts.Add("l:" + ResolveLocale(http));
		}

		return string.Join(':', parts);
	}

	private static string ResolveUserId(HttpContext http)
	{
		// Also covers a missing HttpContext, which yields null here and "anon" in the key.
		if (http?.User?.Identity?.IsAuthenticated != true)
		{
			// Resume flows (OTP/agent-task) carry the id on the request item.
			return http?.Items["UserId"]?.ToString();
		}

		// Authenticated users are keyed by the name-identifier claim, then "sub", then the request
		// item, in that order.
		return http.User.FindFirstValue(ClaimTypes.NameIdentifier)
			?? http.User.FindFirstValue("sub")
			?? http.Items["UserId"]?.ToString();
	}

	private static string ResolveOrganization(HttpContext http)
	{
		string raw = http?.User?.FindFirstValue(JWTClaimTypes.OrganizationId.ToString());

		// Formatting as "N" gives 32 hex digits without hyphens, so different spellings of one
		// GUID share an entry. Unparseable values and the empty GUID become "none".
		if (Guid.TryParse(raw, out Guid parsed) && parsed != Guid.Empty)
		{
			return parsed.ToString("N");
		}

		return "none";
	}

	private static string ResolveRoleDigest(HttpContext http)
	{
		if (http?.User is null) return "none";

		// Roles are sorted ordinally, so claim order does not matter: roles "b" and "a" both hash
		// "a,b" into the full 64-character digest.
		string roles = string.Join(',', http.User.FindAll(ClaimTypes.Role).Select(c => c.Value).OrderBy(v => v, StringComparer.Ordinal));

		// A user without role claims shares the "none" part with requests that have no user.
		if (string.IsNullOrEmpty(roles)) return "none";

		byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(roles));
		return Convert.ToHexString(hash).ToLowerInvariant();
	}

	// The fabric binding currently in force for this request. This is what
	// makes a generic Environment-scoped cache unable to leak across
	// fabrics: it is part of the L2 namespace, so artifacts stored while
	// binding A was active are structurally unreachable while binding B is
	// active -- cutovers deliberately flush L1 but leave L2 behind and rely
	// on exactly this key property (DatabaseBindingSwitch).
	private static string ResolveBinding(HttpContext http)
	{
		// Only a non-blank string item counts. It is trimmed, so surrounding spaces do not split
		// entries.
		if (http is not null && http.Items["DatabaseBinding"] is string binding && !string.IsNullOrWhiteSpace(binding))
		{
			return binding.Trim();
		}

		return "default";
	}

	private static string ResolveLocale(HttpContext http)
	{
		string header = http?.Request?.Headers.AcceptLanguage.FirstOrDefault();

		if (string.IsNullOrWhiteSpace(header)) return "default";

		// Keeps the first language tag and drops its quality parameter: "de-DE;q=0.9,en" becomes
		// "de-DE". Case is kept, so "de-de" and "de-DE" are separate entries.
		string primary = header.Split(',')[0].Split(';')[0].Trim();

		return string.IsNullOrEmpty(primary) ? "default" : primary;
	}

	private async Task<T> TryGetL1Async<T>(string key) where T : class
	{
		try
		{
			APIResult result = await this._actions.RunAction(new TalteRexComponentActionRequest
			{
				Action = Abstractions.Core.Actions.Get().Provider().L1Cache().Get,
				Data = new GetL1CacheModel { Key = key },
			});

			// L1 returns the object itself, not JSON. A value of another type stored under the
			// same key fails the cast and reads as a miss.
			return result.Success ? result.Data as T : null;
		}
		catch (Exception ex)
		{
			this._logger.LogWarning(ex, "L1 get failed for {Key}; treating as miss", key);
			return null;
		}
	}

	private async Task<T> TryGetL2Async<T>(string key) where T : class
	{
		try
		{
			APIResult result = await this._actions.RunAction(new TalteRexComponentActionRequest
			{
				Action = Abstractions.Core.Actions.Get().Provider().L2Cache().Get,
				Data = new GetL2CacheModel { Key = key },
			});

			if (!result.Success || result.Data is null) return null;

			// L2 data is read as JSON text and unwrapped through the shape check, so a fingerprint
			// mismatch reads as a miss.
			return CachePayloadShape.Deserialize<T>(result.Data.ToString());
		}
		catch (Exception ex)
		{
			this._logger.LogWarning(ex, "L2 get failed for {Key}; treating as miss", key);
			return null;
		}
	}

	private async Task TrySetL1Async<T>(string key, T payload, CacheTierSettings tier) where T : class
	{
		try
		{
			await this._actions.RunAction(new TalteRexComponentActionRequest
			{
				Action = Abstractions.Core.Actions.Get().Provider().L1Cache().Set,
				Data = new SetL1CacheModel
				{
					Key = key,
					Entry = payload,
					Expiration = tier.Ttl.HasValue ? L1CacheExpiration.Absolute(tier.Ttl.Value) : L1CacheExpiration.Never,
				},
			});
		}
		catch (Exception ex)
		{
			this._logger.LogWarning(ex, "L1 set failed for {Key}; continuing", key);
		}
	}

	private async Task TrySetL2Async<T>(string key, T payload, CacheTierSettings tier, TimeSpan? l2TtlOverride = null) where T : class
	{
		try
		{
			// Precedence: version-invalidated tiers never expire (even with an override), then the
			// caller's override, then the tier TTL, and otherwise no expiry.
			L2CacheExpiration expiration =
				tier.UsesVersionInvalidation ? L2CacheExpiration.Never :
				l2TtlOverride.HasValue ? L2CacheExpiration.Absolute(l2TtlOverride.Value) :
				tier.Ttl.HasValue ? L2CacheExpiration.Absolute(tier.Ttl.Value) :
				L2CacheExpiration.Never;

			APIResult result = await this._actions.RunAction(new TalteRexComponentActionRequest
			{
				Action = Abstractions.Core.Actions.Get().Provider().L2Cache().Set,
				Data = new SetL2CacheModel
				{
					Key = key,
					Value = CachePayloadShape.Serialize<T>(payload),
					Expiration = expiration,
				},
			});

			// A rejected write is logged rather than thrown, so callers still get their value and
			// the next read simply misses.
			if (!result.Success)
			{
				this._logger.LogWarning("L2 set for {Key} was not stored: {ErrorCode} {Message}", key, result.ErrorCode, result.Message);
			}
		}
		catch (Exception ex)
		{
			this._logger.LogWarning(ex, "L2 set failed for {Key}; continuing", key);
		}
	}
}

/*
 * Gives a component a two-tier cache (L1 and L2) reached only through provider actions run by the
 * component actions context, with every key prefixed by instance id, component code and optional
 * scope dimensions taken from the current HTTP request. Reads try L1, then L2; a full miss in
 * GetOrCreateAsync runs the factory once per namespaced key across the process and writes the
 * result to the tiers its profile enables. Each public method calls the verify delegate first, and
 * each provider call is wrapped so a thrown failure is logged and treated as a miss or ignored. L2
 * values go through CachePayloadSerializer, while L1 values are passed and returned as objects.
 */
namespace TalteRex.Core.Internal;

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.L1Cache;
using TalteRex.Abstractions.Providers.L2Cache;
using TalteRex.Abstractions.Providers.LayeredCache;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

internal sealed class ComponentCacheContext : IComponentCacheContext
{
	// Process-global, keyed on the FULLY NAMESPACED key (instanceId:componentCode:key[:scope-dims]) so
	// unrelated components / instances can't collide or single-flight each other. Static + ConcurrentDictionary
	// gives dedupe across all ComponentCacheContext instances in the process.
	private static readonly ConcurrentDictionary<string, Lazy<Task<object?>>> InFlight = new();

	private readonly string _componentCode;
	private readonly IComponentActionsContext _actions;
	private readonly IComponentEnvironmentContext _environment;
	private readonly IHttpContextAccessor _httpContextAccessor;
	private readonly Func<TalteRexProviderType, bool> _isProviderAvailable;
	/// <summary>
	/// Invoked at the start of every public method, before any key is built or provider called.
	/// </summary>
	private readonly Action _verifyContext;
	private readonly ILogger _logger;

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
		// Provider-availability resolution is exception-guarded so a faulty resolver degrades to "unavailable"
		// rather than poisoning every cache call on this component.
		this._isProviderAvailable = type =>
		{
			try
			{
				return isProviderAvailable(type);
			}
			catch
			{
				return false;
			}
		};
		this._verifyContext = verifyContext;
		// A null logger is replaced by NullLogger so the warning calls below need no null check.
		this._logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
	}

	public async Task<T?> GetOrCreateAsync<T>(
		string key,
		Func<Task<T>> factory,
		CacheProfile profile = CacheProfile.Standard,
		CacheScope scope = CacheScope.Tenant) where T : class
	{
		this._verifyContext();
		CacheProfileDefinition? definition = CacheProfiles.Get(profile);
		// A profile with no definition disables caching: the factory runs directly and nothing is
		// read or stored.
		if (definition == null) return await factory();

		string namespacedKey = this.BuildKey(key, scope);
		// A tier whose provider slot isn't available is skipped entirely.
		bool useL1 = definition.L1 != null && this._isProviderAvailable(TalteRexProviderType.LayeredL1Cache);
		bool useL2 = definition.L2 != null && this._isProviderAvailable(TalteRexProviderType.LayeredL2Cache);
		// When neither tier is both configured and available, the call is a plain pass-through to
		// the factory.
		if (!useL1 && !useL2) return await factory();

		if (useL1)
		{
			// L1 is checked before joining the single-flight, so L1 hits never touch the InFlight
			// map.
			T? hit = await this.TryGetL1Async<T>(namespacedKey);
			if (hit != null) return hit;
		}

		// Single-flight: concurrent misses on the same namespaced key share one load.
		Lazy<Task<object?>> inFlight = InFlight.GetOrAdd(namespacedKey,
			_ => new Lazy<Task<object?>>(() => this.LoadMissAsync(namespacedKey, useL1, useL2, factory, definition),
				System.Threading.LazyThreadSafetyMode.ExecutionAndPublication));

		// GetOrAdd may build more than one Lazy under contention, but only the stored one is
		// returned to callers, and ExecutionAndPublication starts its LoadMissAsync once; a waiter
		// asking for a different T gets null from the as-cast when the shared result is not a T.
		try
		{
			// Every waiter awaits the same task, so a factory exception reaches all of them; the
			// finally block's key-value TryRemove deletes the entry only while it still maps to
			// this Lazy, leaving a newer load under the same key alone.
			object? result = await inFlight.Value;
			return result as T;
		}
		finally
		{
			// Drop the entry once the load has finished so a later miss starts a new one.
			InFlight.TryRemove(new System.Collections.Generic.KeyValuePair<string, Lazy<Task<object?>>>(namespacedKey, inFlight));
		}
	}

	/// <summary>
	/// Reading ignores profiles: L1 then L2 are tried purely by provider availability, and an L2
	/// hit is not copied into L1 here.
	/// </summary>
	public async Task<T?> GetAsync<T>(string key, CacheScope scope = CacheScope.Tenant) where T : class
	{
		this._verifyContext();
		string namespacedKey = this.BuildKey(key, scope);
		if (this._isProviderAvailable(TalteRexProviderType.LayeredL1Cache))
		{
			T? hit = await this.TryGetL1Async<T>(namespacedKey);
			if (hit != null) return hit;
		}

		// Null means a miss, an unavailable tier or a failed call alike; callers cannot tell them
		// apart.
		if (!this._isProviderAvailable(TalteRexProviderType.LayeredL2Cache)) return null;
		return await this.TryGetL2Async<T>(namespacedKey);
	}

	public async Task SetAsync<T>(
		string key,
		T value,
		CacheProfile profile = CacheProfile.Standard,
		CacheScope scope = CacheScope.Tenant,
		TimeSpan? l2TtlOverride = null) where T : class
	{
		this._verifyContext();
		CacheProfileDefinition? definition = CacheProfiles.Get(profile);
		// A null value or unknown profile makes the call a no-op; nothing already stored is
		// removed.
		if (definition == null || value == null) return;
		string namespacedKey = this.BuildKey(key, scope);
		// The TTL override reaches L2 only; L1 always uses its tier's own TTL.
		if (definition.L1 != null && this._isProviderAvailable(TalteRexProviderType.LayeredL1Cache))
			await this.TrySetL1Async(namespacedKey, value, definition.L1);
		if (definition.L2 != null && this._isProviderAvailable(TalteRexProviderType.LayeredL2Cache))
			await this.TrySetL2Async(namespacedKey, value, definition.L2, l2TtlOverride);
	}

	/// <summary>
	/// Each available tier is cleared independently, so an L1 failure is logged and does not stop
	/// the L2 remove.
	/// </summary>
	public async Task RemoveAsync(string key, CacheScope scope = CacheScope.Tenant)
	{
		this._verifyContext();
		string namespacedKey = this.BuildKey(key, scope);
		if (this._isProviderAvailable(TalteRexProviderType.LayeredL1Cache))
		{
			try
			{
				_ = await this._actions.RunAction(new TalteRexComponentActionRequest
				{
					Action = TalteRex.Abstractions.Core.Actions.Get().Provider().L1Cache().Remove,
					Data = new RemoveL1CacheModel { Key = namespacedKey }
				});
			}
			catch (Exception ex) { this._logger.LogWarning(ex, "L1 remove failed for {Key}", namespacedKey); }
		}

		if (this._isProviderAvailable(TalteRexProviderType.LayeredL2Cache))
		{
			try
			{
				_ = await this._actions.RunAction(new TalteRexComponentActionRequest
				{
					Action = TalteRex.Abstractions.Core.Actions.Get().Provider().L2Cache().Remove,
					Data = new RemoveL2CacheModel { Key = namespacedKey }
				});
			}
			catch (Exception ex) { this._logger.LogWarning(ex, "L2 remove failed for {Key}", namespacedKey); }
		}
	}

	public async Task<T?> GetAndRemoveAsync<T>(string key, CacheScope scope = CacheScope.Tenant) where T : class
	{
		this._verifyContext();
		string namespacedKey = this.BuildKey(key, scope);
		// L2 get+remove in one server op.
		if (this._isProviderAvailable(TalteRexProviderType.LayeredL2Cache))
		{
			try
			{
				APIResult l2Result = await this._actions.RunAction(new TalteRexComponentActionRequest
				{
					Action = TalteRex.Abstractions.Core.Actions.Get().Provider().L2Cache().GetAndDelete,
					Data = new GetL2CacheModel { Key = namespacedKey }
				});
				// When the server op fails or finds nothing, control drops to the fallback below,
				// which may still find an entry held only in L1.
				if (l2Result.Success && l2Result.Data != null)
				{
					// The server op removes the entry from L2 only. Any L1 copy of this key is
					// removed here.
					if (this._isProviderAvailable(TalteRexProviderType.LayeredL1Cache))
					{
						try
						{
							_ = await this._actions.RunAction(new TalteRexComponentActionRequest
							{
								Action = TalteRex.Abstractions.Core.Actions.Get().Provider().L1Cache().Remove,
								Data = new RemoveL1CacheModel { Key = namespacedKey }
							});
						}
						catch (Exception ex) { this._logger.LogWarning(ex, "L1 remove failed for {Key}", namespacedKey); }
					}
					// The L2 payload is serialized text, so it is parsed back to T rather than
					// cast as L1 results are.
					return CachePayloadSerializer.DeserializeTyped<T>(l2Result.Data.ToString()!, tolerantOfPlainTypedJson: true);
				}
			}
			catch (Exception ex) { this._logger.LogWarning(ex, "L2 get-and-delete failed for {Key}; falling back", namespacedKey); }
		}

		// Fallback: non-atomic get-then-remove.
		T? existing = await this.GetAsync<T>(key, scope);
		// GetAsync and RemoveAsync take the raw key and rebuild the same namespaced key from the
		// current request; removal runs only on a hit.
		if (existing != null) await this.RemoveAsync(key, scope);
		return existing;
	}

	// ----- Internals -----

	// Object? (not T) so the single Lazy can be shared across all waiters; cast back to T? at the call site.
	private async Task<object?> LoadMissAsync<T>(
		string namespacedKey, bool useL1, bool useL2, Func<Task<T>> factory, CacheProfileDefinition profile) where T : class
	{
		// L2 is read inside the single-flight load, so concurrent L1 misses cause one L2 read
		// rather than one per caller.
		if (useL2)
		{
			T? l2Hit = await this.TryGetL2Async<T>(namespacedKey);
			if (l2Hit != null)
			{
				// An L2 hit is promoted into L1 with the L1 tier settings so later reads stop at
				// L1.
				if (useL1 && profile.L1 != null)
					await this.TrySetL1Async(namespacedKey, l2Hit, profile.L1);
				return l2Hit;
			}
		}

		T loaded = await factory();
		// A null factory result is returned uncached, so the next miss calls the factory again.
		if (loaded == null) return null;

		if (useL1 && profile.L1 != null)
			await this.TrySetL1Async(namespacedKey, loaded, profile.L1);
		// Writes go L1 then L2; a failure in either is logged inside the Try helpers and the
		// loaded value is still returned.
		if (useL2 && profile.L2 != null)
			await this.TrySetL2Async(namespacedKey, loaded, profile.L2);
		return loaded;
	}

	private string BuildKey(string key, CacheScope scope)
	{
		string instanceId = string.IsNullOrWhiteSpace(this._environment.InstanceId) ? "unknown" : this._environment.InstanceId;
		// Example: instance "a1", component "orders", key "list" with PerUser for user 42 gives
		// "a1:orders:list:u:42".
		var dimensions = new System.Collections.Generic.List<string> { instanceId, this._componentCode, key };

		HttpContext? http = this._httpContextAccessor.HttpContext;
		if (scope.HasFlag(CacheScope.PerUser))
			dimensions.Add($"u:{ResolveUserId(http) ?? "anon"}");
		if (scope.HasFlag(CacheScope.PerRole))
			dimensions.Add($"r:{ResolveRoleDigest(http)}");
		if (scope.HasFlag(CacheScope.PerBinding))
			dimensions.Add($"b:{ResolveBinding(http)}");
		if (scope.HasFlag(CacheScope.PerLocale))
			dimensions.Add($"l:{ResolveLocale(http)}");

		// Dimensions are appended in a fixed order (user, role, binding, locale) however the flags
		// are combined, so the same scope always yields the same key; parts are joined as they
		// are, without escaping any ':' inside them.
		return string.Join(':', dimensions);
	}

	private static string? ResolveUserId(HttpContext? http)
	{
		// Claims are read only for authenticated users; a missing id becomes "anon" in BuildKey.
		if (http?.User?.Identity?.IsAuthenticated != true)
		{
			// Unauthenticated: fall back to Items["UserId"] when a host has resolved identity earlier.
			return http?.Items["UserId"]?.ToString();
		}
		// Lookup order is the NameIdentifier claim, then "sub", then Items["UserId"].
		return http.User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)
			?? http.User.FindFirstValue("sub")
			?? http.Items["UserId"]?.ToString();
	}

	private static string ResolveRoleDigest(HttpContext? http)
	{
		if (http?.User == null) return "none";
		// Role values are sorted ordinally so the same role set in any claim order gives the same
		// digest, and SHA-256 keeps the dimension at 64 hex characters however many roles there
		// are.
		string joined = string.Join(',', http.User.FindAll(System.Security.Claims.ClaimTypes.Role)
				.Select(c => c.Value)
				.OrderBy(v => v, StringComparer.Ordinal));
		if (joined.Length == 0) return "none";
		byte[] digest = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(joined));
		return Convert.ToHexString(digest).ToLowerInvariant();
	}

	private static string ResolveBinding(HttpContext? http)
	{
		// Only a non-blank string item counts and is trimmed; any other type, null or blank maps
		// to "default".
		return http?.Items["DatabaseBinding"] is string b && !string.IsNullOrWhiteSpace(b) ? b.Trim() : "default";
	}

	private static string ResolveLocale(HttpContext? http)
	{
		string? lang = http?.Request?.Headers.AcceptLanguage.FirstOrDefault();
		if (string.IsNullOrWhiteSpace(lang)) return "default";
		// Takes the first header value's first language tag and drops its weight, e.g.
		// "de-DE;q=0.9, en" gives "de-DE".
		string first = lang.Split(',')[0].Split(';')[0].Trim();
		return first.Length == 0 ? "default" : first;
	}

	private async Task<T?> TryGetL1Async<T>(string key) where T : class
	{
		try
		{
			APIResult result = await this._actions.RunAction(new TalteRexComponentActionRequest
			{
				Action = TalteRex.Abstractions.Core.Actions.Get().Provider().L1Cache().Get,
				Data = new GetL1CacheModel { Key = key }
			});
			// The L1 entry comes back as the stored object; if it is not a T the as-cast yields
			// null and counts as a miss.
			return result.Success ? result.Data as T : null;
		}
		catch (Exception ex)
		{
			this._logger.LogWarning(ex, "L1 get failed for {Key}; treating as miss", key);
			return null;
		}
	}

	private async Task<T?> TryGetL2Async<T>(string key) where T : class
	{
		try
		{
			APIResult result = await this._actions.RunAction(new TalteRexComponentActionRequest
			{
				Action = TalteRex.Abstractions.Core.Actions.Get().Provider().L2Cache().Get,
				Data = new GetL2CacheModel { Key = key }
			});
			if (!result.Success || result.Data == null) return null;
			return CachePayloadSerializer.DeserializeTyped<T>(result.Data.ToString()!, tolerantOfPlainTypedJson: true);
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
			// A tier with no TTL stores the L1 entry with no expiration.
			_ = await this._actions.RunAction(new TalteRexComponentActionRequest
			{
				Action = TalteRex.Abstractions.Core.Actions.Get().Provider().L1Cache().Set,
				Data = new SetL1CacheModel
				{
					Key = key,
					Entry = payload,
					Expiration = tier.Ttl is { } ttl ? L1CacheExpiration.Absolute(ttl) : L1CacheExpiration.Never
				}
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
			// Version-invalidated entries never expire on their own; other entries honour the override first,
			// then the tier TTL.
			var l2Expiration = tier.UsesVersionInvalidation
				? L2CacheExpiration.Never
				: (l2TtlOverride.HasValue
					? L2CacheExpiration.Absolute(l2TtlOverride.Value)
					: (tier.Ttl.HasValue ? L2CacheExpiration.Absolute(tier.Ttl.Value) : L2CacheExpiration.Never));

			// The payload is serialized here into the form DeserializeTyped reads back in
			// TryGetL2Async and GetAndRemoveAsync.
			_ = await this._actions.RunAction(new TalteRexComponentActionRequest
			{
				Action = TalteRex.Abstractions.Core.Actions.Get().Provider().L2Cache().Set,
				Data = new SetL2CacheModel
				{
					Key = key,
					Value = CachePayloadSerializer.SerializeTyped(payload),
					Expiration = l2Expiration
				}
			});
		}
		catch (Exception ex)
		{
			// Write failures are swallowed, so a cache write never fails the caller's operation.
			this._logger.LogWarning(ex, "L2 set failed for {Key}; continuing", key);
		}
	}
}

/*
 * Wraps typed values for the shared tier in an envelope that pairs each value with a fingerprint
 * of its type's structure, and unwraps a value only when that fingerprint still matches.
 * Fingerprint walks the type recursively through Describe to build a text signature, hashes it
 * with SHA-256, and memoizes the result per Type. Serialize and Deserialize therefore agree only
 * when both run against the same type definition.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

using TalteRex.Abstractions.Providers.LayeredCache;

namespace TalteRex.Core.Internal;

// L2 rows outlive deploys. A deploy that changes a cached model's shape
// deserializes an old row into the new shape with every removed or
// renamed property silently defaulted, and a typed GetOrCreateAsync then
// short-circuits on any non-null value -- the stale, half-defaulted
// object gets served forever (this is what broke role-filtered agent
// menus fleet-wide: the action's [JsonInclude] private getters defaulted
// to empty, page access failed, agents fell back to "app as a user").
// Every typed L2 entry is therefore wrapped with a shape fingerprint
// derived from T itself; any mismatch is a cache break. Cross-deploy
// shape disagreement is resolved consciously -- it forces a cache miss,
// it never serves stale structure.
internal static class CachePayloadShape
{
	/// <summary>
	/// Memoized per Type for the life of the process. The signature depends only on the type
	/// definition, so a value computed once cannot go stale within a process.
	/// </summary>
	private static readonly ConcurrentDictionary<Type, string> Fingerprints = new ConcurrentDictionary<Type, string>();

	private const int MaxDepth = 4;

	private sealed class ShapedPayload<T>
	{
		[JsonPropertyName("$obrovikShape")]
		public string Shape { get; set; }

		[JsonPropertyName("value")]
		public T Value { get; set; }
	}

	public static string Serialize<T>(T payload) where T : class
	{
		string shape = Fingerprint(typeof(T));
		ShapedPayload<T> envelope = new ShapedPayload<T>() { Shape = shape, Value = payload };
		return CachePayloadSerializer.SerializeTyped<ShapedPayload<T>>(envelope);
	}

	public static T Deserialize<T>(string json) where T : class
	{
		ShapedPayload<T> envelope = CachePayloadSerializer.DeserializeTyped<ShapedPayload<T>>(json, true);
		// A null envelope, or an old row written without the envelope, has a null Shape that never
		// equals a fingerprint, so both read as a miss, just like a shape change.
		if (envelope?.Shape != Fingerprint(typeof(T))) return null;
		return envelope.Value;
	}

	public static string Fingerprint(Type type)
	{
		return Fingerprints.GetOrAdd(type, t =>
		{
			StringBuilder shape = new StringBuilder();
			Describe(t, shape, 0, new HashSet<Type>());

			byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(shape.ToString()));
			// Only the first 8 hash bytes are kept, giving 16 lowercase hex characters. For
			// example, a class Ns.A with int X and string Name signs as
			// "Ns.A{Name:System.String;X:System.Int32;}" before hashing.
			return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
		});
	}

	private static void Describe(Type type, StringBuilder shape, int depth, HashSet<Type> path)
	{
		shape.Append(type.FullName ?? type.Name);

		// Leaf types and anything at depth 4 or deeper contribute only their name, which bounds
		// the signature size for deep graphs. A change below that depth leaves the fingerprint
		// unchanged.
		if (depth >= MaxDepth ||
			type.IsPrimitive ||
			type.IsEnum ||
			type == typeof(string) ||
			type == typeof(decimal) ||
			type == typeof(DateTime) ||
			type == typeof(DateTimeOffset) ||
			type == typeof(Guid) ||
			type == typeof(object))
		{
			return;
		}

		if (!path.Add(type)) return; // cyclic type: name-only, already represented

		if (type.IsGenericType)
		{
			shape.Append('<');
			foreach (Type argument in type.GetGenericArguments())
			{
				Describe(argument, shape, depth + 1, path);
				shape.Append(',');
			}
			shape.Append('>');
		}
		else if (type.IsArray)
		{
			shape.Append('[');
			Describe(type.GetElementType(), shape, depth + 1, path);
			shape.Append(']');
		}

		// Collections contribute their name plus their generic or element types, but not their own
		// properties such as Count. String never reaches this point because it returned above.
		if (!typeof(IEnumerable).IsAssignableFrom(type))
		{
			shape.Append('{');
			// Sorting by name with an ordinal comparison makes the signature independent of the
			// order reflection returns properties in. Indexers are skipped because they carry no
			// serialized value.
			foreach (MemberInfo member in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
				.Where(p => p.GetIndexParameters().Length == 0 && (p.GetAccessors().Length > 0 || p.IsDefined(typeof(JsonIncludeAttribute))))
				.Cast<MemberInfo>()
				.Concat(type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.IsDefined(typeof(JsonIncludeAttribute))))
				.OrderBy(m => m.Name, StringComparer.Ordinal))
			{
				shape.Append(member.Name).Append(':');
				Describe(member is PropertyInfo property ? property.PropertyType : ((FieldInfo)member).FieldType, shape, depth + 1, path);
				shape.Append(';');
			}
			shape.Append('}');
		}

		// Removing the type on the way out lets it be described in full again in a sibling branch,
		// so only true cycles along a single chain are cut short.
		path.Remove(type);
	}
}

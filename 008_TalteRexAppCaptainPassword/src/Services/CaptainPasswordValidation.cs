/*
 * Turns client input into values fit to persist, or throws the exception built by `Fail` with the
 * field name as detail. Blob checks run emptiness first, then UTF-8 byte size, then a
 * version-prefixed pattern, so oversized input reports ITEM_TOO_LARGE before any regex runs.
 * Base64url values are also decoded to check their byte length. KDF parameters are parsed,
 * restricted to a flat object and re-serialized. Most failures share the INVALID_CIPHERTEXT code
 * and differ only in their detail string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.App.Captain.Password.Constants;
using TalteRex.App.Captain.Password.Extensions;

namespace TalteRex.App.Captain.Password.Services;

/// <summary>
/// Shared request validation. Ciphertext blobs must match their version prefix
/// (<c>v1.</c> / <c>s1.</c>); KDF parameters are checked as a small object of scalar values.
/// </summary>
internal static class CaptainPasswordValidation {
    /// <summary>
    /// Matches "v1." followed by two dot-separated, non-empty runs of unpadded base64url
    /// characters. For example, "v1.abc.def" passes, but "v1.abc" and "v1.abc.de=" fail. The 50 ms
    /// timeout bounds each match.
    /// </summary>
    private static readonly Regex SymmetricBlob = new(
        @"^v1\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(50));

    /// <summary>
    /// Matches "s1." plus exactly one base64url run, so a sealed key contains no further dots.
    /// </summary>
    private static readonly Regex SealedKeyBlob = new(
        @"^s1\.[A-Za-z0-9_-]+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(50));

    private static readonly Regex Base64UrlValue = new(
        @"^[A-Za-z0-9_-]+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(50));

    /// <summary>
    /// Builds but never throws the exception; callers write `throw Fail(...)`. A null or empty
    /// detail leaves the bare code.
    /// </summary>
    public static TalteRexException Fail(ErrorCode code, string detail = null) =>
        new(string.IsNullOrEmpty(detail) ? code : code.WithAdditionalInformation(detail));

    public static string RequireSymmetricBlob(string value, string field, int maxBytes) {
        return RequireBlob(value, field, maxBytes, SymmetricBlob);
    }

    public static string RequireSealedKey(string value, string field) {
        // Every sealed key shares a fixed 4 KiB UTF-8 cap.
        return RequireBlob(value, field, 4 * 1024, SealedKeyBlob);
    }

    public static string AllowSymmetricBlob(string value, string field, int maxBytes) {
        // A blank optional value becomes null instead of being rejected.
        return string.IsNullOrWhiteSpace(value) ? null : RequireSymmetricBlob(value, field, maxBytes);
    }

    private static string RequireBlob(string value, string field, int maxBytes, Regex pattern) {
        if (string.IsNullOrWhiteSpace(value)) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, field);
        }
        // The size is counted in UTF-8 bytes, not characters, and is checked before the pattern,
        // so the regex never scans more than `maxBytes` of input.
        if (Encoding.UTF8.GetByteCount(value) > maxBytes) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_ITEM_TOO_LARGE, field);
        }
        try {
            if (!pattern.IsMatch(value)) {
                throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, field);
            }
        } catch (RegexMatchTimeoutException) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, field);
        }
        return value;
    }

    public static string RequireBase64UrlValue(string value, string field, int minBytes, int maxBytes) {
        if (string.IsNullOrWhiteSpace(value)) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, field);
        }
        if (Encoding.UTF8.GetByteCount(value) > 4 * 1024) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_ITEM_TOO_LARGE, field);
        }
        try {
            if (!Base64UrlValue.IsMatch(value)) {
                throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, field);
            }
        } catch (RegexMatchTimeoutException) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, field);
        }

        int decodedLength;
        try {
            // Maps base64url to standard base64 and restores padding from the length mod 4. For
            // example, 22 characters have remainder 2, get "==" and decode to 16 bytes. A
            // remainder of 1, as with 5 characters, gets no padding and throws `FormatException`
            // below.
            var normalized = value.Replace('-', '+').Replace('_', '/');
            var padding = (normalized.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
            decodedLength = Convert.FromBase64String(normalized + padding).Length;
        }
        catch (FormatException) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, field);
        }
        // `minBytes` and `maxBytes` bound the decoded bytes, while the encoded text is separately
        // capped at 4 KiB above.
        if (decodedLength < minBytes || decodedLength > maxBytes) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, field);
        }
        return value;
    }

    public static string AllowBase64UrlValue(string value, string field, int minBytes, int maxBytes) =>
        string.IsNullOrWhiteSpace(value) ? null : RequireBase64UrlValue(value, field, minBytes, maxBytes);

    /// <summary>
    /// A client-supplied id after a canonical-UUID check (hyphenated "D" format, not empty).
    /// </summary>
    public static Guid RequireClientId(string value, string field) {
        // Only the hyphenated 36-character "D" form passes once surrounding whitespace is trimmed.
        // Braced or 32-digit forms are rejected.
        if (string.IsNullOrWhiteSpace(value)
            || !Guid.TryParseExact(value.Trim(), "D", out var id) || id == Guid.Empty) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, field);
        }
        return id;
    }

    public static Guid RequireReference(Guid value) {
        if (value == Guid.Empty) {
            // An unset reference is reported as NOT_FOUND rather than as invalid input.
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND);
        }
        return value;
    }

    /// <summary>
    /// The KDF parameter object a client submits on write, serialized once to a JSON string,
    /// validated and re-serialized in normalized form.
    /// </summary>
    public static string RequireKdfParams(object value) {
        if (value is null) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, "KdfParams");
        }
        string serialized;
        try {
            // A string is taken as already-serialized JSON. Any other object, such as a bound
            // `JsonElement`, is serialized once, and any failure while doing so becomes
            // INVALID_CIPHERTEXT.
            serialized = value is string preserved
                ? preserved
                : JsonSerializer.Serialize(value);
        }
        catch (Exception) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, "KdfParams");
        }
        if (Encoding.UTF8.GetByteCount(serialized) > 4 * 1024) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_ITEM_TOO_LARGE, "KdfParams");
        }
        // Accepted shape: a top-level JSON object of 1–20 entries with scalar string, number or
        // boolean values only (no null, arrays or nested objects).
        JsonDocument document;
        try {
            document = JsonDocument.Parse(serialized);
        }
        catch (JsonException) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, "KdfParams");
        }
        using (document) {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) {
                throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, "KdfParams");
            }
            var entries = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var prop in root.EnumerateObject()) {
                // The count check runs before each add, so 20 distinct names pass and a 21st
                // fails. A repeated name overwrites its entry without raising the count.
                if (entries.Count >= 20) {
                    throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, "KdfParams");
                }
                entries[prop.Name] = prop.Value.ValueKind switch {
                    JsonValueKind.String => prop.Value.GetString() ?? string.Empty,
                    JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? l : prop.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, "KdfParams"),
                };
            }
            // An empty object "{}" is rejected.
            if (entries.Count == 0) {
                throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, "KdfParams");
            }
            // Re-serialize the validated object: repeated keys keep the last value, numbers are
            // normalized and caller whitespace is removed before persistence.
            serialized = JsonSerializer.Serialize(entries);
        }
        return serialized;
    }

    public static string RequireKdfAlgorithm(string value) {
        // The comparison is exact and case-sensitive after trimming, and the method returns the
        // allowed list's own string.
        var trimmed = (value ?? string.Empty).Trim();
        foreach (var allowed in CaptainPasswordKdfAlgorithms.Allowed) {
            if (string.Equals(trimmed, allowed, StringComparison.Ordinal)) {
                return allowed;
            }
        }
        throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, "KdfAlgorithm");
    }

    public static string RequireRole(string value) {
        // Roles are case-sensitive after trimming, so "owner" is rejected.
        var role = (value ?? string.Empty).Trim();
        return role is "OWNER" or "EDITOR" or "VIEWER"
            ? role
            : throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_FORBIDDEN_ROLE, "Role");
    }

    public static int RequireExpectedRevision(int value, string field) {
        // Zero is accepted; only negative values fail.
        return value >= 0
            ? value
            : throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, field);
    }

    public static int RequireKeyVersion(int value) {
        // Both bounds are inclusive, so 0 fails and 1 passes.
        return value is >= 1 and <= 2_000_000_000
            ? value
            : throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, "KeyVersion");
    }

    public static void RequireBatchSize(int count, int maximum, string field) {
        // An empty batch fails with the caller's field name. An oversized one reports
        // LIMIT_REACHED with the fixed detail BATCH_TOO_LARGE, whatever the field.
        if (count <= 0) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, field);
        }
        if (count > maximum) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_LIMIT_REACHED, "BATCH_TOO_LARGE");
        }
    }

    public static void RequireDistinct(IReadOnlyCollection<Guid> ids) {
        // `ids` must not be null. Any repeated Guid fails with DUPLICATE_ID.
        if (ids.Distinct().Count() != ids.Count) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, "DUPLICATE_ID");
        }
    }

    public static void RequireHeadroom(int current, int ceiling, string detail) {
        // This checks room for one more before adding. With a ceiling of 100, a current count of
        // 99 passes and 100 fails.
        if (current >= ceiling) {
            throw Fail(ErrorCodes.Get().CaptainPasswordApp().OBROVIK_APP_CAPTAIN_PASSWORD_LIMIT_REACHED, detail);
        }
    }
}

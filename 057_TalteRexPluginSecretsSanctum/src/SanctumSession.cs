/*
 * Keeps a token session for a Vault-style secrets service, minting a token by POSTing to a fixed
 * token path through the component context's HTTP client and renewing it before it expires.
 * Callers run EnsureValidAsync before using VaultHeaders or BuildUrl: it mints when the token or
 * namespace is missing or expired, renews once the renew time has passed, and mints again if
 * renewal fails. All mutable fields are read and written under one lock, while the HTTP calls run
 * outside it. The parsing helpers read loosely typed JSON and accept alternate casings and
 * string-encoded values.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Secrets.Sanctum;

/// <summary>
/// Thrown when minting fails; ErrorCode is never null, because a missing code becomes an empty
/// string.
/// </summary>
internal sealed class SanctumSessionException : Exception
{
    public SanctumSessionException(string errorCode, string message)
        : base(message)
    {
        ErrorCode = errorCode ?? "";
    }

    public string ErrorCode { get; }
}

internal sealed class SanctumSession
{
    private const string TokenUrl = "/api/v1/sanctum/token";
    private const string DefaultAddress = "https://sanctum.example";
    /// <summary>
    /// Subtracted from the renew time, so renewal starts five minutes before the midpoint of the
    /// token lifetime.
    /// </summary>
    private static readonly TimeSpan RenewSkew = TimeSpan.FromMinutes(5);

    private readonly IComponentContext _componentContext;
    private readonly object _lock = new();

    private string? _token;
    private string? _namespace;
    /// <summary>
    /// Starts at the default so BuildUrl works before the first mint; Invalidate leaves it
    /// unchanged, so a minted address survives a reset.
    /// </summary>
    private string _address = DefaultAddress;
    private string? _accessor;
    private DateTimeOffset _expiresAtUtc;
    private DateTimeOffset _renewAtUtc;

    public SanctumSession(IComponentContext componentContext)
    {
        _componentContext = componentContext;
    }

    public string? Accessor { get { lock (_lock) { return _accessor; } } }
    public string Address { get { lock (_lock) { return _address; } } }
    public string? Namespace { get { lock (_lock) { return _namespace; } } }

    /// <summary>
    /// Both flags come from one snapshot taken under the lock, and the awaited HTTP work runs only
    /// after the lock is released, because C# does not allow await inside a lock block.
    /// </summary>
    public async Task EnsureValidAsync()
    {
        bool needMint;
        bool needRenew;
        lock (_lock)
        {
            // The default DateTimeOffset and the MinValue set by Invalidate both lie in the past,
            // so a fresh or invalidated session always takes the mint path.
            needMint = string.IsNullOrWhiteSpace(_token)
                       || string.IsNullOrWhiteSpace(_namespace)
                       || DateTimeOffset.UtcNow >= _expiresAtUtc;
            needRenew = !needMint && DateTimeOffset.UtcNow >= _renewAtUtc;
        }

        if (needMint)
        {
            await MintAsync().ConfigureAwait(false);
            return;
        }

        // A renewal that fails or throws returns false and falls back to a full mint; exceptions
        // from MintAsync propagate to the caller.
        if (needRenew
            && !await TryRenewAsync().ConfigureAwait(false))
        {
            await MintAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds a new dictionary with case-insensitive keys on each call, and throws if no token and
    /// namespace are held.
    /// </summary>
    public IReadOnlyDictionary<string, string> VaultHeaders()
    {
        lock (_lock)
        {
            if (string.IsNullOrWhiteSpace(_token) || string.IsNullOrWhiteSpace(_namespace))
            {
                throw new InvalidOperationException("Sanctum session is not minted.");
            }

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["X-Vault-Token"] = _token!,
                ["X-Vault-Namespace"] = _namespace!,
            };
        }
    }

    public string BuildUrl(string vaultPath)
    {
        string address;
        lock (_lock) { address = _address.TrimEnd('/'); }

        var path = vaultPath.TrimStart('/');
        if (!path.StartsWith("v1/", StringComparison.OrdinalIgnoreCase))
        {
            path = "v1/" + path;
        }

        return address + "/" + path;
    }

    /// <summary>
    /// After this call, the next EnsureValidAsync mints a new token.
    /// </summary>
    public void Invalidate()
    {
        lock (_lock)
        {
            _token = null;
            _namespace = null;
            _accessor = null;
            _expiresAtUtc = DateTimeOffset.MinValue;
            _renewAtUtc = DateTimeOffset.MinValue;
        }
    }

    // ------------------------------------------------------------------ mint

    private async Task MintAsync()
    {
        var response = await _componentContext.Http.PostAsync(TokenUrl, null).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new SanctumSessionException(
                TryReadErrorCode(response.Content) ?? "",
                $"Sanctum token mint failed: {response.StatusCode}");
        }

        // An empty body is parsed as "{}", so it fails the Success check with the generic message,
        // while malformed JSON throws a JsonException from Parse.
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(response.Content) ? "{}" : response.Content);
        var root = document.RootElement;

        // Success may be a JSON boolean or a string such as "true"; the error message prefers
        // AdditionalErrorInformation, then Message.
        if (!TryGetBool(root, "Success", out var success) || !success)
        {
            throw new SanctumSessionException(
                GetString(root, "ErrorCode") ?? "",
                GetString(root, "AdditionalErrorInformation")
                ?? GetString(root, "Message")
                ?? "Sanctum token mint returned Success=false.");
        }

        if (!root.TryGetProperty("Data", out var data) || data.ValueKind != JsonValueKind.Object)
        {
            throw new SanctumSessionException("", "Sanctum token mint returned no Data.");
        }

        // Each field accepts a PascalCase or lowercase name; ttl falls back to 172800 seconds when
        // it is absent or not an integer.
        var token = GetString(data, "Token", "token");
        var ns = GetString(data, "Namespace", "namespace");
        var address = GetString(data, "Address", "address") ?? DefaultAddress;
        var accessor = GetString(data, "Accessor", "accessor");
        var ttl = GetInt(data, "Ttl", "ttl") ?? 172800;

        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(ns))
        {
            throw new SanctumSessionException("", "Sanctum token mint missing Token or Namespace.");
        }

        ApplySession(token!, ns!, address.TrimEnd('/'), accessor, ttl);
        Console.WriteLine($"[SanctumSecrets] Token minted (accessor={accessor ?? "n/a"}, ttl={ttl}s, namespace={ns}, address={address.TrimEnd('/')}).");
    }

    // ------------------------------------------------------------------ renew

    private async Task<bool> TryRenewAsync()
    {
        string url;
        IReadOnlyDictionary<string, string> headers;
        string? accessor;
        try
        {
            // URL and headers are built inside a try because VaultHeaders throws if the session
            // was invalidated; that case returns false so the caller mints instead.
            url = BuildUrl("auth/token/renew-self");
            headers = VaultHeaders();
            accessor = Accessor;
        }
        catch
        {
            return false;
        }

        try
        {
            var response = await _componentContext.Http
                .PostAsync(url, content: null, headers: headers)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"[SanctumSecrets] Renew failed (accessor={accessor ?? "n/a"}): {response.StatusCode}. Will re-mint.");
                return false;
            }

            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(response.Content) ? "{}" : response.Content);
            var root = document.RootElement;
            var ttl = 172800;
            // The new lifetime comes from auth.lease_duration, else from data.ttl or
            // data.lease_duration, else from the 172800-second default.
            if (root.TryGetProperty("auth", out var auth) && auth.ValueKind == JsonValueKind.Object)
            {
                ttl = GetInt(auth, "lease_duration") ?? ttl;
            }
            else if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            {
                ttl = GetInt(data, "ttl", "lease_duration") ?? ttl;
            }

            lock (_lock)
            {
                // If Invalidate ran during the request, the renewal result is dropped, and
                // returning false makes the caller mint.
                if (string.IsNullOrWhiteSpace(_token))
                {
                    return false;
                }

                _expiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, ttl));
                // Uses the same timing rule as ApplySession, but keeps the current token and
                // namespace.
                _renewAtUtc = DateTimeOffset.UtcNow.AddSeconds(Math.Max(30d, ttl / 2d)) - RenewSkew;
            }

            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SanctumSecrets] Renew error (accessor={accessor ?? "n/a"}): {ex.Message}. Will re-mint.");
            return false;
        }
    }

    private void ApplySession(string token, string ns, string address, string? accessor, int ttlSeconds)
    {
        lock (_lock)
        {
            _token = token;
            _namespace = ns;
            // Also guards callers that pass an empty address, falling back to the default.
            _address = string.IsNullOrWhiteSpace(address) ? DefaultAddress : address;
            _accessor = accessor;
            _expiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, ttlSeconds));
            // With ttl 3600, expiry is 3600 s away and renewal falls due at 1800 − 300 = 1500 s;
            // with ttl 30, expiry is clamped to 60 s and the renew time (30 − 300 s) is already
            // past, so every EnsureValidAsync renews.
            _renewAtUtc = DateTimeOffset.UtcNow.AddSeconds(Math.Max(30d, ttlSeconds / 2d)) - RenewSkew;
        }
    }

    // ---------------------------------------------------------------- parsing

    private static string? TryReadErrorCode(string? content)
    {
        // Returns null for empty or non-JSON bodies, so an error status still produces a
        // SanctumSessionException with an empty code.
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(content);
            return GetString(document.RootElement, "ErrorCode");
        }
        catch
        {
            return null;
        }
    }

    private static bool TryGetBool(JsonElement element, string name, out bool value)
    {
        value = false;
        if (!element.TryGetProperty(name, out var property))
        {
            return false;
        }

        if (property.ValueKind == JsonValueKind.True || property.ValueKind == JsonValueKind.False)
        {
            value = property.GetBoolean();
            return true;
        }

        // Non-boolean values are parsed from their text, so "True" counts as true, but a number
        // such as 1 is rejected.
        return bool.TryParse(property.ToString(), out value);
    }

    private static string? GetString(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out var property))
            {
                // Non-string values return their raw JSON text, so the number 5 yields "5"; blank
                // values move on to the next name.
                var value = property.ValueKind == JsonValueKind.String ? property.GetString() : property.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
        }

        return null;
    }

    private static int? GetInt(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out var property))
            {
                // Fractions or values outside the Int32 range fail here, and their text also fails
                // int.TryParse below, so the search moves to the next name; a string "3600" parses
                // through the text path.
                if (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var number))
                {
                    return number;
                }

                if (int.TryParse(property.ToString(), out number))
                {
                    return number;
                }
            }
        }

        return null;
    }
}

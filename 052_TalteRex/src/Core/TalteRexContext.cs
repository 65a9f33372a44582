/*
 * Provides instance settings by combining a one-time environment snapshot with values peeked from
 * the component config store. TalteRexEnvironmentLoader reads the OBROVIK_ variables and builds an
 * immutable snapshot. TalteRexContext answers the environment-backed properties straight from that
 * snapshot. It falls back to the OBROVIK_CORE config entries for the hub channel, root user id and
 * setup status.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Core.Stores;

namespace TalteRex.Core;

/// <summary>
/// Instance identity (env), the hub channel override, and the root user and
/// setup status. The env values are read from the snapshot; the channel
/// fallback, root user and status come from the cached core config.
/// </summary>
internal sealed class TalteRexContext : ITalteRexContext
{
    private readonly TalteRexEnvironmentSnapshot _env;
    private readonly ComponentConfigStore _configStore;

    public TalteRexContext(
        TalteRexEnvironmentSnapshot env,
        ComponentConfigStore configStore)
    {
        _configStore = configStore;
        _env = env;
    }

    public string InstanceId => _env.InstanceId;

    public string? ChannelOverride
    {
        get
        {
            // Precedence example: an environment override of 'beta' wins. If it is blank, a
            // configured OBROVIK_HUB_CHANNEL of 'nightly' is used. If both are blank, the result is
            // 'stable'.
            if (!string.IsNullOrWhiteSpace(_env.ChannelOverride))
            {
                return _env.ChannelOverride;
            }

            // Cache only — must not trigger a store read.
            var configured = _configStore.PeekConfig("OBROVIK_CORE", "OBROVIK_HUB_CHANNEL")?.ToString();
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return configured;
            }

            return "stable";
        }
    }

    /// <summary>
    /// Yields Guid.Empty when the config value is missing, is not a string or is not a valid GUID.
    /// In that case IsRoot(Guid.Empty) returns true.
    /// </summary>
    public Guid RootUserId => _configStore.PeekConfig("OBROVIK_CORE", "OBROVIK_ROOT_USER_ID") is string rootUserId &&
                              Guid.TryParse(rootUserId, out var id)
        ? id
        : Guid.Empty;

    /// <summary>Raw root setup-status string; matches NOT_INITIALIZED / INITIALIZED_NO_ROOT / INITIALIZED.</summary>
    public string InitializeStatus =>
        _configStore.PeekConfig("OBROVIK_CORE", "OBROVIK_STATUS") as string ?? "NOT_INITIALIZED";

    public bool IsRoot(Guid userId) => userId == RootUserId;

    public bool IsProduction => _env.IsProduction;

    public bool IsManaged => _env.IsManaged;

    public string? InstanceJwt => _env.InstanceJwt;

    public string? PlatformConnectionString => _env.PlatformConnectionString;

    public string ApiBaseUrl => _env.ApiBaseUrl;
}

/// <summary>
/// `OBROVIK_INSTANCE_ID` is the instance id (process-level).
/// `OBROVIK_INSTANCE_ACCESS_CODE` is the instance access code. Channel override is optional, env-only.
/// `OBROVIK_MANAGED=true` marks a managed instance;
/// `OBROVIK_INSTANCE_JWT` is the instance JWT; `OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING`
/// is the platform connection string; `OBROVIK_API_BASE_URL` overrides the hub API base.
/// </summary>
internal static class TalteRexEnvironmentLoader
{
    public static TalteRexEnvironmentSnapshot Load(
        Microsoft.AspNetCore.Hosting.IWebHostEnvironment webEnv)
    {
        // Only InstanceId gets a default, the empty string; the other variables stay null when
        // they are unset.
        var instanceId = Environment.GetEnvironmentVariable("OBROVIK_INSTANCE_ID") ?? "";
        var accessCode = Environment.GetEnvironmentVariable("OBROVIK_INSTANCE_ACCESS_CODE");
        var override_ = Environment.GetEnvironmentVariable("OBROVIK_HUB_CHANNEL_OVERRIDE");
        // Only a case-insensitive 'true' marks the instance as managed; values such as '1' or
        // 'yes' leave it false.
        var managed = string.Equals(
            Environment.GetEnvironmentVariable("OBROVIK_MANAGED"),
            "true",
            StringComparison.OrdinalIgnoreCase);
        var jwt = Environment.GetEnvironmentVariable("OBROVIK_INSTANCE_JWT");
        var platformCs = Environment.GetEnvironmentVariable("OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING");
        var apiBaseUrl = Environment.GetEnvironmentVariable("OBROVIK_API_BASE_URL");
        // Reading IsActive forces the one-time standalone resolution, and its console message,
        // while the environment is being loaded.
        _ = StandaloneMode.IsActive;
        return new TalteRexEnvironmentSnapshot(
            instanceId,
            accessCode,
            webEnv.IsProduction(),
            override_,
            managed,
            jwt,
            platformCs,
            apiBaseUrl);
    }
}

/// <summary>
/// Every property is get-only and set in the constructor, so a snapshot never changes after it is
/// built.
/// </summary>
public sealed class TalteRexEnvironmentSnapshot
{
    public string InstanceId { get; }
    public string? AccessCode { get; }
    public bool IsProduction { get; }
    public string? ChannelOverride { get; }
    public bool IsManaged { get; }
    public string? InstanceJwt { get; }
    public string? PlatformConnectionString { get; }
    public string ApiBaseUrl { get; }

    public TalteRexEnvironmentSnapshot(
        string instanceId,
        string? accessCode,
        bool isProduction,
        string? channelOverride,
        bool isManaged = false,
        string? instanceJwt = null,
        string? platformConnectionString = null,
        string? apiBaseUrl = null)
    {
        InstanceId = instanceId;
        AccessCode = accessCode;
        IsProduction = isProduction;
        ChannelOverride = channelOverride;
        IsManaged = isManaged;
        InstanceJwt = instanceJwt;
        PlatformConnectionString = platformConnectionString;
        // A set base URL is trimmed of whitespace and trailing slashes, so a value ending in
        // '/api//' is stored ending in '/api'. A blank value falls back to the built-in hub
        // address.
        ApiBaseUrl = string.IsNullOrWhiteSpace(apiBaseUrl)
            ? "https://api.hub.example"
            : apiBaseUrl.Trim().TrimEnd('/');
    }
}

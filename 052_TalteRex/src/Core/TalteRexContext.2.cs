/*
 * Implements ITalteRexContext by joining a fixed environment snapshot with values read from the
 * component config store under "OBROVIK_CORE". Environment members pass straight through.
 * Config-backed members are looked up again on every access and fall back to defaults when the
 * value is missing.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Core.Stores;

namespace TalteRex.Core;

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

    /// <summary>
    /// Precedence runs as follows: a non-blank environment override wins, then a non-blank
    /// configured channel, then "stable".
    /// </summary>
    public string ChannelOverride
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_env.ChannelOverride))
            {
                return _env.ChannelOverride!;
            }

            var channel = _configStore.PeekConfig(
                        "OBROVIK_CORE",
                        "OBROVIK_HUB_CHANNEL")?.ToString();

            return !string.IsNullOrWhiteSpace(channel) ? channel! : "stable";
        }
    }

    public Guid RootUserId
    {
        get
        {
            var raw = _configStore.PeekConfig(
                "OBROVIK_CORE",
                "OBROVIK_ROOT_USER_ID") as string;

            // A missing or unparseable value yields Guid.Empty.
            return Guid.TryParse(raw, out var id) ? id : Guid.Empty;
        }
    }

    /// <summary>
    /// A stored value that is not a string also reads as "NOT_INITIALIZED", because "as" turns it
    /// into null.
    /// </summary>
    public string InitializeStatus =>
        _configStore.PeekConfig(
            "OBROVIK_CORE",
            "OBROVIK_STATUS") as string
        ?? "NOT_INITIALIZED";

    /// <summary>
    /// When no root user is configured, RootUserId is Guid.Empty, so IsRoot(Guid.Empty) returns
    /// true.
    /// </summary>
    public bool IsRoot(Guid userId) => userId == RootUserId;

    public bool IsProduction => _env.IsProduction;
    public bool IsManaged => _env.IsManaged;
    public string? InstanceJwt => _env.InstanceJwt;
    public string? PlatformConnectionString => _env.PlatformConnectionString;
    public string ApiBaseUrl => _env.ApiBaseUrl;
}

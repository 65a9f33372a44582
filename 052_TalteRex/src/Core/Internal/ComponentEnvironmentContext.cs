/*
 * Exposes read-only facts about the workspace instance to a component and gates its access to
 * environment variables. Instance values pass straight through from the workspace context, except
 * standalone mode, which comes from a process-wide flag. GetEnv checks the name against the
 * component's allowed-key permissions before reading. It serves the platform connection string
 * from the workspace context instead of the process environment.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Internal;

internal sealed class ComponentEnvironmentContext : IComponentEnvironmentContext
{
    private readonly string _componentCode;
    private readonly ITalteRexContext _workspaceContext;
    private readonly TalteRexComponentPermissions _permissions;

    // The platform connection string is read via the internal context rather
    // than from a general env var, once the env key allowlist permits it.
    private const string PlatformConnectionStringKey = "OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING";

    public ComponentEnvironmentContext(
        string componentCode,
        ITalteRexContext workspaceContext,
        TalteRexComponentPermissions permissions)
    {
        _componentCode = componentCode;
        _workspaceContext = workspaceContext;
        _permissions = permissions;
    }

    public string InstanceId => _workspaceContext.InstanceId;
    public bool IsProduction => _workspaceContext.IsProduction;
    public bool IsManaged => _workspaceContext.IsManaged;
    public bool IsStandalone => StandaloneMode.IsActive;
    public string ChannelOverride => _workspaceContext.ChannelOverride;
    public string ApiBaseUrl => _workspaceContext.ApiBaseUrl;

    public bool IsRoot(Guid userId)
    {
        return _workspaceContext.IsRoot(userId);
    }

    public string? GetEnv(string name)
    {
        // Blank names and names outside the allowlist throw instead of returning null, so a null
        // result means only that an allowed variable is unset.
        if (string.IsNullOrWhiteSpace(name) || !IsEnvKeyAllowed(name))
            throw new UnauthorizedAccessException(
                $"Component '{_componentCode}' cannot access environment variable '{name}'");

        if (string.Equals(name, PlatformConnectionStringKey, StringComparison.OrdinalIgnoreCase))
            return _workspaceContext.PlatformConnectionString;

        return System.Environment.GetEnvironmentVariable(name);
    }

    private bool IsEnvKeyAllowed(string name)
    {
        var allowedEnvKeys = _permissions.ALLOWED_ENV_KEYS;
        // No allowlist, or an empty one, denies every name.
        if (allowedEnvKeys == null || allowedEnvKeys.Count == 0)
            return false;

        // An entry matches in three ways: * admits every name, a plain entry matches an exact name
        // ignoring case, and an entry ending in * matches by prefix. For example, APP_* admits
        // app_region but not MY_APP.
        return allowedEnvKeys.Any(entry =>
        {
            if (entry == "*") return true;
            if (string.Equals(entry, name, StringComparison.OrdinalIgnoreCase)) return true;
            if (entry.EndsWith("*", StringComparison.Ordinal))
                return name.StartsWith(entry[..^1], StringComparison.OrdinalIgnoreCase);
            return false;
        });
    }
}

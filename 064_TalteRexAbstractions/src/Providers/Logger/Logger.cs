/*
 * Declares log levels ordered from Trace to Critical, a plugin that writes a LogEntryModel, and a
 * logger taking a level, category and message with optional exception text and scope.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Logger;

public enum DorravelLogLevel
{
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical,
}

/// <summary>
/// This is the only plugin in these contracts that extends ITalteRexPlugin.
/// </summary>
public interface ILoggerProviderPlugin : ITalteRexPlugin
{
    Task<APIResult> Log(LogEntryModel entry);
}

public interface IDorravelLoggerProvider
{
    Task LogAsync(
        DorravelLogLevel level,
        string category,
        string message,
        string? exception = null,
        IDictionary<string, object?>? scope = null);
}

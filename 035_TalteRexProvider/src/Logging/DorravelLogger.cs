/*
 * Turns each log call into a LogEntryModel and hands it to every logger plugin that the supplied
 * accessor returns at that moment. Plugin tasks are not awaited. A faulted task or a synchronous
 * throw is written to the console, and the loop moves on to the next plugin. A per-async-flow flag
 * drops log calls made while an entry is being forwarded, so a plugin that logs cannot recurse
 * into itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalteRex.Abstractions.Providers.Logger;
using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.Logging;
/// <summary>
/// A minimal ILogger that delegates all log calls to registered ILoggerProviderPlugin plugins.
/// </summary>
public class DorravelLogger : ILogger
{
  private readonly string _category;
  /// <summary>
  /// Invoked on every Log call, so plugins loaded after this logger was created are still reached.
  /// </summary>
  private readonly Func<IEnumerable<ILoggerProviderPlugin>> _pluginsAccessor;
  private readonly IExternalScopeProvider _scopeProvider;

  public DorravelLogger(string category, Func<IEnumerable<ILoggerProviderPlugin>> pluginsAccessor, IExternalScopeProvider scopeProvider)
  {
    _category = category;
    _pluginsAccessor = pluginsAccessor;
    _scopeProvider = scopeProvider;
  }

  public IDisposable BeginScope<TState>(TState state)
  {
    // With no scope provider, a shared do-nothing scope is returned so callers can always dispose
    // the result.
    return _scopeProvider?.Push(state) ?? NullScope.Instance;
  }
  public bool IsEnabled(LogLevel logLevel) => true;

  /// <summary>
  /// Static but AsyncLocal, so the flag belongs to the async flow rather than the logger instance;
  /// it is true only while Log is forwarding.
  /// </summary>
  private static readonly AsyncLocal<bool> _isForwarding = new();

  public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
  {
    if (!IsEnabled(logLevel) || _isForwarding.Value)
      return;
    // Without a formatter the state's ToString is used, and a null state gives an empty message.
    var message = formatter != null ? formatter(state, exception) : state?.ToString() ?? string.Empty;
    var entry = new LogEntryModel
    {
      Category = _category,
      Level = MapLogLevel(logLevel),
      Message = message,
      Exception = exception?.ToString(),
      Timestamp = DateTime.UtcNow
    };
    _isForwarding.Value = true;
    try
    {
      var plugins = _pluginsAccessor?.Invoke() ?? Enumerable.Empty<ILoggerProviderPlugin>();
      foreach (var plugin in plugins)
      {
        if (plugin != null)
        {
          try
          {
            var task = plugin.Log(entry);
            // The continuation runs only if the task faults, on the completing thread, so Log
            // never waits for a plugin.
            task?.ContinueWith(t =>
            {
              Console.WriteLine($"[DorravelLogger] Plugin '{plugin.GetCode()}' failed to log: {t.Exception}");
            },
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
          }
          catch (Exception ex)
          {
            Console.WriteLine($"[DorravelLogger] Plugin '{plugin.GetCode()}' threw synchronously: {ex}");
          }
        }
      }
    }
    finally
    {
      // Reset in finally so an exception from the accessor cannot leave this flow muted.
      _isForwarding.Value = false;
    }
  }

  private DorravelLogLevel MapLogLevel(LogLevel level)
  {
    // Levels outside the six named ones, such as LogLevel.None, map to Debug.
    return level switch
    {
      LogLevel.Trace => DorravelLogLevel.Trace,
      LogLevel.Debug => DorravelLogLevel.Debug,
      LogLevel.Information => DorravelLogLevel.Information,
      LogLevel.Warning => DorravelLogLevel.Warning,
      LogLevel.Error => DorravelLogLevel.Error,
      LogLevel.Critical => DorravelLogLevel.Critical,
      _ => DorravelLogLevel.Debug
    };
  }
}

// Simple no-op scope for BeginScope
internal class NullScope : IDisposable
{
  public static NullScope Instance { get; } = new();
  public void Dispose() { }
}

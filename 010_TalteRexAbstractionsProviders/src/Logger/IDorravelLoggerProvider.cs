/*
 * Asynchronous logging sink; the exception arrives as text and the scope as an optional key-value
 * map.
 */
namespace TalteRex.Abstractions.Providers.Logger
{
    public interface IDorravelLoggerProvider
    {
        Task LogAsync(
            DorravelLogLevel level,
            string category,
            string message,
            string? exception = null,
            IDictionary<string, object>? scope = null);
    }
}

/*
 * One stored log record with level, category, message, optional exception text and scope.
 */
namespace TalteRex.Abstractions.Providers.Logger
{
    public class LogEntryModel
    {
        /// <summary>
        /// Defaults to the UTC time at which the entry is constructed, not the time it is written.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        public DorravelLogLevel Level { get; set; }

        public string Category { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        public string? Exception { get; set; }

        public string? ScopeJson { get; set; }
    }
}

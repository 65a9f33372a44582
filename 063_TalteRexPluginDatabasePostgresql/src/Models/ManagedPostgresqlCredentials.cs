/*
 * Holds the primary and runtime connection details for a managed PostgreSQL service in init-only
 * properties. It adds a check for an expiring primary password and a way to replace that password.
 */
namespace TalteRex.Plugin.Database.Postgresql.Models
{
    /// <summary>
    /// Managed-service Postgres + runtime credentials.
    /// </summary>
    public sealed class ManagedPostgresqlCredentials
    {
        public string Host { get; init; } = "";
        public string Port { get; init; } = "";
        public string Database { get; init; } = "";
        public string Username { get; init; } = "";
        public string Password { get; init; } = "";
        public bool UseSsl { get; init; }
        public string RuntimeUsername { get; init; } = "";
        public string RuntimePassword { get; init; } = "";

        /// <summary>When the current password stops working, if known.</summary>
        public DateTimeOffset? PasswordValidUntilUtc { get; init; }

        /// <summary>
        /// Returns false when no expiry is known. Otherwise it returns true from the margin before
        /// expiry onward, five minutes by default, so an expiry four minutes away is stale and one
        /// ten minutes away is not.
        /// </summary>
        public bool IsPasswordStale(TimeSpan? safetyMargin = null)
        {
            var margin = safetyMargin ?? TimeSpan.FromMinutes(5);
            return PasswordValidUntilUtc is { } until && DateTimeOffset.UtcNow >= until - margin;
        }

        /// <summary>
        /// Copies every field except Password and its expiry, and carries RuntimePassword over
        /// unchanged. A null validUntilUtc makes the copy never stale.
        /// </summary>
        public ManagedPostgresqlCredentials WithPassword(string password, DateTimeOffset? validUntilUtc) =>
            new ManagedPostgresqlCredentials
            {
                Host = Host,
                Port = Port,
                Database = Database,
                Username = Username,
                Password = password,
                UseSsl = UseSsl,
                RuntimeUsername = RuntimeUsername,
                RuntimePassword = RuntimePassword,
                PasswordValidUntilUtc = validUntilUtc
            };
    }
}

/*
 * Defines the plugin's error codes, each pairing a Code with a message key and the type
 * PostgreSQL, reached through an extension on ErrorCodes. Each PostgresqlDatabase call builds a
 * new instance with its own ErrorCode objects, so no instance is shared between callers.
 */
using TalteRex.Abstractions.Core;
using ErrorCode = TalteRex.Abstractions.Core.ErrorCode;

namespace TalteRex.Plugin.Database.Postgresql.Extensions
{
    public class PostgresqlDatabasePluginErrorCodes
    {
        /// <summary>
        /// The two configuration errors use their own names as Code. The authentication, SSL,
        /// database and connection errors below use five-character PostgreSQL SQLSTATE strings
        /// instead.
        /// </summary>
        public readonly ErrorCode MISSING_REQUIRED_POSTGRESQL_CONFIGURATION =
            new()
            {
                Code = "MISSING_REQUIRED_POSTGRESQL_CONFIGURATION",
                Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_MISSING_REQUIRED_POSTGRESQL_CONFIGURATION",
                Type = "PostgreSQL",
            };

        public readonly ErrorCode INVALID_POSTGRESQL_CONFIGURATION =
            new()
            {
                Code = "INVALID_POSTGRESQL_CONFIGURATION",
                Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_INVALID_POSTGRESQL_CONFIGURATION",
                Type = "PostgreSQL",
            };

        /// <summary>
        /// Message holds a key rather than display text. Every key starts with the plugin's
        /// OBROVIK_PLUGIN_DATABASE_POSTGRESQL prefix and then names the failure.
        /// </summary>
        public readonly ErrorCode INVALID_POSTGRESQL_AUTH =
            new()
            {
                Code = "28P01",
                Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_AUTH_FAILED",
                Type = "PostgreSQL",
            };

        public readonly ErrorCode INVALID_POSTGRESQL_SSL =
            new()
            {
                Code = "28000",
                Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_SSL_REQUIRED",
                Type = "PostgreSQL",
            };

        public readonly ErrorCode INVALID_POSTGRESQL_DATABASE =
            new()
            {
                Code = "3D000",
                Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_DATABASE_NOT_FOUND",
                Type = "PostgreSQL",
            };

        public readonly ErrorCode POSTGRESQL_CONNECTION_FAILED =
            new()
            {
                Code = "08001",
                Message = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_CONNECTION_FAILED",
                Type = "PostgreSQL",
            };
    }

    public static class PostgresqlDatabasePluginErrorCodeExtension
    {
        public static PostgresqlDatabasePluginErrorCodes PostgresqlDatabase(
            this ErrorCodes ec)
        {
            return new PostgresqlDatabasePluginErrorCodes();
        }
    }
}

/*
 * Gives the platform this provider's fixed schema names, its per-collection schema resolution and
 * a pool size of 100.
 */
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.Plugin.Database.Postgresql.Constants
{
    public class PostgresqlDatabaseConstants : IDatabaseConstants
    {
        public string GetDefaultSchema() => "default";

        public string GetSystemSchema() => "system";

        public string GetExtensionsSchema() => "extensions";

        /// <summary>
        /// Defers entirely to DatabaseSchemaNames, and binding may be null.
        /// </summary>
        public string ResolveSchema(string collectionName, string? binding = null)
            => DatabaseSchemaNames.Resolve(collectionName, binding);

        public int MaxPoolSize { get => 100; }
    }
}

/*
 * Holds the configuration key names under which the PostgreSQL plugin's connection settings are
 * looked up, reached through an extension on PluginOBROVIKConfiguration. The keys are public instance
 * fields with initializers, and each PostgresqlDatabase call returns a new instance, so changing a
 * field on one instance never affects later calls.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Database.Postgresql.Extensions
{
    public class PostgresqlDatabaseOBROVIKConfiguration
    {
        public string Host = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_HOST";
        public string Port = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_PORT";
        public string Name = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_NAME";
        public string Username = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_USERNAME";
        public string Password = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_PASSWORD";
        public string UseSSL = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_USE_SSL";
        public string RootCertPath = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_ROOTCERT_PATH";
        public string RootCertText = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_ROOTCERT_TEXT";
    }

    public static class PostgresqlDatabaseOBROVIKConfigurationExtension
    {
        public static PostgresqlDatabaseOBROVIKConfiguration PostgresqlDatabase(
            this PluginOBROVIKConfiguration ev)
        {
            return new PostgresqlDatabaseOBROVIKConfiguration();
        }
    }
}

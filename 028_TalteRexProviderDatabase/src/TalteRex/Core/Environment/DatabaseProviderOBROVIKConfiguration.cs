/*
 * Gives the provider configuration a Database() accessor returning an object that holds the name
 * string of the default database plugin setting.
 */
using System;
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Environment
{
    public class DatabaseProviderOBROVIKConfiguration
    {
        public string DatabaseProviderDefaultPlugin = "OBROVIK_PROVIDER_DATABASE_DEFAULT_PLUGIN";
    }

    public static class DatabaseProviderOBROVIKConfigurationExtension
    {
        /// <summary>
        /// Ignores ev and returns a new instance on each call.
        /// </summary>
        public static DatabaseProviderOBROVIKConfiguration Database(this ProviderOBROVIKConfiguration ev)
        {
            return new DatabaseProviderOBROVIKConfiguration();
        }
    }
}

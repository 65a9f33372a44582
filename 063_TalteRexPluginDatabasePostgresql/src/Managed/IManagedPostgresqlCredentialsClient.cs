/*
 * Lets callers check whether the workspace is managed, fetch credentials once and then read the
 * cached copy without another fetch. Clearing the cached password makes the next fetch skip
 * serving it.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Plugin.Database.Postgresql.Models;

namespace TalteRex.Plugin.Database.Postgresql.Managed
{
    public interface IManagedPostgresqlCredentialsClient
    {
        bool IsManaged { get; }

        /// <summary>
        /// Resolve platform connection block + runtime password (managed workspaces only).
        /// </summary>
        Task<APIResult> FetchCredentialsAsync(bool forcePasswordRefresh = false);

        ManagedPostgresqlCredentials? GetCachedCredentials();

        void InvalidatePasswordCache();
    }
}

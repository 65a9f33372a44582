/*
 * Contract for the managed credentials client: a managed flag, a fetch that returns a result
 * envelope, and the cached credentials.
 */
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Plugin.Database.Postgresql.Models;

namespace TalteRex.Plugin.Database.Postgresql.Managed;

public interface IManagedPostgresqlCredentialsClient
{
    bool IsManaged { get; }
    Task<APIResult> FetchCredentialsAsync();
    ManagedPostgresqlCredentials? GetCachedCredentials();
}

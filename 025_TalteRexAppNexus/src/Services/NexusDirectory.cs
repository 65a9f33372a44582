/*
 * Looks people up through the authentication provider (by id, or by a search text) and keeps the
 * answers for DirectoryCacheDuration, so rendering a page of messages asks for each author once.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.App.Nexus.Constants;

namespace TalteRex.App.Nexus.Services;

internal sealed class NexusDirectory(IComponentContext componentContext)
{
    private static readonly JsonSerializerOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };
    private static readonly ConcurrentDictionary<Guid, (UserSummary User, DateTime At)> Cache = new();

    /// <summary>The people among the ids that the caller may see; unknown ids are left out.</summary>
    public async Task<Dictionary<Guid, UserSummary>> Resolve(IEnumerable<Guid> ids)
    {
        Dictionary<Guid, UserSummary> found = new();
        List<Guid> missing = new();
        foreach (Guid id in ids.Where(i => i != Guid.Empty).Distinct())
        {
            if (Cache.TryGetValue(id, out var hit) && DateTime.UtcNow - hit.At < NexusAppConstants.DirectoryCacheDuration)
                found[id] = hit.User;
            else
                missing.Add(id);
        }

        foreach (Guid[] chunk in missing.Chunk(NexusAppConstants.MaxUsersPerLookup))
        {
            foreach (UserSummary user in await Run(Actions.Get().Provider().Authentication().GetUsersByIds, new GetUsersByIdsModel { Ids = chunk.ToList() }))
            {
                Cache[user.Id] = (user, DateTime.UtcNow);
                found[user.Id] = user;
            }
        }

        return found;
    }

    public async Task<UserSummary?> Get(Guid id) => (await Resolve([id])).GetValueOrDefault(id);

    public Task<List<UserSummary>> Search(string query, int limit)
    {
        return Run(Actions.Get().Provider().Authentication().SearchUsers, new SearchUsersModel { Query = query, Limit = limit });
    }

    private async Task<List<UserSummary>> Run(string action, object data)
    {
        APIResult result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest { Action = action, Data = data });
        if (!result.Success || result.Data is null) return new();
        return result.Data as List<UserSummary>
            ?? JsonSerializer.Deserialize<List<UserSummary>>(JsonSerializer.Serialize(result.Data), CaseInsensitive) ?? new();
    }
}

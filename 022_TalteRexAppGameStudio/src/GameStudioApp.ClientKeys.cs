/*
 * Turns the client key a game client presents into its stored key record, and refuses malformed,
 * unknown, revoked or expired keys with the same CLIENT_KEY_NOT_VALID error. The text is checked
 * for shape, hashed with Secrets.Hash, and looked up first in KeyCache and then in the client-keys
 * table, always by that hash. Each result is cached with its lookup time, misses included. The
 * same validity checks then run on a cached record and on a freshly read one.
 */
using TalteRex.App.GameStudio.Constants;
using TalteRex.App.GameStudio.Helpers;
using TalteRex.App.GameStudio.Rules;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.GameStudio;

/// <summary>
/// GameStudio platform: a multi-tenant game host where organizations build
/// games and players keep one progression across them.
/// </summary>
public partial class GameStudioApp : TalteRexAppBase
{
    private static class AnnouncementStatus
    {
        public const string Draft = "DRAFT";
        public const string Published = "PUBLISHED";
        public const string Archived = "ARCHIVED";
    }

    private static class FriendStatus
    {
        public const string Pending = "PENDING";
        public const string Accepted = "ACCEPTED";
    }

    private static class EconomyKinds
    {
        public const string Earn = "EARN";
        public const string Spend = "SPEND";
        public const string Grant = "GRANT";
        public const string Migrate = "MIGRATE";
        public const string MigrateRejected = "MIGRATE_REJECTED";
    }

    private enum DeviceNeed { None, Optional, Required }

    private async Task<ClientKeyInfo> ResolveClientKey(string? presented)
    {
        // Null, blank, text without the case-sensitive gsk_ prefix, or text over 128 characters is
        // refused before any hashing or lookup.
        if (string.IsNullOrWhiteSpace(presented)
            || !presented.StartsWith("gsk_", StringComparison.Ordinal) || presented.Length > 128)
        {
            throw Fail(GameStudioApp.Errors.CLIENT_KEY_NOT_VALID);
        }
        var hash = Secrets.Hash(presented);
        // An entry older than GameStudioDefaults.LookupCacheTtl falls through to a fresh query and
        // is overwritten below.
        if (KeyCache.TryGetValue(hash, out var cached)
            && DateTime.UtcNow - cached.At < GameStudioDefaults.LookupCacheTtl)
        {
            var hit = cached.Key;
            // A cached null means the key was not found. Expiry is rechecked against the current
            // clock, so a key that expires while cached stops working at once.
            if (hit is null || hit.Organization == Guid.Empty
                            || hit.Status == "REVOKED"
                            || (hit.ExpiresAt.HasValue && hit.ExpiresAt.Value <= DateTime.UtcNow))
            {
                throw Fail(GameStudioApp.Errors.CLIENT_KEY_NOT_VALID);
            }
            return hit;
        }
        // Resolved by CREDENTIAL hash alone. Never by (org, game) from values
        // in the request - not path, query, header nor body.
        var row = await QueryOne("OBROVIK_APP_GAME_STUDIO_CLIENT_KEYS",
            GameStudioApp.Eq("KeyHash", hash));
        var key = row is null ? null : new ClientKeyInfo
        {
            Id = GameStudioApp.RowId(row),
            Kind = GameStudioApp.Text(row, "Kind") ?? "",
            Game = GameStudioApp.Uuid(row, "Game"),
            Organization = GameStudioApp.Uuid(row, "Organization") ?? Guid.Empty,
            Status = GameStudioApp.Text(row, "Status") ?? "",
            ExpiresAt = GsJson.ToDate(GsJson.Get(row, "ExpiresAt"))
        };
        // Past 10000 entries the whole cache is emptied rather than trimmed.
        if (KeyCache.Count > 10000)
        {
            KeyCache.Clear();
        }
        // The entry is stored before validation, so refused lookups are cached as well, and
        // repeats within the TTL skip the database.
        KeyCache[hash] = (key, DateTime.UtcNow);

        if (key is null || key.Organization == Guid.Empty
                        || key.Status == "REVOKED"
                        || (key.ExpiresAt.HasValue && key.ExpiresAt.Value <= DateTime.UtcNow))
        {
            throw Fail(GameStudioApp.Errors.CLIENT_KEY_NOT_VALID);
        }
        return key;
    }
}

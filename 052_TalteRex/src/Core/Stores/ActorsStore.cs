/*
 * Keeps the OBROVIK_CORE_ACTORS collection holding one record per user (the user id, type USER) and
 * one per installed component (an id derived from its normalized code, type CORE or COMPONENT).
 * Reads query the database provider plugin directly on its system schema. Inserts, deletes and
 * collection creation go through the core action dispatcher as caller OBROVIK_CORE, blocking where the
 * method is synchronous. At boot the collection is ensured, and created from the OBROVIK_CORE
 * installation definition if missing, before components and then users are backfilled. Inserts
 * check first and recheck after a failure, and most entry points log errors to the console rather
 * than throw.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using TalteRex.Core.Internal;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.Core.Stores;

/// <summary>
/// Keeps the actor directory in step with users and installed components.
/// </summary>
internal static class ActorsStore
{
    /// <summary>
    /// Values written to the Type column. USER is also used as the display name of every user
    /// actor.
    /// </summary>
    private const string ActorTypeUser = "USER";
    private const string ActorTypeComponent = "COMPONENT";
    private const string ActorTypeCore = "CORE";
    /// <summary>
    /// Only its Id column is read, to find users that lack an actor.
    /// </summary>
    private const string UsersCollection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS";

    private static readonly Guid ComponentActorNamespace = new("c8e2a4f6-1b3d-4e5a-9f07-2d8c6b4a0e19");

    /// <summary>
    /// Receives the already trimmed, upper-cased code, so codes that differ only in case or
    /// surrounding whitespace reach ActorIds.ForComponent identically.
    /// </summary>
    private static Guid ComponentActorId(string code) => ActorIds.ForComponent(code);

    /// <summary>
    /// Registers a component as an actor.
    /// </summary>
    public static void EnsureComponentActor(IServiceProvider services, string code)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(code)) return;
            // Normalizing first means " obrovik_core " is typed CORE and stored with display name
            // OBROVIK_CORE, like the canonical code.
            code = code.Trim().ToUpperInvariant();
            var kind = code.Equals("OBROVIK_CORE", StringComparison.Ordinal) ? ActorTypeCore : ActorTypeComponent;
            var id = ComponentActorId(code);
            // EnsureActorById logs its own failures, and this catch covers everything else, so
            // this method never throws to its caller.
            EnsureActorById(services, id, kind, code);
        }
        catch (Exception ex) { Console.WriteLine("[ActorsStore] EnsureComponentActor failed for '" + code + "': " + ex.Message); }
    }

    /// <summary>
    /// Registers a user. Returns whether the actor now exists.
    /// </summary>
    public static bool EnsureUserActor(IServiceProvider services, Guid userId)
    {
        // An empty id is rejected before any database or dispatcher call.
        if (userId == Guid.Empty) return false;
        EnsureActorById(services, userId, ActorTypeUser, ActorTypeUser);
        // The answer comes from a fresh lookup rather than from the insert outcome. It is false
        // when the database plugin is unavailable, or when the insert failed and no record
        // appeared.
        return ActorExists(services, userId);
    }

    /// <summary>
    /// Removes a user's actor.
    /// </summary>
    public static APIResult RemoveUserActor(IServiceProvider services, Guid userId)
    {
        // Throws InvalidOperationException when no dispatcher is registered. This method has no
        // catch, so that exception and any exception from the dispatcher reach the caller.
        var dispatcher = RequireDispatcher(services);
        var caller = new ActionCallerContext(CallerType.Component, "OBROVIK_CORE");
        // Both conditions must match, so an actor of another type that shares the id is left in
        // place.
        var request = new TalteRexComponentActionRequest
        {
            Action = ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get()).Database().DeleteRecordsByConditions,
            Data = new DeleteRecordsByConditionsModel
            {
                Collection = "OBROVIK_CORE_ACTORS",
                Parameters = new List<DatabaseQuerySearchItem>
                {
                    new() { Name = "Id", CaseSensitive = true, Condition = AttributeCondition.Equal, Value = userId },
                    new() { Name = "Type", CaseSensitive = true, Condition = AttributeCondition.Equal, Value = ActorTypeUser }
                }
            }
        };
        // Blocks on the async dispatcher. The result is logged and returned unchanged, so callers
        // must inspect Success themselves.
        var result = dispatcher.RunAction(caller, request).GetAwaiter().GetResult();
        Console.WriteLine($"[ActorsStore] Remove user actor {userId}: {(result.Success ? "ok" : result.ErrorCode + " " + result.Message)}");
        return result;
    }

    /// <summary>
    /// Adds an actor for every existing user. Idempotent.
    /// </summary>
    public static void BackfillUsers(IServiceProvider services)
    {
        try
        {
            var plugin = TryGetPlugin(services);
            if (plugin == null)
            {
                // Without a plugin nothing can be read, so the backfill is skipped silently.
                return;
            }
            var systemSchema = SystemSchema(plugin);
            // Straight at the database rather than through the action pipeline.
            var users = QueryDesigner.CreateDesigner(systemSchema, DatabaseQueryAction.GetMultipleRecords, UsersCollection);
            users.AddOutputAttribute("Id");
            var userIds = ReadIds(plugin, users);
            // With no users there is nothing to add, so the actor collection is not queried.
            if (userIds.Count == 0) return;
            var actors = QueryDesigner.CreateDesigner(systemSchema, DatabaseQueryAction.GetMultipleRecords, "OBROVIK_CORE_ACTORS");
            actors.AddOutputAttribute("Id");
            // Actor ids of every type are collected, so a user whose id already belongs to any
            // actor is not treated as missing.
            var actorIds = ReadIds(plugin, actors).ToHashSet();
            var missing = userIds.Where(id => !actorIds.Contains(id)).ToList();
            Console.WriteLine($"[ActorsStore] Users {userIds.Count}, without a USER actor {missing.Count}");
            // Each insert rechecks existence, which keeps reruns idempotent. A failure for one id
            // is logged inside EnsureActorById and the loop continues.
            foreach (var id in missing)
                EnsureActorById(services, id, ActorTypeUser, ActorTypeUser);
        }
        catch (Exception ex) { Console.WriteLine("[ActorsStore] BackfillUsers skipped: " + ex.Message); }
    }

    private static List<Guid> ReadIds(IDatabaseProviderPlugin plugin, QueryDesigner query)
    {
        // A null dataset is treated as empty.
        var result = plugin.BuildAndQueryDictionaryAsync(query, 0).GetAwaiter().GetResult()
            ?? Enumerable.Empty<Dictionary<string, object?>>();
        var ids = new List<Guid>();
        foreach (var row in result)
        {
            // Rows whose Id is absent, unparsable or the empty Guid are dropped. Because
            // ReadString uses ToString, both Guid and string column values parse.
            if (Guid.TryParse(ReadString(row, "Id"), out var id) && id != Guid.Empty)
                ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// Adds an actor for every registered component. Idempotent.
    /// </summary>
    public static void BackfillInstalledComponents(IServiceProvider services)
    {
        try
        {
            var plugin = TryGetPlugin(services);
            if (plugin == null)
            {
                Console.WriteLine("[ActorsStore] BackfillInstalledComponents: database plugin unavailable");
                return;
            }

            var systemSchema = SystemSchema(plugin);
            var installed = QueryDesigner.CreateDesigner(
                systemSchema,
                DatabaseQueryAction.GetMultipleRecords,
                "OBROVIK_CORE_INSTALLED_COMPONENTS");
            // Every column of every installed-component row is read, but only ComponentCode is
            // used.
            var installedDataset = plugin.BuildAndQueryDictionaryAsync(installed, 0).GetAwaiter().GetResult()
                ?? Enumerable.Empty<Dictionary<string, object?>>();

            foreach (var row in installedDataset)
            {
                var code = ReadString(row, "ComponentCode");
                if (string.IsNullOrWhiteSpace(code)) continue;
                // Normalization, CORE or COMPONENT typing and error handling happen per code
                // inside that call, so one bad row does not stop the rest.
                EnsureComponentActor(services, code);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ActorsStore] BackfillInstalledComponents failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Boot reconcile for the core actor records. Each backfill is idempotent and
    /// failures here are logged and tolerated.
    /// </summary>
    public static async Task EnsureOnBootAsync(IServiceProvider services)
    {
        try
        {
            // The collection must exist before any actor insert. If it cannot be confirmed or
            // created, both backfills are skipped for this boot.
            var collection = await EnsureCollectionExistsAsync(services, "OBROVIK_CORE_ACTORS")
                .ConfigureAwait(false);
            if (!collection)
            {
                Console.WriteLine("[ActorsStore] OBROVIK_CORE_ACTORS is not available; actors are not backfilled on this boot");
                return;
            }
            // Components are backfilled before users. Each call catches its own errors, so a
            // failed component backfill still lets the user backfill run.
            BackfillInstalledComponents(services);
            BackfillUsers(services);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ActorsStore] EnsureOnBootAsync failed: " + ex.Message);
        }
    }

    private static void EnsureActorById(IServiceProvider services, Guid id, string type, string displayName)
    {
        try
        {
            // Existence is checked by Id alone, regardless of Type, so an id already present under
            // any type is not inserted again.
            if (ActorExists(services, id))
            {
                return;
            }

            var dispatcher = RequireDispatcher(services);
            var caller = new ActionCallerContext(CallerType.Component, "OBROVIK_CORE");
            var row = new Dictionary<string, object?>
            {
                ["Id"] = id,
                ["Type"] = type,
                ["DisplayName"] = displayName
            };
            var request = new TalteRexComponentActionRequest
            {
                Action = ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get()).Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_CORE_ACTORS",
                    UserId = Guid.Empty,
                    Data = row
                }
            };
            Console.WriteLine($"[ActorsStore] Insert actor {type}/{displayName} id={id}");
            var insertResult = dispatcher.RunAction(caller, request).GetAwaiter().GetResult();
            if (insertResult.Success)
            {
                Console.WriteLine("[ActorsStore] Insert actor " + displayName + " ok");
                return;
            }
            // A failed insert is rechecked. If the record now exists, for example because another
            // caller wrote it concurrently, the outcome counts as success.
            if (ActorExists(services, id))
            {
                Console.WriteLine("[ActorsStore] Actor " + displayName + " already present after insert race");
                return;
            }
            Console.WriteLine($"[ActorsStore] Insert actor {displayName} failed: {insertResult.ErrorCode} {insertResult.Message} {insertResult.AdditionalErrorInformation}");
        }
        catch (Exception ex)
        {
            // Any exception, including the missing-dispatcher exception from RequireDispatcher, is
            // logged here and not rethrown.
            Console.WriteLine("[ActorsStore] EnsureActorById " + displayName + ": " + ex.Message);
        }
    }

    private static bool ActorExists(IServiceProvider services, Guid id)
    {
        // Returns false rather than throwing when no plugin is available, and callers read that as
        // the actor being absent.
        var plugin = TryGetPlugin(services);
        if (plugin == null)
        {
            return false;
        }
        var systemSchema = SystemSchema(plugin);
        var query = QueryDesigner.CreateDesigner(systemSchema, DatabaseQueryAction.GetMultipleRecords, "OBROVIK_CORE_ACTORS");
        query.WhereEquals("Id", id, true);
        var dataset = plugin.BuildAndQueryDictionaryAsync(query, 0).GetAwaiter().GetResult()
            ?? Enumerable.Empty<Dictionary<string, object?>>();
        // True if the query returns any row. A null dataset counts as empty.
        return dataset.Any();
    }

    /// <summary>
    /// Returns true when the collection is already listed, was created, or failed to create because
    /// it already exists; in each of these cases the collection information is also inserted from
    /// the definition. Throws when no dispatcher is registered.
    /// </summary>
    internal static async Task<bool> EnsureCollectionExistsAsync(IServiceProvider services, string collection)
    {
        var dispatcher = RequireDispatcher(services);
        var caller = new ActionCallerContext(CallerType.Component, "OBROVIK_CORE");

        // An existing collection skips creation but still has its collection information inserted.
        if (await CollectionListedAsync(dispatcher, caller, collection).ConfigureAwait(false))
        {
            await InsertCollectionInformationAsync(dispatcher, caller, services, collection)
                .ConfigureAwait(false);
            return true;
        }

        // Creation needs the definition file <collection>.json from the OBROVIK_CORE installation.
        // Without it the method returns false.
        var definition = TryReadDefinition(services, collection);
        if (definition == null)
        {
            Console.WriteLine("[CoreCollections] " + collection + ".json not readable from installation");
            return false;
        }

        var request = new TalteRexComponentActionRequest
        {
            Action = ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get()).Database().CreateCollectionUsingDefinitionFileObject,
            Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = definition }
        };
        Console.WriteLine("[CoreCollections] Creating " + collection);
        var createResult = await dispatcher.RunAction(caller, request).ConfigureAwait(false);
        if (!createResult.Success)
        {
            // A failed create still counts as success when the error code is
            // COLLECTION_ALREADY_EXISTS, or when a fresh listing now shows the collection, which
            // covers creation by another caller in between. The second listing runs only when the
            // error code does not match.
            var alreadyExists =
                string.Equals(createResult.ErrorCode,
                    DatabaseErrorCodesExtension.Database(Abstractions.Core.ErrorCodes.Get()).COLLECTION_ALREADY_EXISTS.Code,
                    StringComparison.OrdinalIgnoreCase)
                || await CollectionListedAsync(dispatcher, caller, collection).ConfigureAwait(false);
            if (alreadyExists)
            {
                Console.WriteLine("[CoreCollections] " + collection + " already exists");
            }
            else
            {
                Console.WriteLine($"[CoreCollections] Create {collection} failed: {createResult.ErrorCode} {createResult.Message} {createResult.AdditionalErrorInformation}");
                return false;
            }
        }
        else
        {
            Console.WriteLine("[CoreCollections] " + collection + " created");
        }

        // Failures in this step are only logged, so the method returns true even when the
        // information insert fails.
        await InsertCollectionInformationAsync(dispatcher, caller, services, collection)
            .ConfigureAwait(false);
        return true;
    }

    private static async Task<bool> CollectionListedAsync(
        ICoreActionDispatcher dispatcher, ActionCallerContext caller, string collection)
    {
        var listRequest = new TalteRexComponentActionRequest
        {
            Action = ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get()).Database().GetCollectionsList,
            Data = new GetCollectionsListModel()
        };
        var listResult = await dispatcher.RunAction(caller, listRequest).ConfigureAwait(false);
        // A failed listing returns false. EnsureCollectionExistsAsync then attempts creation and
        // falls back to its already-exists check.
        if (!listResult.Success)
        {
            Console.WriteLine("[ActorsStore] GetCollectionsList failed: " + listResult.ErrorCode + " " + listResult.Message);
            return false;
        }
        // Data in any other shape is read as not listed.
        if (listResult.Data is not IEnumerable<string> names)
        {
            return false;
        }
        // Collection names are compared case-insensitively.
        return names.Any(c => string.Equals(c, collection, StringComparison.OrdinalIgnoreCase));
    }

    private static async Task InsertCollectionInformationAsync(
        ICoreActionDispatcher dispatcher, ActionCallerContext caller,
        IServiceProvider services, string collection)
    {
        // The definition is read again here instead of being passed in. When it is unreadable, the
        // step is skipped without logging.
        var definition = TryReadDefinition(services, collection);
        if (definition == null)
        {
            return;
        }

        var request = new TalteRexComponentActionRequest
        {
            Action = ProviderActionsExtension.Provider(Abstractions.Core.Actions.Get()).Database().InsertCollectionInformation,
            Data = new InsertCollectionInformationModel { CollectionDefinition = definition }
        };
        var result = await dispatcher.RunAction(caller, request).ConfigureAwait(false);
        if (!result.Success)
        {
            Console.WriteLine($"[ActorsStore] InsertCollectionInformation failed: {result.ErrorCode} {result.Message} {result.AdditionalErrorInformation}");
        }
    }

    private static CollectionDefinition? TryReadDefinition(IServiceProvider services, string collection)
    {
        try
        {
            // Returns null when the registry, the OBROVIK_CORE component or its context is missing, or
            // when reading the file throws.
            var registry = services.GetService<Interfaces.IComponentRegistry>();
            var core = registry?.GetComponent("OBROVIK_CORE")?.ComponentContext;
            return core?.Storage.ReadFileFromInstallation(collection + ".json");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ActorsStore] ReadFileFromInstallation: {ex.Message}");
            return null;
        }
    }

    // RFC 4122 name-based version 5, UUID, SHA-1.
    private static Guid CreateVersion5(Guid namespaceId, string name)
    {
        var namespaceBytes = namespaceId.ToByteArray();
        SwapGuidEndianness(namespaceBytes);
        var nameBytes = Encoding.UTF8.GetBytes(name);
        var data = new byte[namespaceBytes.Length + nameBytes.Length];
        Buffer.BlockCopy(namespaceBytes, 0, data, 0, namespaceBytes.Length);
        Buffer.BlockCopy(nameBytes, 0, data, namespaceBytes.Length, nameBytes.Length);
        var hash = SHA1.HashData(data);
        var guid = new byte[16];
        Array.Copy(hash, 0, guid, 0, 16);
        guid[6] = (byte)((guid[6] & 0x0F) | 0x50);
        guid[8] = (byte)((guid[8] & 0x3F) | 0x80);
        SwapGuidEndianness(guid);
        return new Guid(guid);
    }

    private static void SwapGuidEndianness(byte[] guid)
    {
        (guid[0], guid[3]) = (guid[3], guid[0]);
        (guid[1], guid[2]) = (guid[2], guid[1]);
        (guid[4], guid[5]) = (guid[5], guid[4]);
        (guid[6], guid[7]) = (guid[7], guid[6]);
    }

    private static ICoreActionDispatcher RequireDispatcher(IServiceProvider services)
    {
        // A null provider also ends in the exception, because of the null-conditional call.
        var dispatcher = services?.GetService<ICoreActionDispatcher>();
        if (dispatcher == null)
        {
            throw new InvalidOperationException("Core action dispatcher is not available to manage actors.");
        }
        return dispatcher;
    }

    private static IDatabaseProviderPlugin? TryGetPlugin(IServiceProvider services)
    {
        if (services == null)
        {
            return null;
        }
        try
        {
            // A directly registered database plugin is preferred. Otherwise the first registered
            // workspace plugin that also implements the database interface is used. Resolution
            // errors give null.
            return services.GetService<IDatabaseProviderPlugin>()
                   ?? services.GetServices<ITalteRexPlugin>().OfType<IDatabaseProviderPlugin>().FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every query in this class targets the plugin's system schema.
    /// </summary>
    private static string SystemSchema(IDatabaseProviderPlugin plugin) => plugin.DatabaseConstants.GetSystemSchema();

    /// <summary>
    /// Missing keys and null values give null. Any other value is converted with ToString.
    /// </summary>
    private static string? ReadString(Dictionary<string, object?> row, string key) =>
        row.TryGetValue(key, out var value) && value != null ? value.ToString() : null;
}

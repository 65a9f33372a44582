/*
 * Keeps the key store's keys as rows of one collection through the database provider's actions:
 * one row per key name, holding its type, its payload as given and its metadata as JSON. Saving a
 * name that exists replaces that row's values. A missing key answers KEY_NOT_FOUND, which the
 * encryption plugin reads as "no key yet". Listing returns names, types and metadata, not payloads.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Key.Store;

namespace TalteRex.Plugin.Key.Store.Database;

/// <summary>
/// Keeps keys in one database collection by sending action requests through the component context's
/// action runner. FindKey and GetKeyRecords run a GetRecords action with a case-sensitive equality
/// filter on Name. SaveKey and DeleteKey act on the first matching row's Id. A failed lookup is
/// returned as the action's own result, while failed writes are wrapped in CANNOT_SAVE_KEY or
/// CANNOT_DELETE_KEY. Install builds the collection from a definition file shipped with the plugin.
/// </summary>
public class DatabaseKeyStorePlugin : TalteRexPluginBase, IKeyStoreProviderPlugin
{
    /// <summary>
    /// This value is the collection name and, with ".json" added, the name of the installation
    /// definition file.
    /// </summary>
    private const string KeysCollection = "OBROVIK_PLUGIN_KEY_STORE_DATABASE_KEYS";

    private readonly IComponentContext _componentContext;

    public DatabaseKeyStorePlugin(IComponentContext componentContext)
    {
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in DatabaseKeyStorePlugin");
    }

    public override string GetCode() => "OBROVIK_PLUGIN_KEY_STORE_DATABASE";

    public override string GetProvider() => "OBROVIK_PROVIDER_KEY_STORE";

    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Only the Schema and Data phases do work, and both read the same definition file. Schema
    /// creates the collection and Data inserts its collection information; other phases succeed
    /// directly. The file is read through the stored context, but actions run through the
    /// componentContext argument. Any exception becomes GENERIC with its message.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        try
        {
            if (phase == OBROVIKInstallationPhase.Schema || phase == OBROVIKInstallationPhase.Data)
            {
                var definition = _componentContext.Storage.ReadFileFromInstallation(KeysCollection + ".json");
                var action = new TalteRexComponentActionRequest
                {
                    Action = phase == OBROVIKInstallationPhase.Schema
                        ? Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject
                        : Actions.Get().Provider().Database().InsertCollectionInformation,
                    Data = phase == OBROVIKInstallationPhase.Schema
                        ? new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = definition }
                        : new InsertCollectionInformationModel { CollectionDefinition = definition }
                };
                // A failed action result is returned unchanged, so the caller sees the database
                // provider's error.
                var result = await componentContext.Actions.RunAction(action);
                if (!result.Success)
                {
                    return result;
                }
            }

            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        // Nothing is removed, and every phase reports success.
        return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
    }

    public async Task<APIResult> SaveKey(string name, string type, string payload, Dictionary<string, string>? metadata = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return ErrorCodes.Get().KeyStore().CANNOT_SAVE_KEY.GetAPIResult("Key name cannot be empty.");
        }

        // The lookup decides between insert and update. A failed lookup is returned as it is, and
        // nothing is written.
        var (existing, error) = await FindKey(name);
        if (error != null)
        {
            return error;
        }

        // Metadata is stored as a JSON string, and a null becomes "{}". Type and payload are
        // stored as given, without checks.
        var data = new Dictionary<string, object?>
        {
            { "Name", name },
            { "Type", type },
            { "Payload", payload },
            { "Metadata", JsonSerializer.Serialize(metadata ?? new Dictionary<string, string>()) }
        };
        // With no row, a new one is inserted. Otherwise the first matching row's Id is updated
        // with all four values.
        var action = existing == null
            ? new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel { Collection = KeysCollection, Data = data }
            }
            : new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel { Collection = KeysCollection, Id = RecordId(existing), Data = data }
            };

        var result = await _componentContext.Actions.RunAction(action);
        // The failure detail prefers AdditionalErrorInformation, then Message, then "".
        return result.Success
            ? SuccessCodes.Get().KeyStore().KEY_SAVED.GetAPIResult(name)
            : ErrorCodes.Get().KeyStore().CANNOT_SAVE_KEY.GetAPIResult(result.AdditionalErrorInformation ?? result.Message ?? "");
    }

    public async Task<APIResult> GetKey(string name)
    {
        var (existing, error) = await FindKey(name);
        if (error != null)
        {
            return error;
        }

        // The row is returned as the provider gave it, including Id and Payload.
        return existing == null
            ? ErrorCodes.Get().KeyStore().KEY_NOT_FOUND.GetAPIResult(name)
            : SuccessCodes.Get().KeyStore().KEY_FOUND.GetAPIResult(existing);
    }

    public async Task<APIResult> DeleteKey(string name)
    {
        var (existing, error) = await FindKey(name);
        if (error != null)
        {
            return error;
        }

        // A missing key answers KEY_NOT_FOUND and no delete action runs.
        if (existing == null)
        {
            return ErrorCodes.Get().KeyStore().KEY_NOT_FOUND.GetAPIResult(name);
        }

        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordById,
            Data = new DeleteRecordByIdModel { Collection = KeysCollection, Id = RecordId(existing) }
        });
        return result.Success
            ? SuccessCodes.Get().KeyStore().KEY_DELETED.GetAPIResult(name)
            : ErrorCodes.Get().KeyStore().CANNOT_DELETE_KEY.GetAPIResult(result.AdditionalErrorInformation ?? result.Message ?? "");
    }

    public async Task<APIResult> ListKeys()
    {
        var (records, error) = await GetKeyRecords(null);
        if (error != null)
        {
            return error;
        }

        // Payload is left out of each entry. Metadata is parsed back from JSON, and a missing or
        // empty value parses as "{}", so "{\"use\":\"sign\"}" yields {use: sign} and an empty
        // value yields an empty dictionary.
        var keys = records.Select(record => new Dictionary<string, object?>
        {
            { "Name", record.GetValueOrDefault("Name") },
            { "Type", record.GetValueOrDefault("Type") },
            { "Metadata", JsonSerializer.Deserialize<Dictionary<string, string>>(record.GetValueOrDefault("Metadata")?.ToString() is { Length: > 0 } json ? json : "{}") }
        }).ToList();

        return SuccessCodes.Get().KeyStore().KEY_FOUND.GetAPIResult(keys);
    }

    private async Task<(Dictionary<string, object>? Record, APIResult? Error)> FindKey(string name)
    {
        var (records, error) = await GetKeyRecords(name);
        // The first matching row is used. When the lookup failed, records is empty, so Record is
        // null and Error is set.
        return (records.FirstOrDefault(), error);
    }

    private async Task<(List<Dictionary<string, object>> Records, APIResult? Error)> GetKeyRecords(string? name)
    {
        // A null name sends no parameters, so every row is listed. Otherwise the filter is Name
        // equal to name, compared case-sensitively.
        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = KeysCollection,
                Parameters = name == null
                    ? null
                    : [new DatabaseQuerySearchItem { Name = "Name", Value = name, Condition = AttributeCondition.Equal, CaseSensitive = true }]
            }
        });

        // Data of any other shape becomes an empty list, so the lookup then finds no key.
        return result.Success
            ? (result.Data as List<Dictionary<string, object>> ?? [], null)
            : ([], result);
    }

    /// <summary>
    /// ToString lets Id parse whether the provider gives a Guid or a string. A missing Id throws
    /// KeyNotFoundException, and non-GUID text throws FormatException.
    /// </summary>
    private static Guid RecordId(Dictionary<string, object> record) => Guid.Parse(record["Id"].ToString()!);
}

/*
 * Keeps component secrets as rows of one collection through the database provider's actions, one
 * row per component code and key. Values are stored encrypted: the encryption provider encrypts
 * them under this plugin's own key, which it creates on first use, and decrypts them on read.
 * Results follow the other secrets plugins: a missing secret is a GENERIC "Secret not found.",
 * deleting a missing one succeeds, and GetSecretsByCode answers a key/value map.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Encryption;
using TalteRex.Abstractions.Providers.Secrets;

namespace TalteRex.Plugin.Secrets.Database;

public class DatabaseSecretsPlugin : TalteRexPluginBase, ISecretsProviderPlugin
{
    /// <summary>
    /// Both the collection every secret row lives in and the installation definition file, which
    /// Install reads as this name plus ".json".
    /// </summary>
    private const string SecretsCollection = "OBROVIK_PLUGIN_SECRETS_DATABASE_SECRETS";

    private readonly IComponentContext _componentContext;

    public DatabaseSecretsPlugin(IComponentContext componentContext)
    {
        // A null context fails here at construction, because every secret operation and the
        // installation step reach the database and encryption providers through it.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in DatabaseSecretsPlugin");
    }

    public override string GetCode() => "OBROVIK_PLUGIN_SECRETS_DATABASE";

    public override string GetProvider() => "OBROVIK_PROVIDER_SECRETS";

    public override void Load()
    {
        // Load has nothing to prepare, because the collection is created during installation and
        // the encryption key on the first SetSecret; it only reports the component as loaded.
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        // The passed settings are ignored and success is always reported, since this plugin reads
        // no configuration of its own.
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        try
        {
            // Only the Schema and Data phases do work, and both use the same definition file:
            // Schema creates the collection from it and Data inserts its collection information;
            // any other phase falls through to the installed result.
            if (phase == OBROVIKInstallationPhase.Schema || phase == OBROVIKInstallationPhase.Data)
            {
                // The definition is read through the context given at construction, while the
                // action below runs through the context passed to Install.
                var definition = _componentContext.Storage.ReadFileFromInstallation(SecretsCollection + ".json");
                var action = new TalteRexComponentActionRequest
                {
                    Action = phase == OBROVIKInstallationPhase.Schema
                        ? Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject
                        : Actions.Get().Provider().Database().InsertCollectionInformation,
                    Data = phase == OBROVIKInstallationPhase.Schema
                        ? new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = definition }
                        : new InsertCollectionInformationModel { CollectionDefinition = definition }
                };
                var result = await componentContext.Actions.RunAction(action);
                if (!result.Success)
                {
                    // A failing provider result is returned unchanged, so the caller sees the
                    // database provider's own error.
                    return result;
                }
            }

            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            // Any exception, such as an unreadable definition file, becomes a GENERIC error
            // carrying the exception message instead of escaping.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        // No action runs here, so the collection and its rows are left in place.
        return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
    }

    public async Task<APIResult> GetSecret(string componentCode, string key)
    {
        var (records, error) = await GetSecretRecords(componentCode, key);
        if (error != null)
        {
            return error;
        }

        // If more than one row matches the code and key, the first row returned is used.
        var record = records.FirstOrDefault();
        if (record == null)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Secret not found.");
        }

        // A failed decryption is passed back unchanged; on success the plaintext is the result's
        // Data, and a null plaintext becomes "".
        var decrypted = await Decrypt(record);
        return decrypted.Success
            ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult(decrypted.Data?.ToString() ?? "")
            : decrypted;
    }

    public async Task<APIResult> GetSecretsByCode(string componentCode)
    {
        // A null key leaves the Key filter out, so every row of the component is read.
        var (records, error) = await GetSecretRecords(componentCode, null);
        if (error != null)
        {
            return error;
        }

        var secrets = new Dictionary<string, string>();
        foreach (var record in records)
        {
            // One row that fails to decrypt fails the whole call, and no partial map is returned.
            var decrypted = await Decrypt(record);
            if (!decrypted.Success)
            {
                return decrypted;
            }

            // A row without a Key is stored under "", and a later row with the same key overwrites
            // an earlier one.
            secrets[record["Key"]?.ToString() ?? ""] = decrypted.Data?.ToString() ?? "";
        }

        return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult(secrets);
    }

    public async Task<APIResult> SetSecret(string componentCode, string key, string value)
    {
        // Only the code and key are checked; a null value is stored as an encrypted "".
        if (string.IsNullOrWhiteSpace(componentCode) || string.IsNullOrWhiteSpace(key))
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("ComponentCode and key are required.");
        }

        // Encryption runs before any lookup, so an encryption failure leaves the collection
        // untouched. The key is named by GetCode(), and CreateIfNotExist makes that key on the
        // first save.
        var encrypted = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Encryption().Encrypt,
            Data = new EncryptRequestModel { Text = value ?? "", KeyName = GetCode(), CreateIfNotExist = true }
        });
        if (!encrypted.Success)
        {
            return encrypted;
        }

        var (records, error) = await GetSecretRecords(componentCode, key);
        if (error != null)
        {
            return error;
        }

        var data = new Dictionary<string, object?>
        {
            { "ComponentCode", componentCode },
            { "Key", key },
            { "Value", encrypted.Data?.ToString() }
        };
        // A matching row is updated in place by its Id, and otherwise a new row is inserted, which
        // keeps saves to an existing code and key from adding rows.
        var existing = records.FirstOrDefault();
        var result = await _componentContext.Actions.RunAction(existing == null
            ? new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel { Collection = SecretsCollection, Data = data }
            }
            : new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel { Collection = SecretsCollection, Id = RecordId(existing), Data = data }
            });

        // A successful save returns no Data.
        return result.Success ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult() : result;
    }

    public async Task<APIResult> DeleteSecret(string componentCode, string key)
    {
        // Every matching row is deleted; when nothing matches, the loop is skipped and success is
        // returned.
        var (records, error) = await GetSecretRecords(componentCode, key);
        if (error != null)
        {
            return error;
        }

        foreach (var record in records)
        {
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordById,
                Data = new DeleteRecordByIdModel { Collection = SecretsCollection, Id = RecordId(record) }
            });
            // The loop stops at the first failed delete, and rows already deleted stay deleted.
            if (!result.Success)
            {
                return result;
            }
        }

        return SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    private Task<APIResult> Decrypt(Dictionary<string, object> record)
    {
        // A record without a Value is decrypted as "", under the same key name SetSecret encrypts
        // with.
        return _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Encryption().Decrypt,
            Data = new DecryptRequestModel { EncryptedText = record.GetValueOrDefault("Value")?.ToString() ?? "", KeyName = GetCode() }
        });
    }

    private async Task<(List<Dictionary<string, object>> Records, APIResult? Error)> GetSecretRecords(string componentCode, string? key)
    {
        // Codes match exactly and case-sensitively, so "Abc" and "abc" are different components; a
        // null code is searched as "".
        List<DatabaseQuerySearchItem> parameters =
        [
            new DatabaseQuerySearchItem { Name = "ComponentCode", Value = componentCode ?? "", Condition = AttributeCondition.Equal, CaseSensitive = true }
        ];
        // Only null skips the key filter; an empty key still filters, matching rows whose Key is
        // "".
        if (key != null)
        {
            parameters.Add(new DatabaseQuerySearchItem { Name = "Key", Value = key, Condition = AttributeCondition.Equal, CaseSensitive = true });
        }

        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel { Collection = SecretsCollection, Parameters = parameters }
        });

        // Data of any other shape counts as no rows. On failure, an empty list comes back together
        // with the provider's result, so callers test Error first.
        return result.Success
            ? (result.Data as List<Dictionary<string, object>> ?? [], null)
            : ([], result);
    }

    /// <summary>
    /// A row without "Id" throws KeyNotFoundException, and an Id that is not a GUID throws
    /// FormatException; SetSecret and DeleteSecret let these exceptions propagate.
    /// </summary>
    private static Guid RecordId(Dictionary<string, object> record) => Guid.Parse(record["Id"].ToString()!);
}

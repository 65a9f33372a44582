/*
 * Stores log entries as records in a database collection and lets callers list and delete them,
 * doing all database work through action requests run by a component context. Log reads the
 * configured minimum level, drops entries below it, and passes the rest to PersistLogAsync.
 * PersistLogAsync sets an async-local flag so that logging started during the insert returns at
 * once instead of recursing. Install and UnInstall each handle one phase per call: the schema
 * phase creates or drops the collection, and the data phase registers or removes its collection
 * information. GetLogs either pages straight from the database or, given filter text, loads every
 * record, filters it in memory and then pages the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Logger;
using TalteRex.Plugin.Logger.Database.Extensions;
using TalteRex.Plugin.Logger.Database.Models;

namespace TalteRex.Plugin.Logger.Database
{
    /// <summary>
    /// The plugin holds no database connection of its own: every read and write is a provider
    /// action sent through a component context's Actions, and the only per-flow state is the static
    /// _isPersisting flag.
    /// </summary>
    public class DatabaseLoggerPlugin : TalteRexPluginBase, ILoggerProviderPlugin
    {
        // Track logging in the current async flow to prevent recursive logging loops.
        private static readonly AsyncLocal<bool> _isPersisting = new();

        /// <summary>
        /// Set once in the constructor and used for configuration, installation storage and running
        /// actions. Install and UnInstall run their actions through their own context parameter
        /// instead.
        /// </summary>
        private readonly IComponentContext _componentContext;

        public override string GetCode()
        {
            // This code owns the stored configuration in SaveConfiguration and Log, and is the
            // Code used when collection information is deleted.
            return "OBROVIK_PLUGIN_LOGGER_DATABASE";
        }
        public override string GetProvider()
        {
            return "OBROVIK_PROVIDER_LOGGER";
        }
        public override void Load()
        {
            // Only the status is set here; the minimum level is read again on every Log call, not
            // cached at load.
            this.Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            // A null dictionary is treated as empty, so the stored level falls back to "warning"
            // instead of throwing.
            configs ??= new Dictionary<string, object>();

            // Log reads the level back under this same key.
            string defaultLogLevelKey = OBROVIKConfiguration.Get().Plugin().DatabaseLogger().DefaultLogLevel;
            // The value may be any object; ToString gives its text, and a missing key gives null.
            string requestedLogLevel = configs.GetValueOrDefault(defaultLogLevelKey)?.ToString();

            // The async SetConfig is waited on synchronously because this override returns
            // APIResult rather than a Task. Example: a value of "error" is stored as given, while
            // null or blank text stores "warning".
            _componentContext.Config.SetConfig(
                        this.GetCode(),
                        defaultLogLevelKey,
                        string.IsNullOrWhiteSpace(requestedLogLevel) ? "warning" : requestedLogLevel)
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

            // Success is returned once SetConfig completes; an exception from it reaches the
            // caller, since nothing here catches it.
            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user = null)
        {
            try
            {
                // The entry carries the .json extension because it names a definition file read
                // from installation storage; the uninstall list uses the bare collection name.
                List<string> collections = ["OBROVIK_PLUGIN_LOGGER_DATABASE_LOGS.json"];

                if (phase == OBROVIKInstallationPhase.PreInstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKInstallationPhase.Schema)
                {
                    // Each definition file becomes one create action. The first failed result is
                    // returned as it is, so any later collections are not created.
                    foreach (string collection in collections)
                    {
                        var action = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collection)
                            }
                        };

                        // The action runs through the componentContext parameter, while the
                        // definition file is read through _componentContext.
                        APIResult actionResult = await componentContext.Actions.RunAction(action);

                        if (!actionResult.Success)
                        {
                            return actionResult;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKInstallationPhase.Data)
                {
                    // The data phase reads the same definition file again, so the file must still
                    // be present in installation storage at this point.
                    foreach (string collection in collections)
                    {
                        var action = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collection)
                            }
                        };

                        APIResult actionResult = await componentContext.Actions.RunAction(action);

                        if (!actionResult.Success)
                        {
                            return actionResult;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                }

                // Reached for any phase other than the three handled above; no work is done.
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Exceptions, for example from reading a definition file, become a generic error
                // with the message appended instead of propagating.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
            }
        }

        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                // These bare names match the Collection used by the record actions further down.
                List<string> collections = ["OBROVIK_PLUGIN_LOGGER_DATABASE_LOGS"];

                string pluginCode = this.GetCode();

                if (phase == OBROVIKUnInstallationPhase.PreUninstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKUnInstallationPhase.Data)
                {
                    foreach (string collection in collections)
                    {
                        // Code together with CollectionName identifies the collection information
                        // that DataInstall registered.
                        var action = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                            Data = new DeleteCollectionInformationModel
                            {
                                Code = pluginCode,
                                CollectionName = collection
                            }
                        };

                        APIResult actionResult = await componentContext.Actions.RunAction(action);

                        if (!actionResult.Success)
                        {
                            return actionResult;
                        }
                    }

                    return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKUnInstallationPhase.Schema)
                {
                    foreach (string collection in collections)
                    {
                        // Dropping the collection also removes every log entry stored in it.
                        var action = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollection,
                            Data = new DeleteCollectionModel
                            {
                                Collection = collection
                            }
                        };

                        APIResult actionResult = await componentContext.Actions.RunAction(action);

                        if (!actionResult.Success)
                        {
                            return actionResult;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
                }

                // Reached for any phase not handled above; no work is done.
                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
            }
        }

        public DatabaseLoggerPlugin(IComponentContext componentContext)
        {
            // A null context throws here, so the other methods use _componentContext without
            // checking it for null.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in DatabaseLoggerPlugin");
        }

        /// <summary>
        /// The same SUCCESSFULLY_LOGGED result is returned whether the entry was skipped, stored or
        /// failed to insert.
        /// </summary>
        public async Task<APIResult> Log(LogEntryModel entry)
        {
            // If already inside a log-persist operation, ignore to avoid recursion
            if (_isPersisting.Value)
            {
                return SuccessCodes.Get().Logger().SUCCESSFULLY_LOGGED.GetAPIResult();
            }

            // The level is read on every call, so a level changed through SaveConfiguration
            // applies from the next entry onward.
            string defaultLevelFromConfig = (string)await _componentContext.Config.GetConfig(this.GetCode(), OBROVIKConfiguration.Get().Plugin().DatabaseLogger().DefaultLogLevel).ConfigureAwait(false);
            // Parsing ignores case, so "warning" and "Warning" both give Warning. Missing or
            // unparseable text falls back to Warning.
            DorravelLogLevel minimumLevel = Enum.TryParse(defaultLevelFromConfig, true, out DorravelLogLevel configuredLevel)
                ? configuredLevel
                : DorravelLogLevel.Warning;

            // Levels are compared by their enum values. With a minimum of Warning, any level with
            // a lower underlying value is skipped.
            if (entry.Level < minimumLevel)
            {
                return SuccessCodes.Get().Logger().SUCCESSFULLY_LOGGED.GetAPIResult();
            }

            return await PersistLogAsync(entry).ConfigureAwait(false);
        }

        private async Task<APIResult> PersistLogAsync(LogEntryModel entry)
        {
            // The flag is set before the insert, so any Log call made in this async flow while the
            // action runs returns early.
            _isPersisting.Value = true;
            try
            {
                // Level is stored as upper-case text, so Warning becomes "WARNING". Timestamp is
                // the UTC time of persisting, not a time taken from the entry.
                var data = new Dictionary<string, object>
                {
                    { "Level", entry.Level.ToString().ToUpperInvariant() },
                    { "Category", entry.Category },
                    { "Message", entry.Message },
                    { "Exception", entry.Exception },
                    { "Timestamp", DateTime.UtcNow }
                };

                // UserId is Guid.Empty, so the record is written with no owning user.
                var action = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_PLUGIN_LOGGER_DATABASE_LOGS",
                        Data = data,
                        UserId = Guid.Empty
                    }
                };

                // The action's result is not inspected, so a failure reported through APIResult is
                // also returned as logged.
                await _componentContext.Actions.RunAction(action);
            }
            catch
            {
                // Swallow failures to avoid cascading issues
            }
            finally
            {
                // The flag is cleared in finally, so it is reset even when the insert throws;
                // otherwise later logging in this flow would be dropped.
                _isPersisting.Value = false;
            }

            return SuccessCodes.Get().Logger().SUCCESSFULLY_LOGGED.GetAPIResult();
        }

        public async Task<APIResult> GetLogs(object obj)
        {
            try
            {
                // If deserializing gives null, the null-conditional fallbacks below mean no filter
                // text and a page and page size of -1.
                GetDatabaseLogsModel filters = ActionHelper.DeserializeSingleValue<GetDatabaseLogsModel>(obj);
                string filterText = filters?.FilterText;

                SelectSettings selectSettings = new()
                {
                    PageSize = filters?.PageSize ?? -1,
                    Page = filters?.Page ?? -1
                };

                // Text filtering needs every record, so paging waits until after filtering.
                // Without filter text, GetRecords pages on its own.
                if (!string.IsNullOrWhiteSpace(filterText))
                {
                    List<Dictionary<string, object>> filteredLogs = await this.FilterLogs(filterText);

                    // Unlike the unfiltered path, no match gives DATA_NOT_FOUND rather than a
                    // success with no rows.
                    if (filteredLogs == null || filteredLogs.Count == 0)
                    {
                        return ErrorCodes.Get().DatabaseLogger().DATA_NOT_FOUND.GetAPIResult();
                    }

                    APIResult result = SuccessCodes.Get().DatabaseLogger().DATA_LOADED_SUCCESSFULLY.GetAPIResult(filteredLogs);

                    // The filtered list, wrapped as a success result, is paged by the
                    // ApplySettings action using the same page and page size.
                    var applyAction = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().ApplySettings,
                        Data = new ApplySettingsModel
                        {
                            Result = result,
                            SelectSettings = selectSettings
                        }
                    };

                    return await _componentContext.Actions.RunAction(applyAction);
                }

                var action = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_PLUGIN_LOGGER_DATABASE_LOGS",
                        SelectSettings = selectSettings
                    }
                };

                return await _componentContext.Actions.RunAction(action);
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown while deserializing obj, becomes a generic
                // error carrying only its message.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        private async Task<List<Dictionary<string, object>>> FilterLogs(string filterText)
        {
            // No SelectSettings are given, so the whole collection is loaded before filtering.
            var action = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PLUGIN_LOGGER_DATABASE_LOGS"
                }
            };

            var getLogsResult = await _componentContext.Actions.RunAction(action);
            // Data must be exactly a list of dictionaries. A null result or any other type gives
            // an empty list, which GetLogs reports as DATA_NOT_FOUND.
            List<Dictionary<string, object>> logs = getLogsResult?.Data as List<Dictionary<string, object>> ?? [];

            List<Dictionary<string, object>> filteredLogs = [];

            if (logs?.Count > 0)
            {
                // A record matches when the text of any of its field values contains filterText,
                // ignoring case. For example, "warn" matches a Level of "WARNING", and the
                // Timestamp is matched by its ToString form.
                filteredLogs = logs.Where(item =>
                    string.IsNullOrWhiteSpace(filterText) ||
                    item.Values.Any(value => value != null && value.ToString()?.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            }

            return filteredLogs;
        }

        public async Task<APIResult> DeleteLog(object obj)
        {
            DeleteDatabaseLogsModel model = ActionHelper.DeserializeSingleValue<DeleteDatabaseLogsModel>(obj);

            // A missing model or Id sends Guid.Empty to DeleteRecordById.
            Guid logId = model?.Id ?? Guid.Empty;

            var action = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordById,
                Data = new DeleteRecordByIdModel
                {
                    Collection = "OBROVIK_PLUGIN_LOGGER_DATABASE_LOGS",
                    Id = logId
                }
            };

            // The provider's result, success or failure, is returned unchanged.
            return await _componentContext.Actions.RunAction(action);
        }

        public async Task<APIResult> DeleteLogsByIds(object obj)
        {
            DeleteDatabaseLogsByIdsModel model = ActionHelper.DeserializeSingleValue<DeleteDatabaseLogsByIdsModel>(obj);

            List<Guid> ids = model?.Ids ?? [];

            // All ids go in one request instead of one action per id.
            var action = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
                Data = new DeleteRecordsByIdsModel
                {
                    Collection = "OBROVIK_PLUGIN_LOGGER_DATABASE_LOGS",
                    Ids = ids
                }
            };

            // The provider's result, success or failure, is returned unchanged.
            return await _componentContext.Actions.RunAction(action);
        }
    }
}

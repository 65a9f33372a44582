/*
 * Exposes background-job actions for a component host. It turns an incoming payload into an action
 * request and hands it to a background-jobs plugin, which can enqueue it, schedule it after a
 * delay, run it on a cron, or delete a job. It also records and updates tracked job rows through
 * database actions. Each tracking method first reads the calling component's code from the ambient
 * caller context and works only on rows whose Action begins with that code plus an underscore.
 * Install creates the jobs collection in a schema phase and registers its information in a data
 * phase, and OnAppReady runs both phases at startup.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.BackgroundJobs;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Provider.Background.Jobs.Extensions;
using TalteRex.Provider.Background.Jobs.Hangfire.Actions;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Linq;
        using System.Linq.Expressions;
using System;
using System.Text;
using System.Threading.Tasks;

namespace TalteRex.Provider.Background.Jobs
{
    public class BackgroundJobsProvider : TalteRexProviderBase, IBackgroundJobsProvider
    {
        /// <summary>
        /// Returns the component code only when the current caller context is a component with a
        /// non-blank code. Any other caller, or no context at all, yields null, which the tracking
        /// methods below treat as not allowed.
        /// </summary>
        private static string TrackingCaller()
        {
            ActionCallerContext? context = ActionCallerContextAccessor.CurrentContext;
            return context != null &&
                context.Type == CallerType.Component &&
                !string.IsNullOrWhiteSpace(context.ComponentCode)
                ? context.ComponentCode
                : null;
        }

        /// A component tracks only the jobs it runs itself — the records
        /// carry the caller's code as an action prefix.
        private static bool OwnsTrackedAction(string caller, string action) =>
            caller != null && action != null &&
            action.StartsWith(caller + "_", StringComparison.Ordinal);

        /// <summary>
        /// Inserts one tracking row for a job the calling component runs; nothing is written unless
        /// the payload deserializes and its Action carries the caller's prefix.
        /// </summary>
        public async Task<APIResult> TrackJob(object? obj)
        {
            TrackJobModel? model = ActionHelper.DeserializeSingleValue<TrackJobModel>(obj);
            string? caller = TrackingCaller();
            // With caller BILLING, the action BILLING_SendInvoice passes, while BILLINGX_Run or
            // plain BILLING fail because the underscore is part of the prefix; a null caller or
            // null Action also fails.
            if (model == null || !OwnsTrackedAction(caller, model.Action))
            {
                return ErrorCodes.Get().Core().COMPONENT_ACTION_NOT_ALLOWED.GetAPIResult(
                    "A component tracks only jobs that run its own actions");
            }

            // Status falls back to Scheduled when blank, and ScheduledOn is stamped with the
            // current UTC time at insert rather than taken from the request.
            Dictionary<string, object?> data = new()
            {
                { "JobId", model.JobId },
                { "Tag", model.Tag },
                { "Action", model.Action },
                { "Status", string.IsNullOrWhiteSpace(model.Status) ? "Scheduled" : model.Status },
                { "ScheduledOn", DateTime.UtcNow },
            };
            // UserId and RunAt become columns only when given, and an empty Guid counts as absent
            // for the column, though the raw UserId is still set on the insert model below.
            if (model.UserId.HasValue && model.UserId.Value != Guid.Empty)
            {
                data["UserId"] = model.UserId.Value;
            }
            if (model.RunAt.HasValue)
            {
                data["RunAt"] = model.RunAt.Value;
            }

            // The insert runs as a database provider action, and its APIResult is returned to the
            // caller unchanged.
            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = BackgroundJobsCollections.JOBS,
                    Data = data,
                    UserId = model.UserId,
                },
            });
        }

        /// <summary>
        /// Lists the caller's tracked jobs; a missing or undeserializable payload is treated as a
        /// request with no filters.
        /// </summary>
        public async Task<APIResult> GetTrackedJobs(object? obj)
        {
            GetTrackedJobsModel model = ActionHelper.DeserializeSingleValue<GetTrackedJobsModel>(obj)
                ?? new GetTrackedJobsModel();

            // Always scoped to the caller's own component code — not a
            // filter that may be omitted.
            string? caller = TrackingCaller();
            if (caller == null)
            {
                return ErrorCodes.Get().Core().COMPONENT_ACTION_NOT_ALLOWED.GetAPIResult();
            }

            // Each non-blank filter becomes one equality condition, with Tag and Status compared
            // case-insensitively; with no filters set the query carries an empty parameter list.
            List<DatabaseQuerySearchItem> parameters = new();
            if (!string.IsNullOrWhiteSpace(model.Tag))
            {
                parameters.Add(new DatabaseQuerySearchItem { Name = "Tag", Condition = AttributeCondition.Equal, Value = model.Tag, CaseSensitive = false });
            }
            if (model.UserId.HasValue && model.UserId.Value != Guid.Empty)
            {
                parameters.Add(new DatabaseQuerySearchItem { Name = "UserId", Condition = AttributeCondition.Equal, Value = model.UserId.Value });
            }
            if (!string.IsNullOrWhiteSpace(model.Status))
            {
                parameters.Add(new DatabaseQuerySearchItem { Name = "Status", Condition = AttributeCondition.Equal, Value = model.Status, CaseSensitive = false });
            }

            // The query itself has no condition on the caller, so ownership is enforced on the
            // rows that come back.
            APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = BackgroundJobsCollections.JOBS,
                    Parameters = parameters,
                },
            });

            // Rows are kept only if their Action has the caller's prefix. When Data comes back in
            // any other shape than a list of dictionaries, the result is returned exactly as the
            // database action gave it.
            if (result.Success && result.Data is List<Dictionary<string, object?>> jobs)
            {
                result.Data = jobs
                    .Where(row => OwnsTrackedAction(caller, row.GetValueOrDefault("Action")?.ToString()))
                    .ToList();
            }

            return result;
        }

        /// <summary>
        /// Sets the status of one tracked job by id, after checking that the stored row belongs to
        /// the caller.
        /// </summary>
        public async Task<APIResult> SetTrackedJobStatus(object? obj)
        {
            SetTrackedJobStatusModel? model = ActionHelper.DeserializeSingleValue<SetTrackedJobStatusModel>(obj);
            string? caller = TrackingCaller();
            // A payload that does not deserialize, an empty id, or a caller that is not a
            // component stops here before any database call.
            if (model == null || model.Id == Guid.Empty || caller == null)
            {
                return ErrorCodes.Get().Core().COMPONENT_ACTION_NOT_ALLOWED.GetAPIResult();
            }

            // Only the caller's own tracked jobs.
            APIResult existing = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecordById,
                Data = new GetRecordByIdModel
                {
                    Collection = BackgroundJobsCollections.JOBS,
                    Id = model.Id,
                },
            });
            // The row is read first so ownership is judged from the stored Action, not from the
            // request. A failed lookup, a non-dictionary result and a foreign prefix all return
            // the same not-allowed error.
            if (!existing.Success
                || existing.Data is not Dictionary<string, object?> job
                || !OwnsTrackedAction(caller, job.GetValueOrDefault("Action")?.ToString()))
            {
                return ErrorCodes.Get().Core().COMPONENT_ACTION_NOT_ALLOWED.GetAPIResult("Not one of the caller's tracked jobs");
            }

            // Only Status and ResolvedOn are written. ResolvedOn is set to the current UTC time on
            // every status change, and Status is written as given, even when null.
            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordById,
                Data = new UpdateRecordByIdModel
                {
                    Collection = BackgroundJobsCollections.JOBS,
                    Id = model.Id,
                    Data = new Dictionary<string, object?>
                    {
                        { "Status", model.Status },
                        { "ResolvedOn", DateTime.UtcNow },
                    },
                },
            });
        }

        public override bool IsRequired => true;

        /// <summary>
        /// The returned code also scopes the default-plugin setting written in SaveConfiguration.
        /// </summary>
        public override string GetCode()
        {
            return "OBROVIK_PROVIDER_BACKGROUND_JOBS";
        }

        /// <summary>
        /// Registers the executor that background jobs resolve to run their actions; as a transient
        /// service, each resolution gets a new instance.
        /// </summary>
        public static IServiceCollection ConfigureServices(IServiceCollection services, bool isProduction)
        {
            services.AddTransient<BackgroundActionExecutor>();
            return services;
        }

        public override void Load()
        {
            bool loaded = true;

            // Loading counts as successful only when at least one provider plugin is present, and
            // Status is overwritten on every call.
            if (_componentContext.GetProviderPlugins().Count() == 0) { loaded = false; }

            Status = loaded
                ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
                : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// Stores which plugin is the default: the configured value when given, otherwise the code
        /// of the first loaded plugin.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object?> configs)
        {
            // A null configuration is treated as empty, so the method falls back to the first
            // loaded plugin.
            configs ??= new Dictionary<string, object?>();

            string defaultPluginConfigKey = OBROVIKConfiguration.Get().Provider().BackgroundJobs().BackgroundJobsProviderDefaultPlugin;
            string? selectedPluginCode = configs.GetValueOrDefault(defaultPluginConfigKey)?.ToString();

            // With no selection and no plugins there is nothing to fall back to, so nothing is
            // saved and plugin-not-found is returned.
            if (string.IsNullOrWhiteSpace(selectedPluginCode) && !_componentContext.GetProviderPlugins().Any())
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
            }
            // SetConfig is waited on synchronously because this override returns a plain APIResult
            // rather than a task.
            _componentContext.Config.SetConfig(
                GetCode(),
                defaultPluginConfigKey,
                string.IsNullOrWhiteSpace(selectedPluginCode)
                    ? _componentContext.GetProviderPlugins().First().GetCode()
                    : selectedPluginCode
            ).ConfigureAwait(false).GetAwaiter().GetResult();

            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        public override async Task OnAppReady()
        {
            // Runs the schema phase and then the data phase at startup. A failed schema phase does
            // not prevent the data phase from running, and both results and any exception are only
            // written to the console, never rethrown.
            try
            {
                var schema = await Install(OBROVIKInstallationPhase.Schema, _componentContext, null);
                var registration = await Install(OBROVIKInstallationPhase.Data, _componentContext, null);
                Console.WriteLine($"[BackgroundJobs] Ensure {BackgroundJobsCollections.JOBS}: schema {(schema.Success ? "ok" : schema.ErrorCode)}, registration {(registration.Success ? "ok" : registration.ErrorCode)}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BackgroundJobs] Ensure {BackgroundJobsCollections.JOBS} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs one installation phase. The schema and data phases read the same definition file
        /// from installation storage: the schema phase creates the collection and the data phase
        /// registers its information. Any other phase succeeds without doing anything.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object?>? user)
        {
            try
            {
                if (phase == OBROVIKInstallationPhase.Schema)
                {
                    TalteRexComponentActionRequest createCollectionRequest = new()
                    {
                        Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation("OBROVIK_PROVIDER_BACKGROUND_JOBS_JOBS.json")
                        }
                    };

                    // The action runs through the componentContext passed in, while the definition
                    // file is read through the provider's own context; a failed action is returned
                    // as is, so the caller sees its error code.
                    APIResult response = await componentContext.Actions.RunAction(createCollectionRequest, null);
                    if (!response.Success)
                    {
                        return response;
                    }

                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
                }

                if (phase == OBROVIKInstallationPhase.Data)
                {
                    TalteRexComponentActionRequest insertCollectionInformationRequest = new()
                    {
                        Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                        Data = new InsertCollectionInformationModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation("OBROVIK_PROVIDER_BACKGROUND_JOBS_JOBS.json")
                        }
                    };

                    APIResult response = await componentContext.Actions.RunAction(insertCollectionInformationRequest, null);
                    if (!response.Success)
                    {
                        return response;
                    }

                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                }

                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Any exception becomes a generic error result carrying its message.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            // No phase does any work here; uninstalling always reports success unless constructing
            // the result throws.
            try
            {

                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
            }
        }

        #region Constructor and Properties

        public BackgroundJobsProvider(IComponentContext componentContext)
        {
            // A null context fails construction immediately instead of failing later on the first
            // action.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in BackgroundJobsProvider");
        }

        private readonly IComponentContext _componentContext;


        /// <summary>
        /// Runs func against one background-jobs plugin and wraps its result in an
        /// already-completed task; func runs synchronously on the calling thread.
        /// </summary>
        public Task<APIResult> CallPlugin(Func<IBackgroundJobsProviderPlugin, APIResult> func)
        {
            try
            {
                // Only loaded plugins that implement the background-jobs plugin interface count
                // here.
                List<IBackgroundJobsProviderPlugin> plugins = _componentContext.GetProviderPlugins().OfType<IBackgroundJobsProviderPlugin>().ToList();

                if (!plugins.Any())
                {
                    return Task.FromResult(ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult());
                }

                // Prefer the configured default plugin, otherwise the first loaded one.
                IBackgroundJobsProviderPlugin? plugin = _componentContext.GetProviderDefaultPlugin() as IBackgroundJobsProviderPlugin ?? plugins.First();
                if (plugin is null)
                {
                    return Task.FromResult(ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult());
                }

                return Task.FromResult(func(plugin));
            }
            catch (Exception ex)
            {
                // Any exception from picking the plugin or from func is logged in full and
                // reported as plugin-not-found with a short message.
                Console.WriteLine($"[Error] {ex.ToString()}");
                return Task.FromResult(ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult("Plugin call failed"));
            }
        }

        /// <summary>
        /// Registers a recurring job under JobName on the Cron expression, which runs the given
        /// action through the executor; a missing name or cron is passed on as an empty string.
        /// </summary>
        public Task RunReccuringBackgoundJob(object? obj)
        {
            RunReccuringBackgoundJobModel? requestData = ActionHelper.DeserializeSingleValue<RunReccuringBackgoundJobModel>(obj);

            object? data = requestData?.ActionRequest?.Data;
            string actionName = requestData?.ActionRequest?.Action ?? "";
            TalteRexComponentActionRequest actionRequest = new();

            // Data is unwrapped from JSON elements before it is captured in the job expression.
            // With no data, the request carries only the action name, or an empty name if none was
            // given.
            if (data != null)
            {
                data = UnwrapJsonElements(data);
                actionRequest = new TalteRexComponentActionRequest{ Action = actionName, Data = data };
            }
            else
            {
                actionRequest = new TalteRexComponentActionRequest { Action = actionName };
            }
            // No organization is captured on this path, so Execute receives only the action
            // request; the APIResult from CallPlugin is returned typed as a plain Task.
            Task task = CallPlugin(plugin =>
            {
                return plugin.Recurring<BackgroundActionExecutor>(requestData?.JobName ?? "", executor => executor.Execute(actionRequest), requestData?.Cron ?? "");
            });

            return task;
        }

        /// <summary>
        /// Schedules a single run of the action after Delay, which defaults to the string 0 when
        /// absent.
        /// </summary>
        public Task<APIResult> RunScheduleBackgroundJob(object? obj)
        {
            RunScheduledBackgroundJobModel? requestData = ActionHelper.DeserializeSingleValue<RunScheduledBackgroundJobModel>(obj);

            object? data = requestData?.ActionRequest?.Data;
            string actionName = requestData?.ActionRequest?.Action ?? "";
            TalteRexComponentActionRequest actionRequest = new();

            if (data != null)
            {
                data = UnwrapJsonElements(data);
                actionRequest = new TalteRexComponentActionRequest { Action = actionName, Data = data };
            }
            else
            {
                actionRequest = new TalteRexComponentActionRequest { Action = actionName };
            }

            // The current organization is read now, while the request is being handled, captured
            // in the expression, and passed to Execute when the job runs.
            var organization = BackgroundActionExecutor.CurrentOrganization();

            Task<APIResult> result = CallPlugin(plugin =>
            {
                return plugin.Schedule<BackgroundActionExecutor>(executor => executor.Execute(actionRequest, organization), requestData?.Delay ?? "0");
            });

            return result;
        }

        // Deserialized payloads carry System.Text.Json elements; unwrap them
        // into plain values before the request is handed to the job.
        private static object? UnwrapJsonElements(object value)
        {
            // For an object, properties with duplicate names keep the last value, so {"a":1,"a":2}
            // becomes a dictionary with a equal to 2; arrays and objects are unwrapped
            // recursively.
            if (value is System.Text.Json.JsonElement element)
            {
                // Numbers become a long when they fit and otherwise a double, falling back to raw
                // text; for example 42 gives 42L and 4.5 gives 4.5d.
                return element.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.String => element.GetString(),
                    System.Text.Json.JsonValueKind.Number => element.TryGetInt64(out long l) ? (object)l : element.TryGetDouble(out double d) ? d : element.GetRawText(),
                    System.Text.Json.JsonValueKind.True => true,
                    System.Text.Json.JsonValueKind.False => false,
                    System.Text.Json.JsonValueKind.Object => element.EnumerateObject().GroupBy(p => p.Name).ToDictionary(g => g.Key, g => UnwrapJsonElements(g.Last().Value)),
                    System.Text.Json.JsonValueKind.Array => element.EnumerateArray().Select(item => UnwrapJsonElements(item)).ToList(),
                    System.Text.Json.JsonValueKind.Null or System.Text.Json.JsonValueKind.Undefined => null,
                    _ => element.GetRawText()
                };
            }

            // Already-built dictionaries and lists are walked too, so JSON elements nested inside
            // them are also replaced with plain values.
            if (value is Dictionary<string, object?> nestedDict)
            {
                return nestedDict.ToDictionary(kv => kv.Key, kv => UnwrapJsonElements(kv.Value));
            }

            // Any other sequence of reference-type items becomes a new List<object?>, so an array
            // changes type here; a string is not such a sequence and is returned unchanged.
            if (value is IEnumerable<object?> list)
            {
                return list.Select(UnwrapJsonElements).ToList();
            }

            return value;
        }

        /// <summary>
        /// Hands the action to the plugin's Enqueue together with the current organization,
        /// building the request the same way as the scheduled path.
        /// </summary>
        public Task RunEnqueueBackgoundJob(object? obj)
        {
            RunEnqueueBackgroundJobModel? requestData = ActionHelper.DeserializeSingleValue<RunEnqueueBackgroundJobModel>(obj);

            object? data = requestData?.ActionRequest?.Data;
            string actionName = requestData?.ActionRequest?.Action ?? "";
            TalteRexComponentActionRequest actionRequest = new();

            if (data != null)
            {
                data = UnwrapJsonElements(data);
                actionRequest = new TalteRexComponentActionRequest { Action = actionName, Data = data };
            }
            else
            {
                actionRequest = new TalteRexComponentActionRequest { Action = actionName };
            }

            var organization = BackgroundActionExecutor.CurrentOrganization();

            Task task = CallPlugin(plugin =>
            {
                return plugin.Enqueue<BackgroundActionExecutor>(executor => executor.Execute(actionRequest, organization));
            });

            return task;
        }

        /// <summary>
        /// Deletes a job by the plugin's job id; a missing id is passed as an empty string, and the
        /// outcome is left to the plugin.
        /// </summary>
        public Task<APIResult> RunDeleteBackgroundJob(object? obj)
        {
            RunDeleteBackgroundJobModel? requestData = ActionHelper.DeserializeSingleValue<RunDeleteBackgroundJobModel>(obj);

            string jobId = requestData?.JobId ?? "";

            return CallPlugin(plugin => plugin.Delete(jobId));
        }

        #endregion
    }

    /// <summary>
    /// Holds the collection name shared by the tracking methods and the startup log lines.
    /// </summary>
    public static class BackgroundJobsCollections
    {
        // Collection recording the jobs that components track.
        public const string JOBS = "OBROVIK_PROVIDER_BACKGROUND_JOBS_JOBS";
    }
}

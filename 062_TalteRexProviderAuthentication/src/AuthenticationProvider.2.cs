/*
 * Installs and removes the authentication collections, stores sign-in settings, schedules session
 * cleanup, and forwards account requests to a sign-in plugin. Installation runs in phase order.
 * PreInstall creates only the users collection and the root user. Install creates the other
 * collections. PostInstall registers collection metadata, seeds the roles and adds the root user's
 * profile, using the Id that CreateRootUser writes back into the shared user dictionary. Almost
 * every account operation deserializes its payload into a request model and passes it to
 * CallPlugin, which picks the authentication plugin and turns exceptions into error results.
 * Several members block on async config and action calls with GetAwaiter().GetResult() because
 * their signatures are synchronous.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Security.Claims;
using TalteRex.Abstractions.Providers.BackgroundJobs;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Hash;
using Newtonsoft.Json;
using TalteRex.Provider.Authentication.Extensions;

namespace TalteRex.Provider.Authentication
{
    /// <summary>
    /// Holds only the injected component context and logger. Every setting and record is kept in
    /// the config store or in database collections reached through that context, never in fields of
    /// this class.
    /// </summary>
    public class AuthenticationProvider : TalteRexProviderBase, IAuthenticationProvider
    {
        private readonly IComponentContext _componentContext;
        private readonly ILogger<AuthenticationProvider> _logger;
        public override Boolean IsRequired => true;
        /// <summary>
        /// This code is also the config namespace for every SetConfig and GetConfig call here, and
        /// the Code used when collection metadata is deleted on uninstall. Changing it leaves
        /// earlier settings and metadata under the old code.
        /// </summary>
        public override string GetCode() => "OBROVIK_PROVIDER_AUTHENTICATION";

        // Built-in role data inserted during installation
        private static List<(string Collection, List<Dictionary<string, Object>> Items)>
            BuildInstallData()
            => new()
            {
                ("OBROVIK_PROVIDER_AUTHENTICATION_ROLES", new List<Dictionary<string, Object>>{
                    new(){{"Id",Guid.NewGuid()},{"Name","Admin"},{"Description","Admin"},{"Level",10}},
                    new(){{"Id",Guid.NewGuid()},{"Name","User"},{"Description","User"},{"Level",50}},
                }),
            };

        /// <summary>
        /// Reports the component as loaded when any provider plugin at all is registered.
        /// CallPlugin later keeps only IAuthenticationProviderPlugin instances, so a loaded status
        /// alone does not promise that an authentication plugin is present.
        /// </summary>
        public override void Load() => Status = _componentContext.GetProviderPlugins().Any()
            ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
            : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();

        public override async Task<APIResult> TestConfiguration(Dictionary<string, object> configs)
        {
            try
            {
                return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
            }
            catch (Exception error)
            {
                Console.WriteLine("========== AUTHENTICATION TEST CONFIGURATION ERROR ==========");
                Console.WriteLine(error.ToString());

                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(error.Message);
            }
        }

        /// <summary>
        /// Writes seven settings under this component's code, one blocking SetConfig per key, in
        /// this order. Blank cron, default plugin and signup role values are replaced by defaults,
        /// boolean flags are stored as the literal strings "true" or "false", and the external URL
        /// is trimmed. The keys come from the shared configuration extension, so GetSettings,
        /// ApplyExternalLoginConfig and OnAppReady read back exactly what is stored here.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object?> configs)
        {
            // A null dictionary becomes an empty one, so every lookup below returns null and each
            // setting takes its default or false.
            if (configs == null)
            {
                configs = new Dictionary<string, object>();
            }

            // Save the cron expression — fall back to "0 0 * * *" if blank.
            string autoCleanOldSessionsCronKey = ProviderOBROVIKConfigurationExtension.Provider(OBROVIKConfiguration.Get()).Authentication().AuthenticationProviderAutoCleanOldSessionsCron;
            // GetValueOrDefault followed by ?.ToString() turns a missing key and a null value
            // alike into null, which the blank check then treats as no input. Under the standard
            // five-field cron format, the fallback runs once a day at minute 0 of hour 0.
            string? cronValue = configs.GetValueOrDefault(autoCleanOldSessionsCronKey)?.ToString();
            // OnAppReady reads this cron back to schedule the cleanup job, so it sees a non-blank
            // schedule only after this save has run.
            _componentContext.Config.SetConfig(GetCode(), autoCleanOldSessionsCronKey, string.IsNullOrWhiteSpace(cronValue) ? "0 0 * * *" : cronValue).ConfigureAwait(false).GetAwaiter().GetResult();

            string autoCleanOldSessionsDefaultPluginKey = ProviderOBROVIKConfigurationExtension.Provider(OBROVIKConfiguration.Get()).Authentication().AuthenticationProviderDefaultPlugin;
            string? autoCleanOldSessionsDefaultPluginValue = configs.GetValueOrDefault(autoCleanOldSessionsDefaultPluginKey)?.ToString();
            // With no default plugin given, the code of the first registered provider plugin is
            // stored. First throws when no plugin is registered, so saving an empty value then
            // ends in an exception rather than a result.
            _componentContext.Config.SetConfig(GetCode(), autoCleanOldSessionsDefaultPluginKey, string.IsNullOrWhiteSpace(autoCleanOldSessionsDefaultPluginValue) ? (_componentContext.GetProviderPlugins().First()).GetCode() : autoCleanOldSessionsDefaultPluginValue).ConfigureAwait(false).GetAwaiter().GetResult();

            string externalKey = ProviderOBROVIKConfigurationExtension.Provider(OBROVIKConfiguration.Get()).Authentication().AuthenticationProviderUseExternal;
            string? externalValue = configs.GetValueOrDefault(externalKey)?.ToString();
            // Only a parse that yields true stores "true"; missing, unparseable or false input
            // stores "false". bool.TryParse ignores case, so "TRUE" stores "true" while "yes" or
            // "1" stores "false".
            _componentContext.Config.SetConfig(GetCode(), externalKey, (bool.TryParse(externalValue, out var externalEnabledParsed) && externalEnabledParsed ? "true" : "false")).ConfigureAwait(false).GetAwaiter().GetResult();

            string externalUrlKey = ProviderOBROVIKConfigurationExtension.Provider(OBROVIKConfiguration.Get()).Authentication().AuthenticationProviderUseExternalUrl;
            string? externalUrlValue = configs.GetValueOrDefault(externalUrlKey)?.ToString();
            // A missing URL is stored as an empty string, which ApplyExternalLoginConfig's blank
            // check then skips.
            _componentContext.Config.SetConfig(GetCode(), externalUrlKey, externalUrlValue?.Trim() ?? "").ConfigureAwait(false).GetAwaiter().GetResult();

            string defaultRoleOnSignupKey = ProviderOBROVIKConfigurationExtension.Provider(OBROVIKConfiguration.Get()).Authentication().AuthenticationProviderDefaultRoleOnSignup;
            string? defaultRoleOnSignupValue = configs.GetValueOrDefault(defaultRoleOnSignupKey)?.ToString();
            // With no role given, the Id of the role named User is looked up and stored. That role
            // exists only after the PostInstall seeding; if the lookup fails or finds nothing, an
            // empty string is stored.
            _componentContext.Config.SetConfig(GetCode(), defaultRoleOnSignupKey, string.IsNullOrWhiteSpace(defaultRoleOnSignupValue) ? FindRoleIdByName("User") : defaultRoleOnSignupValue.Trim()).ConfigureAwait(false).GetAwaiter().GetResult();

            // Save email verification setting
            string emailVerificationKey = ProviderOBROVIKConfigurationExtension.Provider(OBROVIKConfiguration.Get()).Authentication().AuthenticationProviderEmailVerification;
            string? emailVerificationValue = configs.GetValueOrDefault(emailVerificationKey)?.ToString();
            // When TryParse fails it sets the out value to false, so ignoring its return gives the
            // same true-or-false normalization as the external flag.
            bool.TryParse(emailVerificationValue, out var emailVerificationEnabled);
            _componentContext.Config.SetConfig(GetCode(), emailVerificationKey, emailVerificationEnabled ? "true" : "false").ConfigureAwait(false).GetAwaiter().GetResult();

            // Save disable signup setting
            string disableSignupKey = ProviderOBROVIKConfigurationExtension.Provider(OBROVIKConfiguration.Get()).Authentication().AuthenticationProviderDisableSignup;
            string? disableSignupValue = configs.GetValueOrDefault(disableSignupKey)?.ToString();
            bool.TryParse(disableSignupValue, out var disableSignupEnabled);
            // GetSettings exposes this flag and no other setting.
            _componentContext.Config.SetConfig(GetCode(), disableSignupKey, disableSignupEnabled ? "true" : "false").ConfigureAwait(false).GetAwaiter().GetResult();
            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// Reads the whole roles collection through the database GetRecords action and searches it
        /// in memory. A failed action, or Data that is not a list of dictionaries, returns an empty
        /// string instead of throwing.
        /// </summary>
        private string FindRoleIdByName(string roleName)
        {
            var actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel { Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES" }
            };

            var response = _componentContext.Actions.RunAction(actionRequest).ConfigureAwait(false).GetAwaiter().GetResult();
            if (!response.Success || response.Data is not List<Dictionary<string, object>> roles)
            {
                return "";
            }

            // The name comparison ignores case, so "user" matches the seeded "User". If several
            // roles share a name, the first record in the returned order wins.
            var role = roles.FirstOrDefault(r =>
                string.Equals(r.GetValueOrDefault("Name")?.ToString(), roleName, StringComparison.OrdinalIgnoreCase));

            // Whatever type Id holds, ToString gives its text. A matching role without an Id, or
            // no match at all, also gives an empty string.
            return role?.GetValueOrDefault("Id")?.ToString() ?? "";
        }
        /// <summary>
        /// Called once per phase; each handled phase returns its own result. The names are
        /// definition files read from installation storage, so every entry must match a file
        /// shipped with the plugin. Any exception, including a missing file, becomes a GENERIC
        /// error carrying the exception message.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
        {
            try
            {
                string pluginCode = GetCode();
                // The users file is listed but is created during PreInstall. Install skips it,
                // while PostInstall registers metadata for all eleven entries, users included.
                List<string> collections = new()
                {
                "OBROVIK_PROVIDER_AUTHENTICATION_USERS.json","OBROVIK_PROVIDER_AUTHENTICATION_ROLES.json",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES.json","OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS.json",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES.json","OBROVIK_PROVIDER_AUTHENTICATION_AUTH_AUDIT_LOG.json",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES.json","OBROVIK_PROVIDER_AUTHENTICATION_USER_PASSWORD_HISTORY.json",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA.json","OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA_RECOVERY_CODES.json",
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_KNOWN_DEVICES.json"
                };

                // Only the users collection is created here, because CreateRootUser inserts into
                // it before the rest of the schema exists.
                if (phase == OBROVIKInstallationPhase.PreInstall)
                {
                    var response = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation("OBROVIK_PROVIDER_AUTHENTICATION_USERS.json")
                        }
                    });
                    // A failed create stops the phase before CreateRootUser runs, so the root user
                    // is never inserted into a missing collection.
                    if (!response.Success) return response;

                    // CreateRootUser stores the new Id in this same dictionary. PostInstall reads
                    // it from there when the caller passes the same dictionary to both phases.
                    response = await CreateRootUser(user, componentContext);
                    if (!response.Success) return response;

                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKInstallationPhase.Install)
                {
                    foreach (string collectionFile in collections)
                    {
                        // The users collection already exists from PreInstall, so it is not
                        // created a second time.
                        if (collectionFile == "OBROVIK_PROVIDER_AUTHENTICATION_USERS.json") continue;

                        var createCollectionResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collectionFile)
                            }
                        });
                        // The first failing create ends the phase. Collections created before it
                        // stay in place, because nothing here removes them.
                        if (!createCollectionResult.Success) return createCollectionResult;
                    }

                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKInstallationPhase.PostInstall)
                {
                    // Metadata for each collection is registered from the same definition file
                    // used to create it.
                    foreach (string collectionFile in collections)
                    {
                        var collectionDefinition = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collectionFile)
                            }
                        };
                        var collectionDefinitionResponse = await componentContext.Actions.RunAction(collectionDefinition);
                        if (!collectionDefinitionResponse.Success) return collectionDefinitionResponse;
                    }

                    // Finds the acting user Id for the seeded records. A Guid value is used as is,
                    // any other value is parsed from its text, and a missing or unparseable Id
                    // leaves Guid.Empty.
                    Guid userId = Guid.Empty;
                    if (user != null && user.TryGetValue("Id", out object? idValue) && idValue != null)
                    {
                        if (idValue is Guid guidValue)
                        {
                            userId = guidValue;
                        }
                        else if (Guid.TryParse(idValue.ToString(), out Guid parsed))
                        {
                            userId = parsed;
                        }
                    }

                    // Inserts the built-in roles.
                    foreach ((var collection, var items) in BuildInstallData())
                    {
                        // Each tuple from BuildInstallData becomes one InsertMultipleRecords call.
                        // The role Ids are new random Guids on every install, so they differ
                        // between installations and have to be found by name, as FindRoleIdByName
                        // does.
                        var response = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertMultipleRecords,
                            Data = new InsertMutipleRecordsModel
                            {
                                Collection = collection,
                                Data = items,
                                UserId = userId
                            }
                        });
                        if (!response.Success) return response;
                    }

                    // Newtonsoft serializes the empty dictionary as the two-character JSON text
                    // "{}", which becomes the profile's initial theme data.
                    string theme_data = JsonConvert.SerializeObject((new Dictionary<string, Object>()));
                    // The profile is keyed by userId, which is Guid.Empty when no root Id reached
                    // this phase.
                    Dictionary<string, Object> userProfile = new()
                    {
                        { "User", userId },
                        { "ThemeData",theme_data}
                    };
                    var userprofileResponse = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().InsertRecord,
                        Data = new InsertRecordModel
                        {
                            Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES",
                            Data = userProfile,
                            UserId = userId
                        }
                    });
                    if (!userprofileResponse.Success) return userprofileResponse;

                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                }

                // Reached only for a phase other than the three handled above.
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
            }
        }
        /// <summary>
        /// Runs one phase per call. PreUnInstall only reports success, UnInstallData removes each
        /// collection's registered metadata, UnInstallSchema drops the collections, and
        /// UnInstallExtra_1 sends a separate delete for the users collection. Any exception becomes
        /// a GENERIC error result.
        /// </summary>
        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                // Order matters when dropping collections: children must be removed before their referenced parents.
                List<string> collections = new()
                {
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_KNOWN_DEVICES",
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA_RECOVERY_CODES",
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_PASSWORD_HISTORY",
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
                    "OBROVIK_PROVIDER_AUTHENTICATION_AUTH_AUDIT_LOG",
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES",
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES",
                    "OBROVIK_PROVIDER_AUTHENTICATION_ROLES",
                    "OBROVIK_PROVIDER_AUTHENTICATION_USERS"
                };
                // Used as the metadata owner code, so it must equal the code that Install
                // registered the metadata under.
                string pluginCode = GetCode();

                if (phase == OBROVIKUnInstallationPhase.PreUnInstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKUnInstallationPhase.UnInstallData)
                {
                    // Metadata entries are addressed by component code plus collection name, so
                    // these names carry no .json suffix, unlike the install list.
                    foreach (string collectionFile in collections)
                    {
                        var collectionDefinition = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                            Data = new DeleteCollectionInformationModel
                            {
                                Code = pluginCode,
                                CollectionName = collectionFile,
                            }
                        };
                        var collectionDefinitionResponse = await componentContext.Actions.RunAction(collectionDefinition);
                        if (!collectionDefinitionResponse.Success) return collectionDefinitionResponse;
                    }

                    return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKUnInstallationPhase.UnInstallSchema)
                {
                    // Drops collections in the list's order. The first failure stops the loop and
                    // leaves the remaining collections in place.
                    foreach (string collectionFile in collections)
                    {
                        var collectionDefinition = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollection,
                            Data = new DeleteCollectionModel
                            {
                                Collection = collectionFile,
                            }
                        };
                        var collectionDefinitionResponse = await componentContext.Actions.RunAction(collectionDefinition);
                        if (!collectionDefinitionResponse.Success) return collectionDefinitionResponse;
                    }

                    return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
                }

                else if (phase == OBROVIKUnInstallationPhase.UnInstallExtra_1)
                {
                    // This phase deletes only the users collection and returns the delete's
                    // failure as is.
                    var deleteRootTable = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollection,
                        Data = new DeleteCollectionModel
                        {
                            Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                        }
                    };
                    var deleteRootTableResponse = await componentContext.Actions.RunAction(deleteRootTable);
                    if (!deleteRootTableResponse.Success) return deleteRootTableResponse;
                }

                // Reached by the phases not handled above, and by UnInstallExtra_1 after a
                // successful delete.
                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
            }
        }
        /// <summary>
        /// Runs every version script after currentVersion, up to and including targetVersion, in
        /// ascending order. A null currentVersion starts at the first version, and a null
        /// targetVersion ends at the last. For example, with versions 0.0.1, 0.0.2 and 0.0.3,
        /// current 0.0.1 and no target, start is 0+1=1 and end is 2, so the 0.0.2 and 0.0.3 scripts
        /// run.
        /// </summary>
        public override async Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null)
        {
            List<PackageVersion> versions = await _componentContext.GetVersions();

            // System.Version orders numerically, so 0.0.10 sorts after 0.0.9, which a string sort
            // would not do. A version string that cannot be parsed throws, and this method has no
            // catch.
            versions = versions.OrderBy(v => System.Version.Parse(v.Version)).ToList();
            // FindIndex needs an exact string match and returns -1 when nothing matches; the check
            // below turns that into VERSION_NOT_FOUND.
            int startVersionIndex = currentVersion == null ? 0 : versions.FindIndex(v => v.Version == currentVersion);

            int endVersionIndex = targetVersion == null ? versions.Count - 1 : versions.FindIndex(v => v.Version == targetVersion);

            if (startVersionIndex == -1 || endVersionIndex == -1)
            {
                return ErrorCodes.Get().Core().VERSION_NOT_FOUND.GetAPIResult();
            }

            // The current version is already applied, so its own script is skipped.
            if (currentVersion != null)
            {
                startVersionIndex++;
            }

            // Happens when current equals target: start becomes end plus one, and no script runs.
            if (startVersionIndex > endVersionIndex)
            {
                return SuccessCodes.Get().Core().ALREADY_ON_TARGET_VERSION.GetAPIResult();
            }

            // Stops at the first failing script. Versions applied before it are not undone.
            for (int i = startVersionIndex; i <= endVersionIndex; i++)
            {
                APIResult response = await RunInstallUpdateScript(componentContext, versions[i].Version);
                if (!response.Success)
                {
                    return response;
                }
            }
            return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
        }

        /// <summary>
        /// InstallUpdate calls this once per version, in ascending order. Every version, listed in
        /// the switch or not, returns VERSION_UPDATED.
        /// </summary>
        public async Task<APIResult> RunInstallUpdateScript(IComponentContext componentContext, string version)
        {
            switch (version)
            {
                case "0.0.1":
                    break;
                case "0.0.2":
                    break;
                case "0.0.3":
                    break;
            }
            await Task.CompletedTask;
            return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
        }

        /// <summary>
        /// Creates the first user. It hashes the supplied password through the Hash provider
        /// action, inserts the user, records a local identity row, and writes the chosen Id back
        /// into userData for the later phases. Any exception, including missing input, is logged
        /// and returned as a GENERIC error result instead of being thrown.
        /// </summary>
        private async Task<APIResult> CreateRootUser(Dictionary<string, object>? userData, IComponentContext componentContext)
        {
            try
            {
                // OBROVIK_ROOT_USER_ID lets the deployment set the root user's Id. TryParse sets its
                // out value to Guid.Empty on failure, so an empty or unparseable value leaves
                // Guid.Empty and a random Id is chosen below.
                string? rootUserId = componentContext.Environment.GetEnv("OBROVIK_ROOT_USER_ID");
                Guid rootUserGuid = Guid.Empty;

                if (!string.IsNullOrEmpty(rootUserId))
                {
                    Guid.TryParse(rootUserId, out rootUserGuid);
                }

                Console.WriteLine("root user");
                Console.WriteLine(rootUserGuid);

                // Throwing here goes to the outer catch, which logs the error and returns it as a
                // GENERIC result carrying this message.
                if (userData == null)
                {
                    throw new Exception("User data is missing");
                }

                // Only Password is checked up front. Username, Fullname and Email are read with
                // the indexer below, so a missing one throws KeyNotFoundException, which the outer
                // catch also turns into an error result.
                if (!userData.ContainsKey("Password"))
                {
                    throw new Exception("Password is missing for root user creation");
                }

                // Use the environment-derived Guid when present (non-Empty) so the root user
                // gets its configured id.
                Guid userId = rootUserGuid == Guid.Empty ? Guid.NewGuid() : rootUserGuid;

                // Hash password via the generic Hash provider.
                TalteRexComponentActionRequest hashRequest = new()
                {
                    Action = TalteRex.Abstractions.Providers.Hash.HashProviderActionsExtension.Hash(TalteRex.Abstractions.Core.ProviderActionsExtension.Provider(Actions.Get())).Hash,
                    Data = new HashRequestModel { Text = userData["Password"]?.ToString() ?? string.Empty }
                };
                
                Console.WriteLine($"[CreateRootUser] Hash action='{hashRequest.Action}' passwordLen={(userData["Password"]?.ToString() ?? "").Length}");
                // Whatever component handles the Hash action produces the hash. This code only
                // needs a successful result with non-null Data, whose text is stored as the
                // password.
                APIResult hashResponse = await componentContext.Actions.RunAction(hashRequest);
                
                Console.WriteLine($"[CreateRootUser] Hash result Success={hashResponse.Success} ErrorCode={hashResponse.ErrorCode} Message={hashResponse.Message} Additional={hashResponse.AdditionalErrorInformation} DataNull={hashResponse.Data == null} DataType={hashResponse.Data?.GetType().Name}");
                
                if (!hashResponse.Success || hashResponse.Data == null)
                {
                    throw new Exception($"Password hashing failed: {hashResponse.ErrorCode} {hashResponse.Message} {hashResponse.AdditionalErrorInformation}");
                }
                
                // The null-forgiving operator relies on the Data null check just above.
                string hashedPassword = hashResponse.Data.ToString()!;

                // The root user starts with EmailVerified set to true and a UTC creation time. Its
                // password field holds the hash text, never the input.
                Dictionary<string, object> User = new()
                {
                    { "Id", userId }, // Set the user ID explicitly
                    { "Username", userData["Username"] },
                    { "Fullname", userData["Fullname"] },
                    { "Email", userData["Email"] },
                    { "Password", hashedPassword },
                    { "EmailVerified", true },
                    { "CreatedOn", DateTime.UtcNow }
                };

                // Unlike the PostInstall inserts, this insert sets no UserId.
                var response = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                        Data = User
                    }
                });
                if (!response.Success) return response;
                // Record the root user's local identity.
                try
                {
                    // Subject is the user Id's text, and ProviderSubjectKey joins the local
                    // provider tag, a colon and that text. The inner try logs an exception here as
                    // a warning and lets root user creation still succeed.
                    string rootSubject = userId.ToString();
                    Dictionary<string, object> rootIdentity = new()
                    {
                        { "User", userId },
                        { "Provider", "dorravel" },
                        { "Subject", rootSubject },
                        { "ProviderSubjectKey", "dorravel:" + rootSubject }
                    };
                    await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().InsertRecord,
                        Data = new InsertRecordModel
                        {
                            Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
                            Data = rootIdentity
                        }
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to record root user's local identity");
                }

                // This changes the caller's dictionary. PostInstall reads user["Id"] from it to
                // stamp the seeded roles and the profile.
                userData["Id"] = userId;
                // Returns the user insert's own result. Install's PreInstall branch turns a
                // success into PRE_INSTALLED.
                return response;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating root user");
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
            }
        }
        /// <summary>
        /// Merges every provider plugin's information into one dictionary. When two plugins report
        /// the same key, the later plugin in enumeration order wins. A plugin that throws or
        /// returns null adds nothing. The external-login settings are applied last and override
        /// plugin values for their two keys.
        /// </summary>
        public override async Task<Dictionary<string, dynamic?>?> GetInformation()
        {
            Dictionary<string, dynamic?> pluginsInfo = new();

            var plugins = _componentContext.GetProviderPlugins();
            foreach (var plugin in plugins)
            {
                try
                {
                    var info = await plugin.GetInformation();
                    if (info != null)
                    {
                        foreach (var kv in info)
                        {
                            pluginsInfo[kv.Key] = kv.Value;
                        }
                        continue;
                    }
                }
                catch (Exception) { }
            }
            ApplyExternalLoginConfig(pluginsInfo);
            return pluginsInfo;
        }

        /// <summary>
        /// For both keys the precedence is the environment first, then stored config, then any
        /// plugin value. For example, a stored "true" with OBROVIK_USE_EXTERNAL set to "false" gives
        /// false. A value that is not a valid boolean is ignored rather than read as false, so the
        /// lower-precedence value stays.
        /// </summary>
        private void ApplyExternalLoginConfig(Dictionary<string, dynamic?> info)
        {
            string externalKey = ProviderOBROVIKConfigurationExtension.Provider(OBROVIKConfiguration.Get()).Authentication().AuthenticationProviderUseExternal;
            string externalUrlKey = ProviderOBROVIKConfigurationExtension.Provider(OBROVIKConfiguration.Get()).Authentication().AuthenticationProviderUseExternalUrl;

            // Stored config is applied first; environment values override it and are never
            // written back to the config keys.
            object? configEnabled = _componentContext.Config.GetConfig(GetCode(), externalKey).ConfigureAwait(false).GetAwaiter().GetResult();
            if (configEnabled != null && bool.TryParse(configEnabled.ToString(), out bool configUse))
            {
                info["OBROVIK_PROVIDER_AUTHENTICATION_USE_EXTERNAL"] = configUse;
            }
            object? configEnvUrl = _componentContext.Config.GetConfig(GetCode(), externalUrlKey).ConfigureAwait(false).GetAwaiter().GetResult();
            // An empty stored URL, which SaveConfiguration writes when no URL was given, leaves
            // any plugin-supplied URL in place.
            if (configEnvUrl != null && !string.IsNullOrWhiteSpace(configEnvUrl.ToString()))
            {
                info["OBROVIK_PROVIDER_AUTHENTICATION_USE_EXTERNAL_URL"] = configEnvUrl.ToString();
            }

            string? envUseExternal = _componentContext.Environment.GetEnv("OBROVIK_USE_EXTERNAL");
            if (!string.IsNullOrWhiteSpace(envUseExternal) && bool.TryParse(envUseExternal, out bool envUse))
            {
                info["OBROVIK_PROVIDER_AUTHENTICATION_USE_EXTERNAL"] = envUse;
            }
            string? envUrl = _componentContext.Environment.GetEnv("OBROVIK_USE_EXTERNAL_URL");
            if (!string.IsNullOrWhiteSpace(envUrl))
            {
                info["OBROVIK_PROVIDER_AUTHENTICATION_USE_EXTERNAL_URL"] = envUrl;
            }
        }
        /// <summary>
        /// Both dependencies are required. A null argument throws InvalidOperationException at
        /// construction, so no method runs with a missing context or logger.
        /// </summary>
        public AuthenticationProvider(IComponentContext componentContext, ILogger<AuthenticationProvider> logger)
        {
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in AuthenticationProvider.");
            _logger = logger ?? throw new InvalidOperationException("Logger must be provided via factory in AuthenticationProvider.");
        }
        /// <summary>
        /// Runs a plugin operation with the default plugin, falling back to the first
        /// available plugin. Catches any exception and converts it into an error APIResult.
        /// </summary>
        /// <param name="func">The plugin operation to invoke.</param>
        /// <returns>An <see cref="APIResult"/> produced by the plugin operation or an error result.</returns>
        public async Task<APIResult> CallPlugin(Func<IAuthenticationProviderPlugin, Task<APIResult>> func)
        {
            try
            {
                // Only plugins that implement IAuthenticationProviderPlugin count. When there are
                // none, PLUGIN_NOT_FOUND is returned before the delegate runs.
                var allPlugins = _componentContext.GetProviderPlugins().OfType<IAuthenticationProviderPlugin>().ToList();
                if (!allPlugins.Any())
                {
                    return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
                }

                // The default plugin is used only when it is an authentication plugin. Otherwise
                // the as-cast yields null and the first plugin in the filtered list is used.
                IAuthenticationProviderPlugin? plugin = _componentContext.GetProviderDefaultPlugin() as IAuthenticationProviderPlugin ?? allPlugins.First();
                if (plugin == null)
                {
                    return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
                }
                // An exception thrown inside the plugin call is also caught below and reported as
                // PLUGIN_NOT_FOUND with the exception message. The error code alone therefore does
                // not tell a missing plugin from a failing one.
                return await func.Invoke(plugin);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult("Plugin call failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Registers a recurring job named CleanOldSession with the background-jobs provider. The
        /// job runs this component's CleanOldSessions action on the stored cron schedule.
        /// </summary>
        public override async Task OnAppReady()
        {
            // SaveConfiguration always stores a non-blank cron, so this read expects that save to
            // have run before the app becomes ready.
            string cron = (string)(await _componentContext.Config.GetConfig(GetCode(), ProviderOBROVIKConfigurationExtension.Provider(OBROVIKConfiguration.Get()).Authentication().AuthenticationProviderAutoCleanOldSessionsCron).ConfigureAwait(false))!;

            RunReccuringBackgoundJobModel runReccuringBackgoundJobs = new()
            {
                JobName = "CleanOldSession",
                ActionRequest = new TalteRexComponentActionRequest { Action = Actions.Get().Provider().Authentication().CleanOldSessions },
                Cron = cron,
            };

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().BackgroundJobs().RunReccuringBackgoundJob,
                Data = runReccuringBackgoundJobs
            };

            await _componentContext.Actions.RunAction(actionRequest);
            await Task.Delay(1000);
        }

        /// <summary>
        /// Deserializes the action payload into a SignupModel. A null result is replaced by an
        /// empty model, so the plugin, not this layer, reports missing fields; most methods below
        /// follow the same pattern.
        /// </summary>
        public async Task<APIResult> Signup(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<SignupModel>(obj);
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.Signup(requestData ?? new SignupModel());
            });
        }

        /// <summary>
        /// Writes its start and end to the console with the elapsed milliseconds of the whole
        /// CallPlugin call, plugin selection included.
        /// </summary>
        public async Task<APIResult> ResumeLastSession()
        {
            var trace = Stopwatch.StartNew();
            Console.WriteLine("[AuthTrace] AuthenticationProvider.ResumeLastSession START");

            var result = await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.ResumeLastSession();
            });

            Console.WriteLine($"[AuthTrace] AuthenticationProvider.ResumeLastSession done success={result.Success} +{trace.ElapsedMilliseconds}ms TOTAL");
            return result;
        }

        public async Task<APIResult> GetUserInformation()
        {
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.GetUserInformation();
            });
        }

        /// <summary>
        /// Username, Email and Password each fall back to an empty string, so a payload with only
        /// an email still reaches the plugin, with an empty username.
        /// </summary>
        public async Task<APIResult> Login(object obj)
        {
            var trace = Stopwatch.StartNew();
            Console.WriteLine("[AuthTrace] AuthenticationProvider.Login START");

            var requestData = ActionHelper.DeserializeSingleValue<LoginModel>(obj);
            APIResult result = await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.Login(requestData?.Username ?? "", requestData?.Email ?? "", requestData?.Password ?? "");
            });

            Console.WriteLine($"[AuthTrace] AuthenticationProvider.Login done success={result.Success} +{trace.ElapsedMilliseconds}ms TOTAL");
            return result;
        }

        /// <summary>
        /// The caller context is passed to the plugin unchanged alongside the deserialized SSO
        /// model.
        /// </summary>
        public async Task<APIResult> LoginSSO(object obj, ActionCallerContext actionCallerContext)
        {
            var requestData = ActionHelper.DeserializeSingleValue<LoginSSOModel>(obj);
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.LoginSSO(requestData ?? new LoginSSOModel(), actionCallerContext);
            });
        }

        /// <summary>
        /// An absent payload becomes an empty CreateLinkIntentModel before it reaches the plugin.
        /// </summary>
        public async Task<APIResult> CreateLinkIntent(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<CreateLinkIntentModel>(obj);
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.CreateLinkIntent(requestData ?? new CreateLinkIntentModel());
            });
        }

        /// <summary>
        /// As with SSO login, the caller context goes to the plugin unchanged.
        /// </summary>
        public async Task<APIResult> LinkExternalIdentity(object obj, ActionCallerContext actionCallerContext)
        {
            var requestData = ActionHelper.DeserializeSingleValue<LinkExternalIdentityModel>(obj);
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.LinkExternalIdentity(requestData ?? new LinkExternalIdentityModel(), actionCallerContext);
            });
        }

        /// <summary>
        /// Resolves the user Id through GetUserId, which goes through CallPlugin itself, and then
        /// calls the plugin a second time. Null Data sends Guid.Empty. Any other Data is unboxed as
        /// a Guid, outside CallPlugin's catch.
        /// </summary>
        public async Task<APIResult> LoadSessionUsingJwt(ClaimsPrincipal user)
        {
            var getUserIdRequest = new GetUserIdModel { User = user };
            var getUserIdResult = GetUserId(getUserIdRequest);
            Guid userId = getUserIdResult.Data != null ? (Guid)getUserIdResult.Data : Guid.Empty;
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.LoadSessionUsingJwt(userId);
            });
        }

        /// <summary>
        /// The plugin's GetUserId is synchronous, so it is wrapped in Task.FromResult to fit
        /// CallPlugin, and the method blocks on the result. An absent User becomes an empty
        /// ClaimsPrincipal.
        /// </summary>
        public APIResult GetUserId(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetUserIdModel>(obj);
            return CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await Task.FromResult(plugin.GetUserId(requestData?.User ?? new ClaimsPrincipal()));
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Same blocking pattern as GetUserId, asking the plugin for the principal's role Ids.
        /// </summary>
        public APIResult GetRoleIds(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetRoleIdsModel>(obj);
            return CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await Task.FromResult(plugin.GetRoleIds(requestData?.User ?? new ClaimsPrincipal()));
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Same blocking pattern as GetUserId, asking the plugin for the principal's scopes.
        /// </summary>
        public APIResult GetScopes(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetScopesModel>(obj);
            return CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await Task.FromResult(plugin.GetScopes(requestData?.User ?? new ClaimsPrincipal()));
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Takes no payload; the plugin decides which session ends.
        /// </summary>
        public async Task<APIResult> Logout()
        {
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.Logout();
            });
        }

        /// <summary>
        /// Declared as Task&lt;object&gt;, but it always yields the APIResult from CallPlugin,
        /// boxed.
        /// </summary>
        public async Task<object> RefreshToken(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<RefreshTokenModel>(obj);
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                var result = await plugin.RefreshToken(requestData ?? new RefreshTokenModel());
                return result;
            });
        }

        /// <summary>
        /// An absent payload becomes an empty ResetPasswordModel, so validation is left to the
        /// plugin.
        /// </summary>
        public async Task<APIResult> ResetPassword(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<ResetPasswordModel>(obj);
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.ResetPassword(request ?? new ResetPasswordModel());
            });
        }

        /// <summary>
        /// Same empty-model fallback as ResetPassword.
        /// </summary>
        public async Task<APIResult> ChangePassword(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<ChangePasswordModel>(obj);
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.ChangePassword(request ?? new ChangePasswordModel());
            });
        }

        /// <summary>
        /// Only the Token field reaches the plugin; an absent token becomes an empty string.
        /// </summary>
        public async Task<APIResult> ResetEmail(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<ResetEmailModel>(obj);
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.ResetEmail(request?.Token ?? "");
            });
        }

        /// <summary>
        /// Target of the recurring CleanOldSession job. The plugin's cleanup returns no result, so
        /// success is reported whenever it completes. An exception becomes CallPlugin's error
        /// result, which this Task-typed method does not pass on to callers.
        /// </summary>
        public Task CleanOldSessions() => CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
        {
            await plugin.CleanOldSessions();
            return new APIResult { Success = true };
        });

        /// <summary>
        /// Only the Token field reaches the plugin; an absent token becomes an empty string.
        /// </summary>
        public async Task<APIResult> Verify(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<VerifyModel>(obj);
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.Verify(requestData?.Token ?? "");
            });
        }

        /// <summary>
        /// Only the email reaches the plugin; an absent email becomes an empty string.
        /// </summary>
        public async Task<APIResult> ForgotPassword(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<ForgotPasswordModel>(obj);
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.ForgotPassword(request?.Email ?? "");
            });
        }
        /// <summary>
        /// The whole model is passed to the plugin, with the empty-model fallback.
        /// </summary>
        public async Task<APIResult> ChangeEmail(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<ChangeEmailModel>(obj);
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.ChangeEmail(requestData ?? new ChangeEmailModel());
            });
        }

        /// <summary>
        /// An absent username becomes an empty string before the availability check.
        /// </summary>
        public async Task<APIResult> IsUsernameAvailable(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<IsUsernameAvailableModel>(obj);
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.IsUsernameAvailable(requestData?.Username ?? "");
            });
        }

        /// <summary>
        /// An absent email becomes an empty string before the availability check.
        /// </summary>
        public async Task<APIResult> IsEmailAvailable(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<IsEmailAvailableModel>(obj);
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.IsEmailAvailable(requestData?.Email ?? "");
            });
        }

        public async Task<APIResult> GetUserProfile()
        {
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.GetUserProfile();
            });
        }

        /// <summary>
        /// Here the empty-model fallback is applied at deserialization, before CallPlugin, so the
        /// lambda captures a non-null model; the methods below do the same.
        /// </summary>
        public async Task<APIResult> SearchUsers(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<SearchUsersModel>(obj) ?? new SearchUsersModel();
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.SearchUsers(requestData);
            });
        }

        /// <summary>
        /// Returns whatever the plugin yields for the requested Ids.
        /// </summary>
        public async Task<APIResult> GetUsersByIds(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetUsersByIdsModel>(obj) ?? new GetUsersByIdsModel();
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.GetUsersByIds(requestData);
            });
        }

        /// <summary>
        /// Passes the listing model to the plugin unchanged.
        /// </summary>
        public async Task<APIResult> ListUsers(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<ListUsersModel>(obj) ?? new ListUsersModel();
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.ListUsers(requestData);
            });
        }

        /// <summary>
        /// Takes no payload; the plugin resolves the current account itself.
        /// </summary>
        public async Task<APIResult> GetCurrentAccount()
        {
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.GetCurrentAccount();
            });
        }

        /// <summary>
        /// The update model goes to the plugin unchanged.
        /// </summary>
        public async Task<APIResult> UpdateCurrentAccount(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<UpdateCurrentAccountModel>(obj) ?? new UpdateCurrentAccountModel();
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.UpdateCurrentAccount(requestData);
            });
        }

        /// <summary>
        /// The profile model goes to the plugin unchanged, and the plugin decides between insert
        /// and update.
        /// </summary>
        public async Task<APIResult> UpsertCurrentUserProfile(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<UpsertCurrentUserProfileModel>(obj) ?? new UpsertCurrentUserProfileModel();
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.UpsertCurrentUserProfile(requestData);
            });
        }

        /// <summary>
        /// Passes the by-Id model to the plugin unchanged.
        /// </summary>
        public async Task<APIResult> GetUserProfileById(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetUserProfileByIdModel>(obj) ?? new GetUserProfileByIdModel();
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.GetUserProfileById(requestData);
            });
        }

        /// <summary>
        /// Takes no payload and lists the roles the plugin reports.
        /// </summary>
        public async Task<APIResult> ListRoles()
        {
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.ListRoles();
            });
        }

        /// <summary>
        /// Passes the email model to the plugin unchanged.
        /// </summary>
        public async Task<APIResult> FindUserIdByEmail(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<FindUserIdByEmailModel>(obj) ?? new FindUserIdByEmailModel();
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.FindUserIdByEmail(requestData);
            });
        }

        /// <summary>
        /// Passes the access-info model to the plugin unchanged.
        /// </summary>
        public async Task<APIResult> GetUserAccessInfo(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetUserAccessInfoModel>(obj) ?? new GetUserAccessInfoModel();
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.GetUserAccessInfo(requestData);
            });
        }

        /// <summary>
        /// Passes the by-Id model to the plugin unchanged.
        /// </summary>
        public async Task<APIResult> GetUserAccountById(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetUserAccountByIdModel>(obj) ?? new GetUserAccountByIdModel();
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.GetUserAccountById(requestData);
            });
        }

        /// <summary>
        /// Answers without calling any plugin. It reads only the disable-signup flag from this
        /// component's config and returns it under one fixed key, so other stored settings are not
        /// exposed. A missing or unparseable value reports false.
        /// </summary>
        public Task<APIResult> GetSettings()
        {
            string disableSignupKey = ProviderOBROVIKConfigurationExtension.Provider(OBROVIKConfiguration.Get()).Authentication().AuthenticationProviderDisableSignup;
            object configValue = _componentContext.Config.GetConfig(GetCode(), disableSignupKey).ConfigureAwait(false).GetAwaiter().GetResult();
            bool disableSignup = configValue != null && bool.TryParse(configValue.ToString(), out bool val) && val;
            Dictionary<string, object?> safeSettings = new()
            {
                { "OBROVIK_PROVIDER_AUTHENTICATION_DISABLE_SIGNUP", disableSignup }
            };
            return Task.FromResult(AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get()).SETTINGS_LOADED.GetAPIResult(safeSettings));
        }

        /// <summary>
        /// Takes no payload; the plugin decides which token is checked.
        /// </summary>
        public async Task<APIResult> VerifyToken()
        {
            return await CallPlugin(async (IAuthenticationProviderPlugin plugin) =>
            {
                return await plugin.VerifyToken();
            });
        }
    }
}

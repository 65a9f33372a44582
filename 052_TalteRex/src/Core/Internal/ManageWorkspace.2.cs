/*
 * Installs, updates, uninstalls and configures workspace components (providers, plugins and apps),
 * which live in folders under the configurations path and are fetched from a remote package
 * registry. Install, Uninstall and Update first require a caller context that may manage the
 * workspace. Install downloads a package ZIP and reads its package.obrovik manifest. It then
 * validates dependencies, which may install a provider or a chosen provider plugin recursively
 * through nested InstallSession objects, runs every installation phase and registers the
 * component. Any failure before completion rolls back the folder, the version record and every
 * auto-installed dependency. Update checks provider and plugin version ranges against the
 * registry's copy of the manifest before replacing files, then either swaps the component in place
 * or asks for a restart. When a session ends needing a restart, the launcher's restart endpoint is
 * called on a best-effort basis.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Core.Enums;
using TalteRex.Core.Helpers;
using TalteRex.Core.Interfaces;
using TalteRex.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;

namespace TalteRex.Core.Internal
{
    /// <summary>
    /// Holds no per-operation state of its own beyond the injected services. Each public call
    /// creates an InstallSession that carries its restart flag, its rollback list and the caller's
    /// provider-plugin choices.
    /// </summary>
    internal sealed class ManageWorkspace : IManageWorkspace
    {
        /// <summary>
        /// The caller's context. Its concrete ComponentContext type carries the CanManageWorkspace
        /// flag that EnsurePermission checks. Its Config supplies settings and secrets, and its
        /// Environment supplies the managed flag and the registry channel override.
        /// </summary>
        private readonly IComponentContext _componentContext;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Resolved once in the constructor. RegisterAndExecutePhases, RegisterUpdate and
        /// InstallSession resolve IComponentRegistry from _serviceProvider again instead of using
        /// this field.
        /// </summary>
        private readonly IComponentRegistry _componentRegistry;
        /// <summary>
        /// Supplies ApiBaseUrl, the root of every registry URL built here, and the ChannelOverride
        /// stored with each saved component version.
        /// </summary>
        private readonly ITalteRexContext _talteRexContext;

        /// <summary>
        /// Construction fails if no IComponentRegistry is registered, because GetRequiredService
        /// throws when the service is missing.
        /// </summary>
        public ManageWorkspace(IComponentContext componentContext, IServiceProvider serviceProvider, ITalteRexContext talteRexContext)
        {
            _serviceProvider = serviceProvider;
            _componentContext = componentContext;
            _componentRegistry = serviceProvider.GetRequiredService<IComponentRegistry>();
            _talteRexContext = talteRexContext;
        }

        /// <summary>
        /// Passes only when the context is the concrete ComponentContext type and its
        /// CanManageWorkspace flag is true; any other IComponentContext implementation is refused.
        /// It throws rather than returning an APIResult. Install, Uninstall and Update call it
        /// outside their try blocks, so their callers receive a SecurityException instead of an
        /// error result.
        /// </summary>
        private void EnsurePermission()
        {
            if (_componentContext is not ComponentContext componentCtx || !componentCtx.CanManageWorkspace)
                throw new System.Security.SecurityException($"Component '{_componentContext.ComponentCode}' is not allowed to manage workspace.");
        }

        #region Install

        /// <summary>
        /// Overload with no provider-to-plugin selections. A missing foreign provider dependency is
        /// then reported as an error instead of being met by installing a plugin.
        /// </summary>
        public Task<APIResult> Install(
            string code,
            string version,
            string type)
        {
            return Install(code, version, type, providerPlugins: null);
        }

        /// <summary>
        /// Public entry point. The outer session never allows direct provider installs, so a
        /// provider arrives only as a dependency through a nested session. The restart request is
        /// sent only after the whole install has succeeded, including the nested dependency
        /// installs merged into this session.
        /// </summary>
        public async Task<APIResult> Install(
            string code,
            string version,
            string type,
            IReadOnlyDictionary<string, string>? providerPlugins)
        {
            EnsurePermission();

            // Normalization drops blank entries and trims both codes, and lookups by provider code
            // ignore case.
            var installSession = new InstallSession(_serviceProvider)
            {
                ProviderPluginSelections = NormalizeProviderPluginSelections(providerPlugins),
            };
            // The requested version goes into the path unchanged. For example, code X and version
            // 1.2.0 give .../packages/dorravel/X/versions/1.2.0/download, followed by the
            // environment's channel override as the channel query value.
            var downloadUrl = $"{_talteRexContext.ApiBaseUrl}/api/v1/packages/dorravel/{code}/versions/{version}/download?channel={_componentContext.Environment.ChannelOverride}";
            var result = await InstallInternal(
                code,
                version,
                type,
                downloadUrl,
                installSession,
                expectedProvider: null);

            // A failed install never triggers a restart, even if a package read before the failure
            // required one.
            if (result.Success && installSession.RequiresRestart)
            {
                await TryRestartCoreViaLauncher();
            }

            return result;
        }

        /// <summary>
        /// Shared by the public install and by recursive dependency installs of providers and
        /// provider plugins. expectedProvider is set only when installing a plugin chosen for a
        /// provider; it makes the install fail unless the extracted manifest declares that
        /// provider. The checks before the try block touch nothing but the base folder, so their
        /// early returns leave nothing to roll back.
        /// </summary>
        private async Task<APIResult> InstallInternal(
            string code,
            string version,
            string type,
            string downloadUrl,
            InstallSession installSession,
            string? expectedProvider = null)
        {
            // An unknown type string fails before anything else is validated. 'application' is
            // accepted as 'app' through NormalizeComponentType.
            if (!TryParseComponentType(type, out var componentType))
                return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult(type);

            // Rejects a blank code or version, and any code already in the runtime registry. A
            // component that is present on disk but not registered passes this check.
            var validation = ValidateInstallInput(code, version, componentType);
            if (!validation.Success) return validation;

            // Only nested sessions from CreateNested set AllowProviderInstall, so a top-level
            // provider install always stops here.
            if (componentType == ComponentType.Provider && !installSession.AllowProviderInstall)
                return ErrorCodes.Get().Core().CANNOT_INSTALL_PROVIDER.GetAPIResult(
                    $"You cannot install provider '{code}' directly. Install a plugin for this provider first.");

            // A first check by code alone with no deployment modes, so a component can be rejected
            // before any download. It is repeated with the manifest's declared modes once the
            // package is extracted.
            if (!ComponentDeploymentModes.CanInstallOnWorkspace(code, null, _componentContext.Environment.IsManaged))
                return ErrorCodes.Get().Core().COMPONENT_NOT_ALLOWED_FOR_DEPLOYMENT.GetAPIResult(code);

            var baseDir = ResolveBaseDirectory(type);
            if (baseDir == null) return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult(type);

            // Needed on a workspace where no component of this type has been installed yet.
            if (!Directory.Exists(baseDir))
                Directory.CreateDirectory(baseDir);

            // Returns null when the code would resolve outside the base folder or to the base
            // folder itself, so such a code is reported as not found before anything is
            // downloaded.
            var componentDir = ResolveComponentDirectory(baseDir, code);
            if (componentDir == null)
                return ErrorCodes.Get().Core().COMPONENT_NOT_FOUND.GetAPIResult(code);
            // Stays false on every early return and every exception, which makes the finally block
            // roll back. It is set only after the version is saved and the store refreshed.
            var installCompleted = false;

            try
            {
                // The package is downloaded and committed into the component folder before its
                // manifest is read, so every later failure depends on the cleanup in finally.
                var download = await DownloadAndExtract(downloadUrl, componentDir, code);
                if (!download.Success) return download;

                // Preparation Phase: Read and Validate
                var package = await ReadPackage(componentDir);
                // A folder without package.obrovik after extraction yields a deserialization error
                // with an empty detail.
                if (package == null)
                    return ErrorCodes.Get().Core().ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult("");

                if (!ComponentDeploymentModes.CanInstallOnWorkspace(package.Code, package.DeploymentModes, _componentContext.Environment.IsManaged))
                    return ErrorCodes.Get().Core().COMPONENT_NOT_ALLOWED_FOR_DEPLOYMENT.GetAPIResult(package.Code);

                // Guards provider-plugin installs: a plugin chosen for provider P must declare P
                // as its own provider, compared case-insensitively; otherwise it is rejected and
                // rolled back.
                if (expectedProvider != null && !IsOwnProvider(package, expectedProvider))
                    return ErrorCodes.Get().Core().PROVIDER_PLUGIN_MISMATCH.GetAPIResult(
                        $"Plugin '{package.Code}' does not implement provider '{expectedProvider}'.");

                // Recorded before dependency validation, so a restart-required package marks the
                // session even if a later step fails. Install still restarts only on overall
                // success.
                installSession.NoteRestartRequired(package);

                // May install dependencies recursively. Anything installed this way is tracked in
                // installSession so the finally block can undo it.
                var depValidation = await ValidateDependencies(package, componentType, installSession);
                if (!depValidation.Success) return depValidation;

                ComponentStore.Refresh();

                var registerResult = await RegisterAndExecutePhases(package, componentDir, type);
                if (!registerResult.Success) return registerResult;

                // The version falls back to 'unknown' when the manifest has none. The record is
                // stored under the requested code, not the manifest's code.
                SaveComponentVersion(code, package.Version ?? "unknown", componentType.ToString());
                ComponentStore.Refresh();
                installCompleted = true;

                return SuccessCodes.Get().Core().COMPONENT_INSTALLED.GetAPIResult(code, package.Version ?? "unknown");
            }
            catch (HttpRequestException httpEx)
            {
                return ErrorCodes.Get().Core().FAILED_TO_INSTALL_COMPONENT.GetAPIResult(httpEx.Message);
            }
            catch (TalteRexException cwEx)
            {
                // A TalteRexException keeps its own error code. HTTP, IO and all other exceptions
                // become FAILED_TO_INSTALL_COMPONENT with only their message kept.
                return cwEx.GetAPIResult();
            }
            catch (IOException ioEx)
            {
                return ErrorCodes.Get().Core().FAILED_TO_INSTALL_COMPONENT.GetAPIResult(ioEx.Message);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Core().FAILED_TO_INSTALL_COMPONENT.GetAPIResult(ex.Message);
            }
            finally
            {
                // Rollback order: discard staging, delete the component folder, drop its version
                // record, then undo this session's auto-installed dependencies in reverse, then
                // refresh the store. In a nested install this removes the dependency's own files
                // before the parent sees the failure.
                if (!installCompleted)
                {
                    ComponentFolderHelper.CleanupStaging(componentDir);
                    RemoveComponentFolder(code, componentType);
                    RemoveComponentVersion(code);
                    // RollbackAutoInstalled clears its list, so a session already rolled back
                    // inside ValidateDependencies has nothing left to undo here.
                    installSession.RollbackAutoInstalled();
                    ComponentStore.Refresh();
                }
            }
        }

        /// <summary>
        /// Loads the component from the extracted folder and runs every installation phase in enum
        /// declaration order. It then registers and loads the component right away unless the
        /// package requires a restart; a restart-required component is left on disk unregistered.
        /// The first failing phase stops the loop and its result is returned. Earlier phases are
        /// not undone here; the caller's finally block removes the files.
        /// </summary>
        private async Task<APIResult> RegisterAndExecutePhases(TalteRexComponentPackage package, string componentDir, string type)
        {
            var buildResult = await BuildComponentContextInfo(package, componentDir, type);
            if (!buildResult.Success) return buildResult;

            var contextInfo = buildResult.Data as ComponentContextInfo;
            if (contextInfo?.ComponentInstance is not ITalteRexComponent component)
                return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult(package.Code);

            // Get root user Id for phase execution - no interpretation, just pass the value
            var rootUserIdObj = await _componentContext.Config.GetConfig("OBROVIK_CORE", "OBROVIK_ROOT_USER_ID").ConfigureAwait(false);
            // A null config value becomes an empty string. A non-string value makes this cast
            // throw, and InstallInternal's catch reports it as an install failure.
            var rootUserId = (string)rootUserIdObj ?? ""; // Just handle null case

            // Phase execution with persistent context
            foreach (OBROVIKInstallationPhase phase in Enum.GetValues<OBROVIKInstallationPhase>())
            {
                // Every phase receives the same context object and a fresh dictionary holding only
                // the root user id under the key 'Id'. A null context throws on the first phase,
                // and the exception is caught by InstallInternal.
                var phaseResult = await component.Install(phase, contextInfo.ComponentContext ?? throw new ArgumentNullException("ComponentContext"),
                new Dictionary<string, object>
                {
                    {"Id", rootUserId}
                });
                if (!phaseResult.Success) return phaseResult;
            }

            // Both branches return the same success result. They differ only in whether the
            // component is registered and loaded in this process.
            if (!package.IsRestartRequired)
            {
                // Get services and register component
                var registry = _serviceProvider.GetRequiredService<IComponentRegistry>();
                registry.RegisterComponent(contextInfo);

                // Load plugin if it's a plugin type
                if (contextInfo.ComponentInstance is ITalteRexPlugin plugin)
                    plugin.Load();
                else if (contextInfo.ComponentInstance is ITalteRexApp app)
                    app.Load();

                return SuccessCodes.Get().Core().COMPONENT_INSTALLED.GetAPIResult();
            }

            return SuccessCodes.Get().Core().COMPONENT_INSTALLED.GetAPIResult();
        }

        /// <summary>
        /// Builds the launcher restart address from the current HTTP request. X-Forwarded-Proto and
        /// X-Forwarded-Host take precedence over the request's own scheme and host, so the call
        /// reaches the proxy the client used. Only the first value of each forwarded header is
        /// used. Returns null outside a request, and also when no host is known and no Origin
        /// header is present.
        /// </summary>
        private string? ResolveLauncherRestartUrl()
        {
            var httpContext = _serviceProvider.GetService<Microsoft.AspNetCore.Http.IHttpContextAccessor>()?.HttpContext;
            if (httpContext?.Request == null)
                return null;

            var request = httpContext.Request;
            var forwardedHost = request.Headers["X-Forwarded-Host"].FirstOrDefault();
            var proto = request.Headers["X-Forwarded-Proto"].FirstOrDefault();
            var scheme = !string.IsNullOrWhiteSpace(proto) ? proto : request.Scheme;
            var host = !string.IsNullOrWhiteSpace(forwardedHost) ? forwardedHost : request.Host.Value;

            // Origin is used only when neither a forwarded host nor a request host is available.
            // It already carries the scheme and host, so only the restart path is appended.
            if (string.IsNullOrWhiteSpace(host))
            {
                var origin = request.Headers["Origin"].ToString();
                if (string.IsNullOrWhiteSpace(origin))
                    return null;

                // An Origin ending in '/' has that slash trimmed, so the path is joined with a
                // single slash.
                return origin.TrimEnd('/') + "/launcher/restart-core";
            }

            return $"{scheme}://{host}/launcher/restart-core";
        }

        /// <summary>
        /// The response status is ignored and every exception, including the 5-second timeout, is
        /// swallowed. An install, update or uninstall that already succeeded is therefore never
        /// turned into a failure by the restart request.
        /// </summary>
        private async Task TryRestartCoreViaLauncher()
        {
            // Core may be replaced during install; only the proxy can respawn OBROVIKCore.
            try
            {
                var restartUrl = ResolveLauncherRestartUrl();
                if (string.IsNullOrWhiteSpace(restartUrl))
                    return;

                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                await http.GetAsync(restartUrl);
            }
            catch
            {
                // Best-effort; Core may keep running (e.g. plugin-only install before replacing Core files).
            }
        }

        #endregion

        #region Package Download and Extraction

        /// <summary>
        /// Reads the manifest from a component folder with case-insensitive property names. Returns
        /// null when the file is absent or contains the JSON literal null; malformed JSON throws
        /// JsonException to the caller.
        /// </summary>
        private static async Task<TalteRexComponentPackage?> ReadPackage(string componentDir)
        {
            var packagePath = Path.Combine(componentDir, "package.obrovik");
            if (!File.Exists(packagePath)) return null;

            var jsonContent = await File.ReadAllTextAsync(packagePath);
            return JsonSerializer.Deserialize<TalteRexComponentPackage>(jsonContent, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }

        /// <summary>
        /// Downloads a package ZIP into memory only to read its manifest, writing nothing to disk.
        /// Update uses it to check version compatibility before replacing a component. Returns
        /// either a package or an error result, never both. Registry errors are recognized from the
        /// body rather than from the HTTP status.
        /// </summary>
        private static async Task<(TalteRexComponentPackage? Package, APIResult? Error)> FetchPackageFromRegistry(string url)
        {
            using var handler = new HttpClientHandler { AllowAutoRedirect = true };
            using var client = new HttpClient(handler);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/zip"));

            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            using var responseStream = await response.Content.ReadAsStreamAsync();
            using var memoryStream = new MemoryStream();
            await responseStream.CopyToAsync(memoryStream);
            // Rewound so the JSON probe reads from the start. leaveOpen keeps the buffer usable
            // for the ZIP read after the reader is disposed.
            memoryStream.Position = 0;

            // The registry returns an APIResult JSON for error cases, while plugin
            // packages come back as ZIP bytes. Sniffing the payload for a JSON
            // payload like this lets us handle both with full codes and messages
            // even if the Content-Type is incorrect.
            try
            {
                using var reader = new StreamReader(memoryStream, leaveOpen: true);
                var jsonString = await reader.ReadToEndAsync();
                var registryResult = JsonSerializer.Deserialize<APIResult>(jsonString, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // Only a JSON result marked unsuccessful returns early. ZIP bytes make the
                // deserializer throw JsonException, and the catch then falls through to the
                // archive read.
                if (registryResult != null && !registryResult.Success)
                {
                    return (null, registryResult);
                }
            }
            catch (JsonException)
            {
                // Not JSON — assume the payload is a package ZIP.
            }

            // Rewound again because the JSON probe consumed the whole buffer.
            memoryStream.Position = 0;
            using var archive = new System.IO.Compression.ZipArchive(memoryStream, System.IO.Compression.ZipArchiveMode.Read);
            // Uses the first entry whose path ends with package.obrovik, in any folder and in any
            // letter case, so a manifest nested inside a subfolder is accepted too.
            var entry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith("package.obrovik", StringComparison.OrdinalIgnoreCase));
            if (entry == null)
                return (null, ErrorCodes.Get().Core().ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult(""));

            using var entryStream = entry.Open();
            using var entryReader = new StreamReader(entryStream);
            var json = await entryReader.ReadToEndAsync();
            var package = JsonSerializer.Deserialize<TalteRexComponentPackage>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (package == null)
                return (null, ErrorCodes.Get().Core().ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult(""));

            return (package, null);
        }

        /// <summary>
        /// Used by install. Unlike DownloadUpdate, it relies on the HTTP status and the
        /// Content-Type header instead of sniffing the body, and it streams the ZIP straight to a
        /// temporary file instead of buffering it in memory.
        /// </summary>
        private static async Task<APIResult> DownloadAndExtract(string url, string componentDir, string code)
        {
            using var handler = new HttpClientHandler { AllowAutoRedirect = true };
            using var client = new HttpClient(handler);
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);

            // A non-success status is reported with its status code only; the body is not read.
            if (!response.IsSuccessStatusCode)
            {
                return ErrorCodes.Get().Core().FAILED_TO_INSTALL_COMPONENT.GetAPIResult($"HTTP Error: {response.StatusCode}");
            }

            // Check if response is JSON (API error response)
            using var responseStream = await response.Content.ReadAsStreamAsync();
            // Only an exact 'application/json' media type is treated as a registry answer. Its
            // deserialized result is returned as is, and a null deserialization becomes a generic
            // registry error.
            if (response.Content.Headers.ContentType?.MediaType == "application/json")
            {
                using var reader = new StreamReader(responseStream);
                var jsonString = await reader.ReadToEndAsync();
                var registryResult = JsonSerializer.Deserialize<APIResult>(jsonString, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                return registryResult ?? ErrorCodes.Get().Core().FAILED_TO_INSTALL_COMPONENT.GetAPIResult("Unknown registry error.");
            }

            // Stage the package first and only commit it over the active
            // component folder once the ZIP has been extracted successfully.
            var tempZipPath = Path.Combine(Path.GetTempPath(), $"{code}_{Guid.NewGuid()}.zip");
            using (var fileStream = File.Create(tempZipPath))
            {
                await responseStream.CopyToAsync(fileStream);
            }
            try
            {
                // Extract the package to stage first, then commit over the
                // active folder (or defer when a restart-required plugin
                // still has assemblies loaded).
                ComponentFolderHelper.ExtractZipToStaging(tempZipPath, componentDir);
                ComponentFolderHelper.CommitStaging(componentDir);
            }
            finally
            {
                // Runs even when extraction or commit throws, so the temporary ZIP is always
                // removed. The exception still reaches InstallInternal's catch and rollback.
                File.Delete(tempZipPath);
            }

            return SuccessCodes.Get().Core().COMPONENT_DOWNLOADED_AND_EXTRACTED.GetAPIResult();
        }

        #endregion


        #region  Dependency Validation

        /// <summary>
        /// Classifies every mandatory dependency first and installs nothing until all are
        /// classified, so a missing plugin or an unresolvable provider fails the install before any
        /// dependency is downloaded. The install steps then run in order: chosen provider plugins,
        /// then the plugin's own provider, then version-range checks that may upgrade that
        /// provider. A failure in any step rolls back what this session auto-installed.
        /// </summary>
        private async Task<APIResult> ValidateDependencies(TalteRexComponentPackage package, ComponentType type, InstallSession installSession)
        {
            var missingPlugins = new List<string>();
            var missingProviders = new List<string>();
            var ownProvidersToAutoInstall = new List<string>();
            var providerPluginsToInstall = new List<(string ProviderCode, string PluginCode)>();

            if (package.Dependencies?.Mandatory?.Plugins != null)
            {
                foreach (var plugin in package.Dependencies.Mandatory.Plugins)
                {
                    // The package's own code is excluded, so a plugin listed under its own code
                    // does not count as its own dependency.
                    if (!IsPluginDependencySatisfied(plugin.Code, package.Code))
                        missingPlugins.Add(plugin.Code);
                }
            }

            if (package.Dependencies?.Mandatory?.Providers != null)
            {
                foreach (var provider in package.Dependencies.Mandatory.Providers)
                {
                    // For the package's own provider, this means the provider itself is registered
                    // or listed. For any other provider, it means some plugin for that provider
                    // exists other than this package.
                    if (IsProviderDependencySatisfied(provider.Code, package))
                        continue;

                    // Example: installing plugin A, whose manifest declares Provider 'P' and a
                    // mandatory provider 'P' that is absent, queues P for automatic install. A
                    // provider or app package never takes this branch.
                    if (ShouldAutoInstallMissingProvider(type, package, provider.Code))
                    {
                        ownProvidersToAutoInstall.Add(provider.Code);
                        continue;
                    }

                    // A foreign provider can be met only by a plugin the caller named for it in
                    // providerPlugins, matched case-insensitively; otherwise it is reported as
                    // missing.
                    if (installSession.ProviderPluginSelections.TryGetValue(provider.Code, out var selectedPlugin)
                        && !string.IsNullOrWhiteSpace(selectedPlugin))
                    {
                        providerPluginsToInstall.Add((provider.Code, selectedPlugin));
                        continue;
                    }

                    missingProviders.Add(provider.Code);
                }
            }

            if (missingPlugins.Any() || missingProviders.Any())
            {
                // One message lists all missing plugins together, followed by one sentence per
                // missing provider.
                var message = BuildMissingDependencyMessage(package.Code, type, missingPlugins, missingProviders);
                return ErrorCodes.Get().Core().COMPONENT_DEPENDENCY_NOT_INSTALLED.GetAPIResult(message);
            }

            foreach (var (providerCode, pluginCode) in providerPluginsToInstall)
            {
                // Rechecked because an earlier plugin install in this loop may already have
                // supplied a plugin for this provider.
                if (IsProviderDependencySatisfied(providerCode, package))
                    continue;

                var pluginResult = await InstallProviderPlugin(providerCode, pluginCode, installSession);
                if (!pluginResult.Success)
                {
                    installSession.RollbackAutoInstalled();
                    return pluginResult;
                }
            }

            foreach (var providerCode in ownProvidersToAutoInstall)
            {
                // A null installedVersion selects a fresh install rather than an upgrade. The
                // outcome's session is merged before the result is checked, so its restart flag
                // and auto-installed entries reach this session.
                var outcome = await InstallOrUpgradeProvider(package, providerCode, installedVersion: null, installSession);
                installSession.MergeFrom(outcome.Session);
                if (!outcome.Result.Success)
                {
                    installSession.RollbackAutoInstalled();
                    return outcome.Result;
                }

                // Tracked only after success. The nested session's entries are merged first, so
                // rollback, which walks the list in reverse, removes this provider before anything
                // its own install pulled in.
                installSession.TrackAutoInstalled(providerCode, ComponentType.Provider);
            }

            // Runs after the installs above, so a provider that was just auto-installed is also
            // checked against the package's version range.
            var compatibility = await EnsureProviderVersionCompatibility(package, type, installSession);
            if (!compatibility.Success)
            {
                installSession.RollbackAutoInstalled();
                return compatibility;
            }

            return SuccessCodes.Get().Core().DEPENDENCIES_VALIDATED.GetAPIResult();
        }

        /// <summary>
        /// Drops entries with a blank provider or plugin code and trims both codes. When two keys
        /// differ only in case or surrounding spaces, the one enumerated last wins. Example: {' P
        /// ': ' x '} becomes {'P': 'x'}, and a lookup by 'p' finds it.
        /// </summary>
        private static IReadOnlyDictionary<string, string> NormalizeProviderPluginSelections(
            IReadOnlyDictionary<string, string>? providerPlugins)
        {
            var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (providerPlugins == null)
                return normalized;

            foreach (var (providerCode, pluginCode) in providerPlugins)
            {
                if (string.IsNullOrWhiteSpace(providerCode) || string.IsNullOrWhiteSpace(pluginCode))
                    continue;

                normalized[providerCode.Trim()] = pluginCode.Trim();
            }

            return normalized;
        }

        /// <summary>
        /// Installs the plugin a caller chose for a foreign provider, always at its latest registry
        /// version. If that plugin is already present, this succeeds only when some plugin for the
        /// provider exists. Otherwise a nested install runs with expectedProvider set, so a plugin
        /// declaring another provider is rejected and rolled back.
        /// </summary>
        private async Task<APIResult> InstallProviderPlugin(
            string providerCode,
            string pluginCode,
            InstallSession parentSession)
        {
            if (_componentRegistry.GetComponent(pluginCode) != null
                || IsPluginDependencySatisfied(pluginCode))
            {
                return HasPluginForProvider(providerCode)
                    ? SuccessCodes.Get().Core().DEPENDENCIES_VALIDATED.GetAPIResult()
                    : ErrorCodes.Get().Core().PROVIDER_PLUGIN_MISMATCH.GetAPIResult(
                        $"Plugin '{pluginCode}' is already installed and does not implement provider '{providerCode}'.");
            }

            // HashSet.Add returns false when the code is already present. Nested sessions share
            // this set with their parent, so a plugin whose dependencies lead back to itself is
            // stopped here.
            if (!parentSession.ProviderPluginsInFlight.Add(pluginCode))
            {
                return ErrorCodes.Get().Core().CIRCULAR_PROVIDER_PLUGIN_DEPENDENCY.GetAPIResult(
                    $"Plugin '{pluginCode}' is already being installed for provider '{providerCode}'.");
            }

            try
            {
                var downloadUrl = $"{_talteRexContext.ApiBaseUrl}/api/v1/packages/dorravel/{pluginCode}/versions/latest/download?channel={_componentContext.Environment.ChannelOverride}";

                // Nested sessions share the selections and the in-flight set, but keep their own
                // auto-install list and restart flag, which the parent merges below.
                var pluginSession = parentSession.CreateNested(_serviceProvider, allowProviderInstall: true);
                var result = await InstallInternal(
                    pluginCode,
                    version: "latest",
                    type: ComponentType.Plugin.ToString(),
                    downloadUrl,
                    pluginSession,
                    expectedProvider: providerCode);

                // Merged whether or not the install succeeded, so a restart flag set by the nested
                // install reaches the parent. On failure, the nested install's finally block has
                // already rolled back and emptied its own list.
                parentSession.MergeFrom(pluginSession);
                if (!result.Success)
                    return result;

                // Tracked only on success, so the parent's rollback removes this plugin. A failed
                // nested install has already removed its own folder.
                parentSession.TrackAutoInstalled(pluginCode, ComponentType.Plugin);
                return result;
            }
            finally
            {
                // Released in finally so a failed attempt does not block a later install of the
                // same plugin within this chain.
                parentSession.ProviderPluginsInFlight.Remove(pluginCode);
            }
        }

        /// <summary>
        /// Picks a provider version and installs or updates the provider in a nested session that
        /// allows provider installs. Without a version range in the package it targets 'latest'.
        /// With a range, it fetches every registry version and lets ComponentCompatibilityHelper
        /// choose one, also passing the installed version when upgrading. Returns the nested
        /// session with the result so the caller can merge it.
        /// </summary>
        private async Task<ProviderInstallOutcome> InstallOrUpgradeProvider(
            TalteRexComponentPackage package,
            string providerCode,
            string? installedVersion,
            InstallSession parentSession)
        {
            var versionRange = ComponentCompatibilityHelper.GetProviderVersionRange(package, providerCode);
            var targetVersion = "latest";

            if (!string.IsNullOrWhiteSpace(versionRange))
            {
                var registryVersions = await FetchRegistryVersions(providerCode);
                var resolvedVersion = ComponentCompatibilityHelper.ResolveCompatibleVersion(
                    registryVersions.Select(v => v.Version),
                    versionRange,
                    installedVersion);

                // When no version resolves, the result comes with a fresh, empty session, so
                // merging it changes nothing in the caller.
                if (resolvedVersion == null)
                {
                    var message = installedVersion == null
                        ? $"No compatible version found for provider '{providerCode}' (required: {versionRange})."
                        : $"No compatible upgrade found for provider '{providerCode}' (installed: {installedVersion}, required: {versionRange}).";
                    return new ProviderInstallOutcome(
                        ErrorCodes.Get().Core().NO_COMPATIBLE_PROVIDER_VERSION.GetAPIResult(message),
                        new InstallSession(_serviceProvider));
                }

                targetVersion = resolvedVersion;
            }

            var downloadUrl = $"{_talteRexContext.ApiBaseUrl}/api/v1/packages/dorravel/{providerCode}/versions/{targetVersion}/download?channel={_componentContext.Environment.ChannelOverride}";
            // A null installedVersion means the provider is absent, so this is the install path.
            // Its session is not merged here; both callers merge outcome.Session themselves.
            if (installedVersion == null)
            {
                var providerInstallSession = parentSession.CreateNested(_serviceProvider, allowProviderInstall: true);
                var result = await InstallInternal(
                    providerCode,
                    targetVersion,
                    ComponentType.Provider.ToString(),
                    downloadUrl,
                    providerInstallSession,
                    expectedProvider: null);
                return new ProviderInstallOutcome(result, providerInstallSession);
            }

            // Upgrade path: UpdateInternal replaces the existing provider's files in place.
            var providerUpdateSession = parentSession.CreateNested(_serviceProvider, allowProviderInstall: true);
            var updateResult = await UpdateInternal(
                providerCode,
                targetVersion,
                ComponentType.Provider.ToString(),
                providerUpdateSession);
            parentSession.MergeFrom(providerUpdateSession);
            return new ProviderInstallOutcome(updateResult, providerUpdateSession);
        }

        /// <summary>
        /// Compares each provider's installed version with the range the package requires. A
        /// provider with no range, or with no installed version, is skipped. An out-of-range
        /// version is upgraded only when the package is a plugin and the provider is its own; any
        /// other mismatch fails with both versions in the message.
        /// </summary>
        private async Task<APIResult> EnsureProviderVersionCompatibility(
            TalteRexComponentPackage package,
            ComponentType type,
            InstallSession session)
        {
            foreach (var providerCode in ComponentCompatibilityHelper.GetProvidersToValidate(package))
            {
                var versionRange = ComponentCompatibilityHelper.GetProviderVersionRange(package, providerCode);
                if (string.IsNullOrWhiteSpace(versionRange))
                    continue;

                var installedVersion = GetInstalledVersion(providerCode);
                if (installedVersion == null || ComponentCompatibilityHelper.IsVersionCompatible(installedVersion, versionRange))
                    continue;

                var isOwnProvider = IsOwnProvider(package, providerCode);
                if (!isOwnProvider || type != ComponentType.Plugin)
                {
                    return ErrorCodes.Get().Core().PROVIDER_VERSION_INCOMPATIBLE.GetAPIResult(
                        $"'{package.Code}' requires provider '{providerCode}' version {versionRange}, but installed version is {installedVersion}.");
                }

                var outcome = await InstallOrUpgradeProvider(package, providerCode, installedVersion, session);
                session.MergeFrom(outcome.Session);
                if (!outcome.Result.Success)
                    return outcome.Result;

                // The provider was already installed before this upgrade, so it is not tracked for rollback.
            }

            return SuccessCodes.Get().Core().DEPENDENCIES_VALIDATED.GetAPIResult();
        }

        /// <summary>
        /// Update-time check used for plugins. A missing foreign provider fails at once, because an
        /// update carries no provider-plugin selections. A missing own provider passes to the
        /// version loop. Unlike the install check, a provider with no installed version is not
        /// skipped there: an own provider is installed or upgraded, and a foreign one yields a
        /// message naming the version to install or update to.
        /// </summary>
        private async Task<APIResult> EnsureProviderCompatibilityForUpdate(
            TalteRexComponentPackage package,
            InstallSession updateSession)
        {
            if (package.Dependencies?.Mandatory?.Providers != null)
            {
                foreach (var provider in package.Dependencies.Mandatory.Providers)
                {
                    if (IsProviderDependencySatisfied(provider.Code, package))
                        continue;

                    if (IsOwnProvider(package, provider.Code))
                        continue;

                    return ErrorCodes.Get().Core().COMPONENT_DEPENDENCY_NOT_INSTALLED.GetAPIResult(
                        FormatMissingProviderDependencyMessage(provider.Code, ComponentType.Plugin, package.Code));
                }
            }

            foreach (var providerCode in ComponentCompatibilityHelper.GetProvidersToValidate(package))
            {
                var versionRange = ComponentCompatibilityHelper.GetProviderVersionRange(package, providerCode);
                if (string.IsNullOrWhiteSpace(versionRange))
                    continue;

                var installedVersion = GetInstalledVersion(providerCode);
                var isOwnProvider = IsOwnProvider(package, providerCode);

                if (installedVersion != null && ComponentCompatibilityHelper.IsVersionCompatible(installedVersion, versionRange))
                    continue;

                if (isOwnProvider)
                {
                    var outcome = await InstallOrUpgradeProvider(package, providerCode, installedVersion, updateSession);
                    updateSession.MergeFrom(outcome.Session);
                    if (!outcome.Result.Success)
                        return outcome.Result;

                    continue;
                }

                // Only used to make the message concrete. When no registry version resolves, the
                // message shows the range itself.
                var requiredVersion = await ResolveRequiredProviderVersion(providerCode, versionRange, installedVersion);
                var message = installedVersion == null
                    ? $"Cannot update '{package.Code}'. Install provider '{providerCode}' version {requiredVersion ?? versionRange} (required: {versionRange}) first."
                    : $"Cannot update '{package.Code}'. Update provider '{providerCode}' from {installedVersion} to {requiredVersion ?? versionRange} (required: {versionRange}) first.";

                return ErrorCodes.Get().Core().PROVIDER_VERSION_INCOMPATIBLE.GetAPIResult(message);
            }

            return SuccessCodes.Get().Core().DEPENDENCIES_VALIDATED.GetAPIResult();
        }

        /// <summary>
        /// Tries the resolution with the installed version first. If that yields nothing, it tries
        /// again as a fresh install with no installed version. One registry fetch serves both
        /// attempts.
        /// </summary>
        private async Task<string?> ResolveRequiredProviderVersion(string providerCode, string versionRange, string? installedVersion)
        {
            var registryVersions = await FetchRegistryVersions(providerCode);
            var resolved = ComponentCompatibilityHelper.ResolveCompatibleVersion(
                registryVersions.Select(v => v.Version),
                versionRange,
                installedVersion);

            return resolved ?? ComponentCompatibilityHelper.ResolveCompatibleVersion(
                registryVersions.Select(v => v.Version),
                versionRange,
                installedVersion: null);
        }

        /// <summary>
        /// Checks every installed plugin of the provider in two directions. The new provider
        /// manifest's supported range for that plugin must contain the plugin's installed version.
        /// The range the plugin's own manifest requires must contain the new provider version. A
        /// check is skipped when its range or version is blank, and the second check is skipped
        /// when the plugin folder has no manifest. The first failing plugin ends the loop.
        /// </summary>
        private async Task<APIResult> ValidatePluginCompatibilityForProviderUpdate(
            TalteRexComponentPackage providerPackage,
            string newProviderVersion)
        {
            var providerCode = providerPackage.Code;
            var plugins = TalteRexComponentsHelper.GetPluginsList()
                .Where(plugin => string.Equals(plugin.Provider, providerCode, StringComparison.OrdinalIgnoreCase));

            foreach (var pluginInfo in plugins)
            {
                var pluginVersion = GetInstalledVersion(pluginInfo.Code);
                var supportedRange = ComponentCompatibilityHelper.GetPluginVersionRange(providerPackage, pluginInfo.Code);

                if (!string.IsNullOrWhiteSpace(supportedRange) && !string.IsNullOrWhiteSpace(pluginVersion)
                    && !ComponentCompatibilityHelper.IsVersionCompatible(pluginVersion, supportedRange))
                {
                    return ErrorCodes.Get().Core().PLUGIN_VERSION_INCOMPATIBLE.GetAPIResult(
                        $"Cannot update provider '{providerCode}' to {newProviderVersion}. Plugin '{pluginInfo.Code}' (version {pluginVersion}) is outside the supported range {supportedRange}.");
                }

                // Reads the manifest currently on disk in the plugins folder, so the range checked
                // is the one the installed plugin declares.
                var pluginFolder = Path.Combine(Abstractions.Core.FileSystem.GetPathInConfigurations("plugins"), pluginInfo.Code);
                var latestPluginPackage = await ReadPackage(pluginFolder);
                if (latestPluginPackage == null)
                    continue;

                var requiredProviderRange = ComponentCompatibilityHelper.GetProviderVersionRange(latestPluginPackage, providerCode);
                if (!string.IsNullOrWhiteSpace(requiredProviderRange)
                    && !ComponentCompatibilityHelper.IsVersionCompatible(newProviderVersion, requiredProviderRange))
                {
                    return ErrorCodes.Get().Core().PLUGIN_VERSION_INCOMPATIBLE.GetAPIResult(
                        $"Cannot update provider '{providerCode}' to {newProviderVersion}. Plugin '{pluginInfo.Code}' requires provider version {requiredProviderRange}.");
                }
            }

            return SuccessCodes.Get().Core().DEPENDENCIES_VALIDATED.GetAPIResult();
        }

        /// <summary>
        /// A non-success status yields an empty list rather than an error, and so does a body
        /// without Data. Malformed JSON throws to the caller.
        /// </summary>
        private async Task<List<PackageVersion>> FetchRegistryVersions(string componentCode)
        {
            using var client = new HttpClient();
            var url = $"{_talteRexContext.ApiBaseUrl}/api/v1/packages/dorravel/{componentCode}/versions?channel={_componentContext.Environment.ChannelOverride}";
            using var response = await client.GetAsync(url);

            if (!response.IsSuccessStatusCode)
                return new List<PackageVersion>();

            var responseContent = await response.Content.ReadAsStringAsync();
            var registryResponse = JsonSerializer.Deserialize<PackageVersionsResponse>(responseContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            return registryResponse?.Data ?? new List<PackageVersion>();
        }

        /// <summary>
        /// Joins its parts with single spaces. Example: plugins [a, b] and provider [P] give the
        /// plugin sentence listing 'a, b' followed by one sentence about P.
        /// </summary>
        private static string BuildMissingDependencyMessage(
            string componentCode,
            ComponentType type,
            IReadOnlyList<string> missingPlugins,
            IReadOnlyList<string> missingProviders)
        {
            var parts = new List<string>();

            if (missingPlugins.Any())
                parts.Add("Missing mandatory plugin dependencies: " + string.Join(", ", missingPlugins));

            foreach (var providerCode in missingProviders)
                parts.Add(FormatMissingProviderDependencyMessage(providerCode, type, componentCode));

            return string.Join(" ", parts);
        }

        /// <summary>
        /// The wording depends on the type being installed. A provider is told to install the other
        /// provider first; any other type is told to install a plugin for that provider.
        /// </summary>
        private static string FormatMissingProviderDependencyMessage(string providerCode, ComponentType type, string componentCode)
        {
            if (type == ComponentType.Provider)
            {
                return $"Provider '{componentCode}' requires provider '{providerCode}' to be installed first.";
            }

            return $"Missing mandatory provider '{providerCode}'. Install a plugin for provider '{providerCode}' before installing '{componentCode}'.";
        }

        /// <summary>
        /// Only a plugin may pull in its own provider automatically. For apps and providers, a
        /// missing provider is an error.
        /// </summary>
        private static bool ShouldAutoInstallMissingProvider(ComponentType type, TalteRexComponentPackage package, string providerCode)
        {
            if (type != ComponentType.Plugin)
                return false;

            return IsOwnProvider(package, providerCode);
        }

        /// <summary>
        /// A case-insensitive match against the package's Provider field; a blank field never
        /// matches.
        /// </summary>
        private static bool IsOwnProvider(TalteRexComponentPackage package, string providerCode)
        {
            return !string.IsNullOrWhiteSpace(package.Provider)
                && package.Provider.Equals(providerCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Satisfied by a registered component with that code, or by a plugin-list entry with that
        /// code other than excludingComponentCode. When excludingComponentCode is null, only the
        /// code is compared.
        /// </summary>
        private bool IsPluginDependencySatisfied(string pluginCode, string? excludingComponentCode = null)
        {
            if (_componentRegistry.GetComponent(pluginCode) != null)
                return true;

            return TalteRexComponentsHelper.GetPluginsList()
                .Any(plugin => string.Equals(plugin.Code, pluginCode, StringComparison.OrdinalIgnoreCase)
                               && !string.Equals(plugin.Code, excludingComponentCode, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The package's own provider counts as present when it is registered or listed among
        /// providers. Any other provider counts as present only when a plugin for it exists, other
        /// than this package.
        /// </summary>
        private bool IsProviderDependencySatisfied(string providerCode, TalteRexComponentPackage package)
        {
            if (IsOwnProvider(package, providerCode))
            {
                if (_componentRegistry.GetComponent(providerCode) != null)
                    return true;

                return TalteRexComponentsHelper.GetProvidersList()
                    .Any(provider => string.Equals(provider.Code, providerCode, StringComparison.OrdinalIgnoreCase));
            }

            return HasPluginForProvider(providerCode, package.Code);
        }

        /// <summary>
        /// Checks loaded plugins first, then the plugin list on disk. excludingComponentCode
        /// applies only to the list check.
        /// </summary>
        private bool HasPluginForProvider(string providerCode, string? excludingComponentCode = null)
        {
            if (_serviceProvider.GetTalteRexPluginsByProvider(providerCode).Any())
                return true;

            return TalteRexComponentsHelper.GetPluginsList()
                .Any(plugin => string.Equals(plugin.Provider, providerCode, StringComparison.OrdinalIgnoreCase)
                               && !string.Equals(plugin.Code, excludingComponentCode, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Validation

        /// <summary>
        /// Only registered components count as already installed, so a component whose folder
        /// exists but is not registered still passes.
        /// </summary>
        private APIResult ValidateInstallInput(string code, string version, ComponentType componentType)
        {
            if (string.IsNullOrWhiteSpace(code))
                return ErrorCodes.Get().Core().CODE_CANNOT_BE_NULL.GetAPIResult();

            if (string.IsNullOrWhiteSpace(version))
                return ErrorCodes.Get().Core().VERSION_CANNOT_BE_NULL.GetAPIResult();

            var existingComponent = _componentRegistry.GetComponent(code);
            if (existingComponent != null)
            {
                return ErrorCodes.Get().Core().COMPONENT_ALREADY_INSTALLED.GetAPIResult(code);
            }

            return SuccessCodes.Get().Core().VALIDATION_PASSED.GetAPIResult();
        }
        #endregion

        #region Build component context Info
        /// <summary>
        /// Resolves the assembly and main type named in the manifest, then lets
        /// ComponentServiceHelper build the instance and its context; the result's Data carries the
        /// ComponentContextInfo. The bin/AssemblyName file check only confirms the file is present.
        /// The assembly itself is obtained from ComponentAssemblyHelper by name and code. Every
        /// exception becomes FAILED_TO_INSTALL_COMPONENT, also when called from RegisterUpdate.
        /// </summary>
        private async Task<APIResult> BuildComponentContextInfo(TalteRexComponentPackage package, string componentDir, string type)
        {
            try
            {
                if (!TryParseComponentType(type, out var componentType))
                    return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult(type);

                // Build assembly path
                var assemblyPath = Path.Combine(componentDir, "bin", package.AssemblyName);
                if (!File.Exists(assemblyPath))
                    return ErrorCodes.Get().Core().ASSEMBLY_NOT_FOUND.GetAPIResult(package.Code);

                // Load assembly via ComponentStore
                var targetAssembly = ComponentAssemblyHelper.GetComponentAssembly(package.AssemblyName, package.Code);
                if (targetAssembly == null)
                    return ErrorCodes.Get().Core().ASSEMBLY_NOT_FOUND.GetAPIResult(package.Code);

                // MainFile must be a full type name inside that assembly; Assembly.GetType returns
                // null when no such type is found.
                var componentTypeClass = targetAssembly.GetType(package.MainFile);
                if (componentTypeClass == null)
                    return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult(package.Code);

                // Get required services
                var actionDispatcher = _serviceProvider.GetRequiredService<ICoreActionDispatcher>();
                var entitlements = _serviceProvider.GetRequiredService<Abstractions.Core.IHWSEntitlements>();

                // Build component context Info using helper
                var componentInfo = ComponentServiceHelper.BuildComponentContextInfo(
                    _serviceProvider,
                    targetAssembly,
                    componentTypeClass,
                    package,
                    actionDispatcher,
                    componentType,
                    entitlements,
                    _talteRexContext);

                // Phases will be executed later by the caller to allow await
                return SuccessCodes.Get().Core().COMPONENT_INSTALLED.GetAPIResult(componentInfo);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Core().FAILED_TO_INSTALL_COMPONENT.GetAPIResult(ex.Message);
            }
        }
        #endregion

        #region Uninstall

        /// <summary>
        /// Validates input, then uninstalls from disk when the component is not registered, or else
        /// through its runtime instance. A plugin may take its provider with it, a provider is
        /// refused, and any other component goes through the plain path. A restart is requested
        /// only on success, and only when some uninstalled package required one.
        /// </summary>
        public async Task<APIResult> Uninstall(string code, string type)
        {
            EnsurePermission();

            // The session is used only for its restart flag; uninstall tracks nothing for
            // rollback.
            var uninstallSession = new InstallSession(_serviceProvider);

            // Validate input
            var validation = ValidateUninstallInput(code, type);
            if (!validation.Success) return validation;

            try
            {
                if (!TryParseComponentType(type, out var componentTypeEnum))
                    return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult(type);

                var componentInfo = _componentRegistry.GetComponent(code);

                APIResult result;
                if (componentInfo == null)
                {
                    // Component is not registered in runtime (e.g. removed/unloaded after CoreCodeChanged).
                    // Fall back to filesystem-based uninstall so stale component folders can still be cleaned.
                    result = await UninstallFromDisk(code, componentTypeEnum, uninstallSession);
                }
                else
                {
                    // Check dependencies
                    var dependencyResult = await CheckComponentDependencies(componentInfo, componentTypeEnum);
                    if (!dependencyResult.Success) return dependencyResult;

                    // Handle plugin-specific uninstallation
                    if (componentInfo.ComponentInstance is ITalteRexPlugin plugin)
                    {
                        result = await UninstallPlugin(componentInfo, plugin, componentTypeEnum, uninstallSession);
                    }
                    else if (componentInfo.ComponentInstance is ITalteRexProvider)
                    {
                        // Any registered provider instance is refused here, including providers
                        // that ValidateUninstallInput lets through.
                        return ErrorCodes.Get().Core().CANNOT_UNINSTALL_PROVIDER.GetAPIResult(code);
                    }
                    else
                    {
                        result = await UninstallComponent(componentInfo, componentTypeEnum, uninstallSession);
                    }
                }

                if (result.Success && uninstallSession.RequiresRestart)
                {
                    await TryRestartCoreViaLauncher();
                }

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from every branch become FAILED_TO_UNINSTALL_COMPONENT.
                // EnsurePermission runs before the try, so a permission failure still throws.
                return ErrorCodes.Get().Core().FAILED_TO_UNINSTALL_COMPONENT.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// A folder counts as a component only when it holds package.obrovik. Providers are refused
        /// before anything is deleted. No dependents check runs on this path. A restart-required
        /// package has its folder removal deferred rather than deleted now.
        /// </summary>
        private async Task<APIResult> UninstallFromDisk(string code, ComponentType componentType, InstallSession uninstallSession)
        {
            var baseDir = ResolveBaseDirectory(componentType.ToString());
            if (baseDir == null)
                return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult(componentType.ToString());

            var componentDir = ResolveComponentDirectory(baseDir, code);
            if (componentDir == null)
                return ErrorCodes.Get().Core().COMPONENT_NOT_FOUND.GetAPIResult(code);
            var packagePath = Path.Combine(componentDir, "package.obrovik");

            if (!File.Exists(packagePath))
                return ErrorCodes.Get().Core().COMPONENT_NOT_FOUND.GetAPIResult(code);

            // Providers cannot be uninstalled directly; only their plugins can.
            if (componentType == ComponentType.Provider)
            {
                return ErrorCodes.Get().Core().CANNOT_UNINSTALL_PROVIDER.GetAPIResult(
                    $"You cannot uninstall provider '{code}' directly. Uninstall its plugin first.");
            }

            // A manifest that deserializes to null still lets the uninstall proceed, with no
            // restart and an immediate folder deletion.
            var package = await ReadPackage(componentDir);
            if (package != null)
            {
                uninstallSession.NoteRestartRequired(package);
            }

            // Clean up any plugin configuration, credentials and version metadata that belong
            // to the component before the folder is destroyed.
            RemoveComponentSecretsAndConfigs(code);
            RemoveComponentVersion(code);
            RemoveComponentFolder(code, componentType, deferRemoval: package?.IsRestartRequired ?? false);
            ComponentStore.Refresh();

            return SuccessCodes.Get().Core().COMPONENT_UNINSTALLED.GetAPIResult(code);
        }

        #endregion

        #region Uninstall private methods
        /// <summary>
        /// Fails when any registered component lists this one as a dependency, naming them all. A
        /// plugin then also gets the provider-level checks.
        /// </summary>
        private async Task<APIResult> CheckComponentDependencies(ComponentContextInfo componentInfo, ComponentType componentType)
        {
            // Check if other components depend on this component
            var dependents = _componentRegistry.GetDependents(componentInfo.Code);
            if (dependents.Any())
            {
                var dependentList = string.Join(", ", dependents);
                return ErrorCodes.Get().Core().COMPONENT_HAS_DEPENDENTS.GetAPIResult(
                    componentInfo.Code + " is required by: " + dependentList);
            }

            // Special handling for plugin uninstallation
            if (componentInfo.ComponentInstance is ITalteRexPlugin plugin)
            {
                var pluginResult = await CheckPluginDependencies(plugin, componentInfo.Code);
                return pluginResult;
            }

            return SuccessCodes.Get().Core().DEPENDENCIES_VALIDATED.GetAPIResult();
        }

        /// <summary>
        /// Applies only when the plugin declares a provider that is registered. For a required
        /// provider, its last remaining plugin cannot be removed. For any other provider, removing
        /// its last plugin is refused while other components still depend on the provider. Example:
        /// provider P with only plugin A, and component C depending on P, makes uninstalling A fail
        /// with a message naming C.
        /// </summary>
        private async Task<APIResult> CheckPluginDependencies(ITalteRexPlugin plugin, string pluginCode)
        {
            var providerCode = plugin.GetProvider();

            if (string.IsNullOrEmpty(providerCode))
                return SuccessCodes.Get().Core().DEPENDENCIES_VALIDATED.GetAPIResult();

            var providerComponent = _componentRegistry.GetComponent(providerCode);
            if (providerComponent == null)
                return SuccessCodes.Get().Core().DEPENDENCIES_VALIDATED.GetAPIResult();

            var sameProviderPlugins = _serviceProvider.GetTalteRexPluginsByProvider(providerCode)
                .Where(p => p.GetCode() != pluginCode)
                .ToList();

            // Check if provider has other plugins
            var isCriticalComponent = Constants.ComponentsCode.RequiredProviders.Contains(providerCode);

            if (isCriticalComponent)
            {
                if (!sameProviderPlugins.Any())
                {
                    return ErrorCodes.Get().Core().CANNOT_DELETE_LAST_REQUIRED_PROVIDER_PLUGIN.GetAPIResult(
                        $"Cannot uninstall the last plugin for required provider '{providerCode}'");
                }
            }
            else
            {
                // For non-critical providers, check if this is the last plugin
                if (!sameProviderPlugins.Any())
                {
                    var remainingDependents = _componentRegistry.GetDependents(providerCode)
                        .Where(d => d != pluginCode)
                        .ToList();

                    if (remainingDependents.Any())
                    {
                        return ErrorCodes.Get().Core().CANNOT_UNINSTALL_PROVIDER.GetAPIResult(
                            $"Provider '{providerCode}' has other dependents: {string.Join(", ", remainingDependents)}. Cannot uninstall plugin.");
                    }
                }
            }

            return SuccessCodes.Get().Core().DEPENDENCIES_VALIDATED.GetAPIResult();
        }

        /// <summary>
        /// Order matters. Uninstall phases run while the component is still registered. Then it is
        /// unregistered, its secrets, config and version record are removed, and only then is its
        /// folder deleted or deferred. A failing phase stops everything before unregistering, so
        /// the component stays registered and its files stay in place.
        /// </summary>
        private async Task<APIResult> UninstallComponent(
            ComponentContextInfo componentInfo,
            ComponentType componentType,
            InstallSession uninstallSession)
        {
            uninstallSession.NoteRestartRequired(componentInfo.Package);

            // Execute uninstallation phases
            var phaseResult = await ExecuteUninstallPhases(componentInfo);
            if (!phaseResult.Success) return phaseResult;

            // Unregister component from registry
            _componentRegistry.UnregisterComponent(componentInfo.Code);

            // Clean up plugin configuration, credentials and version metadata before the
            // component is removed. This prevents stale configs from being picked up on
            // install if the plugin is reinstalled later.
            RemoveComponentSecretsAndConfigs(componentInfo.Code);
            RemoveComponentVersion(componentInfo.Code);

            // Remove component files
            RemoveComponentFolder(
                componentInfo.Code,
                componentType,
                componentInfo.Package?.IsRestartRequired ?? false);

            ComponentStore.Refresh();

            return SuccessCodes.Get().Core().COMPONENT_UNINSTALLED.GetAPIResult(componentInfo.Code);
        }

        /// <summary>
        /// Rejects a blank code, the core component by exact case-sensitive code, a blank type, and
        /// any required provider code. The type itself is parsed later by the caller.
        /// </summary>
        private APIResult ValidateUninstallInput(string code, string type)
        {
            if (string.IsNullOrWhiteSpace(code))
                return ErrorCodes.Get().Core().CODE_CANNOT_BE_NULL.GetAPIResult();

            // Cannot uninstall OBROVIK_CORE component
            if (code == "OBROVIK_CORE")
                return ErrorCodes.Get().Core().CANNOT_UNINSTALL_CORE_COMPONENT.GetAPIResult();

            if (string.IsNullOrWhiteSpace(type))
                return ErrorCodes.Get().Core().TYPE_CANNOT_BE_NULL.GetAPIResult();

            // Cannot uninstall required providers directly (only plugins can)
            if (Constants.ComponentsCode.RequiredProviders.Contains(code))
            {
                return ErrorCodes.Get().Core().CANNOT_UNINSTALL_REQUIRED_COMPONENT.GetAPIResult(code);
            }

            return SuccessCodes.Get().Core().VALIDATION_PASSED.GetAPIResult();
        }

        #endregion

        #region Uninstall: Helpers

        /// <summary>
        /// The phases are listed explicitly rather than taken from the enum, so their order is
        /// fixed here. The first failing phase's result is returned, and later phases do not run.
        /// </summary>
        private static async Task<APIResult> ExecuteUninstallPhases(
            ComponentContextInfo contextInfo)
        {
            if (contextInfo.ComponentInstance is not ITalteRexComponent component)
                return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult(contextInfo.Code);

            // Execute phases in order: RestoreDefaultState → Ui → Endpoint → Service
            OBROVIKUnInstallationPhase[] phases = new[]
            {
                OBROVIKUnInstallationPhase.RestoreDefaultState,
                OBROVIKUnInstallationPhase.Ui,
                OBROVIKUnInstallationPhase.Endpoint,
                OBROVIKUnInstallationPhase.Service
            };

            foreach (var phase in phases)
            {
                var phaseResult = await component.UnInstall(phase, contextInfo.ComponentContext ?? throw new ArgumentNullException("ComponentContext"));
                if (!phaseResult.Success) return phaseResult;
            }

            return SuccessCodes.Get().Core().COMPONENT_UNINSTALLED.GetAPIResult();
        }

        /// <summary>
        /// Decides before removing the plugin whether its provider goes too. That happens only when
        /// the provider is registered, is not a required provider, and has no other plugin and no
        /// other dependent. If the later provider uninstall fails, a success result is still
        /// returned, with a message saying the provider stayed.
        /// </summary>
        private async Task<APIResult> UninstallPlugin(
            ComponentContextInfo pluginInfo,
            ITalteRexPlugin plugin,
            ComponentType componentType,
            InstallSession uninstallSession)
        {
            var providerCode = plugin.GetProvider();
            var pluginCode = pluginInfo.Code;
            var uninstallProvider = false;

            // If it's a provider plugin, check if we should uninstall the provider too
            if (!string.IsNullOrEmpty(providerCode))
            {
                var providerComponent = _componentRegistry.GetComponent(providerCode);
                if (providerComponent != null)
                {
                    var remainingPlugins = _serviceProvider.GetTalteRexPluginsByProvider(providerCode)
                        .Where(p => p.GetCode() != pluginCode)
                        .ToList();

                    if (!remainingPlugins.Any() && !Constants.ComponentsCode.RequiredProviders.Contains(providerCode))
                    {
                        var remainingDependents = _componentRegistry.GetDependents(providerCode)
                            .Where(d => d != pluginCode)
                            .ToList();

                        if (!remainingDependents.Any())
                        {
                            uninstallProvider = true;
                        }
                    }
                }
            }

            // Execute plugin uninstallation phases
            var pluginResult = await UninstallComponent(pluginInfo, componentType, uninstallSession);
            if (!pluginResult.Success) return pluginResult;

            // Uninstall provider if needed
            if (uninstallProvider && !string.IsNullOrEmpty(providerCode))
            {
                // Looked up again after the plugin's removal. If the provider is no longer
                // registered, nothing more is removed, and the combined success message is still
                // returned.
                var providerComponent = _componentRegistry.GetComponent(providerCode);
                if (providerComponent != null)
                {
                    var providerResult = await UninstallComponent(providerComponent, ComponentType.Provider, uninstallSession);
                    if (!providerResult.Success)
                    {
                        return SuccessCodes.Get().Core().COMPONENT_UNINSTALLED
                            .GetAPIResult($"{pluginCode} uninstalled, but failed to uninstall provider {providerCode}: {providerResult.Message}");
                    }
                }
            }

            return uninstallProvider
                ? SuccessCodes.Get().Core().COMPONENT_UNINSTALLED.GetAPIResult($"{pluginCode} and its provider {providerCode} have been uninstalled successfully")
                : SuccessCodes.Get().Core().COMPONENT_UNINSTALLED.GetAPIResult(pluginCode);
        }

        /// <summary>
        /// Deletes the JSON files named after the component code in the secrets and config
        /// directories, when present.
        /// </summary>
        private static void RemoveComponentSecretsAndConfigs(string code)
        {
            try
            {
                // Delete encrypted credentials file
                var secretsFile = Path.Combine(TalteRexPaths.GetSecretsDirectory(), $"{code}.json");
                if (File.Exists(secretsFile))
                    File.Delete(secretsFile);

                // Delete plaintext configuration file
                var configFile = Path.Combine(TalteRexPaths.GetConfigDirectory(), $"{code}.json");
                if (File.Exists(configFile))
                    File.Delete(configFile);
            }
            catch
            {
                // Cleanup of secrets/config files is best-effort; a failure here must not
                // prevent the component folder itself from being removed.
            }
        }

        /// <summary>
        /// Deferred removal hands the folder to ComponentFolderHelper instead of deleting it;
        /// uninstall uses this for restart-required packages. Immediate removal tries up to three
        /// times on IOException, one second apart, and the exception filter lets the third failure
        /// reach the caller. An invalid type or code, or a missing folder, is ignored.
        /// </summary>
        private static void RemoveComponentFolder(string code, ComponentType type, bool deferRemoval = false)
        {
            var baseDir = ResolveBaseDirectory(type.ToString());
            if (baseDir == null) return;

            var componentDir = ResolveComponentDirectory(baseDir, code);
            if (componentDir == null || !Directory.Exists(componentDir)) return;

            if (deferRemoval)
            {
                ComponentFolderHelper.DeferComponentFolderRemoval(componentDir);
                return;
            }

            // Retry delete for file lock issues (OS may keep file handles briefly after assembly unload)
            const int maxRetries = 3;
            const int retryDelayMs = 1_000;
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    Directory.Delete(componentDir, recursive: true);
                    break;
                }
                catch (IOException) when (i < maxRetries - 1)
                {
                    // Blocks the calling thread because this method is synchronous. At most two
                    // waits occur, so a locked folder delays the caller by up to two seconds
                    // before the final attempt.
                    Task.Delay(retryDelayMs).Wait();
                }
            }
        }

        private void RemoveComponentVersion(string code)
        {
            RemoveComponentVersion(code, _serviceProvider);
        }

        /// <summary>
        /// Static so InstallSession can remove version records with the services it holds.
        /// </summary>
        private static void RemoveComponentVersion(string code, IServiceProvider services)
        {
            Stores.InstalledComponentsStore.Remove(services, code);
        }

        #endregion

        #region Update

        /// <summary>
        /// Uses the same permission check and restart handling as Install. The session collects any
        /// restart requested during the update, including restarts from nested provider installs.
        /// </summary>
        public async Task<APIResult> Update(string code, string version, string type)
        {
            EnsurePermission();
            var updateSession = new InstallSession(_serviceProvider);
            var result = await UpdateInternal(code, version, type, updateSession);
            if (result.Success && updateSession.RequiresRestart)
            {
                await TryRestartCoreViaLauncher();
            }

            return result;
        }

        /// <summary>
        /// Validates input and checks compatibility against the registry's copy of the manifest
        /// before touching files. It then downloads over the existing folder, saves the new version
        /// and rereads the manifest. Finally it either re-registers the component in this process
        /// or marks that a restart is needed.
        /// </summary>
        private async Task<APIResult> UpdateInternal(string code, string version, string type, InstallSession updateSession)
        {
            // Validate input
            if (string.IsNullOrWhiteSpace(code))
                return ErrorCodes.Get().Core().CODE_CANNOT_BE_NULL.GetAPIResult();

            if (string.IsNullOrWhiteSpace(version))
                return ErrorCodes.Get().Core().VERSION_CANNOT_BE_NULL.GetAPIResult();

            if (string.IsNullOrWhiteSpace(type))
                return ErrorCodes.Get().Core().TYPE_CANNOT_BE_NULL.GetAPIResult();

            // Check if component exists and get current version
            var installedVersion = GetInstalledVersion(code);

            // Versions are compared as exact strings, so '1.0' and '1.0.0' count as different.
            // Requesting the version already recorded is rejected, while a component with no
            // recorded version passes.
            if (installedVersion == version)
                return ErrorCodes.Get().Core().COMPONENT_ALREADY_INSTALLED.GetAPIResult();

            // Resolve component directory
            var baseDir = ResolveBaseDirectory(type);
            if (baseDir == null)
                return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult(type);

            var componentDir = ResolveComponentDirectory(baseDir, code);
            // Update requires the component folder to exist already.
            if (componentDir == null || !Directory.Exists(componentDir))
                return ErrorCodes.Get().Core().COMPONENT_NOT_FOUND.GetAPIResult(code);

            // Check if component is loaded
            var existingComponent = _componentRegistry.GetComponent(code);
            var isLoaded = existingComponent != null;

            // Parse component type
            if (!TryParseComponentType(type, out var componentTypeEnum))
                return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult(type);

            try
            {
                // Download and extract update
                var url = $"{_talteRexContext.ApiBaseUrl}/api/v1/packages/dorravel/{code}/versions/{version}/download?channel={_componentContext.Environment.ChannelOverride}";

                // Plugins and providers are checked from the registry's copy of the manifest
                // before download, so an incompatible update is refused without touching the
                // installed files. Apps skip both checks.
                if (componentTypeEnum == ComponentType.Plugin)
                {
                    var (registryPackage, fetchError) = await FetchPackageFromRegistry(url);
                    if (fetchError != null)
                        return fetchError;

                    if (registryPackage == null)
                        return ErrorCodes.Get().Core().ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult();

                    // May install or upgrade the plugin's own provider into updateSession before
                    // the plugin itself is downloaded.
                    var providerResult = await EnsureProviderCompatibilityForUpdate(registryPackage, updateSession);
                    if (!providerResult.Success)
                        return providerResult;
                }

                if (componentTypeEnum == ComponentType.Provider)
                {
                    var (registryProviderPackage, providerFetchError) = await FetchPackageFromRegistry(url);
                    if (providerFetchError != null)
                        return providerFetchError;

                    if (registryProviderPackage == null)
                        return ErrorCodes.Get().Core().ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult();

                    // Checks the new provider manifest against every installed plugin of this
                    // provider.
                    var providerCompatResult = await ValidatePluginCompatibilityForProviderUpdate(registryProviderPackage, version);
                    if (!providerCompatResult.Success)
                        return providerCompatResult;
                }

                // From here on, the component folder holds the new version's files.
                var download = await DownloadUpdate(url, componentDir, code);
                if (!download.Success) return download;

                // Store version info
                SaveComponentVersion(code, version, componentTypeEnum.ToString());

                // Read new package
                var package = await ReadPackage(componentDir);
                if (package == null)
                    return ErrorCodes.Get().Core().ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult();

                if (componentTypeEnum == ComponentType.Provider)
                {
                    var compatResult = await ValidatePluginCompatibilityForProviderUpdate(package, version);
                    if (!compatResult.Success)
                        return compatResult;
                }

                // Example: a package marked restart-required, or a loaded component the registry
                // cannot unload, is not swapped; its new files wait on disk and a restart is
                // requested. A component that was not loaded is registered directly.
                var swapInPlace = !package.IsRestartRequired
                    && (!isLoaded || _componentRegistry.CanUnload(code));

                if (!swapInPlace)
                {
                    updateSession.RequireRestart();
                }
                else if (isLoaded)
                {
                    // Unregistered before the new assembly is loaded. The one-second delay is the
                    // only wait given for the old files' handles to be released.
                    _componentRegistry.UnregisterComponent(code);

                    // Allow file handles to be released
                    await Task.Delay(1000);
                }

                // Register updated component
                var registerResult = await RegisterUpdate(package, componentDir, type, swapInPlace);
                if (!registerResult.Success) return registerResult;

                ComponentStore.Refresh();

                // Call InstallUpdate lifecycle hook for API-based updates
                var updatedComponent = isLoaded ? (_componentRegistry.GetComponent(code) ?? existingComponent) : null;
                if (updatedComponent != null && updatedComponent.ComponentInstance is Abstractions.Core.ITalteRexComponent updatedComponentInstance)
                {
                    var installedInContext = updatedComponent.ComponentContext;
                    if (installedInContext != null)
                    {
                        var updateResult = await updatedComponentInstance.InstallUpdate(installedInContext, installedVersion, version);
                        // A failed hook result counts only when it carries an error code; a
                        // failure without one is ignored and the update reports success.
                        if (!updateResult.Success && !string.IsNullOrWhiteSpace(updateResult.ErrorCode))
                            return updateResult;
                    }
                }

                ComponentStore.Refresh();

                return SuccessCodes.Get().Core().COMPONENT_UPDATED.GetAPIResult(code, package.Version ?? version);
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Core().FAILED_TO_UPDATE_COMPONENT.GetAPIResult(ex.Message);
            }
        }
        /// <summary>
        /// Builds the component the same way install does but runs no installation phases. With
        /// registerNow true it registers and loads the component; otherwise the built instance is
        /// dropped and the same success result is returned.
        /// </summary>
        private async Task<APIResult> RegisterUpdate(TalteRexComponentPackage package, string componentDir, string type, bool registerNow)
        {
            // Reuse the same flow as install.
            var buildResult = await BuildComponentContextInfo(package, componentDir, type);
            if (!buildResult.Success) return buildResult;

            var contextInfo = buildResult.Data as ComponentContextInfo;
            if (contextInfo?.ComponentInstance is not ITalteRexComponent component)
                return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult(package.Code);


            if (registerNow)
            {
                // Get services and register component
                var registry = _serviceProvider.GetRequiredService<IComponentRegistry>();
                registry.RegisterComponent(contextInfo);

                // Load plugin if it's a plugin type
                if (contextInfo.ComponentInstance is ITalteRexPlugin plugin)
                    plugin.Load();
                else if (contextInfo.ComponentInstance is ITalteRexApp app)
                    app.Load();

                return SuccessCodes.Get().Core().COMPONENT_INSTALLED.GetAPIResult();
            }

            return SuccessCodes.Get().Core().COMPONENT_INSTALLED.GetAPIResult();


        }

        /// <summary>
        /// Buffers the whole response in memory and detects an error by parsing it as JSON,
        /// whatever the HTTP status or Content-Type. Anything that is not an unsuccessful APIResult
        /// is written to a temporary ZIP and extracted over the component folder.
        /// </summary>
        private static async Task<APIResult> DownloadUpdate(string url, string componentDir, string code)
        {
            using var handler = new HttpClientHandler { AllowAutoRedirect = true };
            using var client = new HttpClient(handler);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/zip"));
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            using var responseStream = await response.Content.ReadAsStreamAsync();
            using var memoryStream = new MemoryStream();
            await responseStream.CopyToAsync(memoryStream);
            memoryStream.Position = 0;

            // The registry returns an APIResult JSON for error cases, while plugin
            // packages come back as ZIP bytes. Sniffing the payload for a JSON
            // payload like this lets us handle both with full codes and messages
            // even if the Content-Type is incorrect.
            try
            {
                memoryStream.Position = 0;
                using var reader = new StreamReader(memoryStream, leaveOpen: true);
                var jsonString = await reader.ReadToEndAsync();
                var registryResult = JsonSerializer.Deserialize<APIResult>(jsonString, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (registryResult != null && !registryResult.Success)
                {
                    return registryResult;
                }
            }
            catch (JsonException)
            {
                // Not JSON — assume the payload is a package ZIP.
            }

            memoryStream.Position = 0;
            var tempZipPath = Path.Combine(Path.GetTempPath(), $"{code}_{Guid.NewGuid()}.zip");
            using (var fs = File.Create(tempZipPath))
            {
                await memoryStream.CopyToAsync(fs);
            }

            try
            {
                // Extract the package to stage first, then commit over the
                // active folder (or defer when a restart-required plugin
                // still has assemblies loaded).
                ComponentFolderHelper.ExtractZipToStaging(tempZipPath, componentDir);
                ComponentFolderHelper.CommitStaging(componentDir);
            }
            finally
            {
                File.Delete(tempZipPath);
            }

            return SuccessCodes.Get().Core().COMPONENT_DOWNLOADED_AND_EXTRACTED.GetAPIResult();
        }

        #endregion

        #region SetConfiguration

        /// <summary>
        /// Writes only the parameters the manifest declares, and ignores keys it does not declare.
        /// Credential parameters go to secrets as strings, with null becoming empty; other
        /// parameters go to plain config as given. A failure part-way leaves the parameters written
        /// before it saved.
        /// </summary>
        public async Task<APIResult> SetConfiguration(string code, string type, Dictionary<string, object> configuration)
        {
            // Validate input
            if (string.IsNullOrWhiteSpace(code))
                return ErrorCodes.Get().Core().CODE_CANNOT_BE_NULL.GetAPIResult();

            if (string.IsNullOrWhiteSpace(type))
                return ErrorCodes.Get().Core().TYPE_CANNOT_BE_NULL.GetAPIResult();

            // Resolve component directory
            var baseDir = ResolveBaseDirectory(type);
            if (baseDir == null)
                return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult(type);

            var componentDir = ResolveComponentDirectory(baseDir, code);
            if (componentDir == null || !Directory.Exists(componentDir))
                return ErrorCodes.Get().Core().COMPONENT_NOT_FOUND.GetAPIResult(code);

            // Read package.obrovik
            var packagePath = Path.Combine(componentDir, "package.obrovik");
            if (!File.Exists(packagePath))
                return ErrorCodes.Get().Core().ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult();

            try
            {
                var jsonContent = await File.ReadAllTextAsync(packagePath);
                var package = JsonSerializer.Deserialize<TalteRexComponentPackage>(jsonContent, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A manifest without a Parameters list fails, while an empty list succeeds with
                // nothing written.
                if (package?.Parameters == null)
                    return ErrorCodes.Get().Core().NO_PARAMETERS_FOUND.GetAPIResult(code);

                // Loop through all parameters and set configuration
                foreach (var parameter in package.Parameters)
                {
                    var paramName = parameter.Name;

                    // The lookup uses the comparer of the caller's dictionary, so whether names
                    // match case-insensitively depends on how that dictionary was built.
                    if (configuration.TryGetValue(paramName, out var value))
                    {
                        if (parameter.IsCredential)
                        {
                            // Save as encrypted credentials
                            await _componentContext.Config.SetSecret(code, paramName, value?.ToString() ?? "").ConfigureAwait(false);
                        }
                        else
                        {
                            // Save as plaintext config
                            await _componentContext.Config.SetConfig(code, paramName, value).ConfigureAwait(false);
                        }
                    }
                    // Note: We skip parameters that don't have values in the configuration
                    // This allows partial configuration updates
                }

                return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
            }
            catch (TalteRexException cwEx)
            {
                return cwEx.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Core().FAILED_TO_SET_CONFIGURATION.GetAPIResult(ex.Message);
            }
        }

        #endregion

        #region TestConfiguration

        /// <summary>
        /// Finds a public instance method named TestConfiguration on the component's main type by
        /// reflection and calls it with only the declared parameters. A manifest without an
        /// assembly name or main type, or a type without that method, counts as valid. The instance
        /// comes from the service provider, or else from ServiceResolverHelper using the manifest's
        /// Info.Type.
        /// </summary>
        public async Task<APIResult> TestConfiguration(string code, string type, Dictionary<string, object> configuration)
        {
            // Validate input
            if (string.IsNullOrWhiteSpace(code))
                return ErrorCodes.Get().Core().CODE_CANNOT_BE_NULL.GetAPIResult();

            if (string.IsNullOrWhiteSpace(type))
                return ErrorCodes.Get().Core().TYPE_CANNOT_BE_NULL.GetAPIResult();

            // Resolve component directory
            var baseDir = ResolveBaseDirectory(type);
            if (baseDir == null)
                return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult(type);

            var componentDir = ResolveComponentDirectory(baseDir, code);
            if (componentDir == null || !Directory.Exists(componentDir))
                return ErrorCodes.Get().Core().COMPONENT_NOT_FOUND.GetAPIResult(code);

            // Read package.obrovik
            var packagePath = Path.Combine(componentDir, "package.obrovik");
            if (!File.Exists(packagePath))
                return ErrorCodes.Get().Core().ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult();

            try
            {
                // 1. Read package.obrovik into TalteRexComponentPackage
                var jsonContent = await File.ReadAllTextAsync(packagePath);
                var package = JsonSerializer.Deserialize<TalteRexComponentPackage>(jsonContent, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (package?.Parameters == null)
                    return ErrorCodes.Get().Core().NO_PARAMETERS_FOUND.GetAPIResult(code);

                // 2. Using MainFile and Assembly name in the package, get the Function from assembly
                if (string.IsNullOrWhiteSpace(package.AssemblyName) || string.IsNullOrWhiteSpace(package.MainFile))
                    return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();

                var assembly = ComponentAssemblyHelper.GetComponentAssembly(package.AssemblyName, package.Code);
                if (assembly == null)
                    return ErrorCodes.Get().Core().ASSEMBLY_NOT_FOUND.GetAPIResult(code);

                var type_ = assembly.GetType(package.MainFile);
                if (type_ == null)
                    return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult(code);

                var component = _serviceProvider.GetService(type_)
                    ?? ServiceResolverHelper.ResolveComponentService(_serviceProvider, package.Info?.Type ?? string.Empty, type_)
                    ?? throw new TalteRexException(ErrorCodes.Get().Core().INSTANCE_NOT_FOUND);

                // If several public overloads share this name, GetMethod throws
                // AmbiguousMatchException, which the general catch reports as an invalid
                // configuration.
                var method = type_.GetMethod("TestConfiguration", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                if (method == null)
                {
                    return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
                }

                // Only known parameters are passed on; parameters missing from the input are skipped.
                configuration ??= new Dictionary<string, object>();

                // Create a dictionary with only the known parameters and ordered as in package.Parameters
                var orderedConfig = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var param in package.Parameters)
                {
                    if (configuration.TryGetValue(param.Name, out var paramName))
                        orderedConfig[param.Name] = paramName;
                }

                // Call the function with the ordered config
                var task = method.Invoke(component, new object[] { orderedConfig });
                if (task is Task<APIResult> apiResultTask)
                    return await apiResultTask;
                // A synchronous APIResult return is accepted too. Any other return value,
                // including a Task of another type, counts as success without being awaited.
                if (task is APIResult apiResult)
                    return apiResult;
                // If the method does not return Task<APIResult>, treat as success
                return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
            }
            catch (TalteRexException cwEx)
            {
                return cwEx.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(ex.Message);
            }
        }

        #endregion

        #region GetConfiguration
        /// <summary>
        /// Returns one entry per declared parameter, keyed by its name, in a case-insensitive
        /// dictionary. Absent secrets become an empty string.
        /// </summary>
        public async Task<APIResult> GetConfiguration(string code, string type)
        {
            // Validate input
            if (string.IsNullOrWhiteSpace(code))
                return ErrorCodes.Get().Core().CODE_CANNOT_BE_NULL.GetAPIResult();

            if (string.IsNullOrWhiteSpace(type))
                return ErrorCodes.Get().Core().TYPE_CANNOT_BE_NULL.GetAPIResult();

            // Resolve component directory
            var baseDir = ResolveBaseDirectory(type);
            if (baseDir == null)
                return ErrorCodes.Get().Core().INVALID_COMPONENT_TYPE.GetAPIResult(type);

            var componentDir = ResolveComponentDirectory(baseDir, code);
            if (componentDir == null || !Directory.Exists(componentDir))
                return ErrorCodes.Get().Core().COMPONENT_NOT_FOUND.GetAPIResult(code);

            // Read package.obrovik
            var packagePath = Path.Combine(componentDir, "package.obrovik");
            if (!File.Exists(packagePath))
                return ErrorCodes.Get().Core().ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult();

            try
            {
                var jsonContent = await File.ReadAllTextAsync(packagePath);
                var package = JsonSerializer.Deserialize<TalteRexComponentPackage>(jsonContent, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (package?.Parameters == null)
                    return ErrorCodes.Get().Core().NO_PARAMETERS_FOUND.GetAPIResult(code);

                var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                foreach (var param in package.Parameters)
                {
                    object value;

                    if (param.IsCredential)
                    {
                        var secret = await _componentContext.Config.GetSecret(code, param.Name).ConfigureAwait(false);
                        value = secret ?? "";
                    }
                    else
                    {
                        // A plain config value is stored as returned, so it can be null, unlike
                        // secrets.
                        value = await _componentContext.Config.GetConfig(code, param.Name).ConfigureAwait(false);
                    }

                    result[param.Name] = value;
                }

                return SuccessCodes.Get().Core().CONFIGURATION_RETRIEVED_SUCCESSFULLY.GetAPIResult(result);
            }
            catch (TalteRexException cwEx)
            {
                return cwEx.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Core().FAILED_TO_GET_CONFIGURATION.GetAPIResult(ex.Message);
            }
        }
        #endregion


        #region Helpers
        /// <summary>
        /// Upserts under the given code together with the context's channel override, so an update
        /// replaces the version recorded by the earlier install.
        /// </summary>
        private void SaveComponentVersion(string code, string version, string type)
        {
            Core.Stores.InstalledComponentsStore.Upsert(
                _serviceProvider,
                code,
                version,
                type,
                _talteRexContext.ChannelOverride);
        }

        /// <summary>
        /// Returns null when no record exists. Install-time checks skip such a provider, while
        /// update-time checks treat it as not installed.
        /// </summary>
        private string? GetInstalledVersion(string code)
        {
            return Core.Stores.InstalledComponentsStore.GetVersion(_serviceProvider, code);
        }

        /// <summary>
        /// Maps a type to its folder under the configurations path, case-insensitively and with
        /// 'application' meaning 'app'. 'core' and any other type give null.
        /// </summary>
        private static string? ResolveBaseDirectory(string type)
        {
            if (string.IsNullOrWhiteSpace(type)) return null;
            return NormalizeComponentType(type) switch
            {
                "provider" => Path.Combine(Abstractions.Core.FileSystem.GetPathInConfigurations("providers")),
                "plugin" => Path.Combine(Abstractions.Core.FileSystem.GetPathInConfigurations("plugins")),
                "app" => Path.Combine(Abstractions.Core.FileSystem.GetPathInConfigurations("apps")),
                _ => null
            };
        }

        /// <summary>
        /// Rejects codes that resolve outside baseDir or to baseDir itself. Example: code '../x'
        /// gives a relative path starting with '..' and is refused, and code '.' gives '.' and is
        /// refused, while code 'a' is accepted.
        /// </summary>
        private static string? ResolveComponentDirectory(string baseDir, string code)
        {
            var componentDir = Path.Combine(baseDir, code);
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            var relative = Path.GetRelativePath(basePath, Path.GetFullPath(componentDir));
            if (relative == "." || relative == ".." || Path.IsPathRooted(relative)
                || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
                return null;

            return componentDir;
        }

        private static string NormalizeComponentType(string type)
        {
            var normalized = type.Trim().ToLowerInvariant();
            return normalized == "application" ? "app" : normalized;
        }

        /// <summary>
        /// On failure, componentType stays Core; every caller returns an error in that case.
        /// Enum.TryParse also accepts numeric strings, so a number parses to whichever member has
        /// that value.
        /// </summary>
        private static bool TryParseComponentType(string type, out ComponentType componentType)
        {
            componentType = ComponentType.Core;
            return !string.IsNullOrWhiteSpace(type)
                && Enum.TryParse(NormalizeComponentType(type), true, out componentType);
        }

        /// <summary>
        /// Per-operation state: the restart flag, the dependencies auto-installed for rollback, the
        /// caller's provider-plugin choices and the set of provider plugins being installed. Nested
        /// sessions share the choices and the in-flight set by reference. Each keeps its own list
        /// and flag, which the parent takes over through MergeFrom.
        /// </summary>
        private sealed class InstallSession
        {
            private readonly IServiceProvider _services;
            /// <summary>
            /// Appended in install order. Rollback walks the list backwards, so later installs are
            /// undone first.
            /// </summary>
            private readonly List<(string Code, ComponentType Type)> _autoInstalled = new();

            public bool RequiresRestart { get; private set; }
            /// <summary>
            /// Set to true only through CreateNested; every other session leaves it false.
            /// </summary>
            public bool AllowProviderInstall { get; init; }
            /// <summary>
            /// Defaults to an empty case-insensitive map, so a session created without selections
            /// finds no plugin for any provider.
            /// </summary>
            public IReadOnlyDictionary<string, string> ProviderPluginSelections { get; init; }
                = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> ProviderPluginsInFlight { get; init; } = new(StringComparer.OrdinalIgnoreCase);

            public InstallSession(IServiceProvider services)
            {
                _services = services;
            }

            public InstallSession CreateNested(IServiceProvider services, bool allowProviderInstall)
            {
                return new InstallSession(services)
                {
                    AllowProviderInstall = allowProviderInstall,
                    ProviderPluginSelections = ProviderPluginSelections,
                    ProviderPluginsInFlight = ProviderPluginsInFlight,
                };
            }

            /// <summary>
            /// Only ever sets the flag and never clears it, so one restart-required package keeps
            /// the whole session marked.
            /// </summary>
            public void NoteRestartRequired(TalteRexComponentPackage package)
            {
                if (package.IsRestartRequired)
                    RequiresRestart = true;
            }

            public void RequireRestart() => RequiresRestart = true;

            public void TrackAutoInstalled(string code, ComponentType type)
            {
                _autoInstalled.Add((code, type));
            }

            /// <summary>
            /// Unregisters each entry that is still registered, deletes its folder immediately
            /// without deferral, and removes its secrets, config and version record. Clearing the
            /// list makes a second call do nothing.
            /// </summary>
            public void RollbackAutoInstalled()
            {
                var registry = _services.GetRequiredService<IComponentRegistry>();
                foreach (var (code, type) in _autoInstalled.AsEnumerable().Reverse())
                {
                    if (registry.GetComponent(code) != null)
                        registry.UnregisterComponent(code);
                    RemoveComponentFolder(code, type);
                    RemoveComponentSecretsAndConfigs(code);
                    RemoveComponentVersion(code, _services);
                }

                _autoInstalled.Clear();
            }

            /// <summary>
            /// The restart flag is OR-ed, so it never goes from true back to false. The other
            /// session's entries are appended after this session's own, and duplicates are kept.
            /// </summary>
            public void MergeFrom(InstallSession other)
            {
                RequiresRestart |= other.RequiresRestart;
                _autoInstalled.AddRange(other._autoInstalled);
            }
        }

        /// <summary>
        /// Pairs a provider install or update result with the nested session it ran in, so callers
        /// can merge its restart flag and auto-installed entries.
        /// </summary>
        private sealed record ProviderInstallOutcome(APIResult Result, InstallSession Session);

        #endregion
    }
}

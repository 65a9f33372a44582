/*
 * Installs, updates and uninstalls workspace components and reads or writes their settings. An
 * install opens an InstallSession and downloads and stages the zip. It reads package.obrovik and
 * checks deployment mode, dependencies and provider versions, installing a plugin's own provider
 * or a chosen provider plugin through nested sessions. It then runs the install phases and records
 * the version; on any failure the folder, the version record and everything the session
 * auto-installed are removed. Update and uninstall follow the same shape, and each public entry
 * point restarts the core only after success when a session was flagged. Standalone servers can
 * inspect, check and queue uploaded zips.
 */
using TalteRex.Abstractions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Core;
using TalteRex.Core.Constants;
using TalteRex.Core.Enums;
using TalteRex.Core.Helpers;
using TalteRex.Core.Installation;
using TalteRex.Core.Interfaces;
using TalteRex.Core.Models;
using TalteRex.Core.Protocols;
using TalteRex.Core.Stores;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalteRex.Core.Internal;

/// <summary>
/// Every install, update, uninstall and zip-queue entry point calls EnsurePermission before doing
/// anything else. The configuration methods go through the caller's Config store instead.
/// </summary>
internal sealed class ManageWorkspace : IManageWorkspace
{
    /// <summary>
    /// The caller's context. Its concrete type and permission flag gate management, and its Config
    /// and Environment supply settings, secrets, the channel override, the managed flag and root
    /// checks.
    /// </summary>
    private readonly IComponentContext _componentContext;
    private readonly IServiceProvider _serviceProvider;
    private readonly IComponentRegistry _componentRegistry;
    /// <summary>
    /// Supplies the registry API base URL, the instance token sent with downloads and the fallback
    /// channel used when a version record is saved.
    /// </summary>
    private readonly ITalteRexContext _talteRexContext;

    /// <summary>
    /// The registry is resolved eagerly, so a container without one fails at construction rather
    /// than on the first install.
    /// </summary>
    public ManageWorkspace(IComponentContext componentContext, IServiceProvider serviceProvider, ITalteRexContext talteRexContext)
    {
        _serviceProvider = serviceProvider;
        _componentContext = componentContext;
        _componentRegistry = serviceProvider.GetRequiredService<IComponentRegistry>();
        _talteRexContext = talteRexContext;

    }

    /// <summary>
    /// Passes only when the context is the internal ComponentContext with CanManageWorkspace set.
    /// Any other IComponentContext implementation is refused, and the exception names the caller's
    /// component code.
    /// </summary>
    private void EnsurePermission()
    {
        if (_componentContext is not ComponentContext internalComponentContext || !internalComponentContext.CanManageWorkspace)
        {
            throw new System.Security.SecurityException(
                $"Component '{_componentContext.ComponentCode}' is not allowed to manage workspace.");
        }
    }
    
    /// <summary>
    /// Overload with no provider-plugin selections, so a missing provider that is not the package's
    /// own is reported rather than installed.
    /// </summary>
    public Task<APIResult> Install(string code, string version, string type)
    {
        return Install(code, version, type, providerPlugins: null);
    }

    /// <summary>
    /// The restart through the launcher happens only after a successful install whose session was
    /// flagged, so a failed or refused install never restarts the core.
    /// </summary>
    public async Task<APIResult> Install(string code, string version, string type, IReadOnlyDictionary<string, string>? providerPlugins)
    {
        EnsurePermission();
        var installSession = new InstallSession(_serviceProvider)
        {
            ProviderPluginSelections = NormalizeProviderPluginSelections(providerPlugins)
        };
        // The URL uses the fixed default organisation segment, the code and version as given, and
        // the environment's channel override.
        string url = $"{RegistryEndpoint.BaseUrl(_talteRexContext.ApiBaseUrl, "Install")}/api/v1/packages/dorravel/{code}/versions/{version}/download?channel={_componentContext.Environment.ChannelOverride}";
        APIResult result = await InstallInternal(code, version, type, url, installSession);
        if (result.Success && installSession.RequiresRestart)
        {
            await TryRestartCoreViaLauncher();
        }
        return result;
    }
    
    /// <summary>
    /// The restart decision stays here. InstallFromRegistry only reports whether one is needed.
    /// </summary>
    public async Task<APIResult> Install(RegistryInstallRequest request)
    {
        var (result, restartRequired) = await InstallFromRegistry(request);
        if (result.Success && restartRequired)
        {
            await TryRestartCoreViaLauncher();
        }
        return result;
    }

    /// <summary>
    /// Returns the restart flag instead of acting on it; only the public overload above restarts.
    /// allowProviderInstall is the only way a top-level provider package gets past the
    /// direct-install refusal in InstallInternal.
    /// </summary>
    internal async Task<(APIResult Result, bool RestartRequired)> InstallFromRegistry(RegistryInstallRequest request, bool allowProviderInstall = false)
    {
        EnsurePermission();
        // Code and Version become URL segments, so both are required. After this guard the
        // null-forgiving operators below cannot meet null.
        if (request == null || string.IsNullOrWhiteSpace(request.Code) || string.IsNullOrWhiteSpace(request.Version))
        {
            // A rejected request reports no restart, so the caller does nothing further.
            return (CoreErrorCodeExtension.Core(ErrorCodes.Get()!).FAILED_TO_INSTALL_COMPONENT.GetAPIResult("Code and Version are required."), false);
        }

        var installSession = new InstallSession(_serviceProvider)
        {
            AllowProviderInstall = allowProviderInstall,
            ProviderPluginSelections = NormalizeProviderPluginSelections(request.ProviderPlugins)
        };
        var downloadUrl = BuildDownloadUrl(
            request.OrganizationSlug,
            request.Code!,
            request.Version!,
            request.Channel);
        // Passes the request's file hash so the downloaded zip is verified before extraction. It
        // also passes the request channel, which is stored with the version record.
        var result = await InstallInternal(
            request.Code!,
            request.Version!,
            request.Type,
            downloadUrl,
            installSession,
            null,
            request.FileHash,
            request.Channel);
        // A restart is requested only when the install succeeded and some package in the session,
        // nested ones included, needs one.
        return (result, result.Success && installSession.RequiresRestart);
    }

    private string BuildDownloadUrl(string? organizationSlug, string code, string version, string? channel)
    {
        // A blank organisation slug falls back to the fixed default; a given slug is trimmed.
        string slug = string.IsNullOrWhiteSpace(organizationSlug) ? "dorravel" : organizationSlug.Trim();
        // A blank channel falls back to the environment's override. A given channel is trimmed.
        string ch = string.IsNullOrWhiteSpace(channel) ? _componentContext.Environment.ChannelOverride : channel.Trim();
        // Every segment is URL-escaped. Example: code "My Plugin" becomes "My%20Plugin". If the
        // channel override is null, the query ends in an empty "channel=".
        return $"{RegistryEndpoint.BaseUrl(_talteRexContext.ApiBaseUrl, "BuildDownloadUrl")}/api/v1/packages/{Uri.EscapeDataString(slug)}/{Uri.EscapeDataString(code)}/versions/{Uri.EscapeDataString(version)}/download?channel={Uri.EscapeDataString(ch ?? "")}";
    }

    /// <summary>
    /// Shared pipeline for top-level installs and for nested provider and provider-plugin installs.
    /// expectedProvider is set only for a plugin chosen for a provider. All checks that can refuse
    /// without side effects run before the try block, so those early returns skip the cleanup in
    /// finally. A rejected duplicate install therefore never deletes the existing component's
    /// folder.
    /// </summary>
    private async Task<APIResult> InstallInternal(string code, string version, string type, string downloadUrl, InstallSession installSession, string? expectedProvider = null, string? expectedFileHash = null, string? channel = null)
    {
        // The type must parse to the component enum before anything else. "application" is
        // accepted as app, ignoring case.
        if (!TryParseComponentType(type, out var componentType))
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_COMPONENT_TYPE.GetAPIResult(type);
        }
        // Catches blank code or version and components already registered, or themes already on
        // disk.
        var validation = ValidateInstallInput(code, version, componentType);
        if (!validation.Success) return validation;

        // Providers arrive only through sessions created with AllowProviderInstall: a plugin's own
        // provider, a provider upgrade, or InstallFromRegistry with the flag set. A direct request
        // is told to install a plugin instead.
        if (componentType == Core.Enums.ComponentType.Provider && !installSession.AllowProviderInstall)
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).CANNOT_INSTALL_PROVIDER.GetAPIResult(
                "You cannot install provider '" + code + "' directly. Install a plugin for this provider first.");
        }

        // This first deployment check has only the requested code and no declared modes, so a
        // barred component is refused before anything is downloaded. It is repeated below with the
        // package's own code and declared modes.
        if (!ComponentDeploymentModes.CanInstallOnWorkspace(code, null, _componentContext.Environment.IsManaged))
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).COMPONENT_NOT_ALLOWED_FOR_DEPLOYMENT.GetAPIResult(code);
        }

        // Maps the type string to the providers, plugins, apps or themes folder under
        // configurations. The folder is created on first use.
        var baseDir = ResolveBaseDirectory(type);
        if (baseDir == null) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_COMPONENT_TYPE.GetAPIResult(type);
        if (!Directory.Exists(baseDir)) Directory.CreateDirectory(baseDir);
        var componentDir = Path.Combine(baseDir, code);
        // Set to true only on the two success returns. Every other exit, exceptions included,
        // leaves it false and triggers the rollback in finally.
        var installCompleted = false;

        try
        {
            // Downloads into staging and commits into componentDir. A failed download or a hash
            // mismatch returns here, and finally still clears staging and any partial folder.
            var downloadResult = await DownloadAndExtract(downloadUrl, componentDir, code, expectedFileHash);
            if (!downloadResult.Success) return downloadResult;

            // package.obrovik is read from the committed folder. A missing file gives null and the
            // deserialisation error.
            var package = await ReadPackage(componentDir);
            if (package == null) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult("");
            if (!ComponentDeploymentModes.CanInstallOnWorkspace(package.Code, package.DeploymentModes, _componentContext.Environment.IsManaged))
            {
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).COMPONENT_NOT_ALLOWED_FOR_DEPLOYMENT.GetAPIResult(package.Code);
            }
            // A plugin installed on behalf of a provider must declare that provider as its own
            // Provider, compared case-insensitively. Otherwise it is refused and rolled back.
            if (expectedProvider != null && !IsOwnProvider(package, expectedProvider))
            {
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).PROVIDER_PLUGIN_MISMATCH.GetAPIResult($"Plugin '{package.Code}' does not implement provider '{expectedProvider}'.");
            }

            // Themes skip restart tracking, dependency checks and registration. They are only
            // validated, recorded with their version and picked up by the store refresh.
            if (componentType == Core.Enums.ComponentType.Theme)
            {
                var themeValidation = ThemePackageHelper.Validate(package, componentDir);
                if (themeValidation != null)
                {
                    return themeValidation;
                }

                SaveComponentVersion(code, package.Version ?? "unknown", componentType.ToString(), channel);
                ComponentStore.Refresh();
                installCompleted = true;
                return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_INSTALLED.GetAPIResult(code, package.Version ?? "unknown");
            }

            // The session is flagged before dependency work, so the top-level restart decision
            // covers this package even though its registration is skipped later.
            installSession.NoteRestartRequired(package);

            // This step may install other components, such as an own provider or a chosen provider
            // plugin. They are tracked in the session, so finally can remove them if anything
            // after this point fails.
            var depResult = await ValidateDependencies(package, componentType, installSession);
            if (!depResult.Success) return depResult;

            // Refresh the in-memory store so it includes the newly unpacked components.
            ComponentStore.Refresh();

            // Runs the component's install phases. When no restart is needed, it also registers
            // and loads the component.
            var registerResult = await RegisterAndExecutePhases(package, componentDir, type);
            if (!registerResult.Success) return registerResult;

            // The version record is written only after registration succeeds, so a failed install
            // leaves no record. A null package version is stored as "unknown".
            SaveComponentVersion(code, package.Version ?? "unknown", componentType.ToString(), channel);
            ComponentStore.Refresh();
            installCompleted = true;
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_INSTALLED.GetAPIResult(code, package.Version ?? "unknown");
        }
        catch (HttpRequestException httpEx)
        {
            // Network failures become install failures, carrying whatever detail ErrorDisclosure
            // allows. The finally block still rolls back.
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).FAILED_TO_INSTALL_COMPONENT.GetAPIResult(ErrorDisclosure.DetailFor(httpEx));
        }
        catch (TalteRexException ex)
        {
            // Errors raised as a workspace exception keep their own code and message.
            return ex.GetAPIResult();
        }
        catch (IOException ex)
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).FAILED_TO_UNINSTALL_COMPONENT.GetAPIResult(ErrorDisclosure.DetailFor(ex));
        }
        catch (Exception ex)
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).FAILED_TO_INSTALL_COMPONENT.GetAPIResult(ErrorDisclosure.DetailFor(ex));
        }
        finally
        {
            // Undo order: staging leftovers, the component folder, its version record, then the
            // components auto-installed for it newest first, and a store refresh so the in-memory
            // view drops them. RollbackAutoInstalled clears its list, so entries already rolled
            // back inside ValidateDependencies are not touched twice.
            if (!installCompleted)
            {
                ComponentFolderHelper.CleanupStaging(componentDir);
                RemoveComponentFolder(code, componentType);
                RemoveComponentVersion(code);
                installSession.RollbackAutoInstalled();
                ComponentStore.Refresh();
            }
        }
    }

    /// <summary>
    /// The build result's Data carries the ComponentContextInfo. Anything that is not a component
    /// instance is refused as an invalid type before any phase runs.
    /// </summary>
    private async Task<APIResult> RegisterAndExecutePhases(TalteRexComponentPackage package, string componentDir, string type)
    {
        var buildResult = await BuildComponentContextInfo(package, componentDir, type);
        if (!buildResult.Success) return buildResult;
        var contextInfo = buildResult.Data as ComponentContextInfo;
        var component = contextInfo?.ComponentInstance as ITalteRexComponent;
        if (component is null) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_COMPONENT_TYPE.GetAPIResult(package.Code);

        // The root user id from core config is passed to every phase under the key "Id". An unset
        // value becomes an empty string rather than null.
        var rootUserIdConfig = await _componentContext.Config.GetConfig("OBROVIK_CORE", "OBROVIK_ROOT_USER_ID").ConfigureAwait(false);
        string rootUserId = (string?)rootUserIdConfig ?? "";

        // Enum.GetValues returns the phases sorted by numeric value, so the enum's values set the
        // order. The first failing phase stops the install, and the caller's finally rolls it
        // back.
        var phases = Enum.GetValues<OBROVIKInstallationPhase>();
        foreach (var phase in phases)
        {
            // A missing component context throws here. InstallInternal's catch turns that into a
            // failure and rolls back.
            var phaseResult = await component.Install(phase, contextInfo!.ComponentContext ?? throw new ArgumentNullException("ComponentContext"), new Dictionary<string, object?>
            {
                ["Id"] = rootUserId
            });
            if (!phaseResult.Success) return phaseResult;
        }

        // Restart-required packages have run their install phases but are neither registered nor
        // loaded here. Both branches report the same success.
        if (!package.IsRestartRequired)
        {
            var registry = _serviceProvider.GetRequiredService<IComponentRegistry>();
            registry.RegisterComponent(contextInfo!);
            // Only plugins and apps get Load; a provider is registered without it.
            if (contextInfo!.ComponentInstance is ITalteRexPlugin plugin) plugin.Load();
            else if (contextInfo.ComponentInstance is ITalteRexApp app) app.Load();
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_INSTALLED.GetAPIResult();
        }
        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_INSTALLED.GetAPIResult();
    }

    /// <summary>
    /// Posts to the launcher's restart endpoint, using OBROVIK_LAUNCHER_INTERNAL_URL or a local default
    /// with any trailing slash trimmed so the path does not double up. Every failure, including the
    /// five-second timeout, is swallowed, so the caller's already computed result is returned
    /// unchanged.
    /// </summary>
    private static async Task TryRestartCoreViaLauncher()
    {
        try
        {
            var launcherUrl = (Environment.GetEnvironmentVariable("OBROVIK_LAUNCHER_INTERNAL_URL") ?? "http://localhost:8080").TrimEnd('/');
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            await http.PostAsync(launcherUrl + "/launcher/restart-core", null);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns null when package.obrovik is absent. Malformed JSON throws JsonException to the caller,
    /// whose catch turns it into an error result. Property names match case-insensitively.
    /// </summary>
    private static async Task<TalteRexComponentPackage?> ReadPackage(string componentDir)
    {
        var pkgPath = Path.Combine(componentDir, "package.obrovik");
        if (!File.Exists(pkgPath)) return null;
        var content = await File.ReadAllTextAsync(pkgPath);
        return JsonSerializer.Deserialize<TalteRexComponentPackage>(content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }

    /// <summary>
    /// Used only for plugin updates, to read the target package's dependencies before anything on
    /// disk changes. The whole body is buffered in memory so it can be read twice: first as a
    /// possible JSON error result, then as a zip.
    /// </summary>
    private static async Task<(TalteRexComponentPackage? Package, APIResult? Error)> FetchPackageFromRegistry(string url)
    {
        var handler = new HttpClientHandler { AllowAutoRedirect = true };
        using var client = new HttpClient(handler);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/zip"));
        // ResponseHeadersRead lets the headers arrive first, but the body is then copied in full
        // into the memory stream.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        await using var responseStream = await response.Content.ReadAsStreamAsync();

        // Try to parse as JSON APIResult error first
        await using var memoryStream = new MemoryStream();
        await responseStream.CopyToAsync(memoryStream);
        memoryStream.Position = 0;

        try
        {
            using var reader = new StreamReader(memoryStream, leaveOpen: true);
            var text = await reader.ReadToEndAsync();
            // A zip body is not valid JSON, so Deserialize throws and the catch falls through to
            // zip parsing. A JSON body with Success true also falls through.
            var apiResult = JsonSerializer.Deserialize<APIResult>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (apiResult != null && !apiResult.Success)
            {
                // A failure result from the registry is handed back in place of a package.
                return (null, apiResult);
            }
        }
        catch (JsonException) { /* Not an error response, it's the zip file */ }

        memoryStream.Position = 0;
        using var archive = new ZipArchive(memoryStream, ZipArchiveMode.Read);
        // Takes the first entry whose path ends in package.obrovik at any depth. ReadZipPackage, by
        // contrast, requires it at the zip root.
        var packageEntry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith("package.obrovik", StringComparison.OrdinalIgnoreCase));
        if (packageEntry == null) return (null, CoreErrorCodeExtension.Core(ErrorCodes.Get()!).ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult(""));

        await using var entryStream = packageEntry.Open();
        using var entryReader = new StreamReader(entryStream);
        var packageJson = await entryReader.ReadToEndAsync();
        var package = JsonSerializer.Deserialize<TalteRexComponentPackage>(packageJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (package == null) return (null, CoreErrorCodeExtension.Core(ErrorCodes.Get()!).ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult(""));
        return (package, null);
    }

    /// <summary>
    /// Streams the response to a temp zip, verifies its hash, then extracts through staging into
    /// componentDir. Nothing is extracted until the whole body is on disk and verified.
    /// </summary>
    private async Task<APIResult> DownloadAndExtract(string url, string componentDir, string code, string? expectedFileHash = null)
    {
        var handler = new HttpClientHandler { AllowAutoRedirect = true };
        using var client = new HttpClient(handler);
        // RegistryDownload builds the request from the URL, the registry base and the instance
        // token.
        using var request = RegistryDownload.CreateRequest(url, RegistryEndpoint.BaseUrl(_talteRexContext.ApiBaseUrl, "DownloadAndExtract"), _talteRexContext.InstanceJwt);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).FAILED_TO_INSTALL_COMPONENT.GetAPIResult($"HTTP Error: {response.StatusCode}");
        }

        await using var responseStream = await response.Content.ReadAsStreamAsync();
        var contentType = response.Content.Headers.ContentType?.MediaType;

        // A JSON content type means the registry answered with a result instead of a zip. That
        // result is returned as-is, and a null body becomes a generic failure.
        if (contentType == "application/json")
        {
            using var reader = new StreamReader(responseStream);
            var json = await reader.ReadToEndAsync();
            var apiResult = JsonSerializer.Deserialize<APIResult>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return apiResult ?? CoreErrorCodeExtension.Core(ErrorCodes.Get()!).FAILED_TO_INSTALL_COMPONENT.GetAPIResult("Unknown registry error.");
        }

        // The GUID keeps concurrent downloads of the same code from sharing a temp file.
        var tempZipPath = Path.Combine(Path.GetTempPath(), $"{code}_{Guid.NewGuid()}.zip");

        await using (var fileStream = File.Create(tempZipPath))
        {
            await responseStream.CopyToAsync(fileStream);
        }

        try
        {
            // Verification runs on the temp file, so a mismatched zip never reaches the component
            // folder. The message is prefixed with the code.
            var hashError = await RegistryDownload.VerifyFileHashAsync(tempZipPath, expectedFileHash);
            if (hashError != null)
            {
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).FAILED_TO_INSTALL_COMPONENT.GetAPIResult(code + ": " + hashError);
            }

            // Extraction to staging comes first and the commit second. If extraction throws,
            // nothing is committed and InstallInternal's finally clears staging.
            ComponentFolderHelper.ExtractZipToStaging(tempZipPath, componentDir);
            ComponentFolderHelper.CommitStaging(componentDir);
        }
        finally
        {
            // Runs after success, a hash failure or an exception alike, so temp zips never
            // accumulate.
            File.Delete(tempZipPath);
        }

        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_DOWNLOADED_AND_EXTRACTED.GetAPIResult();
    }

    /// <summary>
    /// Works in a fixed order. First every mandatory dependency is classified without side effects,
    /// so anything missing is reported before something is installed. Then chosen provider plugins
    /// are installed, then the package's own missing providers, then installed provider versions
    /// are checked against the package's ranges. Any failure after the first pass rolls back what
    /// the session auto-installed.
    /// </summary>
    private async Task<APIResult> ValidateDependencies(TalteRexComponentPackage package, Core.Enums.ComponentType type, InstallSession installSession)
    {
        var missingPlugins = new List<string>();
        var missingProviders = new List<string>();
        var ownProvidersToAutoInstall = new List<string>();

        if (package.Dependencies?.Mandatory?.Plugins != null)
        {
            foreach (var pluginDep in package.Dependencies.Mandatory.Plugins)
            {
                // The package's own code is excluded, so it never counts toward its own
                // dependency.
                if (!IsPluginDependencySatisfied(pluginDep.Code, package.Code))
                {
                    missingPlugins.Add(pluginDep.Code);
                }
            }
        }

        var providerPluginsToInstall = new List<(string ProviderCode, string PluginCode)>();

        if (package.Dependencies?.Mandatory?.Providers != null)
        {
            foreach (var providerDep in package.Dependencies.Mandatory.Providers)
            {
                // Each provider dependency is sorted: satisfied means skip; the plugin's own
                // provider is auto-installed later; a user selection installs that plugin later;
                // otherwise it is missing. Example: plugin P with Provider X and mandatory
                // providers [X, Y], none present, selections {Y: Q}. X goes to the auto-install
                // list, Q is queued for Y, and nothing is missing.
                if (IsProviderDependencySatisfied(providerDep.Code, package)) continue;

                if (ShouldAutoInstallMissingProvider(type, package, providerDep.Code))
                {
                    ownProvidersToAutoInstall.Add(providerDep.Code);
                    continue;
                }

                if (installSession.ProviderPluginSelections.TryGetValue(providerDep.Code, out var selectedPlugin) &&
                    !string.IsNullOrWhiteSpace(selectedPlugin))
                {
                    providerPluginsToInstall.Add((providerDep.Code, selectedPlugin));
                    continue;
                }

                missingProviders.Add(providerDep.Code);
            }
        }

        if (missingPlugins.Any() || missingProviders.Any())
        {
            var message = BuildMissingDependencyMessage(package.Code, type, missingPlugins, missingProviders);
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).COMPONENT_DEPENDENCY_NOT_INSTALLED.GetAPIResult(message);
        }

        // Checked again per entry, because an earlier plugin install, or its own dependencies, may
        // already have brought in a plugin for this provider.
        foreach (var (providerCode, pluginCode) in providerPluginsToInstall)
        {
            if (IsProviderDependencySatisfied(providerCode, package))
            {
                continue;
            }

            var pluginResult = await InstallProviderPlugin(providerCode, pluginCode, installSession);
            if (!pluginResult.Success)
            {
                // Removes whatever the earlier iterations auto-installed before reporting the
                // failure.
                installSession.RollbackAutoInstalled();
                return pluginResult;
            }
        }

        // The provider's session is merged before the success check, so on failure its own
        // auto-installs join the rollback. The provider itself is tracked only after it installed.
        foreach (var providerCode in ownProvidersToAutoInstall)
        {
            var providerOutcome = await InstallOrUpgradeProvider(package, providerCode, null, installSession);
            installSession.MergeFrom(providerOutcome.Session);
            if (!providerOutcome.Result.Success)
            {
                installSession.RollbackAutoInstalled();
                return providerOutcome.Result;
            }
            installSession.TrackAutoInstalled(providerCode, Core.Enums.ComponentType.Provider);
        }

        // Catches providers that are present but at a version outside the package's range. A
        // plugin may upgrade its own provider there.
        var compatibilityResult = await EnsureProviderVersionCompatibility(package, type, installSession);
        if (!compatibilityResult.Success)
        {
            installSession.RollbackAutoInstalled();
            return compatibilityResult;
        }

        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).DEPENDENCIES_VALIDATED.GetAPIResult();
    }

    /// <summary>
    /// Copies selections into a case-insensitive map with trimmed keys and values, dropping blank
    /// entries. A null input gives an empty map. Keys that collide after trimming keep one entry
    /// with the last value: {"x": "a", " X ": "b"} holds one key with value "b".
    /// </summary>
    private static IReadOnlyDictionary<string, string> NormalizeProviderPluginSelections(
        IReadOnlyDictionary<string, string>? providerPlugins)
    {
        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (providerPlugins == null)
        {
            return normalized;
        }

        foreach (var (providerCode, pluginCode) in providerPlugins)
        {
            if (string.IsNullOrWhiteSpace(providerCode) || string.IsNullOrWhiteSpace(pluginCode))
            {
                continue;
            }

            normalized[providerCode.Trim()] = pluginCode.Trim();
        }

        return normalized;
    }

    /// <summary>
    /// Installs the plugin a user picked for a provider, at the latest version, as a nested install
    /// that may itself install a provider.
    /// </summary>
    private async Task<APIResult> InstallProviderPlugin(string providerCode, string pluginCode, InstallSession parentSession)
    {
        // If the plugin is already present, the call succeeds when some plugin for the provider
        // exists. Otherwise it reports a mismatch without downloading anything.
        if (_componentRegistry.GetComponent(pluginCode) != null || IsPluginDependencySatisfied(pluginCode))
        {
            return HasPluginForProvider(providerCode)
                ? CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).DEPENDENCIES_VALIDATED.GetAPIResult()
                : CoreErrorCodeExtension.Core(ErrorCodes.Get()!).PROVIDER_PLUGIN_MISMATCH.GetAPIResult(
                    $"Plugin '{pluginCode}' is already installed and does not implement provider '{providerCode}'.");
        }

        // ProviderPluginsInFlight is one set shared by every nested session. If installing this
        // plugin leads back to installing it again, the second attempt fails instead of recursing
        // without end.
        if (!parentSession.ProviderPluginsInFlight.Add(pluginCode))
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).CIRCULAR_PROVIDER_PLUGIN_DEPENDENCY.GetAPIResult(
                $"Plugin '{pluginCode}' is already being installed for provider '{providerCode}'.");
        }

        try
        {
            var pluginUrl =
                $"{RegistryEndpoint.BaseUrl(_talteRexContext.ApiBaseUrl, "InstallProviderPlugin")}/api/v1/packages/dorravel/{pluginCode}/versions/latest/download?channel={_componentContext.Environment.ChannelOverride}";
            var pluginSession = parentSession.CreateNested(_serviceProvider, allowProviderInstall: true);
            // expectedProvider makes InstallInternal reject a downloaded plugin that does not
            // declare this provider as its own.
            var pluginResult = await InstallInternal(pluginCode, "latest", Core.Enums.ComponentType.Plugin.ToString(), pluginUrl, pluginSession, expectedProvider: providerCode);
            // Merged whatever the outcome, so the nested restart flag and auto-installs reach the
            // parent. The plugin itself is tracked only on success, because a failed nested
            // install has already cleaned up its own folder.
            parentSession.MergeFrom(pluginSession);
            if (!pluginResult.Success)
            {
                return pluginResult;
            }

            parentSession.TrackAutoInstalled(pluginCode, Core.Enums.ComponentType.Plugin);
            return pluginResult;
        }
        finally
        {
            // Removed in finally, so a failure does not leave the code marked in flight for later
            // selections in the same session.
            parentSession.ProviderPluginsInFlight.Remove(pluginCode);
        }

    }

    /// <summary>
    /// Installs the provider when installedVersion is null, otherwise upgrades it, at a version
    /// fitting the range the package declares. With no declared range it takes latest. The returned
    /// session carries the nested run's restart flag and auto-installs for the caller to merge.
    /// </summary>
    private async Task<ProviderInstallOutcome> InstallOrUpgradeProvider(
        TalteRexComponentPackage package,
        string providerCode,
        string? installedVersion,
        InstallSession parentSession)
    {
        // The range the package declares for this provider. A blank range keeps "latest".
        var versionRange = ComponentCompatibilityHelper.GetProviderVersionRange(package, providerCode);
        var resolvedVersion = "latest";

        if (!string.IsNullOrWhiteSpace(versionRange))
        {
            // An empty version list, from a registry error or a package with no versions, gives
            // ResolveCompatibleVersion nothing to choose from and ends in the error below.
            var versions = await FetchRegistryVersions(providerCode);
            var compatible = ComponentCompatibilityHelper.ResolveCompatibleVersion(
                versions.Select(v => v.Version), versionRange, installedVersion);
            if (compatible == null)
            {
                var message = installedVersion == null
                    ? $"No compatible version found for provider '{providerCode}' (required: {versionRange})."
                    : $"No compatible upgrade found for provider '{providerCode}' (installed: {installedVersion}, required: {versionRange}).";
                // A fresh empty session goes with the error, so a caller's MergeFrom adds nothing.
                return new ProviderInstallOutcome(
                    CoreErrorCodeExtension.Core(ErrorCodes.Get()!).NO_COMPATIBLE_PROVIDER_VERSION.GetAPIResult(message),
                    new InstallSession(_serviceProvider));
            }

            resolvedVersion = compatible;
        }

        var providerUrl =
            $"{RegistryEndpoint.BaseUrl(_talteRexContext.ApiBaseUrl, "InstallOrUpgradeProvider")}/api/v1/packages/dorravel/{providerCode}/versions/{resolvedVersion}/download?channel={_componentContext.Environment.ChannelOverride}";

        // Fresh install path. The parent merge happens in the caller.
        if (installedVersion == null)
        {
            var providerInstallSession = parentSession.CreateNested(_serviceProvider, allowProviderInstall: true);
            var installResult = await InstallInternal(providerCode, resolvedVersion, Core.Enums.ComponentType.Provider.ToString(), providerUrl, providerInstallSession);
            return new ProviderInstallOutcome(installResult, providerInstallSession);
        }

        var providerUpdateSession = parentSession.CreateNested(_serviceProvider, allowProviderInstall: true);
        // An upgrade goes through UpdateInternal, which either swaps the provider in memory or
        // flags a restart.
        var updateResult = await UpdateInternal(providerCode, resolvedVersion, Core.Enums.ComponentType.Provider.ToString(), providerUpdateSession);
        parentSession.MergeFrom(providerUpdateSession);
        return new ProviderInstallOutcome(updateResult, providerUpdateSession);
    }

    /// <summary>
    /// Only providers with a declared range are checked. A provider that is absent or within range
    /// passes, since presence was handled earlier. Out of range, a plugin upgrades its own provider
    /// and anything else is refused. Example: installed X 1.0 falls outside a plugin's range for X
    /// and X is its Provider, so X is upgraded. An app in the same state gets
    /// PROVIDER_VERSION_INCOMPATIBLE naming both versions.
    /// </summary>
    private async Task<APIResult> EnsureProviderVersionCompatibility(
        TalteRexComponentPackage package,
        Core.Enums.ComponentType type,
        InstallSession session)
    {
        foreach (var providerCode in ComponentCompatibilityHelper.GetProvidersToValidate(package))
        {
            var versionRange = ComponentCompatibilityHelper.GetProviderVersionRange(package, providerCode);
            if (string.IsNullOrWhiteSpace(versionRange))
            {
                continue;
            }

            // Null means no version is recorded for the provider.
            var installedVersion = GetInstalledVersion(providerCode);
            if (installedVersion == null || ComponentCompatibilityHelper.IsVersionCompatible(installedVersion, versionRange))
            {
                continue;
            }

            // Only a plugin may upgrade a provider, and only its own.
            var isOwnProvider = IsOwnProvider(package, providerCode);
            if (isOwnProvider && type == Core.Enums.ComponentType.Plugin)
            {
                var outcome = await InstallOrUpgradeProvider(package, providerCode, installedVersion, session);
                session.MergeFrom(outcome.Session);
                if (!outcome.Result.Success)
                {
                    return outcome.Result;
                }

                // Not tracked: the provider was installed before this upgrade, so a later failure
                // must not remove it.
                continue;
            }

            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).PROVIDER_VERSION_INCOMPATIBLE.GetAPIResult(
                $"'{package.Code}' requires provider '{providerCode}' version {versionRange}, but installed version is {installedVersion}.");
        }

        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).DEPENDENCIES_VALIDATED.GetAPIResult();
    }

    /// <summary>
    /// The update-time counterpart of ValidateDependencies, run against the registry's copy of the
    /// new plugin package before any files change. A missing mandatory provider is refused unless
    /// it is the plugin's own, which the second loop installs or upgrades.
    /// </summary>
    private async Task<APIResult> EnsureProviderCompatibilityForUpdate(TalteRexComponentPackage package, InstallSession updateSession)
    {
        if (package.Dependencies?.Mandatory?.Providers != null)
        {
            foreach (var providerDep in package.Dependencies.Mandatory.Providers)
            {
                if (!IsProviderDependencySatisfied(providerDep.Code, package) && !IsOwnProvider(package, providerDep.Code))
                {
                    return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).COMPONENT_DEPENDENCY_NOT_INSTALLED.GetAPIResult(
                        FormatMissingProviderDependencyMessage(providerDep.Code, Core.Enums.ComponentType.Plugin, package.Code));
                }
            }
        }

        foreach (var providerCode in ComponentCompatibilityHelper.GetProvidersToValidate(package))
        {
            var versionRange = ComponentCompatibilityHelper.GetProviderVersionRange(package, providerCode);
            if (string.IsNullOrWhiteSpace(versionRange))
            {
                continue;
            }

            var installedVersion = GetInstalledVersion(providerCode);
            var isOwnProvider = IsOwnProvider(package, providerCode);
            // Unlike the install check, an absent provider is handled here too. The plugin's own
            // provider is installed. Any other absent or out-of-range provider is refused with a
            // hint naming the version to get.
            if (installedVersion == null || !ComponentCompatibilityHelper.IsVersionCompatible(installedVersion, versionRange))
            {
                if (isOwnProvider)
                {
                    var ownOutcome = await InstallOrUpgradeProvider(package, providerCode, installedVersion, updateSession);
                    updateSession.MergeFrom(ownOutcome.Session);
                    if (!ownOutcome.Result.Success)
                    {
                        return ownOutcome.Result;
                    }

                    continue;
                }

                var resolvedVersion = await ResolveRequiredProviderVersion(providerCode, versionRange, installedVersion);
                var message = installedVersion != null
                    ? $"Cannot update '{package.Code}'. Update provider '{providerCode}' from {installedVersion} to {resolvedVersion ?? versionRange} (required: {versionRange}) first."
                    : $"Cannot update '{package.Code}'. Install provider '{providerCode}' version {resolvedVersion ?? versionRange} (required: {versionRange}) first.";
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).PROVIDER_VERSION_INCOMPATIBLE.GetAPIResult(message);
            }
        }

        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).DEPENDENCIES_VALIDATED.GetAPIResult();
    }

    /// <summary>
    /// Finds a version to suggest in the error message. It first tries a match resolved with the
    /// installed version taken into account, then one resolved without it. It returns null if
    /// neither exists, and the message then shows the range.
    /// </summary>
    private async Task<string?> ResolveRequiredProviderVersion(string providerCode, string versionRange, string? installedVersion)
    {
        var versions = await FetchRegistryVersions(providerCode);
        var compatible = ComponentCompatibilityHelper.ResolveCompatibleVersion(
            versions.Select(v => v.Version), versionRange, installedVersion);
        if (compatible != null)
        {
            return compatible;
        }

        return ComponentCompatibilityHelper.ResolveCompatibleVersion(
            versions.Select(v => v.Version), versionRange, null);
    }

    /// <summary>
    /// Checked both ways for every on-disk plugin whose Provider is this provider. The provider
    /// package's declared range for the plugin is tested against the plugin's installed version.
    /// The plugin package's declared range for the provider is tested against the new version. The
    /// first mismatch stops the update.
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
            var pluginVersionRange = ComponentCompatibilityHelper.GetPluginVersionRange(providerPackage, pluginInfo.Code);
            // Skipped when either the declared range or the plugin's recorded version is blank.
            if (!string.IsNullOrWhiteSpace(pluginVersionRange) &&
                !string.IsNullOrWhiteSpace(pluginVersion) &&
                !ComponentCompatibilityHelper.IsVersionCompatible(pluginVersion, pluginVersionRange))
            {
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).PLUGIN_VERSION_INCOMPATIBLE.GetAPIResult(
                    $"Cannot update provider '{providerCode}' to {newProviderVersion}. Plugin '{pluginInfo.Code}' (version {pluginVersion}) is outside the supported range {pluginVersionRange}.");
            }

            var pluginPath = Path.Combine(FileSystem.GetPathInConfigurations("plugins"), pluginInfo.Code);
            // A plugin folder without package.obrovik gives null and is skipped for the second check.
            var pluginPackage = await ReadPackage(pluginPath);
            if (pluginPackage == null)
            {
                continue;
            }

            var hostedByPlugin = ComponentCompatibilityHelper.GetProviderVersionRange(pluginPackage, providerCode);
            if (!string.IsNullOrWhiteSpace(hostedByPlugin) &&
                !ComponentCompatibilityHelper.IsVersionCompatible(newProviderVersion, hostedByPlugin))
            {
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).PLUGIN_VERSION_INCOMPATIBLE.GetAPIResult(
                    $"Cannot update provider '{providerCode}' to {newProviderVersion}. Plugin '{pluginInfo.Code}' requires provider version {hostedByPlugin}.");
            }
        }

        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).DEPENDENCIES_VALIDATED.GetAPIResult();
    }

    /// <summary>
    /// Lists registry versions for the code on the environment's channel. A non-success status or a
    /// missing payload yields an empty list rather than an error.
    /// </summary>
    private async Task<List<PackageVersion>> FetchRegistryVersions(string componentCode)
    {
        using var client = new HttpClient();
        var versionsUrl = $"{RegistryEndpoint.BaseUrl(_talteRexContext.ApiBaseUrl, "FetchRegistryVersions")}/api/v1/packages/dorravel/{componentCode}/versions?channel={_componentContext.Environment.ChannelOverride}";
        using var response = await client.GetAsync(versionsUrl);
        if (!response.IsSuccessStatusCode)
        {
            return new List<PackageVersion>();
        }

        var json = await response.Content.ReadAsStringAsync();
        var payload = JsonSerializer.Deserialize<PackageVersionsResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        return payload?.Data ?? new List<PackageVersion>();
    }

    /// <summary>
    /// All missing items become one space-separated message. Example: plugins [A, B] and provider X
    /// for an app give "Missing mandatory plugin dependencies: A, B" followed by the provider
    /// sentence for X.
    /// </summary>
    private static string BuildMissingDependencyMessage(
        string componentCode,
        Core.Enums.ComponentType type,
        IReadOnlyList<string> missingPlugins,
        IReadOnlyList<string> missingProviders)
    {
        var parts = new List<string>();

        if (missingPlugins.Any())
        {
            parts.Add("Missing mandatory plugin dependencies: " + string.Join(", ", missingPlugins));
        }

        foreach (var providerCode in missingProviders)
        {
            parts.Add(FormatMissingProviderDependencyMessage(providerCode, type, componentCode));
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// A provider is told to install the other provider first. Every other type is told to install
    /// a plugin for that provider, since providers are not installed directly.
    /// </summary>
    private static string FormatMissingProviderDependencyMessage(
        string providerCode,
        Core.Enums.ComponentType type,
        string componentCode)
    {
        if (type == Core.Enums.ComponentType.Provider)
        {
            return $"Provider '{componentCode}' requires provider '{providerCode}' to be installed first.";
        }

        return $"Missing mandatory provider '{providerCode}'. Install a plugin for provider '{providerCode}' before installing '{componentCode}'.";
    }

    /// <summary>
    /// Only a plugin may pull in a provider automatically, and only its own. Example: plugin P with
    /// Provider X and X missing gives true. An app needing X gives false, so X is reported as
    /// missing.
    /// </summary>
    private static bool ShouldAutoInstallMissingProvider(
        Core.Enums.ComponentType type,
        TalteRexComponentPackage package,
        string providerCode)
    {
        if (type != Core.Enums.ComponentType.Plugin)
        {
            return false;
        }

        return IsOwnProvider(package, providerCode);
    }

    /// <summary>
    /// Case-insensitive match against the package's own Provider field. A blank Provider never
    /// matches.
    /// </summary>
    private static bool IsOwnProvider(TalteRexComponentPackage package, string providerCode)
    {
        return !string.IsNullOrWhiteSpace(package.Provider) &&
               package.Provider.Equals(providerCode, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Registered components count first, then the on-disk plugin list. excludingComponentCode
    /// removes one code from the disk match only.
    /// </summary>
    private bool IsPluginDependencySatisfied(string pluginCode, string? excludingComponentCode = null)
    {
        if (_componentRegistry.GetComponent(pluginCode) != null)
        {
            return true;
        }

        return TalteRexComponentsHelper.GetPluginsList()
            .Any(plugin => string.Equals(plugin.Code, pluginCode, StringComparison.OrdinalIgnoreCase) &&
                           !string.Equals(plugin.Code, excludingComponentCode, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A package's own provider is satisfied when that provider is registered or on disk. Any other
    /// provider counts as present only when at least one plugin for it exists.
    /// </summary>
    private bool IsProviderDependencySatisfied(string providerCode, TalteRexComponentPackage package)
    {
        if (IsOwnProvider(package, providerCode))
        {
            if (_componentRegistry.GetComponent(providerCode) != null)
            {
                return true;
            }

            return TalteRexComponentsHelper.GetProvidersList()
                .Any(provider => string.Equals(provider.Code, providerCode, StringComparison.OrdinalIgnoreCase));
        }

        return HasPluginForProvider(providerCode, package.Code);
    }

    /// <summary>
    /// Running plugins are checked first. The disk list then counts plugins whose Provider matches,
    /// leaving out the given code so the package being installed does not count toward its own
    /// requirement.
    /// </summary>
    private bool HasPluginForProvider(string providerCode, string? excludingComponentCode = null)
    {
        var runtimePlugins = _serviceProvider.GetTalteRexPluginsByProvider(providerCode);
        if (runtimePlugins.Any())
        {
            return true;
        }

        return TalteRexComponentsHelper.GetPluginsList()
            .Any(plugin => string.Equals(plugin.Provider, providerCode, StringComparison.OrdinalIgnoreCase) &&
                           !string.Equals(plugin.Code, excludingComponentCode, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Runs before any download and changes nothing. Registered components are caught through the
    /// registry. Themes are never registered, so a theme counts as installed once its package.obrovik
    /// is in the themes folder.
    /// </summary>
    private APIResult ValidateInstallInput(string code, string version, Core.Enums.ComponentType componentType)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).CODE_CANNOT_BE_NULL.GetAPIResult();
        }

        if (string.IsNullOrWhiteSpace(version))
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).VERSION_CANNOT_BE_NULL.GetAPIResult();
        }

        // Anything registered under the code blocks a fresh install; Update is the path for those.
        var existingComponent = _componentRegistry.GetComponent(code);
        if (existingComponent != null)
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).COMPONENT_ALREADY_INSTALLED.GetAPIResult(code);
        }

        if (componentType == Core.Enums.ComponentType.Theme &&
            File.Exists(Path.Combine(TalteRexPaths.GetThemesPath(), code, "package.obrovik")))
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).COMPONENT_ALREADY_INSTALLED.GetAPIResult(code);
        }

        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).VALIDATION_PASSED.GetAPIResult();
    }

    /// <summary>
    /// Loads the assembly from the component's bin folder, finds the MainFile type, then lets
    /// ComponentServiceHelper build the context with the core dispatcher and entitlements. The
    /// ComponentContextInfo travels back in the result's Data. Callers read only Success and Data,
    /// so the reused install success code carries no meaning here. Exceptions become
    /// FAILED_TO_INSTALL_COMPONENT.
    /// </summary>
    private async Task<APIResult> BuildComponentContextInfo(TalteRexComponentPackage package, string componentDir, string type)
    {
        if (!TryParseComponentType(type, out var componentType))
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_COMPONENT_TYPE.GetAPIResult(type);
        }

        try
        {
            // The file check comes first, so a missing DLL gives ASSEMBLY_NOT_FOUND before the
            // helper tries to load anything.
            var componentAssemblyPath = Path.Combine(componentDir, "bin", package.AssemblyName!);

            if (!File.Exists(componentAssemblyPath))
            {
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).ASSEMBLY_NOT_FOUND.GetAPIResult(package.Code);
            }

            // Loads through ComponentAssemblyHelper by assembly name and component code. Null
            // means it could not be loaded.
            var assembly = ComponentAssemblyHelper.GetComponentAssembly(package.AssemblyName!, package.Code!);
            if (assembly == null)
            {
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).ASSEMBLY_NOT_FOUND.GetAPIResult(package.Code);
            }

            // Assembly.GetType needs the full type name, so MainFile must hold one.
            var itemType = assembly.GetType(package.MainFile!);
            if (itemType == null)
            {
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_COMPONENT_TYPE.GetAPIResult(package.Code);
            }

            var coreDispatcher = _serviceProvider.GetRequiredService<ICoreActionDispatcher>();
            var obrovikEntitlements = _serviceProvider.GetRequiredService<IHWSEntitlements>();

            var contextInfo = ComponentServiceHelper.BuildComponentContextInfo(
                _serviceProvider,
                assembly,
                itemType,
                package,
                coreDispatcher,
                componentType,
                obrovikEntitlements,
                _talteRexContext);

            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_INSTALLED.GetAPIResult(contextInfo);
        }
        catch (Exception ex)
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).FAILED_TO_INSTALL_COMPONENT.GetAPIResult(ErrorDisclosure.DetailFor(ex));
        }
    }

    /// <summary>
    /// Input validation runs before the try block. Then the path depends on registration:
    /// unregistered means files only; a registered provider is refused; a registered plugin takes
    /// the plugin path, which may also remove its provider; anything else gets the generic
    /// teardown. The restart fires only after success when something removed needs one.
    /// </summary>
    public async Task<APIResult> Uninstall(string code, string type)
    {
        EnsurePermission();
        var uninstallSession = new InstallSession(_serviceProvider);
        var validation = ValidateUninstallInput(code, type);
        if (!validation.Success) return validation;

        try
        {
            if (!TryParseComponentType(type, out var componentTypeEnum))
            {
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_COMPONENT_TYPE.GetAPIResult(type);
            }

            // A component on disk but not registered (its install never finished because it needs a
            // restart): there is nothing to unregister or tear down, so just remove the files.
            var componentInfo = _componentRegistry.GetComponent(code);
            APIResult result;
            if (componentInfo == null)
            {
                // Components with files on disk but no registry entry take this path.
                result = await UninstallFromDisk(code, componentTypeEnum, uninstallSession);
            }
            else
            {
                // Dependents are checked before any teardown, so a refused uninstall changes
                // nothing.
                var depCheckResult = await CheckComponentDependencies(componentInfo, componentTypeEnum);
                if (!depCheckResult.Success) return depCheckResult;

                // Providers are never removed directly. They go only as a side effect of removing
                // their last plugin.
                result = componentInfo.ComponentInstance switch
                {
                    ITalteRexPlugin plugin => await UninstallPlugin(componentInfo, plugin, componentTypeEnum, uninstallSession),
                    ITalteRexProvider => CoreErrorCodeExtension.Core(ErrorCodes.Get()!).CANNOT_UNINSTALL_PROVIDER.GetAPIResult(code),
                    _ => await UninstallComponent(componentInfo, componentTypeEnum, uninstallSession)
                };
            }
            if (result.Success && uninstallSession.RequiresRestart)
            {
                await TryRestartCoreViaLauncher();
            }
            return result;
        }
        catch (Exception ex)
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).FAILED_TO_UNINSTALL_COMPONENT.GetAPIResult(ErrorDisclosure.DetailFor(ex));
        }
    }

    /// Remove a component that is on disk but was never registered -> typically one whose install
    /// could not finish without a restart.
    private async Task<APIResult> UninstallFromDisk(string code, Core.Enums.ComponentType componentType, InstallSession uninstallSession)
    {
        // Removes the files of a component that has a package.obrovik but no registry entry. Providers
        // are refused as in the registered path. Dependents come from a scan of the packages on
        // disk, since there is no registry data to ask.
        var baseDir = ResolveBaseDirectory(componentType.ToString());
        if (baseDir == null) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_COMPONENT_TYPE.GetAPIResult(componentType.ToString());
        var componentDir = Path.Combine(baseDir, code);
        if (!File.Exists(Path.Combine(componentDir, "package.obrovik")))
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).COMPONENT_NOT_FOUND.GetAPIResult(code);
        }

        if (componentType == Core.Enums.ComponentType.Provider)
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).CANNOT_UNINSTALL_PROVIDER.GetAPIResult(
                "You cannot uninstall provider '" + code + "' directly. Uninstall its plugin first.");
        }

        // Refuse if any on-disk component still depends on it.
        var dependents = DiskDependents(code);
        if (dependents.Count > 0)
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).COMPONENT_HAS_DEPENDENTS.GetAPIResult(code + " is required by: " + string.Join(", ", dependents));
        }

        // Read before deletion, so the restart flag and the deferred-removal choice below use its
        // IsRestartRequired. An unreadable package counts as not needing a restart.
        var pkg = await ReadPackage(componentDir);
        if (pkg is not null)
        {
            uninstallSession.NoteRestartRequired(pkg);
        }

        // Settings, then version record, then folder. The folder removal waits for the next boot
        // when the package requires a restart.
        RemoveComponentSecretsAndConfigs(code);
        RemoveComponentVersion(code);
        RemoveComponentFolder(code, componentType, pkg?.IsRestartRequired ?? false);
        ComponentStore.Refresh();
        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_UNINSTALLED.GetAPIResult(code);
    }

    /// <summary>
    /// Example: removing X while plugin P has Provider X, or lists X as a mandatory provider or
    /// plugin, returns [P]. The component itself is skipped, and themes are not scanned.
    /// </summary>
    private static List<string> DiskDependents(string code)
    {
        var collection = TalteRexComponentsHelper.GetComponentsCollection();
        var all = (collection.Providers ?? new List<TalteRexComponentPackage>())
            .Concat(collection.Plugins ?? new List<TalteRexComponentPackage>())
            .Concat(collection.Apps ?? new List<TalteRexComponentPackage>());
        return all.Where(p => !string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase) && MandatoryDependencies(p).Contains(code, StringComparer.OrdinalIgnoreCase))
                  .Select(p => p.Code).ToList();
    }

    /// <summary>
    /// Refuses while any registered component depends on this one, then applies the plugin-specific
    /// rules about the provider it serves.
    /// </summary>
    private async Task<APIResult> CheckComponentDependencies(ComponentContextInfo componentInfo, Core.Enums.ComponentType componentType)
    {
        var dependents = _componentRegistry.GetDependents(componentInfo.Code);
        if (dependents.Any())
        {
            var dependentsList = string.Join(", ", dependents);
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).COMPONENT_HAS_DEPENDENTS.GetAPIResult(
                componentInfo.Code + " is required by: " + dependentsList);
        }

        if (componentInfo.ComponentInstance is ITalteRexPlugin plugin)
        {
            return await CheckPluginDependencies(plugin, componentInfo.Code);
        }

        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).DEPENDENCIES_VALIDATED.GetAPIResult();
    }

    /// <summary>
    /// A plugin with no provider, or whose provider is not registered, passes. For a required
    /// provider, the plugin may go only if another plugin for it remains. For an optional provider,
    /// removing the last plugin is refused while other components depend on the provider. Example:
    /// Q is the last plugin of optional provider X and app A depends on X, so the removal is
    /// refused naming A.
    /// </summary>
    private async Task<APIResult> CheckPluginDependencies(ITalteRexPlugin plugin, string pluginCode)
    {
        var pluginProvider = plugin.GetProvider();
        if (string.IsNullOrEmpty(pluginProvider))
        {
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).DEPENDENCIES_VALIDATED.GetAPIResult();
        }

        var providerComponentInfo = _componentRegistry.GetComponent(pluginProvider);
        if (providerComponentInfo == null)
        {
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).DEPENDENCIES_VALIDATED.GetAPIResult();
        }

        // Other running plugins that serve the same provider, excluding this one.
        var otherProviderPlugins = _serviceProvider.GetTalteRexPluginsByProvider(pluginProvider)
            .Where(p => p.GetCode() != pluginCode)
            .ToList();

        // Whether a provider is required depends on the managed flag of the environment.
        var isCoreProvider = ComponentsCode.IsRequiredProvider(pluginProvider, _componentContext.Environment.IsManaged);

        if (isCoreProvider)
        {
            if (!otherProviderPlugins.Any())
            {
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).CANNOT_DELETE_LAST_REQUIRED_PROVIDER_PLUGIN.GetAPIResult(
                    "Cannot uninstall the last plugin for required provider '" + pluginProvider + "'");
            }
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).DEPENDENCIES_VALIDATED.GetAPIResult();
        }

        if (!otherProviderPlugins.Any())
        {
            // The plugin being removed is itself left out of the provider's dependents.
            var providerDependents = _componentRegistry.GetDependents(pluginProvider)
                .Where(d => d != pluginCode)
                .ToList();

            if (providerDependents.Any())
            {
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).CANNOT_UNINSTALL_PROVIDER.GetAPIResult(
                    $"Provider '{pluginProvider}' has other dependents: {string.Join(", ", providerDependents)}. Cannot uninstall plugin.");
            }
        }

        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).DEPENDENCIES_VALIDATED.GetAPIResult();
    }

    /// <summary>
    /// The uninstall phases run first, while the component is still registered and its context is
    /// valid. A failing phase returns before anything is unregistered or deleted. Only then are the
    /// registry entry, settings, version record and folder removed.
    /// </summary>
    private async Task<APIResult> UninstallComponent(ComponentContextInfo componentInfo, Core.Enums.ComponentType componentType, InstallSession uninstallSession)
    {
        uninstallSession.NoteRestartRequired(componentInfo.Package);
        var phaseResult = await ExecuteUninstallPhases(componentInfo);
        if (!phaseResult.Success) return phaseResult;

        _componentRegistry.UnregisterComponent(componentInfo.Code);
        RemoveComponentSecretsAndConfigs(componentInfo.Code);
        RemoveComponentVersion(componentInfo.Code);
        // Folder deletion waits for the next boot when the package requires a restart.
        RemoveComponentFolder(componentInfo.Code, componentType, componentInfo.Package?.IsRestartRequired ?? false);
        ComponentStore.Refresh();

        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_UNINSTALLED.GetAPIResult(componentInfo.Code);
    }

    /// <summary>
    /// OBROVIK_CORE is compared exactly and case-sensitively. Providers required for this deployment
    /// kind cannot be removed at all.
    /// </summary>
    private APIResult ValidateUninstallInput(string code, string type)
    {
        if (string.IsNullOrWhiteSpace(code)) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).CODE_CANNOT_BE_NULL.GetAPIResult();
        if (code == "OBROVIK_CORE") return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).CANNOT_UNINSTALL_CORE_COMPONENT.GetAPIResult();
        if (string.IsNullOrWhiteSpace(type)) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).TYPE_CANNOT_BE_NULL.GetAPIResult();
        if (ComponentsCode.IsRequiredProvider(code, _componentContext.Environment.IsManaged)) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).CANNOT_UNINSTALL_REQUIRED_COMPONENT.GetAPIResult(code);
        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).VALIDATION_PASSED.GetAPIResult();
    }

    /// <summary>
    /// Runs the four uninstall phases in the order listed and stops at the first failure. A missing
    /// component context throws.
    /// </summary>
    private static async Task<APIResult> ExecuteUninstallPhases(ComponentContextInfo contextInfo)
    {
        if (contextInfo.ComponentInstance is not ITalteRexComponent component)
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_COMPONENT_TYPE.GetAPIResult(contextInfo.Code);

        var unInstallPhases = new[]
        {
            OBROVIKUnInstallationPhase.PreUninstall,
            OBROVIKUnInstallationPhase.Data,
            OBROVIKUnInstallationPhase.Schema,
            OBROVIKUnInstallationPhase.PostUninstall,
        };

        foreach (var phase in unInstallPhases)
        {
            var phaseResult = await component.UnInstall(phase, contextInfo.ComponentContext ?? throw new ArgumentNullException("ComponentContext"));
            if (!phaseResult.Success) return phaseResult;
        }

        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_UNINSTALLED.GetAPIResult();
    }

    /// <summary>
    /// Before removing the plugin, it decides whether the provider goes too. That happens only when
    /// the provider is registered, this is its last running plugin, the provider is not required,
    /// and nothing else depends on it. The plugin is removed first; the provider follows only if
    /// that succeeded.
    /// </summary>
    private async Task<APIResult> UninstallPlugin(
        ComponentContextInfo pluginInfo, 
        ITalteRexPlugin plugin,
        Core.Enums.ComponentType componentType,
        InstallSession uninstallSession)
    {
        var providerCode = plugin.GetProvider();
        var pluginCode = pluginInfo.Code;
        var uninstallProvider = false;
        
        if (!string.IsNullOrEmpty(providerCode))
        {
            var providerComponentInfo = _componentRegistry.GetComponent(providerCode);
            if (providerComponentInfo != null)
            {
                // Check if this is the last plugin for the provider
                var otherProviderPlugins = _serviceProvider.GetTalteRexPluginsByProvider(providerCode)
                    .Where(p => p.GetCode() != pluginCode).ToList();
                
                if (!otherProviderPlugins.Any())
                {
                    // Check if it's a required provider
                    var isCoreProvider = ComponentsCode.IsRequiredProvider(providerCode, _componentContext.Environment.IsManaged);
                    
                    if (!isCoreProvider)
                    {
                        // Check if provider has any dependents (other than this plugin)
                        var providerDependents = _componentRegistry.GetDependents(providerCode)
                            .Where(d => d != pluginCode).ToList();
                        
                        if (!providerDependents.Any())
                        {
                            // Provider has no other dependents, so we can uninstall it
                            uninstallProvider = true;
                        }
                    }
                }
            }
        }

        // Uninstall the plugin first
        var pluginResult = await UninstallComponent(pluginInfo, componentType, uninstallSession);
        if (!pluginResult.Success) return pluginResult;

        // If this is the last plugin for a non-core provider with no dependents, uninstall the provider
        if (uninstallProvider && !string.IsNullOrEmpty(providerCode))
        {
            var providerComponentInfo = _componentRegistry.GetComponent(providerCode);
            if (providerComponentInfo != null)
            {
                var providerResult = await UninstallComponent(providerComponentInfo, Core.Enums.ComponentType.Provider, uninstallSession);
                // A provider failure does not undo the plugin removal. The call still reports
                // success, with the failure text in the message.
                if (!providerResult.Success)
                {
                    // Plugin was uninstalled but provider failed - still return success with a note
                    return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_UNINSTALLED.GetAPIResult(
                        $"{pluginCode} uninstalled, but failed to uninstall provider {providerCode}: {providerResult.Message}");
                }
            }
        }

        if (uninstallProvider)
        {
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_UNINSTALLED.GetAPIResult(
                $"{pluginCode} and its provider {providerCode} have been uninstalled successfully");
        }

        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_UNINSTALLED.GetAPIResult(pluginCode);
    }

    /// <summary>
    /// Deletes &lt;code&gt;.json from both the secrets and the config directories. Any error is
    /// swallowed, so this cleanup never fails an uninstall or a rollback.
    /// </summary>
    private static void RemoveComponentSecretsAndConfigs(string code)
    {
        try
        {
            var secretsDir = TalteRexPaths.GetSecretsDirectory();
            var secretsPath = Path.Combine(secretsDir, $"{code}.json");
            if (File.Exists(secretsPath))
                File.Delete(secretsPath);

            var configDir = TalteRexPaths.GetConfigDirectory();
            var configPath = Path.Combine(configDir, $"{code}.json");
            if (File.Exists(configPath))
                File.Delete(configPath);
        }
        catch
        {
            // Best-effort cleanup; don't fail uninstall
        }
    }

    /// <summary>
    /// Without deferral, deletion is tried up to three times. Attempts i=0 and i=1 swallow an
    /// IOException and block for one second each, and attempt i=2 lets it propagate. Other
    /// exceptions propagate at once. A type without a folder mapping, or a missing folder, is a
    /// no-op.
    /// </summary>
    private static void RemoveComponentFolder(string code, Core.Enums.ComponentType type, bool deferRemoval = false)
    {
        // Restart-required components are torn down in memory first, so their assemblies can still be
        // held open. Just mark the folder and remove it on the next boot, before anything loads it.
        if (deferRemoval)
        {
            var dir = ResolveBaseDirectory(type.ToString());
            if (dir != null && Directory.Exists(Path.Combine(dir, code)))
                ComponentFolderHelper.DeferComponentFolderRemoval(Path.Combine(dir, code));
            return;
        }
        var baseDir = ResolveBaseDirectory(type.ToString());
        if (baseDir == null) return;
        var componentDir = Path.Combine(baseDir, code);
        if (!Directory.Exists(componentDir)) return;

        const int maxRetries = 3;
        const int retryDelayMs = 1000;
        for (var i = 0; i < maxRetries; i++)
        {
            try { Directory.Delete(componentDir, recursive: true); break; }
            catch (IOException) when (i < maxRetries - 1) { Task.Delay(retryDelayMs).Wait(); }
        }
    }

    private void RemoveComponentVersion(string code) => RemoveComponentVersion(code, _serviceProvider);

    private static void RemoveComponentVersion(string code, IServiceProvider services) =>
        InstalledComponentsStore.Remove(services, code);

    /// <summary>
    /// Carries state across one top-level install, update or uninstall and its nested installs.
    /// That state is the restart need, whether providers may be installed, the user's
    /// provider-plugin choices, the plugins in flight and the components auto-installed for
    /// rollback.
    /// </summary>
    private sealed class InstallSession
    {
        private readonly IServiceProvider _services;
        /// <summary>
        /// Kept in install order; rollback walks it backwards.
        /// </summary>
        private readonly List<(string Code, Core.Enums.ComponentType Type)> _autoInstalled = new();

        /// <summary>
        /// Set by a restart-required package or by an update that could not swap in place. It is
        /// never cleared.
        /// </summary>
        public bool RequiresRestart { get; private set; }
        /// <summary>
        /// False by default. Only nested provider installs and InstallFromRegistry callers set it.
        /// </summary>
        public bool AllowProviderInstall { get; init; }
        /// <summary>
        /// Maps a provider code to the chosen plugin code, case-insensitively.
        /// </summary>
        public IReadOnlyDictionary<string, string> ProviderPluginSelections { get; init; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Plugin codes being installed anywhere in this session tree.
        /// </summary>
        public HashSet<string> ProviderPluginsInFlight { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);

        public InstallSession(IServiceProvider services)
        {
            _services = services;
        }

        /// <summary>
        /// Shares the selections and the in-flight set by reference, so cycle detection spans every
        /// nesting level. It starts with its own restart flag and auto-install list, which reach
        /// the parent only through MergeFrom.
        /// </summary>
        public InstallSession CreateNested(IServiceProvider services, bool allowProviderInstall) => new(services)
        {
            AllowProviderInstall = allowProviderInstall,
            ProviderPluginSelections = ProviderPluginSelections,
            ProviderPluginsInFlight = ProviderPluginsInFlight
        };

        public void NoteRestartRequired(TalteRexComponentPackage package)
        {
            if (package.IsRestartRequired)
            {
                RequiresRestart = true;
            }
        }

        public void RequireRestart()
        {
            RequiresRestart = true;
        }

        public void TrackAutoInstalled(string code, Core.Enums.ComponentType type)
        {
            _autoInstalled.Add((code, type));
        }

        /// Undo an install that failed partway: remove the components it installed on the way,
        /// with their folders, secrets, configs and recorded versions.
        public void RollbackAutoInstalled()
        {
            // Removes entries newest first: for a list [Q, X], X goes before Q: each is
            // unregistered, then its folder, settings files and version record are removed.
            var registry = _services.GetRequiredService<IComponentRegistry>();
            foreach (var (code, type) in ((IEnumerable<(string, Core.Enums.ComponentType)>)_autoInstalled).Reverse())
            {
                if (registry.GetComponent(code) != null)
                    registry.UnregisterComponent(code);
                RemoveComponentFolder(code, type);
                RemoveComponentSecretsAndConfigs(code);
                RemoveComponentVersion(code, _services);
            }

            // Cleared so a second rollback of the same session does nothing, such as the one in
            // InstallInternal's finally.
            _autoInstalled.Clear();
        }

        /// <summary>
        /// Restart flags combine with OR. The other session's auto-installs are appended after the
        /// parent's own entries.
        /// </summary>
        public void MergeFrom(InstallSession other)
        {
            RequiresRestart |= other.RequiresRestart;
            _autoInstalled.AddRange(other._autoInstalled);
        }
    }

    /// <summary>
    /// Pairs a provider install's result with the nested session it ran in, so the caller can merge
    /// restart and rollback data even on failure.
    /// </summary>
    private sealed record ProviderInstallOutcome(APIResult Result, InstallSession Session);

    /// <summary>
    /// The session collects restart needs from this update and from any provider it upgrades. The
    /// restart fires only on success.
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
    /// Checks the inputs and that the component folder exists. For plugins, it checks provider
    /// compatibility against the registry copy. It downloads over the folder, records the version,
    /// then either swaps the component in memory or leaves it for a restart. The update script runs
    /// on the component now or is queued for after the restart.
    /// </summary>
    private async Task<APIResult> UpdateInternal(string code, string version, string type, InstallSession updateSession)
    {
        if (string.IsNullOrWhiteSpace(code)) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).CODE_CANNOT_BE_NULL.GetAPIResult();
        if (string.IsNullOrWhiteSpace(version)) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).VERSION_CANNOT_BE_NULL.GetAPIResult();
        if (string.IsNullOrWhiteSpace(type)) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).TYPE_CANNOT_BE_NULL.GetAPIResult();

        var installedVersion = GetInstalledVersion(code);
        // Plain string equality, so "1.0" and "1.0.0" count as different versions.
        if (installedVersion == version) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).COMPONENT_ALREADY_INSTALLED.GetAPIResult();

        var baseDir = ResolveBaseDirectory(type);
        if (baseDir == null) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_COMPONENT_TYPE.GetAPIResult(type);
        var componentDir = Path.Combine(baseDir, code);
        // Only the folder's existence is required; the component need not be registered.
        if (!Directory.Exists(componentDir)) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).COMPONENT_NOT_FOUND.GetAPIResult(code);

        var existingComponent = _componentRegistry.GetComponent(code);
        // Whether the component is running now decides below between an in-memory swap and a
        // restart.
        var isLoaded = existingComponent != null;

        if (!TryParseComponentType(type, out var componentTypeEnum)) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_COMPONENT_TYPE.GetAPIResult(type);

        try
        {
            var url =
                $"{RegistryEndpoint.BaseUrl(_talteRexContext.ApiBaseUrl, "UpdateInternal")}/api/v1/packages/dorravel/{code}/versions/{version}/download?channel={_componentContext.Environment.ChannelOverride}";

            if (componentTypeEnum == Core.Enums.ComponentType.Plugin || componentTypeEnum == Core.Enums.ComponentType.Provider)
            {
                // Fetches the new package without touching disk, so an incompatible provider, or
                // for a provider update an incompatible plugin, refuses the update before any file
                // changes. The zip is downloaded again below for extraction.
                var (registryPackage, error) = await FetchPackageFromRegistry(url);
                if (error != null) return error;
                if (registryPackage == null) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult();

                // Provider updates check every plugin of this provider against the requested
                // version string, not the package's own Version field.
                var compatibilityResult = componentTypeEnum == Core.Enums.ComponentType.Plugin
                    ? await EnsureProviderCompatibilityForUpdate(registryPackage, updateSession)
                    : await ValidatePluginCompatibilityForProviderUpdate(registryPackage, version);
                if (!compatibilityResult.Success) return compatibilityResult;
            }

            var downloadResult = await DownloadUpdate(url, componentDir, code);
            if (!downloadResult.Success) return downloadResult;

            // Recorded right after extraction, before the package is read or validated.
            SaveComponentVersion(code, version, componentTypeEnum.ToString());

            var package = await ReadPackage(componentDir);
            if (package == null) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult();

            if (componentTypeEnum == Core.Enums.ComponentType.Theme)
            {
                var themeValidation = ThemePackageHelper.Validate(package, componentDir);
                if (themeValidation != null)
                {
                    return themeValidation;
                }

                ComponentStore.Refresh();
                return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_UPDATED.GetAPIResult(code, package.Version ?? version);
            }

            // Swap in memory only when the new package needs no restart and the loaded component can be
            // unloaded: unregister it and give the unload a moment before the new assembly loads.
            // Otherwise the restart applies the update.
            var swapInPlace = !package.IsRestartRequired && (!isLoaded || _componentRegistry.CanUnload(code));
            // No restart needed and the component unloadable means it is swapped now. A
            // restart-required package, or a loaded component that cannot unload, flags a restart
            // and keeps the old one running.
            if (!swapInPlace)
            {
                updateSession.RequireRestart();
            }
            else if (isLoaded)
            {
                _componentRegistry.UnregisterComponent(code);
                await Task.Delay(1000);
            }

            // The new context is built in both cases, so a bad assembly fails the update now. It
            // is registered only when swapping.
            var registerResult = await RegisterUpdate(package, componentDir, type, swapInPlace);
            if (!registerResult.Success) return registerResult;
            ComponentStore.Refresh();

            // After a swap the registry holds the new instance, so the update script runs on it.
            // Otherwise the previously loaded instance is used. A component that was not loaded
            // gets no script here.
            var oldInfo = isLoaded ? _componentRegistry.GetComponent(code) ?? existingComponent : null;
            // Not swapped in memory, so the update script runs after the restart.
            if (!swapInPlace && oldInfo is not null && !string.IsNullOrWhiteSpace(installedVersion))
            {
                // Queued with the old version, which must be known, so the script can run from it
                // after the restart. Clearing oldInfo stops it from also running now.
                await PendingUpdateScriptsStore.AddAsync(_componentContext.Config, code, installedVersion);
                oldInfo = null;
            }

            if (oldInfo?.ComponentInstance is ITalteRexComponent oldComponent && oldInfo.ComponentContext is { } oldContext)
            {
                // The script runs inside a system data scope for core, labelled with the component
                // code.
                using (CoreDataScope.EnterSystemForCore(_serviceProvider, "update " + code))
                {
                    var updateResult = await oldComponent.InstallUpdate(oldContext, installedVersion, version);
                    // Only a failure carrying an error code aborts. A failure without one is
                    // ignored, and the update still reports success.
                    if (!updateResult.Success && !string.IsNullOrWhiteSpace(updateResult.ErrorCode))
                    {
                        return updateResult;
                    }
                }
            }

            ComponentStore.Refresh();

            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_UPDATED.GetAPIResult(code, package.Version ?? version);
        }
        catch (Exception ex)
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).FAILED_TO_UPDATE_COMPONENT.GetAPIResult(ErrorDisclosure.DetailFor(ex));
        }
    }

    /// <summary>
    /// Like RegisterAndExecutePhases without the install phases. It always builds and checks the
    /// new context, but registers and loads it only when registerNow is true.
    /// </summary>
    private async Task<APIResult> RegisterUpdate(TalteRexComponentPackage package, string componentDir, string type, bool registerNow)
    {
        var buildResult = await BuildComponentContextInfo(package, componentDir, type);
        if (!buildResult.Success) return buildResult;
        var contextInfo = buildResult.Data as ComponentContextInfo;
        var component = contextInfo?.ComponentInstance as ITalteRexComponent;
        if (component is null) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_COMPONENT_TYPE.GetAPIResult(package.Code);

        if (registerNow)
        {
            var registry = _serviceProvider.GetRequiredService<IComponentRegistry>();
            registry.RegisterComponent(contextInfo!);
            if (contextInfo!.ComponentInstance is ITalteRexPlugin plugin) plugin.Load();
            else if (contextInfo.ComponentInstance is ITalteRexApp app) app.Load();
            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_INSTALLED.GetAPIResult();
        }
        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_INSTALLED.GetAPIResult();

    }

    /// <summary>
    /// Uses the same buffering and JSON error check as FetchPackageFromRegistry. Then it writes the
    /// buffered bytes to a temp zip and extracts through staging over the component folder.
    /// </summary>
    private static async Task<APIResult> DownloadUpdate(string url, string componentDir, string code)
    {
        var handler = new HttpClientHandler { AllowAutoRedirect = true };
        using var client = new HttpClient(handler);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/zip"));
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        await using var responseStream = await response.Content.ReadAsStreamAsync();

        // Check if response is an error JSON before trying to extract as zip
        await using var memoryStream = new MemoryStream();
        await responseStream.CopyToAsync(memoryStream);
        memoryStream.Position = 0;

        try
        {
            using var reader = new StreamReader(memoryStream, leaveOpen: true);
            var text = await reader.ReadToEndAsync();
            var apiResult = JsonSerializer.Deserialize<APIResult>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (apiResult != null && !apiResult.Success)
            {
                return apiResult;
            }
        }
        catch (JsonException) { /* Not an error response, it's a zip file */ }

        memoryStream.Position = 0;
        var tempZipPath = Path.Combine(Path.GetTempPath(), $"{code}_{Guid.NewGuid()}.zip");
        await using (var fs = File.Create(tempZipPath))
        {
            await memoryStream.CopyToAsync(fs);
        }

        try
        {
            ComponentFolderHelper.ExtractZipToStaging(tempZipPath, componentDir);
            ComponentFolderHelper.CommitStaging(componentDir);
        }
        finally
        {
            File.Delete(tempZipPath);
        }
        return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).COMPONENT_DOWNLOADED_AND_EXTRACTED.GetAPIResult();
    }

    /// <summary>
    /// Only parameters declared in package.obrovik are written, and other keys are ignored. Credentials
    /// go to the secret store, everything else to config. Example: {"ApiKey": "********", "Region":
    /// "west"} with ApiKey a credential leaves the stored key untouched and sets Region. Core
    /// settings need a root caller and pass ValidateCoreConfiguration before the code and type
    /// checks.
    /// </summary>
    public async Task<APIResult> SetConfiguration(string code, string type, Dictionary<string, object?> configuration)
    {
        // Core settings are root-only.
        if (IsCoreType(type))
        {
            if (!CallerIsRoot())
                return AuthorizationErrorCodesExtension.Authorization(ErrorCodes.Get()!).UNAUTHORIZED_ACCESS
                    .GetAPIResult("Only root can change core settings");
            var coreValidation = ValidateCoreConfiguration(configuration);
            if (coreValidation != null) return coreValidation;
        }

        if (string.IsNullOrWhiteSpace(code))
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).CODE_CANNOT_BE_NULL.GetAPIResult();
        }
        if (string.IsNullOrWhiteSpace(type))
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).TYPE_CANNOT_BE_NULL.GetAPIResult();
        }

        // The core type maps to the core folder under configurations. Other types map to their
        // component folder.
        var baseDir = ResolveConfigurationDirectory(type);
        if (baseDir is null)
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_COMPONENT_TYPE.GetAPIResult(type);
        }

        var componentDir = Path.Combine(baseDir, code);
        if (!Directory.Exists(componentDir))
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).COMPONENT_NOT_FOUND.GetAPIResult(code);
        }

        var packagePath = Path.Combine(componentDir, "package.obrovik");
        if (!File.Exists(packagePath))
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult();
        }

        try
        {
            var json = await File.ReadAllTextAsync(packagePath);
            var package = JsonSerializer.Deserialize<TalteRexComponentPackage>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (package is null || package.Parameters is null)
            {
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).NO_PARAMETERS_FOUND.GetAPIResult(code);
            }

            foreach (var param in package.Parameters)
            {
                var name = param.Name!;
                // The lookup uses the comparer of the caller's dictionary, so whether the name's
                // case must match depends on how that dictionary was built.
                if (configuration.TryGetValue(name, out var value))
                {
                    // A credential sent as null is stored as an empty string.
                    if (param.IsCredential)
                    {
                        // Masked secret echoed back unchanged -> keep the stored secret
                        if (!IsMaskedSecret(value))
                            await _componentContext.Config.SetSecret(code, name, value?.ToString() ?? "").ConfigureAwait(false);
                    }
                    else
                    {
                        await _componentContext.Config.SetConfig(code, name, value).ConfigureAwait(false);
                    }
                }
            }

            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).FAILED_TO_SET_CONFIGURATION.GetAPIResult(ErrorDisclosure.DetailFor(ex));
        }
    }

    /// <summary>
    /// Tests without storing anything. The core type runs only the core validation, with no root
    /// check. For a component, masked credentials are replaced with the stored secret so the test
    /// sees real values. Then a public instance method named TestConfiguration on the main type is
    /// called by reflection, if it exists.
    /// </summary>
    public async Task<APIResult> TestConfiguration(string code, string type, Dictionary<string, object?> configuration)
    {
        if (IsCoreType(type))
        {
            return ValidateCoreConfiguration(configuration)
                ?? CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
        }

        if (string.IsNullOrWhiteSpace(code)) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).CODE_CANNOT_BE_NULL.GetAPIResult();
        if (string.IsNullOrWhiteSpace(type)) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).TYPE_CANNOT_BE_NULL.GetAPIResult();

        var baseDir = ResolveConfigurationDirectory(type);
        if (baseDir == null) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_COMPONENT_TYPE.GetAPIResult(type);

        var componentDir = Path.Combine(baseDir, code);
        if (!Directory.Exists(componentDir)) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).COMPONENT_NOT_FOUND.GetAPIResult(code);

        var packagePath = Path.Combine(componentDir, "package.obrovik");
        if (!File.Exists(packagePath)) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult();

        try
        {
            var json = await File.ReadAllTextAsync(packagePath);
            var package = JsonSerializer.Deserialize<TalteRexComponentPackage>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (package?.Parameters is null) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).NO_PARAMETERS_FOUND.GetAPIResult(code);

            // Rebuilt case-insensitively, with a null input becoming empty, so parameter names
            // match regardless of case.
            configuration = new Dictionary<string, object?>(configuration ?? new Dictionary<string, object?>(), StringComparer.OrdinalIgnoreCase);
            foreach (var param in package.Parameters.Where(p => p.IsCredential))
            {
                if (configuration.TryGetValue(param.Name!, out var configValue) && IsMaskedSecret(configValue))
                {
                    configuration[param.Name!] = await _componentContext.Config.GetSecret(code, param.Name!).ConfigureAwait(false) ?? "";
                }
            }

            // A package without backend code has nothing to test, so it passes.
            if (string.IsNullOrWhiteSpace(package.AssemblyName) || string.IsNullOrWhiteSpace(package.MainFile))
            {
                return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
            }

            var assembly = ComponentAssemblyHelper.GetComponentAssembly(package.AssemblyName, package.Code!);
            if (assembly == null) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).ASSEMBLY_NOT_FOUND.GetAPIResult(code);

            var mainType = assembly.GetType(package.MainFile);
            if (mainType == null) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_COMPONENT_TYPE.GetAPIResult(code);

            // The instance comes from dependency injection, else from ServiceResolverHelper using
            // the package's Info.Type. If neither yields one, the thrown exception is caught below
            // and returned as INSTANCE_NOT_FOUND.
            object? instance = _serviceProvider.GetService(mainType);
            if (instance == null)
            {
                var componentTypeEnum = package.Info?.Type ?? string.Empty;
                instance ??= ServiceResolverHelper.ResolveComponentService(_serviceProvider, componentTypeEnum, mainType)
                              ?? throw new TalteRexException(CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INSTANCE_NOT_FOUND);
            }

            var method = mainType.GetMethod("TestConfiguration", BindingFlags.Public | BindingFlags.Instance);
            // A main type without a TestConfiguration method has nothing to test, which counts as
            // success.
            if (method == null) return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();

            // Keep POST /test keys consistent with stored configuration keys.
            configuration ??= new Dictionary<string, object?>();
            // Only declared parameters are passed, keyed by their declared names.
            var configByConfigName = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in package.Parameters)
            {
                if (configuration.TryGetValue(parameter.Name!, out var configValue))
                {
                    configByConfigName[parameter.Name!] = configValue;
                }
            }

            // Exceptions thrown by the method arrive wrapped in TargetInvocationException and end
            // in the generic catch as INVALID_CONFIGURATION. A Task<APIResult> is awaited and a
            // direct APIResult is returned. Anything else, including null, counts as success.
            var result = method.Invoke(instance, new object?[] { configByConfigName });
            if (result is Task<APIResult> task)
            {
                return await task;
            }

            return result as APIResult ?? CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_CONFIGURATION.GetAPIResult(ErrorDisclosure.DetailFor(ex));
        }
    }

    /// GET never returns secret values: credential params come back masked.
    private const string MaskedSecret = "********";

    /// <summary>
    /// Exact ordinal match on the value's string form. Any other value, including null, is treated
    /// as a real new value.
    /// </summary>
    private static bool IsMaskedSecret(object? value) => string.Equals(value?.ToString(), MaskedSecret, StringComparison.Ordinal);

    /// <summary>
    /// Returns every declared parameter. Credentials come back as "" when unset and as the mask
    /// when set, so a caller can tell set from unset without seeing the value.
    /// </summary>
    public async Task<APIResult> GetConfiguration(string code, string type)
    {
        if (string.IsNullOrWhiteSpace(code)) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).CODE_CANNOT_BE_NULL.GetAPIResult();
        if (string.IsNullOrWhiteSpace(type)) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).TYPE_CANNOT_BE_NULL.GetAPIResult();

        var baseDir = ResolveConfigurationDirectory(type);
        if (baseDir == null) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_COMPONENT_TYPE.GetAPIResult(type);

        var componentDir = Path.Combine(baseDir, code);
        if (!Directory.Exists(componentDir)) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).COMPONENT_NOT_FOUND.GetAPIResult(code);

        var packagePath = Path.Combine(componentDir, "package.obrovik");
        if (!File.Exists(packagePath)) return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).ERROR_DESERIALIZING_PACKAGE_FILE.GetAPIResult();

        try
        {
            var json = await File.ReadAllTextAsync(packagePath);
            var package = JsonSerializer.Deserialize<TalteRexComponentPackage>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (package is null || package.Parameters is null)
            {
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).NO_PARAMETERS_FOUND.GetAPIResult(code);
            }

            var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var param in package.Parameters)
            {
                if (param.IsCredential)
                {
                    // Never return secret values: mask anything that is set
                    var secret = await _componentContext.Config.GetSecret(code, param.Name!).ConfigureAwait(false);
                    // A null or empty stored secret counts as unset.
                    result[param.Name!] = string.IsNullOrEmpty(secret) ? "" : MaskedSecret;
                }
                else
                {
                    result[param.Name!] = await _componentContext.Config.GetConfig(code, param.Name!).ConfigureAwait(false);
                }
            }

            return CoreSuccessCodeExtension.Core(SuccessCodes.Get()!).CONFIGURATION_RETRIEVED_SUCCESSFULLY.GetAPIResult(result);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).FAILED_TO_GET_CONFIGURATION.GetAPIResult(ErrorDisclosure.DetailFor(ex));
        }
    }

    /// <summary>
    /// A blank channel falls back to the workspace context's override; a given channel is trimmed.
    /// </summary>
    private void SaveComponentVersion(string code, string version, string type, string? channel = null) =>
        InstalledComponentsStore.Upsert(
            _serviceProvider,
            code,
            version,
            type,
            string.IsNullOrWhiteSpace(channel) ? _talteRexContext.ChannelOverride : channel.Trim());

    /// <summary>
    /// Null when no version is recorded for the code.
    /// </summary>
    private string? GetInstalledVersion(string code) => InstalledComponentsStore.GetVersion(_serviceProvider, code);

    /// Core settings travel through SetConfiguration/TestConfiguration as type "core".
    private static bool IsCoreType(string? type) =>
        string.Equals(type?.Trim(), "core", StringComparison.OrdinalIgnoreCase);

    /// Core settings are not under any component folder.
    private static string? ResolveConfigurationDirectory(string? type)
    {
        // Core settings live in the core folder under configurations.
        if (IsCoreType(type))
            return FileSystem.GetPathInConfigurations("core");
        return ResolveBaseDirectory(type);
    }

    /// Root means the system root user, checked through the environment from the caller's subject id.
    private bool CallerIsRoot()
    {
        // Reads the "Sub" claim of the current HTTP user. No HTTP context, no claim, a value that
        // is not a GUID, or the empty GUID all mean not root.
        var sub = _serviceProvider.GetService<Microsoft.AspNetCore.Http.IHttpContextAccessor>()?.HttpContext?.User?.FindFirst("Sub")?.Value;
        return Guid.TryParse(sub, out var id) && id != Guid.Empty && _componentContext.Environment.IsRoot(id);
    }

    /// The two settings that drive data access and the retention job.
    private static APIResult? ValidateCoreConfiguration(Dictionary<string, object?>? configuration)
    {
        // Returns null when valid, and absent or blank keys are not checked. Example:
        // ["OBROVIK_CORE","X"] passes; ["X"] fails for lacking OBROVIK_CORE; ["OBROVIK_CORE",""] fails for the
        // blank entry.
        if (configuration == null) return null;

        if (configuration.TryGetValue("OBROVIK_CORE_SYSTEM_DATA_ACCESS", out var systemAccessValue)
            && !string.IsNullOrWhiteSpace(systemAccessValue?.ToString()))
        {
            string[]? codes = null;
            // Text that is not a JSON array leaves codes null, which the next check reports.
            try { codes = JsonSerializer.Deserialize<string[]>(systemAccessValue.ToString()!); }
            catch (JsonException) { /* invalid JSON */ }
            if (codes == null || codes.Any(string.IsNullOrWhiteSpace))
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_CONFIGURATION
                    .GetAPIResult("OBROVIK_CORE_SYSTEM_DATA_ACCESS must be a JSON array of component codes, e.g. [\"OBROVIK_CORE\"]");
            if (!codes.Contains("OBROVIK_CORE", StringComparer.OrdinalIgnoreCase))
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_CONFIGURATION
                    .GetAPIResult("OBROVIK_CORE_SYSTEM_DATA_ACCESS must keep OBROVIK_CORE (update scripts run as system)");
        }

        if (configuration.TryGetValue("OBROVIK_CORE_SYSTEM_ACCESS_LOG_RETENTION_DAYS", out var retentionValue)
            && !string.IsNullOrWhiteSpace(retentionValue?.ToString()))
        {
            // int.TryParse rejects decimals, so "7.5" fails. "0" and negative numbers fail the
            // lower bound, while "30" passes.
            if (!int.TryParse(retentionValue.ToString(), out var days) || days < 1)
                return CoreErrorCodeExtension.Core(ErrorCodes.Get()!).INVALID_CONFIGURATION
                    .GetAPIResult("OBROVIK_CORE_SYSTEM_ACCESS_LOG_RETENTION_DAYS must be a whole number of days, 1 or more");
        }

        return null;
    }

    /// <summary>
    /// Trimmed, case-insensitive mapping of a type to its folder under configurations, with
    /// "application" as an alias of app. Core, blank or unknown types give null, which callers
    /// report as an invalid type.
    /// </summary>
    private static string? ResolveBaseDirectory(string? type) => string.IsNullOrWhiteSpace(type) ? null : type.Trim().ToLowerInvariant() switch
    {
        "provider" => Path.Combine(FileSystem.GetPathInConfigurations("providers")),
        "plugin" => Path.Combine(FileSystem.GetPathInConfigurations("plugins")),
        "app" or "application" => Path.Combine(FileSystem.GetPathInConfigurations("apps")),
        "theme" => Path.Combine(FileSystem.GetPathInConfigurations("themes")),
        _ => null
    };

    private static string NormalizeComponentType(string type) => type.Trim().ToLowerInvariant() is "application" ? "app" : type.Trim().ToLowerInvariant();

    /// <summary>
    /// Maps "application" to app, then parses ignoring case. Enum.TryParse also accepts numeric
    /// strings, so where a folder is needed the type string is checked again by
    /// ResolveBaseDirectory.
    /// </summary>
    private static bool TryParseComponentType(string? type, out Core.Enums.ComponentType componentType)
    {
        componentType = Core.Enums.ComponentType.Core;
        return !string.IsNullOrWhiteSpace(type) && Enum.TryParse(NormalizeComponentType(type), ignoreCase: true, out componentType);
    }


    /// Save an uploaded package zip into the install folder, where the next restart installs it.
    /// No registry involved.
    public async Task<APIResult> QueuePackageZip(Stream zip, string fileName)
    {
        // Permission comes first, then the standalone check; no file is written when either fails.
        EnsurePermission();
        if (!StandaloneMode.IsActive)
            return Fail("STANDALONE_ONLY", "Zip install is only available on a standalone workspace.");

        // CreateDirectory does nothing when the folder already exists.
        var installDir = StandaloneMode.InstallDirectory;
        Directory.CreateDirectory(installDir);

        // Stage under a neutral name and move it once package.obrovik is read, so the queued file name
        // comes from the package, not from the upload.
        var tempPath = Path.Combine(installDir, $"upload-{Guid.NewGuid():N}.zip.tmp");
        // The upload goes to disk first because ReadZipPackage opens zips by path. The temp name
        // ends in .tmp, so the queue scan for *.zip never picks it up, and every failure path
        // deletes it.
        try
        {
            await using (var file = File.Create(tempPath))
                await zip.CopyToAsync(file);

            // Package and layout problems give null with a readable reason.
            var (package, error) = ReadZipPackage(tempPath);
            if (package is null)
            {
                File.Delete(tempPath);
                return Fail("INVALID_PACKAGE_ZIP", $"{fileName}: {error}");
            }

            // The destination must sit directly in the install folder. Example: Code "a/b" and
            // Version "1" resolve to <root>/a/b-1.zip, whose directory is <root>/a, so it is
            // refused. The comparison is ordinal on full paths.
            var installRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir));
            var dest = Path.GetFullPath(Path.Combine(installRoot, $"{package.Code}-{package.Version}.zip"));
            if (!string.Equals(Path.GetDirectoryName(dest), installRoot, StringComparison.Ordinal))
            {
                File.Delete(tempPath);
                return Fail("INVALID_PACKAGE_ZIP", $"{fileName}: package.obrovik Code or Version cannot be used as a file name.");
            }
            // Re-uploading the same code and version replaces the queued file. A different version
            // of the same code queues alongside it.
            File.Move(tempPath, dest, overwrite: true);
            Console.WriteLine($"[Standalone] Queued {package.Code}@{package.Version} from {fileName} → {dest}");
            // Returns code, declared type and version for display; a missing type becomes an empty
            // string.
            return new APIResult { Success = true, Message = $"{package.Code} {package.Version} queued", Data = new Dictionary<string, object?> { ["Code"] = package.Code, ["Type"] = package.Info?.Type ?? "", ["Version"] = package.Version ?? "" } };
        }
        catch (Exception ex)
        {
            // Any exception, including ones from reading the zip, removes the temp file before the
            // failure is reported.
            if (File.Exists(tempPath)) File.Delete(tempPath);
            return Fail("INVALID_PACKAGE_ZIP", $"{fileName}: {ex.Message}");
        }
    }


    /// Restart the workspace so the queued zips install on the next boot. If a queued package
    /// depends on something missing, nothing is installed at all -> The queue is checked first
    /// and every missing dependency is named, so the fix is obvious.
    public Task<APIResult> ApplyQueuedPackages()
    {
        EnsurePermission();
        if (!StandaloneMode.IsActive)
            return Task.FromResult(Fail("STANDALONE_ONLY", "Zip install is only available on a standalone workspace."));

        // When problems are found, the check has already deleted every queued zip, so the next
        // attempt starts from an empty queue.
        var problems = FindMissingQueuedDependencies();
        if (problems.Count > 0)
        {
            var message = "Nothing was installed. Fix the following and upload again:\n"
                          + string.Join("\n", problems.Select(p => "• " + p));
            return Task.FromResult(Fail("MISSING_DEPENDENCIES", message));
        }

        // The method returns at once. A background task waits one second and then posts the
        // restart, ignoring any failure, so the caller sees success even if the launcher cannot be
        // reached.
        var launcherUrl = (Environment.GetEnvironmentVariable("OBROVIK_LAUNCHER_INTERNAL_URL") ?? "http://localhost:8080").TrimEnd('/');
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(1));
            Console.WriteLine($"[Standalone] Installing queued zips: restarting core via {launcherUrl}/launcher/restart-core");
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                await http.PostAsync(launcherUrl + "/launcher/restart-core", null);
            }
            catch { }
        });
        return Task.FromResult(new APIResult { Success = true, Message = "Restarting to install the queued packages." });
    }

    /// Stage each queued zip under its component folder at boot, before the components are read, so
    /// the pending swap commits it and the boot reconcile installs it. The zip leaves the queue.
    internal static void UnpackQueuedPackages()
    {
        if (!Directory.Exists(StandaloneMode.InstallDirectory)) return;
        foreach (var path in Directory.EnumerateFiles(StandaloneMode.InstallDirectory, "*.zip"))
        {
            var (package, _) = ReadZipPackage(path);
            var baseDir = ResolveBaseDirectory(package?.Info?.Type);
            if (package is not null && baseDir is not null)
            {
                ComponentFolderHelper.ExtractZipToStaging(path, Path.Combine(baseDir, package.Code));
                Console.WriteLine($"[Standalone] Unpacked queued {package.Code}@{package.Version}");
            }
            File.Delete(path);
        }
    }

    /// Check every queued package's dependencies against what is queued plus what the workspace
    /// already has. Queue order does not matter. If anything is missing, every queued zip is
    /// deleted and the problems are returned.
    private static List<string> FindMissingQueuedDependencies()
    {
        // Zips that ReadZipPackage rejects are left out of the check. Only InvalidDataException
        // becomes an error there, so other read errors reach the caller.
        var queued = new List<(string Path, TalteRexComponentPackage Package)>();
        // Only files ending in .zip count, so uploads still held under their .zip.tmp name are
        // ignored.
        foreach (var path in Directory.EnumerateFiles(StandaloneMode.InstallDirectory, "*.zip"))
        {
            var (package, _) = ReadZipPackage(path);
            if (package is not null) queued.Add((path, package));
        }

        var missing = CheckUpload(queued.Select(q => q.Package).ToList());
        if (missing.Count > 0)
        {
            foreach (var (path, _) in queued)
            {
                // Deletes every queued zip, including ones without a problem and ones that could
                // not be read.
                File.Delete(path);
            }
        }

        return missing;
    }

    /// Every problem with an upload, as sentences for a non-technical reader.
    /// Empty means the upload is whole.
    private static List<string> CheckUpload(List<TalteRexComponentPackage> uploaded)
    {
        // Keeps only the full sentences, in the order the packages were refused.
        return CheckUploadIssues(uploaded).Select(issue => issue.Message).ToList();
    }

    /// What is wrong with each refused package, as a full sentence and a short one for the
    /// screen. `Code` is the package the issue is about.
    private record UploadIssue(string Code, string Message, string Short);

    /// <summary>
    /// A fixed-point check over the upload plus the installed components. Each pass refuses any
    /// uploaded provider without a plugin and any package with a dependency neither installed nor
    /// uploaded and unrefused. Example: upload provider X and plugin P for X, where P needs absent
    /// plugin Q. Pass 1 refuses P. Pass 2 no longer counts P as a plugin for X, so X is refused.
    /// Pass 3 changes nothing. Result: P, then X.
    /// </summary>
    private static List<UploadIssue> CheckUploadIssues(List<TalteRexComponentPackage> uploaded)
    {
        // Everything the install would have to work with: this upload plus the installed set.
        var candidates = uploaded.Select(p => (Path: "", Package: p)).ToList();
        var installedCollection = TalteRexComponentsHelper.GetComponentsCollection();
        var installedPackages = new List<TalteRexComponentPackage>();
        if (installedCollection.Core is not null) installedPackages.Add(installedCollection.Core);
        installedPackages.AddRange((installedCollection.Providers ?? new List<TalteRexComponentPackage>())
            .Concat(installedCollection.Plugins ?? new List<TalteRexComponentPackage>())
            .Concat(installedCollection.Apps ?? new List<TalteRexComponentPackage>()));
        // Installed codes cover core, providers, plugins and apps. Themes are not part of this
        // set.
        var installed = new HashSet<string>(installedPackages.Select(p => p.Code).Where(c => !string.IsNullOrWhiteSpace(c))!, StringComparer.OrdinalIgnoreCase);

        // Name everything installed or uploaded.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in installedPackages.Concat(candidates.Select(c => c.Package)))
        {
            if (!string.IsNullOrWhiteSpace(p.Code))
                names[p.Code] = string.IsNullOrWhiteSpace(p.Name) ? p.Code : p.Name!;
        }
        // Example: code X named "Mail" gives "Mail (X)" in full sentences and "Mail" in short
        // ones. A code with no other name stays as it is.
        string Label(string code) => names.TryGetValue(code, out var name) && name != code ? $"{name} ({code})" : code;
        string What(string code) => names.TryGetValue(code, out var name) ? name : code;

        var queuedCodes = new HashSet<string>(candidates.Select(c => c.Package.Code), StringComparer.OrdinalIgnoreCase);
        var refused = new Dictionary<string, UploadIssue>(StringComparer.OrdinalIgnoreCase);

        // Take away any package that cannot work, say why, and restart the check without it.
        // Run until nothing more goes away, so that a package missing because its provider was
        // refused goes the same way.
        var removed = new List<string>();
        var again = true;
        while (again)
        {
            again = false;
            // Providers counted as having a plugin: the Provider of every installed plugin, plus
            // the Provider of every uploaded package not yet refused.
            var available = new HashSet<string>(
                (installedCollection.Plugins ?? new List<TalteRexComponentPackage>()).Select(p => p.Provider)
                    .Concat(candidates.Where(c => !refused.ContainsKey(c.Package.Code)).Select(c => c.Package.Provider))
                    .Where(code => !string.IsNullOrWhiteSpace(code))!, StringComparer.OrdinalIgnoreCase);

            foreach (var c in candidates)
            {
                var bundle = c.Package;
                // A package refused earlier in this pass also counts as refused for later packages
                // in the same pass, through the checks below.
                if (refused.ContainsKey(bundle.Code)) continue;
                UploadIssue? issue = null;

                var isProvider = string.Equals(bundle.Info?.Type, "PROVIDER", StringComparison.OrdinalIgnoreCase);
                // An installed provider is never refused for lacking a plugin.
                if (isProvider && !installed.Contains(bundle.Code) && !available.Contains(bundle.Code))
                {
                    // A provider only works with a plugin for it.
                    issue = new UploadIssue(bundle.Code, $"{Label(bundle.Code)} has no plugin in this upload, so it would not work. Add one of its plugins to the same upload.", "No plugin in this upload, so it would not work. Add one of its plugins.");
                }
                else
                {
                    // A dependency counts only if it is installed, or uploaded and not refused.
                    // Refused dependencies are explained as such in the message.
                    var missing = MandatoryDependencies(bundle)
                        .Where(dep => !installed.Contains(dep) && (!queuedCodes.Contains(dep) || refused.ContainsKey(dep)))
                        .ToList();
                    if (missing.Count > 0)
                    {
                        var why = missing.Select(dep => refused.ContainsKey(dep)
                            ? $"{Label(dep)}, which can't be installed (see above)"
                            : $"{Label(dep)}, which isn't installed and isn't in this upload").ToList();
                        var shortWhy = missing.Select(dep => refused.ContainsKey(dep)
                            ? $"{What(dep)}, which can't be installed"
                            : $"{What(dep)}, which isn't installed or in this upload").ToList();
                        // Several reasons are joined with "; and " in both the full and the short
                        // text.
                        issue = new UploadIssue(bundle.Code, $"{Label(bundle.Code)} needs {string.Join("; and ", why)}.", "Needs " + string.Join("; and ", shortWhy) + ".");
                    }
                }

                if (issue is not null)
                {
                    refused[bundle.Code] = issue;
                    removed.Add(bundle.Code);
                    again = true;
                }
            }
        }

        // Issues come back in the order the packages were refused.
        return removed.Select(code => refused[code]).ToList();
    }


    /// Look at the chosen zips before the restart, so the page can show what will be installed
    /// (new, update, same, or older) and warn about anything problematic: an unreadable zip,
    /// the same package twice, a provider with no plugin, or a package missing a dependency.
    /// Nothing is installed here.
    public async Task<APIResult> InspectPackageZips(IReadOnlyList<PackageZipFile> files)
    {
        EnsurePermission();
        if (!StandaloneMode.IsActive)
            return Fail("STANDALONE_ONLY", "Zip install is only available on a standalone workspace.");

        // Installed versions are keyed by code, core included. A null core and blank codes are
        // skipped, and a missing Version is stored as empty.
        var collection = TalteRexComponentsHelper.GetComponentsCollection();
        var installedVersions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var installedPackage in new[] { collection.Core }
                     .Concat(collection.Providers ?? new List<TalteRexComponentPackage>())
                     .Concat(collection.Plugins ?? new List<TalteRexComponentPackage>())
                     .Concat(collection.Apps ?? new List<TalteRexComponentPackage>()))
        {
            if (installedPackage is not null && !string.IsNullOrWhiteSpace(installedPackage.Code))
                installedVersions[installedPackage.Code] = installedPackage.Version ?? "";
        }

        var items = new List<Dictionary<string, object?>>();
        var packages = new List<TalteRexComponentPackage>();
        var unreadable = false;
        foreach (var file in files)
        {
            // Copy each chosen zip to a temp file and read only its package.obrovik.
            var temp = Path.Combine(Path.GetTempPath(), $"obrovik-inspect-{Guid.NewGuid():N}.zip");
            // Each upload gets its own temp file because ReadZipPackage works on a path. The file
            // is deleted in finally whatever happens.
            try
            {
                await using (var stream = File.Create(temp)) await file.Content.CopyToAsync(stream);
                var (package, error) = ReadZipPackage(temp);
                if (package is null)
                {
                    // An unreadable zip always blocks the install.
                    unreadable = true;
                    // Unreadable zips are listed with their error and make CanInstall false.
                    items.Add(new Dictionary<string, object?> { ["FileName"] = file.FileName, ["Error"] = error ?? "Not a package zip." });
                    continue;
                }

                packages.Add(package);
                installedVersions.TryGetValue(package.Code, out var installedVersion);
                // The change is chosen by the sign of the comparison. Example: 1.2.0 uploaded over
                // installed 1.1.0 compares positive, giving UPDATE. Equal versions give SAME, and
                // no installed version gives NEW.
                int? comparison = installedVersion is null
                    ? null
                    : ComponentCompatibilityHelper.CompareVersions(package.Version ?? "", installedVersion);
                var change = installedVersion is null ? "NEW" : comparison > 0 ? "UPDATE" : comparison < 0 ? "OLDER" : "SAME";

                items.Add(new Dictionary<string, object?>
                {
                    ["FileName"] = file.FileName,
                    ["Code"] = package.Code,
                    ["Name"] = string.IsNullOrWhiteSpace(package.Name) ? package.Code : package.Name,
                    ["Type"] = package.Info?.Type ?? "",
                    ["Version"] = package.Version ?? "",
                    ["InstalledVersion"] = installedVersion,
                    ["Change"] = change
                });
            }
            catch (Exception ex)
            {
                unreadable = true;
                items.Add(new Dictionary<string, object?> { ["FileName"] = file.FileName, ["Error"] = ex.Message });
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        var issues = new List<UploadIssue>();
        // Duplicates are reported first, then dependency issues. Duplicates still take part in the
        // dependency check.
        foreach (var dup in packages.GroupBy(p => p.Code, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            issues.Add(new UploadIssue(dup.Key, $"{dup.Key} is in this upload more than once. Keep one zip per package.", "In this upload more than once. Keep one zip per package."));
        issues.AddRange(CheckUploadIssues(packages));

        var problems = issues.Select(issue => issue.Message).ToList();
        // Success is true whenever the inspection ran. Whether the install may go ahead is in
        // CanInstall, which also needs at least one readable package.
        return new APIResult
        {
            Success = true,
            Data = new Dictionary<string, object?>
            {
                ["Packages"] = items,
                ["Problems"] = problems,
                ["Issues"] = issues.Select(issue => new Dictionary<string, object?>
                {
                    ["Code"] = issue.Code,
                    ["Message"] = issue.Message,
                    ["Short"] = issue.Short
                }).ToList(),
                // Any problem blocks the whole upload until it is fixed.
                ["CanInstall"] = !unreadable && problems.Count == 0 && packages.Count > 0
            }
        };
    }

    /// <summary>
    /// Shared options, so every zip read uses the same case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions PackageJsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// Everything a package must have installed for it to work: its provider plus every
    /// mandatory provider and plugin. Used to check an upload has a complete set.
    private static IEnumerable<string> MandatoryDependencies(TalteRexComponentPackage package)
    {
        // Example: a plugin with Provider X, mandatory providers [Y] and mandatory plugins [Q]
        // gives {X, Y, Q}. A PROVIDER package with the same lists gives {X, Y}. Blank codes are
        // dropped, and duplicates collapse case-insensitively.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(package.Provider)) set.Add(package.Provider);
        foreach (var dep in package.Dependencies?.Mandatory?.Providers ?? new List<TalteRexComponentDependencyReference>()) set.Add(dep.Code);
        // A provider installs without its plugins, so its plugin dependencies do not count.
        if (!string.Equals(package.Info?.Type, "PROVIDER", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var dep in package.Dependencies?.Mandatory?.Plugins ?? new List<TalteRexComponentDependencyReference>()) set.Add(dep.Code);
        }
        set.RemoveWhere(string.IsNullOrWhiteSpace);
        return set;
    }

    /// Read package.obrovik and the zip's shape without writing anything to disk: a package zip
    /// has files at its root (package.obrovik and bin/), and nothing above them may point
    /// outside it.
    private static (TalteRexComponentPackage? Package, string? Error) ReadZipPackage(string zipPath)
    {
        // Only InvalidDataException is mapped to an error message. Other exceptions, such as
        // malformed JSON in package.obrovik, propagate to the caller.
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            // An exact, case-insensitive root match: a package.obrovik inside a subfolder does not
            // count.
            var entry = archive.Entries.FirstOrDefault(e => e.FullName.Equals("package.obrovik", StringComparison.OrdinalIgnoreCase));
            if (entry is null) return (null, "package.obrovik is missing from the zip root.");

            using var reader = new StreamReader(entry.Open());
            var package = JsonSerializer.Deserialize<TalteRexComponentPackage>(reader.ReadToEnd(), PackageJsonOptions);
            // Code and Version are both required, because queued file names are built from them.
            if (package is null || string.IsNullOrWhiteSpace(package.Code) || string.IsNullOrWhiteSpace(package.Version))
                return (null, "package.obrovik has no Code or Version.");

            var layoutError = CheckZipLayout(archive, package);
            return layoutError is not null ? (null, layoutError) : (package, null);
        }
        catch (InvalidDataException)
        {
            return (null, "not a valid zip file.");
        }
    }

    /// A package zip is unpacked under the component's folder and the workspace reads it from
    /// there -> It has to have `/` separators and files at its root plus bin/, and each file
    /// named in package.obrovik has to be inside it.
    private static string? CheckZipLayout(ZipArchive archive, TalteRexComponentPackage package)
    {
        // Checks run in this order, and only the first failure is returned.
        var backslash = archive.Entries.FirstOrDefault(e => e.FullName.Contains('\\'));
        if (backslash is not null)
            return $"its file paths use \"\\\" (\"{backslash.FullName}\"), so it would unpack as loose files and the component would not load. Zip it again with \"/\" separators (Windows PowerShell's Compress-Archive writes \"\\\").";

        // Example: "/x" and "bin/../../x.dll" are refused, while "bin/a..b.dll" passes because
        // only whole ".." segments count.
        var escaping = archive.Entries.FirstOrDefault(e => e.FullName.StartsWith('/') || e.FullName.Split('/').Any(part => part == ".."));
        if (escaping is not null)
            return $"\"{escaping.FullName}\" points outside the component folder.";

        // Directory entries, which end in "/", are excluded, and names match case-insensitively.
        var files = new HashSet<string>(archive.Entries.Where(e => !e.FullName.EndsWith('/')).Select(e => e.FullName), StringComparer.OrdinalIgnoreCase);
        // Themes need neither bin/ nor an assembly. The dist/ check below applies to every type.
        var isTheme = string.Equals(package.Info?.Type, "THEME", StringComparison.OrdinalIgnoreCase);
        if (!isTheme && !files.Any(f => f.StartsWith("bin/", StringComparison.OrdinalIgnoreCase)))
            return "bin/ is missing from the zip root.";
        // The assembly must sit exactly at bin/<AssemblyName>, not in a subfolder.
        if (!isTheme && !string.IsNullOrWhiteSpace(package.AssemblyName) && !files.Contains("bin/" + package.AssemblyName))
            return $"bin/{package.AssemblyName} is missing, so the component's backend would not load.";
        var frontendRemote = package.Frontend?.RemoteEntry;
        // A declared RemoteEntry must be present under dist/ by that exact relative name.
        if (!string.IsNullOrWhiteSpace(frontendRemote) && !files.Contains("dist/" + frontendRemote))
            return $"dist/{frontendRemote} is missing, so the component's screens would not show.";

        return null;
    }

    /// <summary>
    /// Builds a failed result from a literal error code string rather than the error catalogue used
    /// elsewhere.
    /// </summary>
    private static APIResult Fail(string code, string message) => new() { Success = false, ErrorCode = code, Message = message };
}

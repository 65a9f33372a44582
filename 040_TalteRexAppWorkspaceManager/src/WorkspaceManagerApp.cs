/*
 * Serves the workspace administration endpoints. It builds the component listing from the
 * component context, merging each package's metadata with the caller's allowed actions and a
 * computed frontend URL. Install, update, uninstall and configuration requests are passed on to
 * the workspace management service. Registry reads go through GetRegistry, which trusts only the
 * registry's own JSON envelope and can retry one alternate path on a 401. Registry installs and
 * updates are refused on standalone workspaces, while zip installs and inspections are allowed
 * only there; configuration option lookups run with system authority for the root user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.App.WorkspaceManager.Extension;
using TalteRex.App.WorkspaceManager.Interfaces;
using TalteRex.App.WorkspaceManager.Models;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.WorkspaceManager
{
  /// <summary>
  /// Implements the workspace manager app contract; its only state is the two injected services, so
  /// each call works from the current request and the component context.
  /// </summary>
  public class WorkspaceManagerApp
      : TalteRexAppBase,
          IWorkspaceManagerApp
  {
    /// <summary>
    /// Used per request: the Origin header feeds derived frontend URLs, and the user's Sub claim
    /// decides root handling in AsRootSystemAsync.
    /// </summary>
    private readonly IHttpContextAccessor _contextAccessor;
    /// <summary>
    /// Gives access to components, actions, registry HTTP, workspace management, environment flags
    /// and data scope; the constructor rejects null, so methods use it without checks.
    /// </summary>
    private readonly IComponentContext _componentContext;

    public override string GetCode()
    {
      return "OBROVIK_APP_WORKSPACE_MANAGER";
    }

    /// <summary>
    /// Loading only sets the loaded status; no other setup is done here.
    /// </summary>
    public override void Load()
    {
      Status = TalteRexComponentSuccessCodesExtension
          .TalteRex(
              SuccessCodes.Get()
          )
          .COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Reports validation success for any input; the dictionary is never read.
    /// </summary>
    public override Task<APIResult> TestConfiguration(Dictionary<string, object> configs)
    {
      return Task.FromResult(
          CoreSuccessCodeExtension
              .Core(SuccessCodes.Get())
              .CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult()
      );
    }

    /// <summary>
    /// Reports success without storing anything from the dictionary.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
      return CoreSuccessCodeExtension
          .Core(SuccessCodes.Get())
          .CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Every installation phase reports this component as installed; the phase, context and user
    /// arguments are not read.
    /// </summary>
    public override async Task<APIResult> Install(
        OBROVIKInstallationPhase phase,
        IComponentContext componentContext,
        Dictionary<string, object> user
    )
    {
      try
      {
        return TalteRexComponentSuccessCodesExtension
            .TalteRex(SuccessCodes.Get())
            .COMPONENT_INSTALLED.GetAPIResult();
      }
      catch (Exception e)
      {
        return GenericErrorCodesExtension
            .Generic(ErrorCodes.Get())
            .GENERIC.GetAPIResult(e.Message);
      }
    }

    /// <summary>
    /// A null component context throws at construction rather than failing on first use; the
    /// accessor is stored as given.
    /// </summary>
    public WorkspaceManagerApp(IHttpContextAccessor contextAccessor, IComponentContext componentContext)
    {
      _contextAccessor = contextAccessor;
      _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext is required");
    }

    /// <summary>
    /// Builds the listing as apps, then plugins, then providers, with the core package last. Each
    /// entry gets an Allowed flag from the authorization provider and a RemoteUrl for loading its
    /// frontend. Workspace exceptions keep their own result; any other exception becomes a generic
    /// error carrying its message.
    /// </summary>
    public async Task<APIResult> GetCollection()
    {
      var context = _contextAccessor.HttpContext;
      try
      {
        var collections = _componentContext.GetAllComponents();
        System.Console.WriteLine(
            "Components Retrieved: "
                + (collections?.Apps?.Count ?? 0)
                + " Apps, "
                + (collections?.Plugins?.Count ?? 0)
                + " Plugins, "
                + (collections?.Providers?.Count ?? 0)
                + " Providers"
        );
        System.Console.WriteLine("Components: " + collections);

        var componentList = new List<object>();
        // Asks the authorization provider for the caller's allowed actions with an empty payload;
        // the code reads the result as a map from component code to action names.
        var authResult = await _componentContext.Actions.RunAction(
            new TalteRexComponentActionRequest
            {
              Action = AuthorizationProviderActionsExtension
                  .Authorization(
                      ProviderActionsExtension.Provider(
                          Actions.Get()
                      )
                  )
                  .GetAllowedActions,
              Data = new
              {
              }
            }
        );
        // Anything other than a successful result carrying exactly this dictionary type leaves the
        // map empty, so every app, plugin and provider is then marked not allowed and only the
        // core entry stays allowed.
        Dictionary<string, List<string>> allowedActions;
        if (authResult?.Success == true && authResult.Data is Dictionary<string, List<string>> allowedActionsData)
        {
          allowedActions = allowedActionsData;
        }
        else
        {
          allowedActions = new Dictionary<string, List<string>>();
        }

        // A missing list counts as empty. Packages with no Info or a blank Code are left out of
        // the listing entirely rather than listed as not allowed.
        foreach (var pkg in collections?.Apps ?? new List<TalteRexComponentPackage>())
        {
          var info = pkg.Info;
          var actions = pkg.Backend.Actions;
          var parameters = pkg?.Parameters;
          var dependencies = pkg?.Dependencies;
          if (info != null)
          {
            if (!string.IsNullOrWhiteSpace(pkg?.Code))
            {
              // A "*" key grants every component; otherwise the component needs at least one
              // action under its own code. Example: {"OBROVIK_X": []} leaves OBROVIK_X not allowed, while
              // {"*": []} allows it.
              bool isAllowed =
                  allowedActions.ContainsKey("*")
                  || (
                      allowedActions.TryGetValue(pkg.Code, out var pkgActions)
                      && pkgActions.Count > 0
                  );
              string remoteUrl = "";
              // An explicit override on the package always wins over the derived URL.
              if (pkg?.Frontend?.RemoteUrlOverride != null)
              {
                remoteUrl = pkg?.Frontend?.RemoteUrlOverride ?? "";
              }
              else
              {
                string compCode = pkg?.Code ?? "";
                // Type is lowercased and pluralised: Type "App" and Code "OBROVIK_APP_NOTES" with
                // Origin O give O/components/apps/OBROVIK_APP_NOTES/dist/remoteEntry.js. A null Type
                // gives just "s", and a missing Origin header gives an empty prefix, leaving a
                // host-relative path.
                string compType = string.Concat(info?.Type?.ToLower(), "s");
                string reqOrigin = _contextAccessor.HttpContext?.Request?.Headers["Origin"].ToString() ?? "";
                remoteUrl = $"{reqOrigin}/components/{compType}/{compCode}/dist/remoteEntry.js";
              }

              // The property names of this anonymous object become the field names of each listed
              // entry, so renaming one changes what the client receives.
              componentList.Add(
                  new
                  {
                    info.Media,
                    info.Icon,
                    info.Label,
                    pkg?.IsProtected,
                    info.RouteSlug,
                    info.I18n,
                    info.Type,
                    info.Tags,
                    Provider = pkg?.Provider,
                    Actions = actions,
                    Parameters = parameters,
                    Frontend = pkg?.Frontend,
                    pkg?.Code,
                    pkg?.Version,
                    Allowed = isAllowed,
                    RemoteUrl = remoteUrl,
                    Dependencies = dependencies
                  }
              );
            }
          }
        }
        // Same shaping as for apps; the three loops must stay in step so every non-core entry has
        // the same fields.
        foreach (var pkg in collections?.Plugins ?? new List<TalteRexComponentPackage>())
        {
          var info = pkg.Info;
          var actions = pkg.Backend.Actions;
          var parameters = pkg?.Parameters;
          var dependencies = pkg?.Dependencies;
          if (info != null)
          {
            if (!string.IsNullOrWhiteSpace(pkg?.Code))
            {
              bool isAllowed =
                  allowedActions.ContainsKey("*")
                  || (
                      allowedActions.TryGetValue(pkg.Code, out var pkgActions)
                      && pkgActions.Count > 0
                  );
              string remoteUrl = "";
              if (pkg?.Frontend?.RemoteUrlOverride != null)
              {
                remoteUrl = pkg?.Frontend?.RemoteUrlOverride ?? "";
              }
              else
              {
                string compCode = pkg?.Code ?? "";
                string compType = string.Concat(info?.Type?.ToLower(), "s");
                string reqOrigin = _contextAccessor.HttpContext?.Request?.Headers["Origin"].ToString() ?? "";
                remoteUrl = $"{reqOrigin}/components/{compType}/{compCode}/dist/remoteEntry.js";
              }

              componentList.Add(
                  new
                  {
                    info.Media,
                    info.Icon,
                    info.Label,
                    pkg?.IsProtected,
                    info.RouteSlug,
                    info.I18n,
                    info.Type,
                    info.Tags,
                    Provider = pkg?.Provider,
                    Actions = actions,
                    Parameters = parameters,
                    Frontend = pkg?.Frontend,
                    pkg?.Code,
                    pkg?.Version,
                    Allowed = isAllowed,
                    RemoteUrl = remoteUrl,
                    Dependencies = dependencies
                  }
              );
            }
          }
        }
        // Providers get the identical treatment, including the "*" rule and the Origin-based URL.
        foreach (var pkg in collections?.Providers ?? new List<TalteRexComponentPackage>())
        {
          var info = pkg.Info;
          var actions = pkg.Backend.Actions;
          var parameters = pkg?.Parameters;
          var dependencies = pkg?.Dependencies;
          if (info != null)
          {
            if (!string.IsNullOrWhiteSpace(pkg?.Code))
            {
              bool isAllowed =
                  allowedActions.ContainsKey("*")
                  || (
                      allowedActions.TryGetValue(pkg.Code, out var pkgActions)
                      && pkgActions.Count > 0
                  );
              string remoteUrl = "";
              if (pkg?.Frontend?.RemoteUrlOverride != null)
              {
                remoteUrl = pkg?.Frontend?.RemoteUrlOverride ?? "";
              }
              else
              {
                string compCode = pkg?.Code ?? "";
                string compType = string.Concat(info?.Type?.ToLower(), "s");
                string reqOrigin = _contextAccessor.HttpContext?.Request?.Headers["Origin"].ToString() ?? "";
                remoteUrl = $"{reqOrigin}/components/{compType}/{compCode}/dist/remoteEntry.js";
              }

              componentList.Add(
                  new
                  {
                    info.Media,
                    info.Icon,
                    info.Label,
                    pkg?.IsProtected,
                    info.RouteSlug,
                    info.I18n,
                    info.Type,
                    info.Tags,
                    Provider = pkg?.Provider,
                    Actions = actions,
                    Parameters = parameters,
                    Frontend = pkg?.Frontend,
                    pkg?.Code,
                    pkg?.Version,
                    Allowed = isAllowed,
                    RemoteUrl = remoteUrl,
                    Dependencies = dependencies
                  }
              );
            }
          }
        }

        // The core package is added last and is always marked allowed, whatever the authorization
        // result says.
        var corePackage = collections.Core;
        if (corePackage != null)
        {
          string compCode = corePackage?.Code ?? "";
          // A blank version falls back to "0.0.1", so the derived URL always has a version
          // segment.
          string compVersion = !string.IsNullOrWhiteSpace(corePackage?.Version) ? corePackage.Version : "0.0.1";
          // Unlike the other components, the core URL comes from a fixed content host plus code
          // and version, not from the request Origin.
          string remoteUrl = corePackage?.Frontend?.RemoteUrlOverride ?? $"https://cdn.components.example/workspace/components/core/{compCode}/{compVersion}/dist/remoteEntry.js";

          // This entry has no Provider field and omits nothing else, so clients must not expect
          // Provider on the core package.
          componentList.Add(
              new
              {
                corePackage.Info.Media,
                corePackage.Info.Icon,
                corePackage.Info.Label,
                corePackage.IsProtected,
                corePackage.Info.RouteSlug,
                corePackage.Info.I18n,
                corePackage.Info.Type,
                corePackage.Info.Tags,
                Actions = corePackage?.Backend?.Actions,
                Parameters = corePackage?.Parameters,
                Dependencies = corePackage?.Dependencies,
                Frontend = corePackage?.Frontend,
                corePackage?.Code,
                corePackage?.Version,
                Allowed = true,
                RemoteUrl = remoteUrl
              }
          );
        }

        // Entries are returned in the order they were added.
        return CoreSuccessCodeExtension
            .Core(SuccessCodes.Get())
            .HOME_LOADED.GetAPIResult(componentList);
      }
      catch (TalteRexException e)
      {
        return e.GetAPIResult();
      }
      catch (Exception e)
      {
        return GenericErrorCodesExtension
            .Generic(ErrorCodes.Get())
            .GENERIC.GetAPIResult(
                e.Message
            );
      }
    }

    /// <summary>
    /// Installs a registry package. Deployment rules are checked against the managed flag before
    /// any registry request is made, and a refused code is echoed in the error.
    /// </summary>
    public async Task<APIResult> InstallComponent(object obj)
    {
      if (_componentContext.Environment.IsStandalone)
      {
        return StandaloneRegistryDisabled();
      }

      var requestData = obj.DeserializeSingleValue<InstallComponentModel>();
      if (
          !ComponentDeploymentModes.CanInstallOnWorkspace(
              requestData.Code, null,
              isManaged: _componentContext.Environment.IsManaged
          )
      )
      {
        return CoreErrorCodeExtension
            .Core(
                ErrorCodes.Get()
            )
            .COMPONENT_NOT_ALLOWED_FOR_DEPLOYMENT.GetAPIResult(requestData.Code);
      }

      // A blank organization slug falls back to the built-in slug; a given one is trimmed and then
      // used for both the hash lookup and the install request.
      var org = string.IsNullOrWhiteSpace(requestData.OrganizationSlug)
          ? "dorravel"
          : requestData.OrganizationSlug.Trim();

      // The file hash comes from the versions listing for that organization, code and channel;
      // when no hash is found, the request still goes out with a null FileHash.
      return await _componentContext.ManageWorkspace.Install(new RegistryInstallRequest
      {
        Code = requestData.Code,
        FileHash = await FindVersionFileHash(org, requestData.Code, requestData.Version, requestData.Channel),
        Version = requestData.Version,
        Type = requestData.Type,
        OrganizationSlug = org,
        Channel = requestData.Channel,
        ProviderPlugins = requestData.ProviderPlugins
      });
    }

    /// <summary>
    /// Lists registry packages, building the query from non-blank filters in a fixed order.
    /// Example: Search " crm " and Limit 20 give ?search=crm&amp;limit=20; with no filters there is
    /// no question mark at all.
    /// </summary>
    public async Task<APIResult> ListRegistryPackages(object obj)
    {
      var query = obj.DeserializeSingleValue<ListRegistryPackagesModel>() ?? new ListRegistryPackagesModel();
      var parts = new List<string>();
      AddQuery(parts, "search", query.Search);
      AddQuery(parts, "type", query.Type);
      AddQuery(parts, "channel", query.Channel);
      AddQuery(parts, "limit", query.Limit?.ToString());
      AddQuery(parts, "offset", query.Offset?.ToString());
      // includeManifest is sent only when true; false and null both leave it out.
      if (query.IncludeManifest == true) parts.Add("includeManifest=1");
      var suffix = parts.Count > 0 ? "?" + string.Join("&", parts) : "";
      // The instance-scoped listing is tried first; a 401 there retries the public listing with
      // the same query string.
      return await GetRegistry(
          $"/api/v1/instance/packages{suffix}",
          $"/api/v1/packages{suffix}"
      );
    }

    /// <summary>
    /// Fetches one package's details. Slug and code are each escaped as a single path segment, so a
    /// slash inside either value cannot add a segment.
    /// </summary>
    public async Task<APIResult> GetRegistryPackage(object obj)
    {
      var model = obj.DeserializeSingleValue<RegistryPackageModel>();
      if (string.IsNullOrWhiteSpace(model?.OrganizationSlug) || string.IsNullOrWhiteSpace(model.Code))
      {
        return WorkspaceManagerAppErrorCodeExtension.WorkspaceManagerApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(
            "OrganizationSlug and Code are required"
        );
      }

      var parts = new List<string>();
      AddQuery(parts, "channel", model.Channel);
      var suffix = parts.Count > 0 ? "?" + string.Join("&", parts) : "";
      return await GetRegistry(
          $"/api/v1/packages/{Uri.EscapeDataString(model.OrganizationSlug)}/{Uri.EscapeDataString(model.Code)}{suffix}"
      );
    }

    /// <summary>
    /// No fallback path is given, so a 401 here comes back as whatever the registry envelope says.
    /// </summary>
    public async Task<APIResult> ListRegistryVersions(object obj)
    {
      var model = obj.DeserializeSingleValue<RegistryPackageModel>();
      if (string.IsNullOrWhiteSpace(model?.OrganizationSlug) || string.IsNullOrWhiteSpace(model.Code))
      {
        return WorkspaceManagerAppErrorCodeExtension.WorkspaceManagerApp(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(
            "OrganizationSlug and Code are required"
        );
      }

      return await GetRegistry(
          BuildVersionsPath(model.OrganizationSlug, model.Code, model.Channel),
          null
      );
    }

    /// <summary>Registry path that lists the versions of a package.</summary>
    private static string BuildVersionsPath(string organizationSlug, string code, string? channel)
    {
      // Shared by ListRegistryVersions and FindVersionFileHash, so both read the same listing.
      // Example: org "org1", code "OBROVIK_APP_NOTES", channel "beta" give
      // /api/v1/packages/org1/OBROVIK_APP_NOTES/versions?channel=beta.
      var parts = new List<string>();
      AddQuery(parts, "channel", channel);
      return $"/api/v1/packages/{Uri.EscapeDataString(organizationSlug)}/{Uri.EscapeDataString(code)}/versions{(parts.Count > 0 ? "?" + string.Join("&", parts) : "")}";
    }

    private static void AddQuery(List<string> query, string name, string? value)
    {
      // Null, empty or whitespace values are dropped, so no empty parameter is ever sent; kept
      // values are trimmed before escaping.
      if (!string.IsNullOrWhiteSpace(value)) query.Add(name + "=" + Uri.EscapeDataString(value.Trim()));
    }

    /// <summary>
    /// Performs a registry GET and converts its envelope into an APIResult. The standalone check
    /// sits here because the listing methods reach the registry only through this method.
    /// </summary>
    private async Task<APIResult> GetRegistry(string path, string? fallbackPathOnUnauthorized = null)
    {
      if (_componentContext.Environment.IsStandalone)
      {
        return StandaloneRegistryDisabled();
      }

      try
      {
        var response = await _componentContext.Http.GetAsync(path);
        // At most one retry happens: the recursive call passes no fallback, so a second 401 goes
        // through the normal envelope handling.
        if (response.StatusCode == 401 && fallbackPathOnUnauthorized != null)
        {
          return await GetRegistry(fallbackPathOnUnauthorized);
        }

        // An empty body gives null, and JSON that is not an object also gives null; malformed JSON
        // throws and ends in the catch below.
        var body = string.IsNullOrWhiteSpace(response.Content)
            ? null
            : JsonNode.Parse(response.Content) as JsonObject;

        // The registry always answers with its own ApiResponse envelope. It is the source of
        // truth about whether the request succeeded — a 200 from a reverse proxy or an HTML error
        // page must never be treated as a successful registry response.
        if (body != null && body["Success"] is JsonValue)
        {
          // Success needs both the envelope flag and a success status code, so a 500 carrying
          // Success true still fails. A non-boolean Success value throws and becomes
          // REGISTRY_UNAVAILABLE. Data and Meta are turned into plain dictionaries, lists and
          // scalars.
          return new APIResult
          {
            Success = body["Success"]!.GetValue<bool>() && response.IsSuccessStatusCode,
            Message = body["Message"]?.ToString() ?? "",
            ErrorCode = body["ErrorCode"]?.ToString() ?? "",
            AdditionalErrorInformation =
                  body["AdditionalErrorInformation"]?.ToString() ?? "",
            Data = ToPlainData(body["Data"]),
            Meta = ToPlainData(body["Meta"])
          };
        }

        // Reached when there is no envelope, such as an HTML page or an empty body; only the
        // status code is reported.
        return WorkspaceManagerAppErrorCodeExtension
            .WorkspaceManagerApp(ErrorCodes.Get())
            .REGISTRY_UNAVAILABLE.GetAPIResult($"HTTP {response.StatusCode}");
      }
      catch (Exception ex)
      {
        // The full exception is written to the console while the caller receives an empty detail
        // string.
        Console.WriteLine($"[Error] {ex}");
        return WorkspaceManagerAppErrorCodeExtension
            .WorkspaceManagerApp(ErrorCodes.Get())
            .REGISTRY_UNAVAILABLE.GetAPIResult("");
      }
    }

    /// <summary>
    /// Any failure, non-success status, empty body or missing match yields null rather than an
    /// error, so the install request is still sent.
    /// </summary>
    private async Task<string?> FindVersionFileHash(string organizationSlug, string code, string version, string? channel)
    {
      try
      {
        var response = await _componentContext.Http.GetAsync(BuildVersionsPath(organizationSlug, code, channel));
        if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(response.Content)) return null;
        var data = JsonNode.Parse(response.Content)?["Data"];
        // Data may be the version array itself or an object holding the array under "results";
        // both shapes are accepted.
        var items = data as JsonArray ?? data?["results"] as JsonArray;
        // Versions match case-insensitively, and the first match with a non-blank FileHash wins;
        // matching entries with a blank hash are skipped.
        return items?
            .OfType<JsonObject>()
            .Where(v => string.Equals(v["Version"]?.ToString(), version, StringComparison.OrdinalIgnoreCase))
            .Select(v => v["FileHash"]?.ToString())
            .FirstOrDefault(hash => !string.IsNullOrWhiteSpace(hash));
      }
      catch (Exception ex)
      {
        Console.WriteLine($"[WorkspaceManager] Could not read {code}@{version} hash: {ex.Message}");
        return null;
      }
    }

    /// <summary>
    /// Recursively converts JSON nodes into plain values so results carry no JsonNode types.
    /// Scalars try bool, then long, then double, then fall back to text, so 3 becomes a long and
    /// 3.5 a double; a JSON null becomes null.
    /// </summary>
    private static object? ToPlainData(JsonNode? node)
    {
      return node switch
      {
        JsonObject obj => obj.ToDictionary(
                              kv => kv.Key,
                              kv => ToPlainData(kv.Value)
                          ),
        JsonArray arr => arr.Select(ToPlainData).ToList(),
        JsonValue val =>
                          val.TryGetValue<bool>(out var b)
                              ? b
                              : val.TryGetValue<long>(out var l)
                                  ? l
                                  : val.TryGetValue<double>(out var d)
                                      ? d
                                      : val.ToString(),
        _ => node?.ToString()
      };
    }

    /// <summary>
    /// Passes code, version and type to the workspace update; refused on standalone workspaces,
    /// like registry installs.
    /// </summary>
    public async Task<APIResult> UpdateComponent(object obj)
    {
      if (_componentContext.Environment.IsStandalone)
      {
        return StandaloneRegistryDisabled();
      }

      var requestData = obj.DeserializeSingleValue<UpdateComponentModel>();
      return await _componentContext.ManageWorkspace.Update(
          requestData.Code,
          requestData.Version,
          requestData.Type
      );
    }

    /// <summary>
    /// Installs packages from uploaded zip archives by queueing each one and then
    /// applying the queued packages.
    /// </summary>
    public async Task<APIResult> InstallFromZip(IEnumerable<IFormFile>? files)
    {
      // Zip installs are the mirror of registry installs: only a standalone workspace accepts
      // them.
      if (!_componentContext.Environment.IsStandalone)
      {
        return GenericErrorCodesExtension
            .Generic(ErrorCodes.Get())
            .GENERIC.GetAPIResult(
                "Install from zip is only available on a standalone workspace."
            );
      }

      // Null entries and zero-length files are dropped before counting, so a request with only
      // empty files is rejected.
      var uploads = (files ?? Enumerable.Empty<IFormFile>())
          .Where(f => f != null && f.Length > 0)
          .ToList() ?? new List<IFormFile>();
      if (uploads.Count == 0)
      {
        return WorkspaceManagerAppErrorCodeExtension
            .WorkspaceManagerApp(ErrorCodes.Get())
            .DATA_NOT_VALID.GetAPIResult("Choose at least one package zip.");
      }

      var queued = new List<object>();
      // Zips are queued in upload order. The first failed queue result is returned at once and the
      // apply step is skipped; this method does not remove zips queued before it.
      foreach (var file in uploads)
      {
        // Each stream is disposed at the end of its own loop pass, after queueing has used it.
        await using var stream = file.OpenReadStream();
        var queueResult = await _componentContext.ManageWorkspace.QueuePackageZip(
            stream,
            file.FileName
        );
        if (!queueResult.Success)
        {
          return queueResult;
        }
        queued.Add(queueResult.Data!);
      }

      // Queued packages are applied once, together, only after every upload was queued.
      var applyResult = await _componentContext.ManageWorkspace.ApplyQueuedPackages();
      if (!applyResult.Success)
      {
        return applyResult;
      }

      // The data lists each queue result in upload order, with the apply step's message.
      return new APIResult
      {
        Success = true,
        Message = applyResult.Message,
        Data = queued
      };
    }

    /// <summary>
    /// Hands the uploaded package zips to the workspace for inspection; the upload
    /// streams are disposed once the inspection has finished.
    /// </summary>
    public async Task<APIResult> InspectZipPackages(IEnumerable<IFormFile>? files)
    {
      if (!_componentContext.Environment.IsStandalone)
      {
        return GenericErrorCodesExtension
            .Generic(ErrorCodes.Get())
            .GENERIC.GetAPIResult(
                "Install from zip is only available on a standalone workspace."
            );
      }

      var uploads = (files ?? Enumerable.Empty<IFormFile>())
          .Where(f => f != null && f.Length > 0)
          .ToList() ?? new List<IFormFile>();
      if (uploads.Count == 0)
      {
        return WorkspaceManagerAppErrorCodeExtension
            .WorkspaceManagerApp(ErrorCodes.Get())
            .DATA_NOT_VALID.GetAPIResult("Choose at least one package zip.");
      }

      // All streams are opened up front and kept open because the inspection receives them
      // together; the finally block disposes each one even if opening a later file or the
      // inspection throws.
      var streams = new List<Stream>();
      try
      {
        var zipFiles = new List<PackageZipFile>();
        foreach (var file in uploads)
        {
          var stream = file.OpenReadStream();
          streams.Add(stream);
          zipFiles.Add(new PackageZipFile
          {
            FileName = file.FileName,
            Content = stream
          });
        }

        return await _componentContext.ManageWorkspace.InspectPackageZips(zipFiles);
      }
      finally
      {
        foreach (var stream in streams)
        {
          await stream.DisposeAsync();
        }
      }
    }

    /// <summary>
    /// Shared refusal for registry operations on a standalone workspace; the message points the
    /// user to zip installation.
    /// </summary>
    private static APIResult StandaloneRegistryDisabled()
    {
      return new APIResult
      {
        Success = false,
        ErrorCode = "STANDALONE_REGISTRY_DISABLED",
        Message =
              "This is a standalone workspace: packages are not installed from the registry. Use Install from zip."
      };
    }

    public async Task<APIResult> UninstallComponent(object obj)
    {
      // Uninstall is passed straight to the workspace and its result returned unchanged.
      var requestData = obj.DeserializeSingleValue<UninstallComponentModel>();
      var result = await _componentContext.ManageWorkspace.Uninstall(
          requestData.Code,
          requestData.Type
      );
      return result;
    }

    /// <summary>
    /// Returns a component's configuration; only the PostgreSQL database plugin, matched
    /// case-insensitively, gets the extra platform connection view.
    /// </summary>
    public async Task<APIResult> GetConfiguration(object obj)
    {
      var requestData = obj.DeserializeSingleValue<GetConfigurationModel>();
      var configResult = await _componentContext.ManageWorkspace.GetConfiguration(
          requestData.Code,
          requestData.Type
      );
      if (!string.Equals(requestData.Code, "OBROVIK_PLUGIN_DATABASE_POSTGRESQL", StringComparison.OrdinalIgnoreCase))
      {
        return configResult;
      }

      if (!configResult.Success)
      {
        return configResult;
      }

      // The platform connection string is read from the process environment and
      // only returned in redacted form.
      var data = configResult.Data as Dictionary<string, object?> ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
      // When the stored data is not exactly this dictionary type, a new case-insensitive one is
      // used, so the response may hold only the platform view.
      try
      {
        var fromProcessEnv = _componentContext.Environment.GetEnv("OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING");
        // Only the presence flag and a password-free summary are stored under
        // PlatformFromEnvironment; the raw string is never placed in the result.
        data["PlatformFromEnvironment"] = BuildPlatformConnectionView(fromProcessEnv);
      }
      catch (UnauthorizedAccessException e)
      {
        // A permission failure reading the variable becomes a generic error with its message;
        // other exceptions are not caught here.
        return GenericErrorCodesExtension
            .Generic(ErrorCodes.Get())
            .GENERIC.GetAPIResult(e.Message);
      }

      // The merged dictionary is returned under the retrieved-configuration success code.
      return CoreSuccessCodeExtension
          .Core(SuccessCodes.Get())
          .CONFIGURATION_RETRIEVED_SUCCESSFULLY.GetAPIResult(
              data
          );
    }

    /// <summary>
    /// A failed save result is returned as is; a success is rewrapped with this app's code around
    /// the workspace's data, and exceptions become generic errors.
    /// </summary>
    public async Task<APIResult> SetComponentConfiguration(object obj)
    {
      try
      {
        var requestData = obj.DeserializeSingleValue<SetComponentConfigurationModel>();
        var configResult = await _componentContext.ManageWorkspace.SetConfiguration(
            requestData.Code,
            requestData.Type,
            requestData.Configuration
        );
        if (!configResult.Success)
        {
          return configResult;
        }
        return WorkspaceManagerAppSuccessCodeExtension
            .WorkspaceManagerApp(SuccessCodes.Get())
            .SET_CONFIGURATION.GetAPIResult(
                configResult.Data
            );
      }
      catch (Exception e)
      {
        return GenericErrorCodesExtension
            .Generic(ErrorCodes.Get())
            .GENERIC.GetAPIResult(e.Message);
      }
    }

    /// <summary>
    /// Same flow as saving, but runs the component's configuration test and wraps success with the
    /// test code.
    /// </summary>
    public async Task<APIResult> TestComponentConfiguration(object obj)
    {
      try
      {
        var requestData = obj.DeserializeSingleValue<TestComponentConfigurationModel>();
        var configResult = await _componentContext.ManageWorkspace.TestConfiguration(
            requestData.Code,
            requestData.Type,
            requestData.Configuration
        );
        if (!configResult.Success)
        {
          return configResult;
        }
        return WorkspaceManagerAppSuccessCodeExtension
            .WorkspaceManagerApp(SuccessCodes.Get())
            .TEST_CONFIGURATION.GetAPIResult(
                configResult.Data
            );
      }
      catch (Exception e)
      {
        return GenericErrorCodesExtension
            .Generic(ErrorCodes.Get())
            .GENERIC.GetAPIResult(e.Message);
      }
    }

    /// <summary>
    /// Runs the work with system authority when the caller is the platform root user;
    /// any other caller runs it through the normal path.
    /// </summary>
    private async Task<APIResult> AsRootSystemAsync(
        string what,
        object? obj,
        Func<Task<APIResult>> work)
    {
      // Root requires a Sub claim that parses as a GUID, is not the empty GUID and is recognised
      // by the environment; a missing or malformed claim takes the normal path.
      bool isRoot =
            Guid.TryParse(_contextAccessor.HttpContext?.User?.FindFirst("Sub")?.Value, out var sub)
            && sub != Guid.Empty
            && _componentContext.Environment.IsRoot(sub);
      if (!isRoot)
      {
        return await work();
      }

      // Example: what "configuration options" with Collection "Roles" gives the label "workspace
      // manager: configuration options Roles"; with no collection the trailing space is trimmed
      // away.
      string collection = "";
      try
      {
        collection = obj == null
            ? ""
            : obj.DeserializeSingleValue<Dictionary<string, object>>()?.GetValueOrDefault("Collection")?.ToString() ?? "";
      }
      catch
      {
        // best-effort annotation only
      }

      // The same work delegate runs in both branches, so root and other callers share one logic
      // and differ only in data authority.
      return await _componentContext.DataScope.RunAsSystem(
          ("workspace manager: " + what + " " + collection).TrimEnd(),
          work
      );
    }

    /// <summary>
    /// Loads select options for a configuration field; the request object is passed along both as
    /// the label source and as the work's input.
    /// </summary>
    public Task<APIResult> GetConfigurationOptions(object obj)
    {
      return AsRootSystemAsync(
          "configuration options",
          obj,
          () => GetConfigurationOptionsCore(obj)
      );
    }

    /// <summary>
    /// Reads records through the database provider and turns them into label and value pairs.
    /// </summary>
    private async Task<APIResult> GetConfigurationOptionsCore(object obj)
    {
      try
      {
        var req = obj.DeserializeSingleValue<GetConfigurationOptionsModel>();
        var source = req?.OptionsSource?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(source))
        {
          return WorkspaceManagerAppErrorCodeExtension
              .WorkspaceManagerApp(ErrorCodes.Get())
              .DATA_NOT_VALID.GetAPIResult("OptionsSource is required");
        }

        // ProviderPlugins returns an empty option list without querying the database.
        if (string.Equals(source, "ProviderPlugins", StringComparison.OrdinalIgnoreCase))
        {
          return WorkspaceManagerAppSuccessCodeExtension
              .WorkspaceManagerApp(SuccessCodes.Get())
              .CONFIGURATION_OPTIONS_LOADED.GetAPIResult(new List<SelectableItemDto>());
        }

        // Users and Roles map to the authentication collections; any other source is used as the
        // collection name as given.
        var collection = ResolveOptionsCollection(source);
        var actionResult = await _componentContext.Actions.RunAction(
            new TalteRexComponentActionRequest
            {
              Action = TalteRex.Abstractions.Providers.Database.DatabaseProviderActionsExtension
                  .Database(
                      TalteRex.Abstractions.Core.ProviderActionsExtension.Provider(
                          TalteRex.Abstractions.Core.Actions.Get()
                      )
                  )
                  .GetRecords,
              Data = new TalteRex.Abstractions.Providers.Database.GetRecordsModel
              {
                Collection = collection
              }
            }
        );
        if (!actionResult.Success)
        {
          return actionResult;
        }

        // Data that is not a list of dictionaries counts as no records, giving an empty option
        // list.
        var records = actionResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
        var options = BuildSelectOptions(records);
        return WorkspaceManagerAppSuccessCodeExtension
            .WorkspaceManagerApp(SuccessCodes.Get())
            .CONFIGURATION_OPTIONS_LOADED.GetAPIResult(options);
      }
      catch (TalteRexException e)
      {
        return e.GetAPIResult();
      }
      catch (Exception e)
      {
        return GenericErrorCodesExtension
            .Generic(ErrorCodes.Get())
            .GENERIC.GetAPIResult(e.Message);
      }
    }

    private static string ResolveOptionsCollection(string optionsSource)
    {
      // Matching is case-insensitive; unknown names pass through unchanged.
      if (string.Equals(optionsSource, "Users", StringComparison.OrdinalIgnoreCase))
      {
        return "OBROVIK_PROVIDER_AUTHENTICATION_USERS";
      }

      if (string.Equals(optionsSource, "Roles", StringComparison.OrdinalIgnoreCase))
      {
        return "OBROVIK_PROVIDER_AUTHENTICATION_ROLES";
      }

      return optionsSource;
    }

    private static List<SelectableItemDto> BuildSelectOptions(List<Dictionary<string, object>> records)
    {
      // Records without a non-blank Id are skipped. The label is the first non-blank of Fullname,
      // Username, Email, Name, Label, Description and Code, then the Id; example: blank Fullname
      // and Username "u1" give label "u1" with value set to the Id.
      var options = new List<SelectableItemDto>();
      foreach (var record in records)
      {
        var id = GetRecordString(record, "Id");
        if (string.IsNullOrWhiteSpace(id))
        {
          continue;
        }

        var label = FirstNonEmpty(
            GetRecordString(record, "Fullname"),
            GetRecordString(record, "Username"),
            GetRecordString(record, "Email"),
            GetRecordString(record, "Name"),
            GetRecordString(record, "Label"),
            GetRecordString(record, "Description"),
            GetRecordString(record, "Code"),
            id
        );
        options.Add(new SelectableItemDto { label = label, value = id });
      }

      return options;
    }

    private static string GetRecordString(Dictionary<string, object> record, string key)
    {
      // Missing keys and null values give an empty string; other values are turned into text and
      // trimmed.
      return record.TryGetValue(key, out var v) && v != null ? v.ToString()?.Trim() ?? "" : "";
    }

    private static string FirstNonEmpty(params string[] values)
    {
      // Returns the first non-blank argument, or an empty string when all are blank.
      foreach (var v in values)
      {
        if (!string.IsNullOrWhiteSpace(v))
        {
          return v;
        }
      }

      return "";
    }

    private static Dictionary<string, object?> BuildPlatformConnectionView(string? raw)
    {
      // Present tells whether a value was set at all; Summary is empty when it wasn't and
      // otherwise holds the redacted form.
      var present = !string.IsNullOrWhiteSpace(raw);
      return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
      {
        ["Present"] = present,
        ["Summary"] = present ? RedactConnectionString(raw!) : ""
      };
    }

    private static string RedactConnectionString(string raw)
    {
      // Produces a fixed four-field summary in two formats: URL-style postgres strings and
      // semicolon-separated key=value strings; no password is ever included.
      var t = raw.Trim();
      if (
          t.StartsWith("postgres://", StringComparison.OrdinalIgnoreCase)
          || t.StartsWith("postgresql://", StringComparison.OrdinalIgnoreCase)
      )
      {
        // A URL-style value that fails to parse yields the four labels with empty values, so none
        // of the raw text is echoed.
        if (!Uri.TryCreate(t, UriKind.Absolute, out var u))
        {
          return "host=  port=  database=  user=";
        }

        var userName = "";
        if (!string.IsNullOrWhiteSpace(u.UserInfo))
        {
          // Only the part before the first colon of the user info is kept, which drops the
          // password; example: user info "svc:pw" gives user "svc".
          userName = Uri.UnescapeDataString(u.UserInfo.Split(':')[0]);
        }

        // Port is not positive when the URL names none, so 5432 is reported instead.
        var port = u.Port > 0 ? u.Port : 5432;
        // The path without its slashes is the database name; example: path /appdb gives appdb.
        var db = u.AbsolutePath.Trim('/');
        return $"host={u.Host}  port={port}  database={db}  user={userName}";
      }

      // Keys compare case-insensitively, and a later duplicate key overwrites an earlier one.
      var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (
          var seg in t.Split(';', StringSplitOptions.RemoveEmptyEntries)
      )
      {
        // Segments with no '=' or starting with it are ignored; only the first '=' splits, so
        // values may themselves contain '='.
        var eq = seg.IndexOf('=');
        if (eq <= 0)
        {
          continue;
        }

        var k = seg.Substring(0, eq).Trim();
        var v = seg.Substring(eq + 1).Trim();
        // Password and Pwd entries are never stored, so they cannot reach the summary.
        if (
            k.Equals("Password", StringComparison.OrdinalIgnoreCase)
            || k.Equals("Pwd", StringComparison.OrdinalIgnoreCase)
        )
        {
          continue;
        }

        parts[k] = v;
      }

      // Only host, port, database and user are printed, each taken from the first non-blank alias.
      // Example: "Server=db1;Port=5433;Database=app;User ID=svc;Password=x" gives host=db1
      // port=5433  database=app  user=svc.
      return $"host={ReadPart(parts, "Host", "Server")}  port={ReadPart(parts, "Port")}  database={ReadPart(parts, "Database")}  user={ReadPart(parts, "Username", "User ID", "User")}";
    }

    private static string ReadPart(Dictionary<string, string> parts, params string[] keys)
    {
      // Aliases are tried in the given order; a key present with a blank value is passed over for
      // the next alias.
      foreach (var key in keys)
      {
        if (parts.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v))
        {
          return v;
        }
      }

      return "";
    }
  }
}

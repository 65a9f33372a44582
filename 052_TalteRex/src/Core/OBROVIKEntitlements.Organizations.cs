/*
 * Layers Organization-specific values over the instance entitlements, for the Organization named
 * by the caller or by the current request's claims. LayersForAsync gathers three inputs, each
 * cached: the Organization's plan code, status and restricted members from the authentication
 * provider; the Organization Manager's overrides; and the plan catalogue from the Cloud Console
 * action or the registry API. Resolve then picks one raw value per code and passes it, together
 * with the instance value, through EntitlementCap.Cap. Any failure, missing input or unknown plan
 * yields no layers, and the instance values are returned unchanged. An async-local flag stops
 * lookups made by the dispatched actions from working out layers again.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Core.Installation;
using TalteRex.Core.Internal;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Core
{
    /// <summary>
    /// Resolves an entitlement value for the active Organization. The layers are evaluated
    /// in order and stop at the first one that answers: the Organization Manager's
    /// Organization override, its Instance override where the entitlement allows one, the
    /// Organization's Plan value, and finally the Instance value for a code the Plan does
    /// not define.
    /// </summary>
    public partial class OBROVIKEntitlements
    {
        /// <summary>
        /// Actions dispatched for the plan catalogue and for the overrides; each is called only
        /// when registered under exactly this name.
        /// </summary>
        private const string CloudConsoleOrganizationPlansAction = "OBROVIK_APP_CLOUD_CONSOLE_GET_ORGANIZATION_PLANS";
        private const string OrganizationManagerOverridesAction = "OBROVIK_APP_ORGANIZATION_MANAGER_GET_OVERRIDES";
        /// <summary>
        /// True while layers or the catalogue are being worked out on this async flow, so actions
        /// dispatched meanwhile see plain instance values.
        /// </summary>
        private static readonly AsyncLocal<bool> _resolvingOrganization = new AsyncLocal<bool>();
        /// <summary>
        /// Lifetime of the per-Organization plan entries and override entries.
        /// </summary>
        private static readonly TimeSpan OrganizationCacheDuration = TimeSpan.FromMinutes(1);
        /// <summary>
        /// After a failed catalogue read, how long the previous catalogue keeps being returned
        /// before another read is tried.
        /// </summary>
        private static readonly TimeSpan CatalogueRetryDelay = TimeSpan.FromMinutes(1);

        /// <summary>
        /// The parsed catalogue; Empty until the first successful read, and kept through later
        /// failed reads.
        /// </summary>
        private OrganizationPlanCatalogue _catalogue = OrganizationPlanCatalogue.Empty;
        /// <summary>
        /// The same catalogue as raw JSON, returned by GetOrganizationPlans; null until a read
        /// succeeds.
        /// </summary>
        private JsonElement? _catalogueJson;
        /// <summary>
        /// MinValue makes the first call read.
        /// </summary>
        private DateTime _catalogueReadUntil = DateTime.MinValue;
        /// <summary>
        /// A single permit, so only one catalogue read runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _catalogueLock = new SemaphoreSlim(1, 1);

        // Plan, plan status and restricted members per Organization, and the Organization
        // Manager's overrides per Organization, each kept for a minute.
        private readonly ConcurrentDictionary<Guid, (string Plan, string Status, HashSet<Guid> RestrictedMembers, DateTime Until)> _organizationPlans
            = new ConcurrentDictionary<Guid, (string, string, HashSet<Guid>, DateTime)>();
        /// <summary>
        /// In both dictionaries, an entry read after it has expired is replaced, and entries are
        /// never removed.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, (Overrides Values, DateTime Until)> _organizationOverrides
            = new ConcurrentDictionary<Guid, (Overrides, DateTime)>();

        /// <summary>
        /// The Plan catalogue as it was last read, or null when it has not been read.
        /// </summary>
        public async Task<object?> GetOrganizationPlans()
        {
            // Never while platform values are being fetched — the catalogue is read from
            // the same source, and nothing the caller did changes it.
            if (_resolvingOrganization.Value || _readingCloudConsole.Value || _services == null)
            {
                // Answers from the last read instead; null when no read has succeeded.
                return _catalogueJson;
            }

            // Set for the catalogue read so that the dispatched action, if it asks for
            // entitlements, gets instance values without layers; it is cleared on every exit.
            _resolvingOrganization.Value = true;
            try
            {
                await CatalogueAsync();
                // May still be the previous catalogue, or null, when the read just failed, since
                // only a success replaces it.
                return _catalogueJson;
            }
            finally
            {
                _resolvingOrganization.Value = false;
            }
        }

        /// <summary>
        /// Fetches the instance item first, refreshing it if needed, and then the layers; with no
        /// layers the instance item comes back as it is, possibly null.
        /// </summary>
        public async Task<OBROVIKEntitlementItem?> GetEntitlementByCode(string code, Guid? organizationId = null)
        {
            var instance = await GetInstanceEntitlementByCode(code);
            var layers = await LayersForAsync(organizationId);
            return layers == null ? instance : Resolve(code, instance, layers);
        }

        /// <summary>
        /// Entitlements with every evaluated layer applied.
        /// </summary>
        public async Task<List<OBROVIKEntitlementItem>> GetOrganizationEntitlements(Guid? organizationId = null)
        {
            // Instance values come first, so any refresh they need happens before layers are
            // worked out.
            var instance = await GetInstanceEntitlements();

            // No layers to apply — no Organization named, or its plan not worked out —
            // leaves the Instance set unchanged.
            var layers = await LayersForAsync(organizationId);
            if (layers == null)
            {
                return instance;
            }

            // Every code known to the instance, the plan or either override map, once each
            // regardless of case. Distinct keeps the first spelling seen, so an instance code's
            // spelling wins.
            var codes = instance.Select(i => i.Code)
                .Concat(layers.Plan.Values.Keys)
                .Concat(layers.Overrides.Instance.Keys)
                .Concat(layers.Overrides.Organization.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase);

            // A code that no layer answers and the instance lacks resolves to null and is dropped.
            // For example, an Instance override for a code whose definition does not allow
            // overrides, with no plan value and no instance item, gives no entry.
            return codes
                .Select(code => Resolve(code, instance.FirstOrDefault(i => i.Code.Equals(code, StringComparison.OrdinalIgnoreCase)), layers))
                .Where(item => item != null)
                .Select(item => item!)
                .ToList();
        }

        /// <summary>
        /// Returns the plan, overrides and catalogue for one Organization, or null when none should
        /// be applied.
        /// </summary>
        private async Task<OrganizationLayers?> LayersForAsync(Guid? organizationId)
        {
            // Nothing behind this if either of these flips — both are set where the values
            // of the instance itself are being read, and "this instance" is not an
            // Organization; resolving it again would only ask Cloud Console for itself.
            if (_resolvingOrganization.Value || _readingCloudConsole.Value || _services == null)
            {
                return null;
            }

            // An explicit id wins; otherwise the claim from the current request is used, giving
            // Guid.Empty when there is none.
            var organization = organizationId ?? ActiveOrganizationId();
            if (organization == Guid.Empty)
            {
                return null;
            }

            // Set before any dispatch, so that lookups those actions make return instance values.
            _resolvingOrganization.Value = true;
            try
            {
                var (planCode, status, restricted) = await OrganizationPlanAsync(organization);

                // An empty code means the provider reported no plan or could not be read. Because
                // that result is cached, the instance values stand for up to a minute.
                if (planCode.Length == 0)
                {
                    return null;
                }

                var catalogue = await CatalogueAsync();

                // A suspended Organization, or a member it restricts, falls back to the
                // Signup Default plan when the catalogue names one.
                if (status == "SUSPENDED" || restricted.Contains(ActiveUserId()))
                {
                    // Without a signup default, the Organization keeps its own plan code.
                    if (catalogue.SignupPlan.Length > 0)
                    {
                        planCode = catalogue.SignupPlan;
                    }
                }

                // Plan codes are matched without regard to case.
                if (!catalogue.Plans.TryGetValue(planCode, out var plan))
                {
                    // A plan the catalogue does not list cannot set a ceiling. Leave the
                    // Instance value standing rather than guess one.
                    return null;
                }

                // Read with the plan code finally chosen, which is the signup plan when one was
                // substituted.
                var overrides = await OverridesAsync(organization, planCode);
                return new OrganizationLayers(plan, overrides, catalogue);
            }
            catch (Exception ex)
            {
                // Any exception, including one from a dispatched action, is logged and the
                // instance values are used.
                Console.WriteLine($"[OBROVIKEntitlements] Organization {organization} entitlements not worked out: {ex.Message} — using the instance's values.");
                return null;
            }
            finally
            {
                _resolvingOrganization.Value = false;
            }
        }

        /// <summary>
        /// Picks the raw value for one code from the layers and returns a new item, or returns the
        /// instance item unchanged when no layer has a value.
        /// </summary>
        private static OBROVIKEntitlementItem? Resolve(string code, OBROVIKEntitlementItem? instance, OrganizationLayers layers)
        {
            layers.Catalogue.Definitions.TryGetValue(code, out var definition);

            // With no definition for the code, or one that does not allow overrides, both override
            // maps are ignored and only the plan value counts. For example, if the definition
            // allows overrides, the Organization override is "50" and the plan value is "10", the
            // raw value is "50"; if it does not allow them, the raw value is "10".
            var may = definition?.InstanceMayOverride ?? false;
            string? raw = null;
            if (may && layers.Overrides.Organization.TryGetValue(code, out var organizationValue))
            {
                raw = organizationValue;
            }
            else if (may && layers.Overrides.Instance.TryGetValue(code, out var instanceOverride))
            {
                // Reached only when the Organization map has no entry for the code.
                raw = instanceOverride;
            }
            else if (layers.Plan.Values.TryGetValue(code, out var planValue))
            {
                raw = planValue;
            }

            if (raw == null)
            {
                // May be null when the instance has no such code either.
                return instance;
            }

            // Capped against the Instance value when there is one.
            var value = instance == null
                ? raw
                : EntitlementCap.Cap(
                    code,
                    raw,
                    instance.Value,
                    definition?.ValueType,
                    definition?.Options);

            // Id falls back to Guid.Empty for a code the instance lacks. The name is the
            // instance's, else the definition's whenever a definition exists, else the code.
            return new OBROVIKEntitlementItem
            {
                Id = instance?.Id ?? Guid.Empty,
                Code = code,
                Name = instance?.Name ?? definition?.Name ?? code,
                Value = value
            };
        }

        /// <summary>
        /// Reads the Organization claim of the current request. A fresh HttpContextAccessor still
        /// sees that request, because the context is held per async flow rather than per accessor.
        /// Outside a request, or with a missing or non-GUID claim, the result is Guid.Empty.
        /// </summary>
        private static Guid ActiveOrganizationId()
        {
            var value = new Microsoft.AspNetCore.Http.HttpContextAccessor().HttpContext?.User?
                .FindFirst(JWTClaimTypes.OrganizationId.ToString())?.Value;
            return Guid.TryParse(value, out var organizationId) ? organizationId : Guid.Empty;
        }

        /// <summary>
        /// Same lookup, for the user id claim.
        /// </summary>
        private static Guid ActiveUserId()
        {
            var value = new Microsoft.AspNetCore.Http.HttpContextAccessor().HttpContext?.User?
                .FindFirst(JWTClaimTypes.UserId.ToString())?.Value;
            return Guid.TryParse(value, out var userId) ? userId : Guid.Empty;
        }

        /// <summary>
        /// The Organization's plan code, plan status and restricted members, as the
        /// authentication provider reports them, cached for a minute.
        /// </summary>
        private async Task<(string Plan, string Status, HashSet<Guid> RestrictedMembers)> OrganizationPlanAsync(Guid organization)
        {
            var key = organization;
            // An entry is valid only until its expiry time.
            if (_organizationPlans.TryGetValue(key, out var cached) && cached.Until > DateTime.UtcNow)
            {
                return (cached.Plan, cached.Status, cached.RestrictedMembers);
            }

            // Dispatched as the core caller, through the authentication provider's
            // GetOrganizationPlan action.
            var response = await RunAsCoreAsync(
                ProviderActionsExtension.Provider(Actions.Get())
                    .Authentication().GetOrganizationPlan,
                new GetOrganizationPlanModel { OrganizationId = organization }
            );

            var planCode = "";
            var status = "";
            var restricted = new HashSet<Guid>();
            // A failed or empty response leaves plan and status empty with no restricted members,
            // and that is cached like any other answer.
            if (response.Success && response.Data != null)
            {
                // An object, or the plan code alone as a string.
                var data = ToJson(response.Data);
                if (data.ValueKind == JsonValueKind.Object)
                {
                    planCode = data.TryGetProperty("Plan", out var p) &&
                               p.ValueKind == JsonValueKind.String
                        ? p.GetString() ?? ""
                        : "";
                    status = data.TryGetProperty("PlanStatus", out var s) &&
                             s.ValueKind == JsonValueKind.String
                        ? s.GetString() ?? ""
                        : "";
                    if (data.TryGetProperty("RestrictedMembers", out var restrictedMembers) &&
                        restrictedMembers.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in restrictedMembers.EnumerateArray())
                        {
                            // Entries that do not parse as GUIDs are skipped.
                            if (Guid.TryParse(item.GetString(), out var restrictedMember))
                            {
                                restricted.Add(restrictedMember);
                            }
                        }
                    }
                }
                else if (data.ValueKind == JsonValueKind.String)
                {
                    planCode = data.GetString() ?? "";
                }
            }

            // Normalized so that later comparisons need no case handling: " pro " becomes "PRO".
            planCode = planCode.Trim().ToUpperInvariant();
            status = status.Trim().ToUpperInvariant();
            // Cached even when empty, so a provider failure is not retried for a minute.
            _organizationPlans[key] = (planCode, status, restricted, DateTime.UtcNow + OrganizationCacheDuration);
            return (planCode, status, restricted);
        }

        /// <summary>
        /// The Organization Manager's Instance and Organization overrides, read with the
        /// Organization's Plan and cached for a minute.
        /// </summary>
        private async Task<Overrides> OverridesAsync(Guid organization, string planCode)
        {
            // The cache key is the Organization; the plan code goes only into the request.
            var key = organization;
            if (_organizationOverrides.TryGetValue(key, out var cached) && cached.Until > DateTime.UtcNow)
            {
                return cached.Values;
            }

            // Overrides.None is the answer when the Organization Manager is absent or its read
            // fails, and it is cached for a minute like a real answer.
            var overrides = Overrides.None;

            // Without the Organization Manager the Plan values stand alone and there are
            // no overrides to read.
            if (ActionInstalled(OrganizationManagerOverridesAction))
            {
                var response = await RunAsCoreAsync(
                    OrganizationManagerOverridesAction,
                    new { Organization = organization, Plan = planCode }
                );

                if (response.Success && response.Data != null)
                {
                    var data = ToJson(response.Data);
                    // Reads the Instance and Organization maps; a missing map, or one that is not
                    // an object, gives an empty one.
                    overrides = new Overrides(ReadValues(data, "Instance"), ReadValues(data, "Organization"));
                }
                else
                {
                    Console.WriteLine($"[OBROVIKEntitlements] Organization Manager overrides not read ({response.ErrorCode}) — plan values only.");
                }
            }

            _organizationOverrides[key] = (overrides, DateTime.UtcNow + OrganizationCacheDuration);
            return overrides;
        }

        /// <summary>
        /// The Plan catalogue, read once per cache window; a failed read is tried again
        /// after a minute.
        /// </summary>
        private async Task<OrganizationPlanCatalogue> CatalogueAsync()
        {
            // Valid for the whole window, so every request inside it returns even while a
            // refresh is still in flight — waiters below re-check and get the catalogue the
            // holder published.
            if (_catalogueReadUntil > DateTime.UtcNow)
            {
                // Fast path, taken without the lock.
                return _catalogue;
            }

            await _catalogueLock.WaitAsync();
            try
            {
                // One request refreshes; the rest collapse onto it instead of each issuing
                // the read, each timing out, and each caching its own failure.
                if (_catalogueReadUntil > DateTime.UtcNow)
                {
                    return _catalogue;
                }

                var data = await ReadCatalogueAsync();
                if (data != null)
                {
                    // Only a successful read replaces the catalogue.
                    _catalogue = OrganizationPlanCatalogue.Parse(data.Value);
                    // Clone keeps the JSON usable after any document behind the response is
                    // disposed.
                    _catalogueJson = data.Value.Clone();
                    // A successful read is kept for five minutes, the same lifetime as the
                    // instance cache.
                    _catalogueReadUntil = DateTime.UtcNow + _cacheDuration;
                    Console.WriteLine($"[OBROVIKEntitlements] Organization plans: {string.Join(", ", _catalogue.Plans.Keys)}");
                }
                else
                {
                    // On failure, the old catalogue (or Empty) is served for a minute without new
                    // reads, so every call in that minute returns at once.
                    _catalogueReadUntil = DateTime.UtcNow + CatalogueRetryDelay;
                }

                return _catalogue;
            }
            finally
            {
                // Released on every path, including when the read throws; the exception then
                // propagates to the caller.
                _catalogueLock.Release();
            }
        }

        /// <summary>
        /// Prefers the Cloud Console action. Without it, the registry API is used unless standalone
        /// mode is active or there is no instance JWT, in which case null means nothing could be
        /// read.
        /// </summary>
        private async Task<JsonElement?> ReadCatalogueAsync()
        {
            if (ActionInstalled(CloudConsoleOrganizationPlansAction))
            {
                // A failed response from an installed action returns null without trying the API.
                var response = await RunAsCoreAsync(CloudConsoleOrganizationPlansAction, null);
                if (response.Success && response.Data != null)
                {
                    return ToJson(response.Data);
                }

                Console.WriteLine($"[OBROVIKEntitlements] Cloud Console organization plans not read ({response.ErrorCode}).");
                return null;
            }

            // Not installed: the catalogue is read from the registry API instead.
            if (StandaloneMode.IsActive || string.IsNullOrWhiteSpace(_env.InstanceJwt))
            {
                return null;
            }

            try
            {
                var url = RegistryEndpoint.BaseUrl(_env.ApiBaseUrl, "ReadCatalogueAsync") + "/api/v1/instance/organization-plans";
                // Same five-second timeout and token header as the instance refresh.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                http.DefaultRequestHeaders.Add("X-OBROVIK-Token", _env.InstanceJwt);

                var response = await http.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"[OBROVIKEntitlements] Organization plans not read from the API (HTTP {(int)response.StatusCode}).");
                    return null;
                }

                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // Only an envelope with Success exactly true and a Data property yields a
                // catalogue. Data is cloned because the document is disposed on return.
                return (document.RootElement.TryGetProperty("Success", out var ok) &&
                        ok.ValueKind == JsonValueKind.True &&
                        document.RootElement.TryGetProperty("Data", out var data))
                    ? data.Clone()
                    : null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[OBROVIKEntitlements] Organization plans not read from the API: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Exact, case-sensitive name match against the registered component actions.
        /// </summary>
        private static bool ActionInstalled(string action) =>
            ComponentStore.GetAllActions().Any(a => a.Name == action);

        /// <summary>
        /// Callers reach this only after _services has been checked for null, which the
        /// null-forgiving operator relies on.
        /// </summary>
        private async Task<APIResult> RunAsCoreAsync(string action, object? data)
        {
            var dispatcher = _services!.GetRequiredService<ICoreActionDispatcher>();
            return await dispatcher.RunAction(
                new ActionCallerContext(CallerType.Component, "OBROVIK_CORE"),
                new TalteRexComponentActionRequest { Action = action, Data = data }
            );
        }

        /// <summary>
        /// A JsonElement is used as it is; any other object is serialized so it can be read the
        /// same way.
        /// </summary>
        private static JsonElement ToJson(object data) =>
            data is JsonElement element ? element : JsonSerializer.SerializeToElement(data);

        /// <summary>
        /// A JSON string becomes a .NET string; anything else, including other JsonElement kinds,
        /// is returned unchanged.
        /// </summary>
        private static object? Unwrap(object? data)
        {
            if (data is JsonElement element && element.ValueKind == JsonValueKind.String)
            {
                return element.GetString();
            }

            return data;
        }

        /// <summary>
        /// Reads an object-valued property into a code-to-text map that ignores case. String values
        /// are taken as text and others as raw JSON: {"SEATS":25,"SSO":true} gives "25" and "true".
        /// A missing property, or one that is not an object, gives an empty map.
        /// </summary>
        private static Dictionary<string, string> ReadValues(JsonElement data, string property)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (data.ValueKind == JsonValueKind.Object &&
                data.TryGetProperty(property, out var map) &&
                map.ValueKind == JsonValueKind.Object)
            {
                foreach (var item in map.EnumerateObject())
                {
                    values[item.Name] = item.Value.ValueKind == JsonValueKind.String
                        ? item.Value.GetString() ?? ""
                        : item.Value.GetRawText();
                }
            }

            return values;
        }

        /// <summary>
        /// What Resolve needs: the chosen plan, the overrides, and the catalogue for its
        /// definitions.
        /// </summary>
        private sealed record OrganizationLayers(OrganizationPlan Plan, Overrides Overrides, OrganizationPlanCatalogue Catalogue);

        private sealed record Overrides(Dictionary<string, string> Instance, Dictionary<string, string> Organization)
        {
            /// <summary>
            /// Shared by every Organization without overrides, so its dictionaries must not be
            /// written to.
            /// </summary>
            public static readonly Overrides None = new Overrides(
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        }

        private sealed record OrganizationPlan(string Code, Dictionary<string, string> Values);

        /// <summary>
        /// ValueType is stored upper-cased; InstanceMayOverride is true only when the JSON holds a
        /// literal true.
        /// </summary>
        private sealed record EntitlementDefinition(string Code, string Name, string ValueType, string Options, bool InstanceMayOverride);

        private sealed record OrganizationPlanCatalogue(
            Dictionary<string, OrganizationPlan> Plans,
            Dictionary<string, EntitlementDefinition> Definitions,
            string SignupPlan)
        {
            /// <summary>
            /// Used until a catalogue read succeeds.
            /// </summary>
            public static readonly OrganizationPlanCatalogue Empty = new OrganizationPlanCatalogue(
                new Dictionary<string, OrganizationPlan>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, EntitlementDefinition>(StringComparer.OrdinalIgnoreCase),
                "");

            /// <summary>
            /// Builds the catalogue from the Plans and Entitlements arrays. Entries without a
            /// string Code are skipped, and a later entry with the same code, ignoring case,
            /// replaces the earlier one.
            /// </summary>
            public static OrganizationPlanCatalogue Parse(JsonElement data)
            {
                var plans = new Dictionary<string, OrganizationPlan>(StringComparer.OrdinalIgnoreCase);
                var signupPlan = "";
                if (data.TryGetProperty("Plans", out var planList) && planList.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in planList.EnumerateArray())
                    {
                        var code = Text(item, "Code");
                        if (code.Length == 0)
                        {
                            continue;
                        }

                        plans[code] = new OrganizationPlan(code, ReadValues(item, "Entitlements"));
                        // The first plan flagged IsSignupDefault becomes the signup plan,
                        // upper-cased; later flags are ignored.
                        if (signupPlan.Length == 0 &&
                            item.TryGetProperty("IsSignupDefault", out var isDefault) &&
                            isDefault.ValueKind == JsonValueKind.True)
                        {
                            signupPlan = code.ToUpperInvariant();
                        }
                    }
                }

                var definitions = new Dictionary<string, EntitlementDefinition>(StringComparer.OrdinalIgnoreCase);
                if (data.TryGetProperty("Entitlements", out var entitlementList) && entitlementList.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in entitlementList.EnumerateArray())
                    {
                        var code = Text(item, "Code");
                        if (code.Length == 0)
                        {
                            continue;
                        }

                        definitions[code] = new EntitlementDefinition(
                            code,
                            Text(item, "Name"),
                            Text(item, "ValueType").ToUpperInvariant(),
                            Text(item, "Options"),
                            item.TryGetProperty("InstanceMayOverride", out var may) &&
                            may.ValueKind == JsonValueKind.True);
                    }
                }

                return new OrganizationPlanCatalogue(plans, definitions, signupPlan);
            }

            /// <summary>
            /// A missing or non-string property reads as an empty string.
            /// </summary>
            private static string Text(JsonElement element, string property)
            {
                return element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? ""
                    : "";
            }
        }
    }
}

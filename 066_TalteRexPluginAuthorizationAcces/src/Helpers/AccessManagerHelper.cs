/*
 * Answers access questions for a user against resources, actions and policies, on top of shared
 * static caches and a snapshot store. The central path is IsAuthorized. It initializes the access
 * manager, turns the request into subjects and evaluates the stored snapshot. When that gives no
 * decision, it builds a new snapshot from subjects, resource keys and action keys, hands it to the
 * store, evaluates again, and denies if there is still no answer. The listing methods enumerate
 * components or collections and call IsAuthorized once per action to fill permission maps.
 * IsPolicyAuthorized instead checks one policy dictionary directly against the user's subjects and
 * requested actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Plugin.Authorization.AccessManager.Builders;
using TalteRex.Plugin.Authorization.AccessManager.Evaluator;
using TalteRex.Plugin.Authorization.AccessManager.Models;
using TalteRex.Plugin.Authorization.AccessManager.Stores;

namespace TalteRex.Plugin.Authorization.AccessManager.Helpers;

public static class AccessManagerHelper
{
    /// <summary>
    /// Resets, in one call, every static cache the checks below read: the initializer, the resource
    /// and action builders, the subject policies and the snapshot store.
    /// </summary>
    public static void ClearAllCache()
    {
        AccessManagerInitializer.ClearCache();
        ResourceBuilder.ClearCache();
        ActionBuilder.ClearCache();
        SubjectPolicyStore.ClearCache();
        AuthorizationSnapshotStore.Clear();
    }

    /// <summary>
    /// Convenience overload that turns the HTTP request into an AuthorizationContext and delegates,
    /// so each call rebuilds that context from the request.
    /// </summary>
    public static Task<AuthorizationResult> IsAuthorized(
        string resourceType,
        string resourceName,
        string action,
        HttpContext httpContext,
        IComponentContext componentContext)
        => IsAuthorized(resourceType, resourceName, action, AuthorizationContextBuilder.Build(httpContext), componentContext);

    public static async Task<AuthorizationResult> IsAuthorized(
        string resourceType,
        string resourceName,
        string action,
        AuthorizationContext authContext,
        IComponentContext componentContext)
    {
        // Awaited on every call, before any cache or snapshot is read.
        await AccessManagerInitializer.InitializeAsync(componentContext);

        var snapshot = AuthorizationSnapshotStore.GetSnapshot();

        var subjects = SubjectBuilder.Build(authContext);

        // 1️⃣ Try snapshot FIRST
        var cachedResult = AuthorizationEvaluator.EvaluateSnapshot(
            snapshot,
            subjects,
            resourceType,
            resourceName,
            action);

        // A non-null result is returned as is, whether it allows or denies; only a null result (no
        // decision) falls through to the rebuild.
        if (cachedResult != null)
            return cachedResult;

        // 2️⃣ Build only if NOT found
        var resourceKeys = ResourceBuilder.Build(resourceType, resourceName);
        // Build takes no argument, so the action keys are not narrowed to the requested action.
        var actionKeys = ActionBuilder.Build();

        var newSnapshot = AuthorizationBuilder.Build(subjects, resourceKeys, actionKeys);

        // An empty build denies without touching the store, so the previously stored snapshot
        // stays in place.
        if (newSnapshot == null || newSnapshot.Count == 0)
        {
            return new AuthorizationResult { IsAuthorized = false };
        }

        // Stored before evaluating, so later calls with the same subjects can be answered at the
        // snapshot step.
        AuthorizationSnapshotStore.UpdateSnapshot(newSnapshot);

        var finalResult = AuthorizationEvaluator.EvaluateSnapshot(
            newSnapshot,
            subjects,
            resourceType,
            resourceName,
            action);

        if (finalResult != null)
            return finalResult;

        // Default deny when even the fresh snapshot yields no decision.
        return new AuthorizationResult { IsAuthorized = false };
    }

    // Every component as a policy resource: the core is a System resource, the others their kind.
    public static List<(string ResourceType, TalteRexComponentPackage Component)> ComponentResources(IComponentContext componentContext)
    {
        // A null component collection, and below any null list within it, is treated as empty
        // rather than throwing.
        var components = componentContext.GetAllComponents() ?? new TalteRexComponentCollection();
        var resources = new List<(string ResourceType, TalteRexComponentPackage Component)>();
        // Order is core first, then apps, plugins and providers; callers that take the first match
        // by code depend on this order.
        if (components.Core != null) resources.Add(("System", components.Core));
        resources.AddRange((components.Apps ?? new()).Select(c => ("App", c)));
        resources.AddRange((components.Plugins ?? new()).Select(c => ("Plugin", c)));
        resources.AddRange((components.Providers ?? new()).Select(c => ("Provider", c)));
        return resources;
    }

    // Running an action of a component needs Execute on that component as a resource.
    public static async Task<AuthorizationResult> IsActionAllowed(string componentCode, AuthorizationContext authContext, IComponentContext componentContext)
    {
        // Code match uses ordinal, case-sensitive equality and the first entry wins. When nothing
        // matches, the default tuple has a null Component, which gives the deny below.
        var resource = ComponentResources(componentContext).FirstOrDefault(r => r.Component.Code == componentCode);
        if (resource.Component == null)
            return new AuthorizationResult { IsAuthorized = false };

        return await IsAuthorized(resource.ResourceType, componentCode, "Execute", authContext, componentContext);
    }

    // Component code -> names of its actions, for the components the user may run.
    public static async Task<Dictionary<string, List<string>>> GetAllowedActions(AuthorizationContext authContext, IComponentContext componentContext)
    {
        // Keyed by component code; a later component with the same code overwrites an earlier
        // entry.
        var result = new Dictionary<string, List<string>>();
        var actions = componentContext.GetAllActions() ?? new List<TalteRexComponentAction>();

        foreach (var (resourceType, component) in ComponentResources(componentContext))
        {
            // The core is checked under resource type "System", the rest under "App", "Plugin" or
            // "Provider", always with the Execute action.
            var authResult = await IsAuthorized(resourceType, component.Code, "Execute", authContext, componentContext);
            if (!authResult.IsAuthorized)
                continue;

            // Actions are attributed to a component by case-insensitive AssemblyName match; an
            // allowed component with no matching actions still gets an entry with an empty list.
            result[component.Code] = actions
                .Where(a => string.Equals(a.AssemblyName, component.AssemblyName, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Name)
                .ToList();
        }

        return result;
    }

    public static async Task<Dictionary<string, AuthorizationPermission>> GetAuthorizationByResourceType(
        ResourceType resourceType,
        HttpContext context,
        IComponentContext componentContext)
    {
        // Collection names come from the database provider; component kinds come from component
        // codes. Any other ResourceType value yields no names, so the returned dictionary is
        // empty.
        List<string> resourceNames = resourceType switch
        {
            ResourceType.Collection => await GetCollectionsList(componentContext),
            ResourceType.Plugin => componentContext.GetAllComponents().Plugins?.Select(x => x.Code).ToList() ?? new List<string>(),
            ResourceType.Provider => componentContext.GetAllComponents().Providers?.Select(x => x.Code).ToList() ?? new List<string>(),
            ResourceType.App => componentContext.GetAllComponents().Apps?.Select(x => x.Code).ToList() ?? new List<string>(),
            _ => new List<string>()
        };

        var result = new Dictionary<string, AuthorizationPermission>();

        // Each action is checked with its own IsAuthorized call, so a resource costs six full
        // checks, each rebuilding the auth context from the request.
        var actionsToCheck = new[] { "Read", "Write", "Update", "Delete", "Execute", "Access" };

        foreach (var resourceName in resourceNames)
        {
            var permission = new AuthorizationPermission();

            foreach (var action in actionsToCheck)
            {
                var authResult = await IsAuthorized(
                    resourceType.ToString(),
                    resourceName,
                    action,
                    context,
                    componentContext);

                // Maps the action string onto the matching flag; the strings here must stay
                // identical to those in actionsToCheck or the flag silently stays at its default.
                switch (action)
                {
                    case "Read": permission.Read = authResult.IsAuthorized; break;
                    case "Write": permission.Write = authResult.IsAuthorized; break;
                    case "Update": permission.Update = authResult.IsAuthorized; break;
                    case "Delete": permission.Delete = authResult.IsAuthorized; break;
                    case "Execute": permission.Execute = authResult.IsAuthorized; break;
                    case "Access": permission.Access = authResult.IsAuthorized; break;
                }
            }

            // Duplicate resource names overwrite; the last permission set computed wins.
            result[resourceName] = permission;
        }

        return result;
    }

    /// <summary>
    /// Runs the database provider's collections-list action and reads its Data as a list of names.
    /// Data of any other type ends up as an empty list.
    /// </summary>
    private static async Task<List<string>> GetCollectionsList(IComponentContext componentContext)
    {
        var collectionsListActionRequest = new TalteRexComponentActionRequest()
        {
            Action = TalteRex.Abstractions.Core.ProviderActionsExtension.Provider(
                TalteRex.Abstractions.Core.Actions.Get()
            ).Database().GetCollectionsList
        };

        var apiResult = await componentContext.Actions.RunAction(collectionsListActionRequest, (APIResult)null);
        var existingCollections = apiResult.Data as List<string>;

        // Both a null and an empty list come back as a new empty list; a non-empty list is
        // returned as received.
        return existingCollections?.Count == 0 ? new List<string>() : existingCollections ?? new List<string>();
    }

    /// <summary>
    /// Result is keyed first by resource type name ("App", "Plugin", "Provider") and then by
    /// component code. The core component and collections are not included here.
    /// </summary>
    public static async Task<Dictionary<string, Dictionary<string, AuthorizationPermission>>>
    GetComponentsAuthorization(
        HttpContext httpContext,
        IComponentContext componentContext)
    {
        var result = new Dictionary<string, Dictionary<string, AuthorizationPermission>>();

        var components = componentContext.GetAllComponents() ?? new TalteRexComponentCollection();

        var resourceTypeNames = new Dictionary<ResourceType, List<string>>
        {
            [ResourceType.App] = components.Apps?.Select(x => x.Code).ToList() ?? new List<string>(),
            [ResourceType.Plugin] = components.Plugins?.Select(x => x.Code).ToList() ?? new List<string>(),
            [ResourceType.Provider] = components.Providers?.Select(x => x.Code).ToList() ?? new List<string>(),
        };

        // Execute is not among these actions, so permission.Execute keeps its default value in
        // this result.
        var actions = new[] { "Access", "Read", "Write", "Update", "Delete" };

        foreach (var resourceTypeEntry in resourceTypeNames)
        {
            var resourceType = resourceTypeEntry.Key;
            var resourceList = resourceTypeEntry.Value;

            var resourceResults = new Dictionary<string, AuthorizationPermission>();

            foreach (var resourceName in resourceList)
            {
                var permission = new AuthorizationPermission();

                foreach (var action in actions)
                {
                    var authResult = await IsAuthorized(
                        resourceType.ToString(),
                        resourceName,
                        action,
                        httpContext,
                        componentContext
                    );

                    switch (action)
                    {
                        case "Read": permission.Read = authResult.IsAuthorized; break;
                        case "Write": permission.Write = authResult.IsAuthorized; break;
                        case "Update": permission.Update = authResult.IsAuthorized; break;
                        case "Delete": permission.Delete = authResult.IsAuthorized; break;
                        case "Access": permission.Access = authResult.IsAuthorized; break;
                    }
                }

                resourceResults[resourceName] = permission;
            }

            // ResourceType.ToString() gives the enum member name, which is also the resource type
            // string passed to IsAuthorized above.
            result[resourceType.ToString()] = resourceResults;
        }

        return result;
    }

    /// <summary>
    /// Decides whether one policy, given as loose key/value data, grants the requested actions to
    /// the current user, logging each decision point to the console. The stored snapshot is not
    /// used.
    /// </summary>
    public static async Task<bool> IsPolicyAuthorized(
        Dictionary<string, object> policy,
        List<string> actions,
        HttpContext context,
        IComponentContext componentContext)
    {
        Console.WriteLine("[AccessManager][IsPolicyAuthorized] START");

        // Missing policy, user or component context denies immediately, before any initialization.
        if (policy == null || policy.Count == 0 || context?.User == null || componentContext == null)
        {
            Console.WriteLine($"[AccessManager][IsPolicyAuthorized] DENY — null inputs. policyNull={policy == null} policyCount={policy?.Count ?? -1} userNull={context?.User == null} componentContextNull={componentContext == null}");
            return false;
        }

        await AccessManagerInitializer.InitializeAsync(componentContext);

        // Copying into a case-insensitive dictionary lets "Effect", "effect" or "EFFECT" all be
        // found; null values become empty strings.
        var policyDict = ToObjectDictionary(policy);
        var policyName = GetPolicyString(policyDict, "Name");

        var effect = GetPolicyString(policyDict, "Effect");
        // A missing or blank Effect counts as Allow; any other value, e.g. "Deny", makes the
        // method return false below.
        if (string.IsNullOrWhiteSpace(effect))
        {
            effect = "Allow";
        }

        Console.WriteLine($"[AccessManager][IsPolicyAuthorized] Policy='{policyName}' Effect='{effect}' Subject='{GetPolicyString(policyDict, "Subject")}' Action='{GetPolicyString(policyDict, "Action")}' requestedActions=[{string.Join(",", actions ?? new List<string>())}]");

        if (!effect.Equals("Allow", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine($"[AccessManager][IsPolicyAuthorized] DENY — Effect is '{effect}' (only Allow grants scopes)");
            return false;
        }

        var authContext = AuthorizationContextBuilder.Build(context);

        Console.WriteLine($"[AccessManager][IsPolicyAuthorized] User UserId={authContext.UserId} IsRoot={authContext.IsRoot} Username='{authContext.Username}' Email='{authContext.Email}' RoleIds=[{string.Join(",", authContext.RoleIds ?? new List<Guid>())}]");

        var subjects = SubjectBuilder.Build(authContext);
        Console.WriteLine($"[AccessManager][IsPolicyAuthorized] Matched subjects count={subjects.Count}: [{string.Join(" | ", subjects.Select(s => s.Id + "=>" + s.Subject))}]");

        // A user with no subjects is denied even when the policy subject is "*".
        if (subjects.Count == 0)
        {
            Console.WriteLine("[AccessManager][IsPolicyAuthorized] DENY — no subject components matched the logged-in user");
            return false;
        }

        var policySubject = GetPolicyString(policyDict, "Subject");
        // "*" matches any user who has at least one subject; otherwise some subject Id must equal
        // the policy Subject, ignoring case.
        var subjectMatches =
            string.Equals(policySubject, "*", StringComparison.OrdinalIgnoreCase) ||
            subjects.Any(s => string.Equals(s.Id, policySubject, StringComparison.OrdinalIgnoreCase));

        if (!subjectMatches)
        {
            Console.WriteLine($"[AccessManager][IsPolicyAuthorized] DENY — policy Subject '{policySubject}' does not match user subjects [{string.Join(",", subjects.Select(s => s.Id))}]");
            return false;
        }

        Console.WriteLine($"[AccessManager][IsPolicyAuthorized] Subject match OK (policySubject='{policySubject}')");

        // Requested actions are cleaned: blanks dropped, trimmed, deduplicated ignoring case.
        // Example: ["Read ", "read", ""] becomes ["Read"].
        var requestedActions = (actions ?? new List<string>())
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With nothing requested, a subject match alone grants.
        if (requestedActions.Count == 0)
        {
            Console.WriteLine("[AccessManager][IsPolicyAuthorized] ALLOW — subject matched and scope has no Actions constraint");
            return true;
        }

        var policyAction = GetPolicyString(policyDict, "Action");
        // A blank or "*" policy Action covers every requested action.
        if (string.IsNullOrWhiteSpace(policyAction) || policyAction.Trim() == "*")
        {
            Console.WriteLine("[AccessManager][IsPolicyAuthorized] ALLOW — policy Action is empty or *");
            return true;
        }

        // The policy Action is a comma list of action component IDs. Example: "a1, a2,," gives the
        // set {a1, a2}.
        var policyActionIds = policyAction
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(a => a.Trim())
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var coveredNames = ResolveActionNamesCoveredByPolicy(policyActionIds);

        Console.WriteLine($"[AccessManager][IsPolicyAuthorized] Policy action component IDs=[{string.Join(",", policyActionIds)}]");
        Console.WriteLine($"[AccessManager][IsPolicyAuthorized] Covered action names/values=[{string.Join(",", coveredNames)}]");
        Console.WriteLine($"[AccessManager][IsPolicyAuthorized] Requested scope actions=[{string.Join(",", requestedActions)}]");

        // All requested actions must be covered; a single missing one denies the whole request.
        var missing = requestedActions.Where(a => !coveredNames.Contains(a)).ToList();

        if (missing.Count > 0)
        {
            Console.WriteLine($"[AccessManager][IsPolicyAuthorized] DENY — scope Actions not covered by policy: missing=[{string.Join(",", missing)}]");
            return false;
        }

        Console.WriteLine("[AccessManager][IsPolicyAuthorized] ALLOW — subject + actions covered");
        return true;
    }

    /// <summary>
    /// Collects every name a policy's action IDs stand for: each matching action record contributes
    /// its own Id plus every token of its Actions text. IDs with no matching record contribute
    /// nothing.
    /// </summary>
    private static HashSet<string> ResolveActionNamesCoveredByPolicy(HashSet<string> policyActionIds)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var match in ActionBuilder.Build())
        {
            if (!policyActionIds.Contains(match.Id))
            {
                continue;
            }

            names.Add(match.Id);

            if (string.IsNullOrWhiteSpace(match.Actions))
            {
                continue;
            }

            // Tokens may be "Key=Value"; register both sides of every token.
            foreach (var token in match.Actions.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = token.Trim();

                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    continue;
                }

                // Splits at the first '=' only. Example: "Read=GET" adds "Read" and "GET", "=GET"
                // adds only "GET", and "a=b=c" adds "a" and "b=c".
                var split = trimmed.IndexOf('=');

                if (split < 0)
                {
                    names.Add(trimmed);
                    continue;
                }

                var key = trimmed[..split].Trim();
                var value = trimmed[(split + 1)..].Trim();

                if (!string.IsNullOrWhiteSpace(key))
                {
                    names.Add(key);
                }

                if (!string.IsNullOrWhiteSpace(value))
                {
                    names.Add(value);
                }
            }
        }

        return names;
    }

    /// <summary>
    /// Keys that differ only in case collapse into one entry; the key enumerated last wins, since
    /// indexer assignment overwrites instead of throwing.
    /// </summary>
    private static Dictionary<string, object> ToObjectDictionary(Dictionary<string, object> policy)
    {
        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        foreach (var key in policy.Keys)
        {
            var value = policy[key];
            result[key] = value ?? string.Empty;
        }

        return result;
    }

    /// <summary>
    /// Non-string values are converted with ToString and trimmed, so a number 5 reads as "5". A
    /// missing key or null value gives an empty string.
    /// </summary>
    private static string GetPolicyString(Dictionary<string, object> policy, string key)
    {
        return policy.TryGetValue(key, out var value) && value != null
            ? value.ToString()?.Trim() ?? string.Empty
            : string.Empty;
    }
}

/*
 * Decides a request against the snapshot from AuthorizationBuilder by checking each subject's rule
 * strings for the given resource type, resource name and action. A matching deny for any subject
 * ends the check with IsAuthorized false. Otherwise any matching allow yields IsAuthorized true,
 * and no match at all yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Plugin.Authorization.AccessManager.Models;

namespace TalteRex.Plugin.Authorization.AccessManager.Evaluator;

public static class AuthorizationEvaluator
{
    public static AuthorizationResult EvaluateSnapshot(
        Dictionary<string, List<string>> snapshot,
        List<SubjectMatch> subjects,
        string resourceType,
        string resourceName,
        string action)
    {
        var allowed = false;

        foreach (var subject in subjects)
        {
            if (!snapshot.TryGetValue(subject.Subject, out var rules))
                continue;

            if (rules.Any(r => RuleMatches(r, resourceType, resourceName, action, "deny")))
                return new AuthorizationResult { IsAuthorized = false };

            if (rules.Any(r => RuleMatches(r, resourceType, resourceName, action, "allow")))
                allowed = true;
        }

        return allowed ? new AuthorizationResult { IsAuthorized = true } : null;
    }

    private static bool RuleMatches(
        string rule,
        string resourceType,
        string resourceName,
        string action,
        string effect)
    {
        // A rule reads "effect:resource:action". "allow:*:*" matches everything for its effect,
        // while a two-part rule such as "allow:*" never matches.
        var parts = rule.Split(':', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length < 2)
            return false;

        if (!parts[0].Equals(effect, StringComparison.OrdinalIgnoreCase))
            return false;

        if (parts.Length == 3 && parts[1] == "*" && parts[2] == "*")
            return true;

        if (parts.Length < 3)
            return false;

        var resourceSegment = parts[1];
        var actionSegment = parts[2];

        var resourceParts = resourceSegment.Split(',');
        // Because && binds tighter than ||, a non-wildcard resource needs both entries:
        // "ResourceType=doc,ResourceName=a" matches type doc with name A. The action comparison
        // also ignores case, so READ matches read.
        var resourceMatch =
            resourceSegment == "*" ||
            resourceParts.Contains($"ResourceType={resourceType}", StringComparer.OrdinalIgnoreCase) &&
            resourceParts.Contains($"ResourceName={resourceName}", StringComparer.OrdinalIgnoreCase);

        var actionMatch =
            actionSegment == "*" ||
            actionSegment.Equals(action, StringComparison.OrdinalIgnoreCase);

        return resourceMatch && actionMatch;
    }
}

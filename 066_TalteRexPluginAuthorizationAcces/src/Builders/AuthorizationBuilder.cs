/*
 * Builds the authorization snapshot by crossing each subject's stored policies with the given
 * resource and action matches. The result is rule strings of the form "Effect:Resource:ACTIONKEY",
 * keyed by the subject's Subject value. Policies come from SubjectPolicyStore by subject Id, and
 * the action matches have the shape ActionBuilder produces.
 * AuthorizationEvaluator.EvaluateSnapshot reads the resulting dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalteRex.Plugin.Authorization.AccessManager.Models;
using TalteRex.Plugin.Authorization.AccessManager.Stores;

namespace TalteRex.Plugin.Authorization.AccessManager.Builders;

public static class AuthorizationBuilder
{
    public static Dictionary<string, List<string>> Build(
        List<SubjectMatch> subjects,
        List<ResourceMatch> resources,
        List<ActionMatch> actions)
    {
        var snapshot = new Dictionary<string, List<string>>();

        var hasResources = resources != null && resources.Count > 0;
        var hasActions = actions != null && actions.Count > 0;

        // Subjects are visited in Subject order. When two subjects share a Subject value they
        // write to the same key, and the later one that produces rules replaces the earlier list.
        foreach (var subject in subjects.OrderBy(s => s.Subject))
        {
            var policies = SubjectPolicyStore.GetPoliciesForSubject(subject.Id);

            if (policies.Count == 0)
                continue;

            var ruleStrings = new List<string>();

            foreach (var policy in policies)
            {
                if (policy == null) continue;

                if (policy.Resources == null || policy.Actions == null)
                    continue;

                var policyHasResourceWildcard = policy.Resources.Contains("*");
                var policyHasActionWildcard = policy.Actions.Contains("*");

                // With no resources supplied, a single "*" placeholder stands in. The check below
                // then passes only for policies that list "*" themselves, because hasResources is
                // false.
                var resourcesToCheck = hasResources
                    ? resources
                    : new List<ResourceMatch> { new ResourceMatch { Id = "*", Resource = "*" } };

                // The "*" action placeholder is selected only by a policy that lists "*" among its
                // actions.
                var actionsToCheck = hasActions
                    ? actions
                    : new List<ActionMatch> { new ActionMatch { Id = "*", Actions = "*" } };

                foreach (var resource in resourcesToCheck)
                {
                    var resourceAllowed =
                        policyHasResourceWildcard ||
                        (hasResources &&
                         policy.Resources.Any(r =>
                             string.Equals(r, resource.Id, System.StringComparison.OrdinalIgnoreCase)));

                    if (!resourceAllowed)
                        continue;

                    foreach (var actionMatch in actionsToCheck.OrderBy(a => a.Actions))
                    {
                        var actionAllowed =
                            policyHasActionWildcard ||
                            policy.Actions.Any(a =>
                                string.Equals(a, actionMatch.Id, System.StringComparison.OrdinalIgnoreCase));

                        if (!actionAllowed)
                            continue;

                        var resourcePart =
                            policyHasResourceWildcard
                                ? "*"
                                : resource.Resource;

                        // Keys are the attribute names from the ActionMatch string, uppercased:
                        // "Read=true,Write=x" yields READ and WRITE, and the values after "=" are
                        // dropped.
                        var actionKeys =
                            policyHasActionWildcard
                                ? new List<string> { "*" }
                                : actionMatch.Actions
                                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                                    .Select(a => a.Split('=')[0].Trim().ToUpperInvariant())
                                    .ToList();

                        foreach (var actionKey in actionKeys)
                        {
                            // Example: Effect allow with a wildcard resource and key READ gives
                            // "allow:*:READ".
                            var rule =
                                $"{policy.Effect}:{resourcePart}:{actionKey}";

                            ruleStrings.Add(rule);
                        }
                    }
                }
            }

            if (ruleStrings.Count > 0)
            {
                // Duplicates from overlapping policies are removed, and subjects that produced no
                // rules get no entry.
                snapshot[subject.Subject] = ruleStrings.Distinct().ToList();
            }
        }

        return snapshot;
    }
}

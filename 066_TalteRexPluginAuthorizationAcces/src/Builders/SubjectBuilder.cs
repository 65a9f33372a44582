/*
 * Matches the subject components of the policy index against the user being authorized, recomputed
 * on every call with no cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalteRex.Plugin.Authorization.AccessManager.Helpers;
using TalteRex.Plugin.Authorization.AccessManager.Models;
using TalteRex.Plugin.Authorization.AccessManager.Stores;

namespace TalteRex.Plugin.Authorization.AccessManager.Builders;

public static class SubjectBuilder
{
    // Subject components whose every attribute condition holds for the user.
    public static List<SubjectMatch> Build(AuthorizationContext context)
    {
        // Booleans become "True" or "False" through ToString and role ids are joined with commas,
        // so two ids give one text like "id1,id2", and conditions compare against those texts.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Username"] = context.Username,
            ["Fullname"] = context.Fullname,
            ["Email"] = context.Email,
            ["IsVerified"] = context.IsVerified.ToString(),
            ["IsRoot"] = context.IsRoot.ToString(),
            ["Role"] = string.Join(",", context.RoleIds)
        };

        // Id and Subject both take the component's Id, an empty string when it is null.
        return PolicyIndexStore.GetComponentsByType("Subject")
            .Where(component => PolicyHelper.Matches(component.AllAttributes, values))
            .Select(component => new SubjectMatch
            {
                Id = component.ComponentData["Id"]?.ToString() ?? "",
                Subject = component.ComponentData["Id"]?.ToString() ?? ""
            })
            .ToList();
    }
}

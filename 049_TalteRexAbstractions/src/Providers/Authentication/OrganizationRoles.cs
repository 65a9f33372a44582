/*
 * Keeps the fixed set of organization roles and maps free-form role text onto it.
 * Member-management rights are then decided from the mapped role.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalteRex.Abstractions.Providers.Authentication
{
    /// <summary>
    /// Canonical organization role names (compared case-insensitively).
    /// </summary>
    public static class OrganizationRoles
    {
        public const string Owner = "Owner";
        public const string Admin = "Admin";
        public const string Member = "Member";

        public static readonly IReadOnlyList<string> All = new[] { Owner, Admin, Member };

        /// <summary>Normalizes a role name to its canonical form, or null when it isn't a known role.</summary>
        public static string? Normalize(string? role)
            => All.FirstOrDefault(r => string.Equals(r, role?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Whether a role is allowed to add/remove/assign organization members. Owners and Admins manage;
        /// other roles don't.
        /// </summary>
        public static bool CanManageMembers(string? role)
        {
            // Normalizing first makes the check ignore surrounding spaces and letter case. For
            // example, " admin " becomes "Admin" and passes, while "member" becomes "Member" and
            // fails, and unknown text or null becomes null and fails.
            var r = Normalize(role);
            return r == Owner || r == Admin;
        }
    }
}

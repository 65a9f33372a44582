/*
 * Declares the plugin contract that the authorization provider delegates to, plus the result and
 * request models exchanged with it. HasInstanceAccessModel carries exactly the fields
 * InstanceAccess fills in. AuthorizationResult is the typed reply that InstanceAccess checks for
 * first.
 */
using TalteRex.Abstractions.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Providers.Authorization
{
    public interface IAuthorizationProviderPlugin
    {
        Task<AuthorizationResult> IsActionAllowed(string componentCode, string actionName);
        string GetComponentCode(string actionName);
        Task<Dictionary<string, List<string>>> GetAllowedActions();
        Task<Dictionary<string, List<string>>> GetAllowedActionsForUser(GetAllowedActionsForUserModel user);
        Task<Dictionary<string, AuthorizationPermission>> GetAuthorizationByResourceType(ResourceType resourceType);
        /// <summary>
        /// The default denies, so a plugin that does not override it refuses every instance-wide
        /// check.
        /// </summary>
        Task<AuthorizationResult> HasInstanceAccess(Guid userId, string? componentCode, string actionName)
            => Task.FromResult(new AuthorizationResult { IsAuthorized = false });
    }

    public class AuthorizationResult
    {
        public bool IsAuthorized { get; set; }
        public Dictionary<string, dynamic> Conditions { get; set; }
        /// <summary>
        /// Starts out denied with an empty Conditions map, so a result that is never filled in
        /// grants nothing.
        /// </summary>
        public AuthorizationResult()
        {
            this.IsAuthorized = false;
            this.Conditions = new Dictionary<string, dynamic>();
        }
    }

    public class GetAllowedActionsForUserModel
    {
        public Guid UserId { get; set; }
        public string Username { get; set; } = "";
        public string Email { get; set; } = "";
        public string Fullname { get; set; } = "";
        public bool IsVerified { get; set; }
        public Guid? OrganizationId { get; set; }
        public bool HasInstanceRole { get; set; }
        public List<Guid> RoleIds { get; set; } = new List<Guid>();
    }

    public class IsActionAllowedModel
    {
        /// <summary>
        /// ComponentCode may be null, while ActionName defaults to an empty string rather than
        /// null.
        /// </summary>
        public string? ComponentCode { get; set; }
        public string ActionName { get; set; } = "";
    }

    public class HasInstanceAccessModel
    {
        public Guid UserId { get; set; }
        public string? ComponentCode { get; set; }
        public string ActionName { get; set; } = "";
    }
}

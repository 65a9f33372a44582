/*
 * User record exchanged by the create and update requests, holding profile fields and the assigned
 * role ids.
 */
using System;
using System.Collections.Generic;

namespace TalteRex.Plugin.Authentication.Identity.Models;

public class IdentityAuthenticationPluginUser
{
    public Guid? Id {get;set;}
    public string? Username {get;set;}
    public string? Fullname { get; set; }
    public string? Email { get; set; }
    public string? Password { get; set; }
    public string? Address { get; set; }
    public bool EmailVerified { get; set; } = false;
    public string? Phone { get; set; }
    public Guid? Photo { get; set; }
    /// <summary>
    /// Starts empty rather than null, so it can be enumerated without a null check.
    /// </summary>
    public List<Guid> RoleIds { get; set; } = [];
}

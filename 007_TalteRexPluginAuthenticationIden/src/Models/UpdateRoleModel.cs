/*
 * Request body for updating the role with the given Id using a loosely typed field map.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models;
using System;
using System.Collections.Generic;
using TalteRex.Plugin.Authentication.Identity;


public class UpdateRoleModel
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public Dictionary<string, object>? Data { get; set; }
}

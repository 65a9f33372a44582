/*
 * Request body that creates a role from a loosely typed field map.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models;
using System.Collections.Generic;
using TalteRex.Plugin.Authentication.Identity;


public class CreateRoleModel
{
    public Dictionary<string, object>? Data { get; set; }
}

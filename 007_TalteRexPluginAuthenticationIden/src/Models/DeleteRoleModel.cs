/*
 * Request body naming, by Id, the role to delete.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models;
using System;
using TalteRex.Plugin.Authentication.Identity;


public class DeleteRoleModel
{
    public Guid Id { get; set; }
}

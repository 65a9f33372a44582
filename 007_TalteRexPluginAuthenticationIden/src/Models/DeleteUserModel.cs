/*
 * User-deletion request with a single Id and an Ids list that stays null unless supplied.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models;
using System;
using System.Collections.Generic;

public class DeleteUserModel
{
    public Guid Id { get; set; }
    public List<Guid> Ids { get; set; }
}

/*
 * Request body naming, by Id, the user to send a verification email to.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models;
using System;


public class SendVerificationEmailModel
{
    public Guid Id { get; set; }
}

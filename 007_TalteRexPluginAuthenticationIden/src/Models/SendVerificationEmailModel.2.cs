/*
 * Names, by Id, the user to whom a verification email is sent.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class SendVerificationEmailModel
    {
        public Guid Id { get; set; }
    }
}

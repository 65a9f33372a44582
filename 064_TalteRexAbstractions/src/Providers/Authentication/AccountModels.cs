namespace TalteRex.Abstractions.Providers.Authentication
{
    public class SignupModel
    {
        public string? Username { get; set; }
        public string? Email { get; set; }
        public string? Password { get; set; }
        public string? Fullname { get; set; }
        public string? InvitationToken { get; set; }
        /// <summary>Set by an external sign-in plugin: the account is created without a password of the user's choosing.</summary>
        public bool IsExternalAuth { get; set; }
        public string? ExternalProvider { get; set; }
        public string? ExternalSubject { get; set; }
    }

    public class ResetPasswordModel
    {
        public string? Token { get; set; }
        public string? Password { get; set; }
        public string? ConfirmPassword { get; set; }
    }

    public class ChangePasswordModel
    {
        public string? OldPassword { get; set; }
        public string? Password { get; set; }
        public string? ConfirmPassword { get; set; }
    }

    public class LinkExternalIdentityModel
    {
        public string? Provider { get; set; }
        public string? Subject { get; set; }
        public string? SubjectId { get; set; }
        public string? Email { get; set; }
        public string? Password { get; set; }
        public string? Code { get; set; }
        public string? LinkIntentToken { get; set; }
    }

    public class GetUsersByIdsModel
    {
        public List<Guid> Ids { get; set; } = new();
    }
}

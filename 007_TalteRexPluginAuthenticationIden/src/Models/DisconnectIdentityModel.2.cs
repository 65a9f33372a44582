namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class DisconnectIdentityModel
    {
        public string Provider { get; set; } = "";
        /// <summary>Required when the user has a usable password.</summary>
        public string? Password { get; set; }
        /// <summary>MFA TOTP code when MFA is enabled.</summary>
        public string? Code { get; set; }
    }
}

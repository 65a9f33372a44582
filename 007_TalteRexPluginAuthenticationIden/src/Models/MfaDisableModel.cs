namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class MfaDisableModel
    {
        /// <summary>TOTP code or recovery code.</summary>
        public string? Code { get; set; }
        /// <summary>Current password (or "none" when only the authenticator app is used).</summary>
        public string Password { get; set; } = "";
    }
}

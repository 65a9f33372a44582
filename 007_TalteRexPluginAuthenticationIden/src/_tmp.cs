namespace TalteRex.Plugin.Authentication.Identity;
public partial class IdentityAuthenticationPlugin {
 public Task<APIResult> ResumeLastSession() => null!;
 public Task<APIResult> LoadSessionUsingJwt(Guid id) => null!;
 public Task<APIResult> GetUserInformation() => null!;
}

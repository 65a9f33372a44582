/*
 * Success codes for the profile app in the OBROVIK_APP_PROFILE_SUCCESS_CODE group. They are reached
 * through the ProfileApp() extension, as in the PASSWORD_CHANGED that ChangePassword returns.
 */
namespace TalteRex.App.Profile;

using TalteRex.Abstractions.Core;

public class ProfileAppSuccessCode : SuccessCodeBase
{
    public readonly SuccessCode PASSWORD_CHANGED = new(4001);
    public readonly SuccessCode PASSWORD_RESET_CODE_SENT = new(1011);

    public ProfileAppSuccessCode() : base("OBROVIK_APP_PROFILE_SUCCESS_CODE")
    {
    }
}

public static class ProfileAppSuccessCodeExtension
{
    public static ProfileAppSuccessCode ProfileApp(this ISuccessCode successCode)
    {
        return successCode.Extend<ProfileAppSuccessCode>();
    }
}

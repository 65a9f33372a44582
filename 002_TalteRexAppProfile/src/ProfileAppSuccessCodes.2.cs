/*
 * Defines the profile module's success codes in the same Code, Message and Type shape as its error
 * codes, reached through an extension on the host's SuccessCodes registry.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Profile;

public class ProfileAppSuccessCodes
{
    public readonly SuccessCode PROFILE_PICTURE_FOUND = new SuccessCode { Code = "PROFILE_PICTURE_FOUND", Message = "OBROVIK_APP_PROFILE_PROFILE_PICTURE_FOUND", Type = "Profile" };
    public readonly SuccessCode COVER_PHOTO_FOUND = new SuccessCode { Code = "COVER_PHOTO_FOUND", Message = "OBROVIK_APP_PROFILE_COVER_PHOTO_FOUND", Type = "Profile" };
    public readonly SuccessCode ROLES_FOUND = new SuccessCode { Code = "ROLES_FOUND", Message = "OBROVIK_APP_PROFILE_ROLES_FOUND", Type = "Profile" };
    public readonly SuccessCode PASSWORD_CHANGED = new SuccessCode { Code = "PASSWORD_CHANGED", Message = "OBROVIK_APP_PROFILE_PASSWORD_CHANGED", Type = "Profile" };
    public readonly SuccessCode EMAIL_CHANGED = new SuccessCode { Code = "EMAIL_CHANGED", Message = "OBROVIK_APP_PROFILE_EMAIL_CHANGED", Type = "Profile" };
}
    
public static class ProfileAppSuccessCodeExtension
{
    /// <summary>
    /// Shares the name ProfileApp with the error-code extension, and the compiler chooses between
    /// them by receiver type. Each call here builds a fresh instance.
    /// </summary>
    public static ProfileAppSuccessCodes ProfileApp(this SuccessCodes sc)
    {
        ProfileAppSuccessCodes blogAppSuccessCodes = new ProfileAppSuccessCodes();
        return blogAppSuccessCodes;
    }
}

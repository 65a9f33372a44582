/*
 * Gives each profile action a string key, grouped in one object that callers reach through an
 * extension on the host's AppActions registry. Every key is OBROVIK_APP_PROFILE_ followed by the
 * action name in upper case.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Profile;

public class ProfileAppActions
{
    public string GetUserDetail = "OBROVIK_APP_PROFILE_GET_USER_DETAIL";
    public string GetUserMedia = "OBROVIK_APP_PROFILE_GET_USER_MEDIA";
    public string UpdateProfileCover = "OBROVIK_APP_PROFILE_UPDATE_PROFILE_COVER";
    public string RemoveProfileCover = "OBROVIK_APP_PROFILE_REMOVE_PROFILE_COVER";
    public string UpdateUsername = "OBROVIK_APP_PROFILE_UPDATE_USERNAME";
    public string UpdateProfilePicture = "OBROVIK_APP_PROFILE_UPDATE_PROFILE_PICTURE";
    public string RemoveProfilePicture = "OBROVIK_APP_PROFILE_REMOVE_PROFILE_PICTURE";
    public string UpdateUserProfile = "OBROVIK_APP_PROFILE_UPDATE_USER_PROFILE";
    public string GetUserProfile = "OBROVIK_APP_PROFILE_GET_USER_PROFILE";
    public string InsertUserProfile = "OBROVIK_APP_PROFILE_INSERT_USER_PROFILE";
    public string ChangeEmail = "OBROVIK_APP_PROFILE_CHANGE_EMAIL";
    public string ChangePassword = "OBROVIK_APP_PROFILE_CHANGE_PASSWORD";
}
public static class ProfileAppActionsExtension
{
    /// <summary>
    /// The receiver is not used, and every call builds a new instance, so a value assigned to a
    /// field on one returned object is not seen by the next call.
    /// </summary>
    public static ProfileAppActions Profile(this AppActions ev)
    {
        ProfileAppActions blogAppActions = new ProfileAppActions();
        return blogAppActions;
    }
}

/*
 * Defines the string identifier for each profile action, from reading user details and media to
 * changing pictures, covers, names, email and password. It hands them out through an extension on
 * the shared AppActions registry.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Profile
{
    #region App Actions
    public class ProfileAppActions {
        //  App Actions
        public string GetUserDetail = "OBROVIK_APP_PROFILE_GET_USER_DETAIL";
        public string GetUserMedia = "OBROVIK_APP_PROFILE_GET_USER_MEDIA";
        public string UpdateProfileCover = "OBROVIK_APP_PROFILE_UPDATE_PROFILE_COVER";
        public string RemoveProfileCover = "OBROVIK_APP_PROFILE_REMOVE_PROFILE_COVER";
        public string UpdateUsername = "OBROVIK_APP_PROFILE_UPDATE_USERNAME";
        public string UpdateFullname = "OBROVIK_APP_PROFILE_UPDATE_FULLNAME";
        public string UpdateProfilePicture = "OBROVIK_APP_PROFILE_UPDATE_PROFILE_PICTURE";
        public string RemoveProfilePicture = "OBROVIK_APP_PROFILE_REMOVE_PROFILE_PICTURE";
        public string UpdateUserProfile = "OBROVIK_APP_PROFILE_UPDATE_USER_PROFILE";
        public string GetUserProfile = "OBROVIK_APP_PROFILE_GET_USER_PROFILE";
        public string InsertUserProfile = "OBROVIK_APP_PROFILE_INSERT_USER_PROFILE";
        public string ChangeEmail = "OBROVIK_APP_PROFILE_CHANGE_EMAIL";
        public string ChangePassword = "OBROVIK_APP_PROFILE_CHANGE_PASSWORD";
    }

    public static class ProfileAppActionsExtension {
        /// <summary>
        /// Every call builds a new ProfileAppActions, so a caller reads the values set by the field
        /// initializers above.
        /// </summary>
        public static ProfileAppActions Profile(this AppActions ev) { 
            return new ProfileAppActions();
        }
    }
    #endregion
}

/*
 * Groups the profile plugin's action names as string fields on ProfilePluginActions and reaches
 * them through a Profile() extension on ProviderActions, for example
 * providerActions.Profile().ChangeEmail. Every value is the OBROVIK_PLUGIN_PROFILE_ prefix followed by
 * the action in upper snake case.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Profile
{
    public class ProfilePluginActions
    {
        // User Profile
        public string GetUserDetail = "OBROVIK_PLUGIN_PROFILE_GET_USER_DETAIL";

        public string GetUserMedia = "OBROVIK_PLUGIN_PROFILE_GET_USER_MEDIA";
        public string UpdateProfileCover = "OBROVIK_PLUGIN_PROFILE_UPDATE_PROFILE_COVER";
        public string RemoveProfileCover = "OBROVIK_PLUGIN_PROFILE_REMOVE_PROFILE_COVER";
        public string UpdateUsername = "OBROVIK_PLUGIN_PROFILE_UPDATE_USERNAME";
        public string UpdateProfilePicture = "OBROVIK_PLUGIN_PROFILE_UPDATE_PROFILE_PICTURE";
        public string RemoveProfilePicture = "OBROVIK_PLUGIN_PROFILE_REMOVE_PROFILE_PICTURE";
        public string UpdateUserProfile = "OBROVIK_PLUGIN_PROFILE_UPDATE_USER_PROFILE";
        public string GetUserProfile = "OBROVIK_PLUGIN_PROFILE_GET_USER_PROFILE";
        public string InsertUserProfile = "OBROVIK_PLUGIN_PROFILE_INSERT_USER_PROFILE";
        // Account Info Endpoints
        public string ChangeEmail = "OBROVIK_PLUGIN_PROFILE_CHANGE_EMAIL";
        public string ChangePassword = "OBROVIK_PLUGIN_PROFILE_CHANGE_PASSWORD";
    }

    public static class ProfilePluginActionsExtension
    {
        /// <summary>
        /// Builds a new ProfilePluginActions on every call and never reads ev; the fields are plain
        /// mutable strings, so a value reassigned on one returned object is not seen by the next
        /// call.
        /// </summary>
        public static ProfilePluginActions Profile(this ProviderActions ev)
        {
            return new ProfilePluginActions();
        }
    }
}

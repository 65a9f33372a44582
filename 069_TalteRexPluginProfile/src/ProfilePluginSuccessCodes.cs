/*
 * Supplies the profile plugin's success results as SuccessCode values through a ProfilePlugin()
 * extension on SuccessCodes, on the same pattern as the error codes: Code is the field name,
 * Message adds the OBROVIK_PLUGIN_PROFILE_ prefix, Type is "Profile" and AdditionalSuccessInformation
 * starts as null.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Profile
{
    public class ProfilePluginSuccessCodes
    {
        public readonly SuccessCode PROFILE_PICTURE_FOUND = new SuccessCode { Code = "PROFILE_PICTURE_FOUND", Message = "OBROVIK_PLUGIN_PROFILE_PROFILE_PICTURE_FOUND", AdditionalSuccessInformation = null, Type = "Profile" };
        public readonly SuccessCode COVER_PHOTO_FOUND = new SuccessCode { Code = "COVER_PHOTO_FOUND", Message = "OBROVIK_PLUGIN_PROFILE_COVER_PHOTO_FOUND", AdditionalSuccessInformation = null, Type = "Profile" };
        public readonly SuccessCode ROLES_FOUND = new SuccessCode { Code = "ROLES_FOUND", Message = "OBROVIK_PLUGIN_PROFILE_ROLES_FOUND", AdditionalSuccessInformation = null, Type = "Profile" };
        public readonly SuccessCode PASSWORD_CHANGED = new SuccessCode { Code = "PASSWORD_CHANGED", Message = "OBROVIK_PLUGIN_PROFILE_PASSWORD_CHANGED", AdditionalSuccessInformation = null, Type = "Profile" };
        public readonly SuccessCode EMAIL_CHANGED = new SuccessCode { Code = "EMAIL_CHANGED", Message = "OBROVIK_PLUGIN_PROFILE_EMAIL_CHANGED", AdditionalSuccessInformation = null, Type = "Profile" };
    }

    public static class ProfilePluginSuccessCodeExtension
    {
        /// <summary>
        /// Ignores sc and builds a new ProfilePluginSuccessCodes on every call, so each caller gets
        /// its own SuccessCode objects.
        /// </summary>
        public static ProfilePluginSuccessCodes ProfilePlugin(this SuccessCodes sc)
        {
            return new ProfilePluginSuccessCodes();
        }
    }
}

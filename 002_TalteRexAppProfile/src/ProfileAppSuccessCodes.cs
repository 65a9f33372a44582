/*
 * Declares the profile module's success codes in the same shape as its error codes, with
 * AdditionalSuccessInformation in place of AdditionalErrorInformation. They are exposed through a
 * ProfileApp extension on the shared SuccessCodes registry.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Profile
{
    #region ProfileAppSuccessCodes
    public class ProfileAppSuccessCodes
    {
        //  App Success Codes
        public readonly SuccessCode PROFILE_PICTURE_FOUND = new()
        {
            Code = "PROFILE_PICTURE_FOUND",
            Message = "OBROVIK_APP_PROFILE_PROFILE_PICTURE_FOUND",
            AdditionalSuccessInformation = null,
            Type = "Profile"
        };

        /// <summary>
        /// Code and Message stay in step: here the Message is OBROVIK_APP_PROFILE_ followed by
        /// COVER_PHOTO_FOUND, as in every other entry.
        /// </summary>
        public readonly SuccessCode COVER_PHOTO_FOUND = new()
        {
            Code = "COVER_PHOTO_FOUND",
            Message = "OBROVIK_APP_PROFILE_COVER_PHOTO_FOUND",
            AdditionalSuccessInformation = null,
            Type = "Profile"
        };
        
        public readonly SuccessCode ROLES_FOUND = new()
        {
            Code = "ROLES_FOUND",
            Message = "OBROVIK_APP_PROFILE_ROLES_FOUND",
            AdditionalSuccessInformation = null,
            Type = "Profile"
        };

        public readonly SuccessCode PASSWORD_CHANGED = new()
        {
            Code = "PASSWORD_CHANGED",
            Message = "OBROVIK_APP_PROFILE_PASSWORD_CHANGED",
            AdditionalSuccessInformation = null,
            Type = "Profile"
        };

        public readonly SuccessCode EMAIL_CHANGED = new()
        {
            Code = "EMAIL_CHANGED",
            Message = "OBROVIK_APP_PROFILE_EMAIL_CHANGED",
            AdditionalSuccessInformation = null,
            Type = "Profile"
        };
    }

    public static class ProfileAppSuccessCodeExtension
    {
        /// <summary>
        /// Like the error-code extension, each call returns a new ProfileAppSuccessCodes whose
        /// SuccessCode values are built afresh by the initializers, so no SuccessCode value is
        /// shared between calls.
        /// </summary>
        public static ProfileAppSuccessCodes ProfileApp(this SuccessCodes sc) => new();
    }
    #endregion
}

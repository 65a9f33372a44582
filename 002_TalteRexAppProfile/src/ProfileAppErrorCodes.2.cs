/*
 * Defines the profile module's error codes as ErrorCode objects, each pairing a short Code with a
 * Message key and the type Profile, and exposes the set through an extension on the host's
 * ErrorCodes registry. Each Code equals its field name, and the Message adds the OBROVIK_APP_PROFILE_
 * prefix, so USER_NOT_FOUND maps to OBROVIK_APP_PROFILE_USER_NOT_FOUND.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Profile;

/// <summary>
/// readonly keeps these fields from being pointed at other objects after construction, and the
/// initializers build new ErrorCode objects for every instance.
/// </summary>
public class ProfileAppErrorCodes
{
    public readonly ErrorCode DATA_CANNOT_BE_NULL = new ErrorCode { Code = "DATA_CANNOT_BE_NULL", Message = "OBROVIK_APP_PROFILE_DATA_CANNOT_BE_NULL", Type = "Profile" };
    public readonly ErrorCode USERNAME_TOO_SHORT = new ErrorCode { Code = "USERNAME_TOO_SHORT", Message = "OBROVIK_APP_PROFILE_USERNAME_TOO_SHORT", Type = "Profile" };
    public readonly ErrorCode USERNAME_INVALID = new ErrorCode { Code = "USERNAME_INVALID", Message = "OBROVIK_APP_PROFILE_USERNAME_INVALID", Type = "Profile" };
    public readonly ErrorCode PROFILE_PICTURE_NOT_FOUND = new ErrorCode { Code = "PROFILE_PICTURE_NOT_FOUND", Message = "OBROVIK_APP_PROFILE_PROFILE_PICTURE_NOT_FOUND", Type = "Profile" };
    public readonly ErrorCode COVER_PHOTO_NOT_FOUND = new ErrorCode { Code = "COVER_PHOTO_NOT_FOUND", Message = "OBROVIK_APP_PROFILE_COVER_PHOTO_NOT_FOUND", Type = "Profile" };
    public readonly ErrorCode ROLES_NOT_FOUND = new ErrorCode { Code = "ROLES_NOT_FOUND", Message = "OBROVIK_APP_PROFILE_ROLES_NOT_FOUND", Type = "Profile" };
    public readonly ErrorCode USER_NOT_FOUND = new ErrorCode { Code = "USER_NOT_FOUND", Message = "OBROVIK_APP_PROFILE_USER_NOT_FOUND", Type = "Profile" };
    public readonly ErrorCode FAILED_TO_CHANGE_PASSWORD = new ErrorCode { Code = "FAILED_TO_CHANGE_PASSWORD", Message = "OBROVIK_APP_PROFILE_FAILED_TO_CHANGE_PASSWORD", Type = "Profile" };
    public readonly ErrorCode INCORRECT_CURRENT_PASSWORD = new ErrorCode { Code = "INCORRECT_CURRENT_PASSWORD", Message = "OBROVIK_APP_PROFILE_INCORRECT_CURRENT_PASSWORD", Type = "Profile" };
    public readonly ErrorCode DATA_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode { Code = "DATA_CANNOT_BE_NULL_OR_EMPTY", Message = "OBROVIK_APP_PROFILE_DATA_CANNOT_BE_NULL_OR_EMPTY", Type = "Profile" };
}
    
public static class ProfileAppErrorCodeExtension
{
    /// <summary>
    /// The receiver is unused, and each call returns a new instance with its own ErrorCode objects,
    /// so two calls never share object references.
    /// </summary>
    public static ProfileAppErrorCodes ProfileApp(this ErrorCodes ec)
    {
        ProfileAppErrorCodes blogAppErrorCodes = new ProfileAppErrorCodes();
        return blogAppErrorCodes;
    }
}

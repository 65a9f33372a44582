/*
 * Error codes for the profile app in the OBROVIK_APP_PROFILE_ERROR_CODE group, reached through the
 * ProfileApp() extension on an error code root. The username and full name checks in ProfileApp
 * return the codes from here.
 */
namespace TalteRex.App.Profile;

using TalteRex.Abstractions.Core;

public class ProfileAppErrorCode : ErrorCodeBase
{
    public readonly ErrorCode RECORD_NOT_FOUND = new(5001);
    /// <summary>
    /// Returned by UpdateUsername in place of the provider's username-in-use code.
    /// </summary>
    public readonly ErrorCode USERNAME_ALREADY_EXISTS = new(5011);
    public readonly ErrorCode USERNAME_TOO_SHORT = new(5012);
    public readonly ErrorCode USERNAME_INVALID = new(5013);
    public readonly ErrorCode FULLNAME_REQUIRED = new(5015);
    public readonly ErrorCode FULLNAME_TOO_LONG = new(5016);
    public readonly ErrorCode EMAIL_MISSING = new(5014);

    public ProfileAppErrorCode() : base("OBROVIK_APP_PROFILE_ERROR_CODE")
    {
    }

    public ErrorCode UNABLE_TO_CREATE_RECORD { get; } = new(5002);
    public ErrorCode UNABLE_TO_UPDATE_RECORD { get; } = new(5003);
}

public static class ProfileAppErrorCodeExtension
{
    public static ProfileAppErrorCode ProfileApp(this IErrorCode errorCode)
    {
        return errorCode.Extend<ProfileAppErrorCode>();
    }
}

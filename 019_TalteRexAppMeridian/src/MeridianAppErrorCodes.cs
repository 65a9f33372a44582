/*
 * Defines the Meridian app's error codes as readonly instance fields and makes them reachable as a
 * MeridianApp() call on an ErrorCodes value. Each call builds a new MeridianAppErrorCodes, so
 * every call returns fresh ErrorCode objects.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Meridian;

public class MeridianAppErrorCodes
{
    /// <summary>
    /// Each entry pairs a Code equal to its field name with a Message key that adds a Meridian app
    /// prefix to that name, leaves the extra information null and sets Type to Meridian; readonly
    /// fixes only which object the field holds.
    /// </summary>
    public readonly ErrorCode DATA_NOT_VALID = new ErrorCode() { Code = "DATA_NOT_VALID", Message = "OBROVIK_APP_MERIDIAN_DATA_NOT_VALID", AdditionalErrorInformation = null, Type = "Meridian" };
    public readonly ErrorCode REQUIRED_FIELD_MISSING = new ErrorCode() { Code = "REQUIRED_FIELD_MISSING", Message = "OBROVIK_APP_MERIDIAN_REQUIRED_FIELD_MISSING", AdditionalErrorInformation = null, Type = "Meridian" };
    public readonly ErrorCode ITEM_NOT_FOUND = new ErrorCode() { Code = "ITEM_NOT_FOUND", Message = "OBROVIK_APP_MERIDIAN_ITEM_NOT_FOUND", AdditionalErrorInformation = null, Type = "Meridian" };
    public readonly ErrorCode INVALID_TASK_TRANSITION = new ErrorCode() { Code = "INVALID_TASK_TRANSITION", Message = "OBROVIK_APP_MERIDIAN_INVALID_TASK_TRANSITION", AdditionalErrorInformation = null, Type = "Meridian" };
    public readonly ErrorCode AI_UNAVAILABLE = new ErrorCode() { Code = "AI_UNAVAILABLE", Message = "OBROVIK_APP_MERIDIAN_AI_UNAVAILABLE", AdditionalErrorInformation = null, Type = "Meridian" };
    public readonly ErrorCode AI_UNREADABLE = new ErrorCode() { Code = "AI_UNREADABLE", Message = "OBROVIK_APP_MERIDIAN_AI_UNREADABLE", AdditionalErrorInformation = null, Type = "Meridian" };
    public readonly ErrorCode NOT_SIGNED_IN = new ErrorCode() { Code = "NOT_SIGNED_IN", Message = "OBROVIK_APP_MERIDIAN_NOT_SIGNED_IN", AdditionalErrorInformation = null, Type = "Meridian" };
    public readonly ErrorCode SAVE_FAILED = new ErrorCode() { Code = "SAVE_FAILED", Message = "OBROVIK_APP_MERIDIAN_SAVE_FAILED", AdditionalErrorInformation = null, Type = "Meridian" };
}

public static class MeridianAppErrorCodeExtension
{
    public static MeridianAppErrorCodes MeridianApp(
        this ErrorCodes ec
    )
    {
        return new MeridianAppErrorCodes();
    }
}

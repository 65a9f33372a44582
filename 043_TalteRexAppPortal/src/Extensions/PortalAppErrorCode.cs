/*
 * Adds a PortalApp() extension on ErrorCodes that returns this app's error codes, including
 * DATA_NOT_VALID. Each call builds a new instance, so every call gets a separate ErrorCode object.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Portal.Extensions;

public class PortalAppErrorCodes
{
    public readonly ErrorCode DATA_NOT_VALID = new() { Code = "DATA_NOT_VALID", Message = "OBROVIK_APP_PORTAL_DATA_NOT_VALID", AdditionalErrorInformation = null, Type = "PortalApp" };
}

public static class PortalAppErrorCodeExtension
{
    public static PortalAppErrorCodes PortalApp(this ErrorCodes ec)
    {
        return new PortalAppErrorCodes();
    }
}

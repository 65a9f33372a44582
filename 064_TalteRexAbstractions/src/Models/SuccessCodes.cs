/*
 * Defines the SuccessCode type and a lazily created shared SuccessCodes root, which the Core(),
 * API() and TalteRex() extensions hang off. It also adds helpers that copy a code or turn it into
 * a successful APIResult.
 */
namespace TalteRex.Abstractions.Core;

public class SuccessCodes
{
    private static SuccessCodes? instance;
    public static SuccessCodes Get()
    {
        if (instance == null)
        {
            instance = new SuccessCodes();
        }
        return instance;
    }
}

public class SuccessCode
{
    public string? Code { get; set; }
    public string? Message { get; set; }

    public string? AdditionalSuccessInformation { get; set; }

    public string? Type { get; set; }
    /// <summary>
    /// Object initializers such as new() { Code = ... } run this constructor with all nulls first,
    /// then set the properties.
    /// </summary>
    public SuccessCode(string? code = null, string? message = null, string? additionalInfo = null, string? type = null)
    {
        Code = code;
        Message = message;
        AdditionalSuccessInformation = additionalInfo;
        Type = type;
    }
}

public static class SuccessCodesExtensions
{
    public static SuccessCode WithAdditionalInformation(this SuccessCode successCode, string? additionalInformation)
    {
        if(successCode != null)
        {
            // Builds a copy instead of editing the argument, so the passed code keeps its own
            // AdditionalSuccessInformation.
            return new ()
            {
                Code = successCode.Code,
                Message = successCode.Message,
                AdditionalSuccessInformation = additionalInformation,
                Type = successCode.Type
            };
        }
        return null as SuccessCode;
    }

    public static APIResult GetAPIResult(this SuccessCode successCode, object? data = null, object? meta = null, string? additionalInformation = "")
    {
        return new APIResult
        {
            AdditionalSuccessInformation = string.IsNullOrEmpty(additionalInformation) ? successCode.AdditionalSuccessInformation ?? additionalInformation : additionalInformation,
            Data = data,
            SuccessCode = successCode.Code,
            Message = successCode.Message,
            Success = true,
            Meta = meta
        };
    }
}

/*
 * Groups the source-control error codes, each pairing a code with a message key and the Validation
 * type. The SourceControl extension on ErrorCodes hands out a new SourceControlErrorCodes on every
 * call and never reads its receiver.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.SourceControl;
public class SourceControlErrorCodes {
    public readonly ErrorCode WEBHOOK_SIGNATURE_INVALID = new ErrorCode {
        Code = "WEBHOOK_SIGNATURE_INVALID",
        Message = "OBROVIK_PROVIDER_SOURCE_CONTROL_WEBHOOK_SIGNATURE_INVALID",
        Type = "Validation"
    };
    public readonly ErrorCode WEBHOOK_EVENT_PAYLOAD_INVALID = new ErrorCode {
        Code = "WEBHOOK_EVENT_PAYLOAD_INVALID",
        Message = "OBROVIK_PROVIDER_SOURCE_CONTROL_WEBHOOK_EVENT_PAYLOAD_INVALID",
        Type = "Validation"
    };

    /// <summary>
    /// Unlike the webhook entries, the Code here carries a SOURCE_CONTROL_ prefix that the field
    /// name lacks, so match on the Code string, not the field name.
    /// </summary>
    public readonly ErrorCode CONNECTION_INVALID = new ErrorCode {
        Code = "SOURCE_CONTROL_CONNECTION_INVALID",
        Message = "OBROVIK_PROVIDER_SOURCE_CONTROL_CONNECTION_INVALID",
        Type = "Validation"
    };
}

public static class SourceControlErrorCodeExtension {
    public static SourceControlErrorCodes SourceControl(this ErrorCodes ec){
        return new SourceControlErrorCodes();
    }
}

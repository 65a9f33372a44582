/*
 * Groups the source-control error codes, each an ErrorCode built from three strings, and all three
 * use "Validation" as the last string rather than a source-control label.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.SourceControl;

public class SourceControlErrorCodes
{
    public readonly ErrorCode WEBHOOK_SIGNATURE_INVALID = new ErrorCode(
        "OBROVIK_PROVIDER_SOURCE_CONTROL_WEBHOOK_SIGNATURE_INVALID",
        "WEBHOOK_SIGNATURE_INVALID",
        "Validation"
    );

    public readonly ErrorCode WEBHOOK_EVENT_PAYLOAD_INVALID = new ErrorCode(
        "OBROVIK_PROVIDER_SOURCE_CONTROL_WEBHOOK_EVENT_PAYLOAD_INVALID",
        "WEBHOOK_EVENT_PAYLOAD_INVALID",
        "Validation"
    );

    /// <summary>
    /// The short name here carries a SOURCE_CONTROL_ prefix that the other two short names lack, so
    /// the long identifier is not always OBROVIK_PROVIDER_SOURCE_CONTROL_ plus the short name.
    /// </summary>
    public readonly ErrorCode CONNECTION_INVALID = new ErrorCode(
        "OBROVIK_PROVIDER_SOURCE_CONTROL_CONNECTION_INVALID",
        "SOURCE_CONTROL_CONNECTION_INVALID",
        "Validation"
    );

}

/*
 * Defines the email provider's error descriptors and exposes them through an Email() extension on
 * ErrorCodes. Each Message is "OBROVIK_PROVIDER_EMAIL_" plus its Code. Type is "Validation" for a
 * missing receiver, subject or body, and "Email" for the rest.
 */
namespace TalteRex.Abstractions.Providers.Email;

using TalteRex.Abstractions.Core;

/// <summary>
/// The fields are per-instance rather than static, so callers reach them through an instance, such
/// as the one Email() returns.
/// </summary>
public class EmailErrorCodes
{
    public readonly ErrorCode MUST_PROVIDE_RECEIVER_EMAIL = new() { Code = "MUST_PROVIDE_RECEIVER_EMAIL", Message = "OBROVIK_PROVIDER_EMAIL_MUST_PROVIDE_RECEIVER_EMAIL", AdditionalErrorInformation = null, Type = "Validation" };
    public readonly ErrorCode SENDER_EMAIL_NOT_APPROVED = new() { Code = "SENDER_EMAIL_NOT_APPROVED", Message = "OBROVIK_PROVIDER_EMAIL_SENDER_EMAIL_NOT_APPROVED", AdditionalErrorInformation = null, Type = "Email" };
    public readonly ErrorCode MUST_PROVIDE_EMAIL_SUBJECT = new() { Code = "MUST_PROVIDE_EMAIL_SUBJECT", Message = "OBROVIK_PROVIDER_EMAIL_MUST_PROVIDE_EMAIL_SUBJECT", AdditionalErrorInformation = null, Type = "Validation" };
    public readonly ErrorCode MUST_PROVIDE_EMAIL_BODY = new() { Code = "MUST_PROVIDE_EMAIL_BODY", Message = "OBROVIK_PROVIDER_EMAIL_MUST_PROVIDE_EMAIL_BODY", AdditionalErrorInformation = null, Type = "Validation" };
    public readonly ErrorCode IDENTITY_NOT_APPROVED = new() { Code = "IDENTITY_NOT_APPROVED", Message = "OBROVIK_PROVIDER_EMAIL_IDENTITY_NOT_APPROVED", AdditionalErrorInformation = null, Type = "Email" };
    public readonly ErrorCode NOT_IMPLEMENTED_YET = new() { Code = "NOT_IMPLEMENTED_YET", Message = "OBROVIK_PROVIDER_EMAIL_NOT_IMPLEMENTED_YET", AdditionalErrorInformation = null, Type = "Email" };
    public readonly ErrorCode EMAIL_CONFIGURATION_MISSING = new() { Code = "EMAIL_CONFIGURATION_MISSING", Message = "OBROVIK_PROVIDER_EMAIL_EMAIL_CONFIGURATION_MISSING", AdditionalErrorInformation = null, Type = "Email" };
}

public static class EmailErrorCodeExtension
{
    /// <summary>
    /// Ignores its receiver and builds a new EmailErrorCodes on every call, so each call also
    /// creates fresh ErrorCode objects rather than sharing one set.
    /// </summary>
    public static EmailErrorCodes Email(this ErrorCodes ec) => new();
}

/*
 * Defines the email provider's two success descriptors, reached through an Email() extension on
 * SuccessCodes that returns a new instance on each call; each Message is "OBROVIK_PROVIDER_EMAIL_"
 * plus its Code.
 */
namespace TalteRex.Abstractions.Providers.Email;

using TalteRex.Abstractions.Core;

public class EmailSuccessCodes
{
    public readonly SuccessCode EMAIL_SENT_SUCCESSFULLY = new() { Code = "EMAIL_SENT_SUCCESSFULLY", Message = "OBROVIK_PROVIDER_EMAIL_EMAIL_SENT_SUCCESSFULLY", AdditionalSuccessInformation = null, Type = "Email" };
    public readonly SuccessCode PARAMETERS_ARE_VALID = new() { Code = "PARAMETERS_ARE_VALID", Message = "OBROVIK_PROVIDER_EMAIL_PARAMETERS_ARE_VALID", AdditionalSuccessInformation = null, Type = "Email" };
}

public static class EmailSuccessCodeExtension
{
    public static EmailSuccessCodes Email(this SuccessCodes sc) => new();
}

/*
 * Defines the two email success codes, reached through SuccessCodes.Email(). They are built like
 * the error codes, with Message set to the code behind OBROVIK_PROVIDER_EMAIL_.
 */
using TalteRex.Abstractions.Core;
using System;

namespace TalteRex.Abstractions.Providers.Email
{
    /// <summary>
    /// Instance fields, so each new EmailSuccessCodes holds its own SuccessCode objects.
    /// </summary>
    public class EmailSuccessCodes
    {
        public readonly SuccessCode EMAIL_SENT_SUCCESSFULLY = new()
        {
            Code = "EMAIL_SENT_SUCCESSFULLY",
            Message = "OBROVIK_PROVIDER_EMAIL_EMAIL_SENT_SUCCESSFULLY",
            AdditionalSuccessInformation = null,
            Type = "Email"
        };
        public readonly SuccessCode PARAMETERS_ARE_VALID = new()
        {
            Code = "PARAMETERS_ARE_VALID",
            Message = "OBROVIK_PROVIDER_EMAIL_PARAMETERS_ARE_VALID",
            AdditionalSuccessInformation = null,
            Type = "Email"
        };
    }
}

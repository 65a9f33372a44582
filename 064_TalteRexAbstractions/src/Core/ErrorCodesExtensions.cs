/*
 * Helpers that copy an ErrorCode with new detail text and that turn an ErrorCode into a failed
 * APIResult.
 */
using System;

namespace TalteRex.Abstractions.Core
{
    public static class ErrorCodesExtensions
    {
        public static ErrorCode WithAdditionalInformation(this ErrorCode errorCode, string additionalInformation)
        {
            // A null code passes through unchanged. Otherwise a copy is made, so the catalogue
            // field keeps its original detail.
            if (errorCode != null)
            {
                errorCode = new ErrorCode
                {
                    Code = errorCode.Code,
                    Message = errorCode.Message,
                    AdditionalErrorInformation = additionalInformation,
                    Type = errorCode.Type
                };
            }
            return errorCode;
        }

        public static APIResult GetAPIResult(this ErrorCode errorCode, string additionalInformation = "")
        {
            return new APIResult
            {
                ErrorCode = errorCode.Code,
                AdditionalErrorInformation = string.IsNullOrEmpty(additionalInformation) ? errorCode.AdditionalErrorInformation ?? additionalInformation : additionalInformation,
                Message = errorCode.Message,
                Success = false
            };
        }
    }
}

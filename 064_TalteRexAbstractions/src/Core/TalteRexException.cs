/*
 * An exception that carries an ErrorCode: the constructor passes the code's Message to the base
 * Exception, and GetAPIResult turns the code into a failed APIResult.
 */
using System;
using System.Runtime.Serialization;

namespace TalteRex.Abstractions.Core
{
    public class TalteRexException : Exception
    {
        public ErrorCode ErrorCode { get; set; }

        public TalteRexException(ErrorCode errorCode, Exception? innerException = null) : base(errorCode.Message, innerException)
        {
            ErrorCode = errorCode;
        }

        protected TalteRexException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Success is always false here; Code, Message and AdditionalErrorInformation are copied
        /// straight from ErrorCode.
        /// </summary>
        public APIResult GetAPIResult()
        {
            return new APIResult
            {
                ErrorCode = ErrorCode.Code,
                AdditionalErrorInformation = ErrorCode.AdditionalErrorInformation,
                Message = ErrorCode.Message,
                Success = false
            };
        }
    }
}

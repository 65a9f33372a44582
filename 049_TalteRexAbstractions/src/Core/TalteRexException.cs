/*
 * Wraps an ErrorCode in an exception so a failure can be thrown and later turned back into a
 * failed APIResult with the same code, message and extra information.
 */
using System;
using System.Runtime.Serialization;

namespace TalteRex.Abstractions.Core;

public class TalteRexException : Exception
{
  public ErrorCode ErrorCode { get; set; }

  public TalteRexException(ErrorCode errorCode, Exception innerException = null) : base(errorCode.Message, innerException)
  {
    ErrorCode = errorCode;
  }

  /// <summary>
  /// Always sets Success to false; Data, SuccessCode and Meta are left unset.
  /// </summary>
  public APIResult GetAPIResult()
  {
    return new()
    {
      ErrorCode = ErrorCode.Code,
      AdditionalErrorInformation = ErrorCode.AdditionalErrorInformation,
      Message = ErrorCode.Message,
      Success = false
    };
  }

  protected TalteRexException(SerializationInfo info, StreamingContext context) : base(info, context)
  {
  }
}

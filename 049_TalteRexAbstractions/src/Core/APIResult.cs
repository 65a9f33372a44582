/*
 * Common response envelope in which Success says whether the error or the success code and
 * information apply. Message, Data and Meta travel alongside. All properties start null or false.
 */
using Microsoft.AspNetCore.Http;

namespace TalteRex.Abstractions.Core
{
  public class APIResult
  {
    public bool Success { get; set; }

    public string ErrorCode { get; set; }

    public string SuccessCode { get; set; }

    public string AdditionalSuccessInformation { get; set; }

    public string AdditionalErrorInformation { get; set; }

    public string Message { get; set; }

    public object Data { get; set; }

    /// <summary>
    /// Response-envelope metadata (pagination, debug info, …).
    /// </summary>
    public object Meta { get; set; }
  }
}

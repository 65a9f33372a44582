/*
 * Outcome of an operation: success flag, optional success or error codes with extra detail, a
 * message, and untyped data and metadata.
 */
namespace TalteRex.Abstractions.Core;

public class APIResult
{
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public string? SuccessCode { get; set; }
    public string? AdditionalSuccessInformation { get; set; }
    public string? AdditionalErrorInformation { get; set; }
    public string? Message { get; set; }
    public object? Data { get; set; }
    public object? Meta { get; set; }
}

/*
 * Success flag with an untyped item list; Data starts null despite its non-nullable type.
 */
namespace TalteRex.Abstractions.Core;

public class DynamicResult
{
    public List<object> Data { get; set; } = default!;
    public bool Success { get; set; }
}

/*
 * Execution phases that System.Text.Json's JsonStringEnumConverter writes as member names, for
 * example "ON_ERROR", instead of numbers.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ExecutionPhase
    {
        INITIAL,
        BEFORE,
        ON_SUCCESS,
        ON_ERROR,
        FINALIZE
    }
}

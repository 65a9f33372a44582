/*
 * Holds one caller context per async flow in an AsyncLocal, so awaited continuations see the value
 * set before them, and CurrentContext is null until SetCurrent runs.
 */
using TalteRex.Abstractions.Providers;

namespace TalteRex.Abstractions.Core;

/// <summary>
/// Ambient per-invocation caller context for the action pipeline.
/// </summary>
public static class ActionCallerContextAccessor
{
    private static readonly AsyncLocal<ActionCallerContext> Current = new();

    public static ActionCallerContext CurrentContext => Current.Value!;

    public static void SetCurrent(ActionCallerContext context) => Current.Value = context;
}

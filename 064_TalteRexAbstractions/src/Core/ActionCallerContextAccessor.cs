/*
 * Holds the current ActionCallerContext per async flow: a value set through SetCurrent follows
 * that flow's awaits and the tasks it starts, but does not reach concurrent flows.
 */
namespace TalteRex.Abstractions.Core
{
    public static class ActionCallerContextAccessor
    {
        private static readonly AsyncLocal<ActionCallerContext?> Current = new();

        public static ActionCallerContext? CurrentContext => Current.Value;

        public static void SetCurrent(ActionCallerContext? context)
        {
            Current.Value = context;
        }
    }
}

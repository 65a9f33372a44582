using System.Collections.Concurrent;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.Provider.Database.Helpers
{
    // The database binding a request operates on: the connection used, the binding's name
    // and the schema that qualifies the statements.
    internal readonly record struct BindingTarget(string ConnectionName, string BindingName, string SchemaName);

    // Who the caller is and, through it, which bindings it may use.
    internal readonly record struct BindingAccessFlags(
        bool CanAccessSystemBinding,
        bool CanAccessUserBindings,
        bool IsDirectUserCaller)
    {
        // Internal platform calls keep the system binding and get no user bindings.
        public static BindingAccessFlags ForInternalPlatformCall()
            => new(CanAccessSystemBinding: true, CanAccessUserBindings: false, IsDirectUserCaller: false);
    }
}

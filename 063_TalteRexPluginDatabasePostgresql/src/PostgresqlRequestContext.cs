/*
 * Builds a PostgreSQL session context for the current request and renders it as SET LOCAL
 * statements for a caller to put before a query. Current draws on the ambient data-access scope,
 * the HTTP context items and claims, and the action caller context, and Prefix turns the result
 * into text. The output depends on a configuration switch that static fields cache and that a
 * background read refreshes at most once a minute, which needs ComponentContext to be set first.
 */
using System.Data;
using System.Data.Common;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Plugin.Database.Postgresql
{
    /// <summary>
    /// Owns each session's SET LOCAL request context.
    /// </summary>
    internal static class PostgresqlRequestContext
    {
        /// <summary>
        /// Its trimmed value turns the context on when it is on, true or 1, in any case.
        /// </summary>
        public const string SwitchKey = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL_REQUEST_CONTEXT";

        private const string PluginCode = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL";

        private static readonly TimeSpan SwitchRefresh = TimeSpan.FromSeconds(60);
        /// <summary>
        /// A private instance is enough, since HttpContextAccessor finds the current context
        /// through async-local state.
        /// </summary>
        private static readonly HttpContextAccessor HttpContextAccessor = new();

        /// <summary>
        /// Stays false until a read succeeds, and keeps its value when a read fails.
        /// </summary>
        private static bool _enabled;
        private static DateTime _switchReadAt = DateTime.MinValue;
        /// <summary>
        /// Holds 1 while a read is in flight, so at most one read runs at a time.
        /// </summary>
        private static int _switchReading;

        public static IComponentContext? ComponentContext { get; set; }

        public readonly record struct Context(Guid? OrganizationId, Guid? ActorId, string ActorType, bool HasSystemPermission);

        // Fixed namespace for component actor ids.
        private static readonly Guid ComponentActorNamespace = new("c8e2a4f6-1b3d-4e5a-9f07-2d8c6b4a0e19");

        // Set by the verification middleware; Guid.Empty counts as unverified.
        private const string VerifiedOrganizationItem = "OBROVIK_VERIFIED_ORGANIZATION";

        /// <summary>
        /// The organization comes from the scope first, then a non-empty verified item, then the
        /// claim. The system flag comes from the scope alone and is false without one. The actor is
        /// the user whose claim parses to a non-empty Guid, or else a component caller with a code,
        /// or else no one, with an empty type.
        /// </summary>
        public static Context Current()
        {
            var http = HttpContextAccessor.HttpContext;
            var user = http?.User;
            var scope = DataAccessScope.Current;
            var verified = http?.Items.TryGetValue(VerifiedOrganizationItem, out var verifiedValue) == true
                ? verifiedValue as Guid?
                : null;
            var organizationId = verified is { } Value && Value != Guid.Empty
                ? Value
                : (Guid?)null;
            // The verified organization wins over raw JWT claim values.
            organizationId = scope?.OrganizationId ?? organizationId ?? ParseGuid(user?.FindFirst(JWTClaimTypes.OrganizationId.ToString())?.Value);
            var isSystem = scope?.IsSystem ?? false;
            var userId = ParseGuid(user?.FindFirst(JWTClaimTypes.UserId.ToString())?.Value);

            if (userId is not null)
                return new Context(organizationId, userId, "USER", isSystem);

            var callerContext = ActionCallerContextAccessor.CurrentContext;
            if (callerContext?.Type == CallerType.Component && !string.IsNullOrWhiteSpace(callerContext.ComponentCode))
            {
                // Normalizing first gives obrovik_core and OBROVIK_CORE the same kind and the
                // same id.
                var code = callerContext.ComponentCode.Trim().ToUpperInvariant();
                var kind = code == "OBROVIK_CORE" ? "CORE" : "COMPONENT";
                return new Context(organizationId, ComponentActorId(code), kind, isSystem);
            }

            return new Context(organizationId, null, "", isSystem);
        }

        private static Guid? ParseGuid(string? value) => Guid.TryParse(value, out var guid) && guid != Guid.Empty ? guid : null;

        /// <summary>
        /// Name-based (version 5) actor id for a component code.
        /// </summary>
        internal static Guid ComponentActorId(string code)
        {
            // The namespace is hashed in RFC 4122 byte order, not in the order Guid.ToByteArray
            // uses, and Swap converts the result back at the end.
            var namespaceBytes = ComponentActorNamespace.ToByteArray();
            Swap(namespaceBytes);
            var nameBytes = Encoding.UTF8.GetBytes("COMPONENT:" + code.ToUpperInvariant());
            var input = new byte[namespaceBytes.Length + nameBytes.Length];
            Buffer.BlockCopy(namespaceBytes, 0, input, 0, namespaceBytes.Length);
            Buffer.BlockCopy(nameBytes, 0, input, namespaceBytes.Length, nameBytes.Length);

            var hash = SHA1.HashData(input);
            var bytes = new byte[16];
            Array.Copy(hash, bytes, 16);
            // Version 5 goes into the high nibble of byte 6 and the variant bits 10 into byte 8.
            // For example, 0xA7 becomes 0x57 and 0xE3 becomes 0xA3.
            bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50);
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            Swap(bytes);
            return new Guid(bytes);
        }

        // Guid <-> RFC 4122 byte order: fields 1-3 are byte-swapped.
        private static void Swap(byte[] g)
        {
            (g[0], g[1], g[2], g[3]) = (g[3], g[2], g[1], g[0]);
            (g[4], g[5]) = (g[5], g[4]);
            (g[6], g[7]) = (g[7], g[6]);
        }

        /// <summary>
        /// Returns an empty string while the switch is off. Otherwise it returns four statements
        /// that PostgreSQL keeps only until the current transaction ends, so they must run inside
        /// the query's own transaction. Missing values become '', so with no user and no component
        /// caller both actor settings are ''.
        /// </summary>
        public static string Prefix()
        {
            if (!Enabled()) return "";

            var context = Current();
            return $"SET LOCAL app.current_organization_id = '{context.OrganizationId?.ToString("D") ?? ""}';\n"
                 + $"SET LOCAL app.current_actor_id = '{context.ActorId?.ToString("D") ?? ""}';\n"
                 + $"SET LOCAL app.current_actor_type = '{context.ActorType}';\n"
                 + $"SET LOCAL app.has_system_permission = '{(context.HasSystemPermission ? "true" : "false")}';\n";
        }

        internal static bool IsEnabled => Enabled();

        // The switch is read off-thread and refreshed sparingly; until the first
        // read completes it keeps its default, off.
        private static bool Enabled()
        {
            // The unlocked time check is cheap, and only the caller that flips the flag from 0 to
            // 1 starts a read. Stamping the time first makes even a failed read wait a full period
            // before the next attempt.
            if (DateTime.UtcNow - _switchReadAt > SwitchRefresh && Interlocked.Exchange(ref _switchReading, 1) == 0)
            {
                _switchReadAt = DateTime.UtcNow;
                // Keeps the caller's async-local state, such as its HTTP context, out of the
                // background task.
                using (ExecutionContext.SuppressFlow())
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var raw = ComponentContext is null
                                ? null
                                : await ComponentContext.Config.GetConfig(PluginCode, SwitchKey);
                            var value = raw?.ToString()?.Trim().ToLowerInvariant() ?? "";
                            var enabled = value is "on" or "true" or "1";
                            if (enabled != _enabled)
                                Console.WriteLine($"[PostgresqlPlugin] Request context {(enabled ? "on" : "off")} ({SwitchKey})");
                            _enabled = enabled;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine($"[PostgresqlPlugin] Reading {SwitchKey}: {e.Message}");
                        }
                        finally
                        {
                            Interlocked.Exchange(ref _switchReading, 0);
                        }
                    });
            }

            // Returns the cached value without waiting, so a change to the switch applies only
            // after a later read completes.
            return _enabled;
        }
    }
}

/*
 * Asks the authorization provider, through the component action pipeline, whether a user may
 * perform an instance-wide action, and answers with a plain boolean. Input guards and a root
 * shortcut run before any call is made. Every failure, including a thrown exception, becomes
 * false, so callers see a denial rather than an error.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authorization;

namespace TalteRex.Abstractions.Providers.Authorization
{
    public static class InstanceAccess
    {
        public static async Task<bool> HasAsync(
            IComponentContext componentContext,
            Guid userId,
            string actionName,
            string? componentCode = null)
        {
            // An empty user id or a blank action name is refused without contacting the provider.
            if (userId == Guid.Empty || string.IsNullOrWhiteSpace(actionName)) return false;
            if (componentContext.Environment.IsRoot(userId)) return true;

            try
            {
                var apiResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Authorization().HasInstanceAccess,
                    Data = new HasInstanceAccessModel
                    {
                        UserId = userId,
                        ActionName = actionName,
                        ComponentCode = componentCode
                    }
                }).ConfigureAwait(false);

                if (!apiResult.Success || apiResult.Data == null) return false;

                if (apiResult.Data is AuthorizationResult ar) return ar.IsAuthorized;
                if (apiResult.Data is bool b) return b;

                // Tolerate a JSON-boolean shape or a serialized object carrying IsAuthorized.
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(apiResult.Data));
                if (doc.RootElement.ValueKind == JsonValueKind.True) return true;
                // TryGetProperty works only on an object root, so an array or string root throws
                // and the catch turns that into false. The property name must match exactly, so
                // "isAuthorized" would not count.
                if (doc.RootElement.TryGetProperty("IsAuthorized", out var p)
                    && p.ValueKind == JsonValueKind.True) return true;
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}

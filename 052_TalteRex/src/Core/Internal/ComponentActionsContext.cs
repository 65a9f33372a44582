/*
 * Runs actions and internal webhooks on behalf of one component: every call is made as that
 * component, so the dispatcher applies its manifest's action permissions.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Core.Protocols;

namespace TalteRex.Core.Internal;

internal sealed class ComponentActionsContext(
    string componentCode,
    ICoreActionDispatcher dispatcher,
    WebhookDispatcher webhookDispatcher,
    ActionCallerContext callerContext,
    Action verifyContext) : IComponentActionsContext
{
    public Task<APIResult> RunAction(TalteRexComponentActionRequest action, APIResult previousActionResult = null)
    {
        verifyContext();
        return dispatcher.RunAction(callerContext, action, previousActionResult);
    }

    public Task<APIResult> RunFormAction(TalteRexComponentFormActionRequest action, APIResult previousActionResult = null)
    {
        verifyContext();
        return dispatcher.RunFormAction(callerContext, action, previousActionResult);
    }

    public Task<APIResult> RunWebhook(string hookName, IReadOnlyDictionary<string, object> payload)
    {
        verifyContext();
        return webhookDispatcher.DispatchInternalAsync(dispatcher, callerContext, hookName, payload);
    }
}

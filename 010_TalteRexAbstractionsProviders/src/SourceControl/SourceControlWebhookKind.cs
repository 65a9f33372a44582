/*
 * Kinds of received webhook: ping, ignored or push.
 */
namespace TalteRex.Abstractions.Providers.SourceControl
{
    public enum SourceControlWebhookKind
    {
        Ping,
        Ignored,
        Push,
    }
}

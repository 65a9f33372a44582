/*
 * Holds plain string constants for actions in three sets: how a caller is authenticated, the
 * protocol an action is reached through, and how its response is mapped. Each constant's value
 * equals its name.
 */
namespace TalteRex.Abstractions.Core
{
    public static class ActionAuthMode
    {
        public const string User        = "User";
        public const string Open        = "Open";
        /// <summary>
        /// Webhook appears both here and in ActionProtocol with the same string, so the value alone
        /// doesn't show which set it came from.
        /// </summary>
        public const string Webhook     = "Webhook";
        public const string OAuth2      = "OAuth2";
        public const string MqttAcl     = "MqttAcl";
    }

    public static class ActionProtocol
    {
        public const string RunAction     = "RunAction";
        /// <summary>
        /// FormAction is the protocol name, while IComponentActionsContext and IUserContext call
        /// the matching method RunFormAction.
        /// </summary>
        public const string FormAction    = "FormAction";
        public const string HttpRest      = "HttpRest";
        public const string Sse           = "Sse";
        public const string WebSocket     = "WebSocket";
        public const string Mqtt          = "Mqtt";
        public const string Internal      = "Internal";
        public const string Webhook       = "Webhook";
    }

    public static class ActionResponseMapping
    {
        public const string Json       = "Json";
        public const string JsonData   = "JsonData";
        public const string File       = "File";
        public const string Redirect   = "Redirect";
        public const string Html       = "Html";
        public const string Stream     = "Stream";
        public const string NoContent  = "NoContent";
    }
}

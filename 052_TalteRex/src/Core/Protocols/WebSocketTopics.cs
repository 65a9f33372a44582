/*
 * Checks socket topic names against a length cap and a fixed character set, and prefixes topics
 * with a component code so the same bare topic from two components becomes two distinct names.
 */
using System.Text.RegularExpressions;

namespace TalteRex.Core.Protocols
{
    /// <summary>
    /// Topic validation and qualification for socket broadcast groups.
    /// </summary>
    internal static partial class WebSocketTopics
    {
        public const int MaxTopicLength = 200;

        [GeneratedRegex("^[A-Za-z0-9:_.\\-]+$")]
        private static partial Regex TopicPattern();

        /// <summary>The only topic characters accepted — keeps group handling and log lines safe.</summary>
        public static bool IsValid(string topic)
        {
            // Example: "user:1" and "chat.room-2" pass, while a topic with a space or slash, or
            // one of 201 characters, fails.
            return !string.IsNullOrWhiteSpace(topic)
                && topic.Length <= MaxTopicLength
                && TopicPattern().IsMatch(topic);
        }

        /// <summary>Qualifies a bare topic to its component ("user:1" → "COMPONENT:user:1").</summary>
        public static string Qualify(string componentCode, string topic)
        {
            // Neither argument is checked here, and a null componentCode concatenates as empty,
            // giving ":user:1".
            return componentCode + ":" + topic;
        }
    }
}

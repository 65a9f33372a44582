/*
 * Carries a question, a time zone offset in minutes and a history list of messages, each holding a
 * role and its text.
 */
using System.Collections.Generic;

namespace TalteRex.App.Meridian.Models
{
    public class AskWorkspaceModel
    {
        public string Question { get; set; }
        public int TimeZoneOffsetMinutes { get; set; }
        public List<AskWorkspaceMessageModel> History { get; set; }
    }

    public class AskWorkspaceMessageModel
    {
        public string Role { get; set; }
        public string Text { get; set; }
    }
}

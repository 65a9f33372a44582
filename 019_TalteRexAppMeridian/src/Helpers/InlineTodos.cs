using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalteRex.App.Meridian.Helpers
{
    public class InlineTodo
    {
        public int    Line { get; set; }
        public string Text { get; set; } = "";
        public bool   Done { get; set; }
    }

    public static class InlineTodos
    {
        /// <summary>
        /// Matches "[ ]", "[x]" or "[X]", then spaces or tabs, then text up to the next "[" or the
        /// line end. For example, "- [x] buy milk [ ] call" yields "buy milk" as done and "call" as
        /// open.
        /// </summary>
        private static readonly Regex Box = new Regex(@"\[( |x|X)\][ \t]+([^\[\r\n]+)", RegexOptions.Compiled);

        public static List<InlineTodo> Parse(string body)
        {
            var result = new List<InlineTodo>();
            if (string.IsNullOrWhiteSpace(body)) return result;

            var lines = body.Replace("\r\n", "\n").Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                foreach (Match m in Box.Matches(lines[i]))
                {
                    var text = m.Groups[2].Value.Trim();
                    if (text.Length == 0) continue;
                    result.Add(new InlineTodo { Line = i, Text = text, Done = m.Groups[1].Value != " " });
                }
            }

            return result;
        }
    }
}

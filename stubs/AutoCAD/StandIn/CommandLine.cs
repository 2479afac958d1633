// Part of the AutoCAD stand-in (AutoCAD is not rebuilt): the command-line history. AutoCAD keeps the
// text written to its command line; plug-ins read it through Internal.Utils.GetLastCommandLines and
// the LASTPROMPT system variable.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AcadStandIn
{
    public static partial class CommandLine
    {
        private const int Kept = 2000;
        private static readonly List<string> lines = new List<string>();
        private static readonly StringBuilder current = new StringBuilder();
        private static readonly object gate = new object();

        internal static void Record(string text)
        {
            lock (gate)
                foreach (var c in text ?? "")
                {
                    if (c == '\r') continue;
                    if (c != '\n') { current.Append(c); continue; }
                    lines.Add(current.ToString()); current.Clear();
                    if (lines.Count > Kept) lines.RemoveRange(0, lines.Count - Kept);
                }
        }

        /// <summary>The last rows, oldest first; the row still being written counts as the newest.</summary>
        public static List<string> Last(int count, bool skipEmpty)
        {
            lock (gate)
            {
                var all = lines.Concat(current.Length > 0 ? new[] { current.ToString() } : new string[0]).Where(l => !skipEmpty || l.Trim().Length > 0).ToList();
                return all.Skip(System.Math.Max(0, all.Count - System.Math.Max(0, count))).ToList();
            }
        }

        public static string LastPrompt => Last(1, true).FirstOrDefault() ?? "";
    }
}

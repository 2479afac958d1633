/*
 * Collects planner output: one entry per jumper string, with its group handle, its ordered panel
 * handles and its split between A and B panels, plus diagnostic messages for groups or clusters
 * that could not be planned.
 */
namespace ObteVio
{
    using System.Collections.Generic;
    using System.Linq;

    public class JumperPlan
    {
        public List<JumperString> Strings = new List<JumperString>();
        public List<string> Diagnostics = new List<string>();

        public class JumperString
        {
            public string GroupHandle;
            public List<string> PanelHandles;
            public int ACount;        // panels from main island
            public int BCount;        // panels from foreign cluster
            public int StringNumber;  // positive index
        }
    }
}

// Stand-in for AutoCAD's Autodesk.AutoCAD.Internal.Utils (AutoCAD is not rebuilt): the command-line
// history, as the session records it.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Internal
{
    public static partial class Utils
    {
        public static List<string> GetLastCommandLines(int lastLines, bool ignoreNull) => AcadStandIn.CommandLine.Last(lastLines, ignoreNull);
    }
}

/*
 * Visual sanity check levels from Pass 0 to Critical 4, matching GuardrailSeverity's values.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;

namespace ObteVio.Validation
{
    public enum VisualSanitySeverity
    {
        Pass = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
        Critical = 4,
    }
}

using System;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// Setback compliance result: how many setback polylines were found on the layer plus
    /// how many subjects were checked and how many of them cross a setback.
    /// </summary>
    public sealed class SetbackComplianceResult
    {
        internal SetbackComplianceResult(SetbackKind kind, string layerName, int setbackPolylineCount, int subjectCount, int violationCount)
        {
            Kind = kind;
            LayerName = layerName;
            SetbackPolylineCount = setbackPolylineCount;
            SubjectCount = subjectCount;
            ViolationCount = violationCount;
        }

        public SetbackKind Kind { get; }
        public string LayerName { get; }
        public int SetbackPolylineCount { get; }
        public int SubjectCount { get; }
        public int ViolationCount { get; }

        /// <summary>
        /// Clamped so that an inconsistent count, with more violations than subjects, never reports
        /// a negative number allowed; for example, 10 subjects with 3 violations gives 7.
        /// </summary>
        public int AllowedCount => Math.Max(0, SubjectCount - ViolationCount);
        public bool HasSetbacks => SetbackPolylineCount > 0;

        /// <summary>
        /// subjectPlural is inserted as given, for example "rows" gives "Setback compliance: 3 rows
        /// cross SETBACK (7 allowed)."
        /// </summary>
        public string FormatStatus(string subjectPlural)
        {
            return $"Setback compliance: {ViolationCount} {subjectPlural} cross {LayerName} ({AllowedCount} allowed).";
        }
    }
}

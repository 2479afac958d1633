using System;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio.Pvcase
{
    // Outcome of a setback compliance pass over the drawing - how many subjects cross the
    // setback layer and how many are allowed. FormatStatus(subjectPlural) renders the
    // status sentence.
    public sealed class SetbackComplianceResult
    {
        internal SetbackComplianceResult(
            SetbackKind kind,
            string layerName,
            int setbackPolylineCount,
            int subjectCount,
            int violationCount)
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
        /// Clamped at zero, so a violation count above the subject count never gives a negative
        /// allowed count.
        /// </summary>
        public int AllowedCount => Math.Max(0, SubjectCount - ViolationCount);
        /// <summary>
        /// False when no setback polyline was found on the layer; the counts then mean no check was
        /// done, not full compliance.
        /// </summary>
        public bool HasSetbacks => SetbackPolylineCount > 0;

        // "Setback compliance: 3 modules cross SETBACKS_ARRAYS (29 allowed)."
        public string FormatStatus(string subjectPlural)
        {
            // With 32 subjects and 3 violations this reads "3 modules cross SETBACKS_ARRAYS (29
            // allowed)."
            return $"Setback compliance: {ViolationCount} {subjectPlural} cross {LayerName} ({AllowedCount} allowed).";
        }
    }
}

using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// Represents one survey vertex (real-world coordinates in metres).
    /// </summary>
    public class SurveyVertex
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    /// <summary>
    /// A surveyed face — 3 or 4 vertices — used for slope classification
    /// and risk colouring.
    /// </summary>
    public class SurveyFace
    {
        public SurveyVertex P1 { get; set; }
        public SurveyVertex P2 { get; set; }
        public SurveyVertex P3 { get; set; }
        /// <summary>
        /// For triangles P4 is the same object as P3, so the P3-to-P4 edge has zero length and adds
        /// a slope of 0.
        /// </summary>
        public SurveyVertex P4 { get; set; } // equal to P3 for triangles

        /// <summary>
        /// Maximum edge slope as a % rise (0–∞), computed across all four edges
        /// of the face (or three for a triangle).
        /// </summary>
        public double SlopePercent { get; set; }

        /// <summary>
        /// Risk classification: Green (0–5%), Yellow (5–15%), Red (15%+).
        /// </summary>
        public SlopeBucket Bucket { get; set; }
    }

    /// <summary>
    /// Pure analysis helper: computes slope and bucket for a collection of
    /// survey vertices (plain numbers — no AutoCAD dependencies).
    /// </summary>
    public static class SurveyFaceAnalyzer
    {
        /// <summary>
        /// Analyses an array of quad/tri faces and returns a list of
        /// <see cref="SurveyFace"/> instances with computed slope and bucket.
        /// </summary>
        /// <param name="faces">Sequence of vertex arrays (3 or 4 vertices each).</param>
        /// <param name="metersPerUnit">Drawing unit → metres conversion (default 1.0).</param>
        public static List<SurveyFace> Analyze(
            IEnumerable<SurveyVertex[]> faces,
            double metersPerUnit = 1.0)
        {
            // Fails on the first bad face, so nothing is returned if one face is invalid; any
            // vertices beyond the fourth are ignored.
            if (faces == null) throw new ArgumentNullException(nameof(faces));
            if (metersPerUnit <= 0) throw new ArgumentException(
                "metersPerUnit must be > 0", nameof(metersPerUnit));

            var result = new List<SurveyFace>();

            foreach (var verts in faces)
            {
                if (verts == null || verts.Length < 3)
                    throw new ArgumentException("Each face must have 3 or 4 vertices.");

                var p1 = verts[0];
                var p2 = verts[1];
                var p3 = verts[2];
                // Duplicating P3 turns the triangle's edges into P1-P2, P2-P3, a zero edge, and
                // P3-P1.
                var p4 = verts.Length >= 4 ? verts[3] : verts[2]; // duplicate for triangles

                double slope = MaxEdgeSlope(p1, p2, p3, p4, metersPerUnit);
                var bucket = TerrainMeshBuilder.ClassifySlope(slope);

                result.Add(new SurveyFace
                {
                    P1 = p1,
                    P2 = p2,
                    P3 = p3,
                    P4 = p4,
                    SlopePercent = slope,
                    Bucket = bucket
                });
            }

            return result;
        }

        /// <summary>
        /// Returns the maximum rise/run % across all four edges of a quad face.
        /// </summary>
        public static double MaxEdgeSlope(
            SurveyVertex p1, SurveyVertex p2,
            SurveyVertex p3, SurveyVertex p4,
            double metersPerUnit)
        {
            double s1 = EdgeSlopePercent(p1, p2, metersPerUnit);
            double s2 = EdgeSlopePercent(p2, p3, metersPerUnit);
            double s3 = EdgeSlopePercent(p3, p4, metersPerUnit);
            double s4 = EdgeSlopePercent(p4, p1, metersPerUnit);
            return Math.Max(Math.Max(s1, s2),
                            Math.Max(s3, s4));
        }

        /// <summary>
        /// Computes the slope of a single edge as Rise/Run × 100 (%).
        /// Horizontal and vertical distances are both converted to metres
        /// with metersPerUnit before the ratio is taken.
        /// </summary>
        public static double EdgeSlopePercent(
            SurveyVertex a, SurveyVertex b, double metersPerUnit)
        {
            // Because the same factor scales both rise and run, it cancels out of the percentage;
            // it only changes where the 1e-9 threshold falls.
            double dx = (b.X - a.X) * metersPerUnit;
            double dy = (b.Y - a.Y) * metersPerUnit;
            double run = Math.Sqrt(dx * dx + dy * dy);
            // Edges that are vertical, or nearly so, return 0 rather than infinity, so a vertical
            // face counts as flat.
            if (run < 1e-9) return 0.0;
            // A rise of 1 over a run of 20 gives 5 percent; direction is ignored.
            double rise = Math.Abs(b.Z - a.Z) * metersPerUnit;
            return rise / run * 100.0;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    // SurveyFaceDemo.cs
    //
    // PORT PARITY TEST for SurveyFaceAnalyzer.
    // Runs a set of hand-computed edges + quads through
    // SurveyFaceAnalyzer.EdgeSlopePercent / MaxEdgeSlope and writes each probe
    // together with its result into a JSON file, so another implementation
    // can replay the same inputs and compare.
    //
    // Probes by invariant:
    //
    //   I1.  Flat / Z=0 edge                 -> no height change.
    //   I2.  Degenerate horizontal           -> same X/Y, only Z differs.
    //   I3.  Pure 45 deg edge.
    //   I4.  Endpoint symmetry               -> same edge in both vertex orders.
    //   I5.  Slope sign invariance           -> same edge with dz sign flipped.
    //   I6.  Scale independence              -> same shape with mpu scale applied.
    //   I7.  Z-swap                          -> same run with z-values swapped.
    //   I8.  Quad dominant-edge              -> quad with rise-only edges.
    //   I9.  Triangle-as-quad                -> quad where p3 == p4 (degen).
    //   I13. Rotation invariance             -> same quad, cyclic vertex order.
    //   I14. Pure vertical                   -> dx = dy = 0.
    //
    // Output path: user %TEMP%\leafsurveyface_probes.json.
    public class SurveyFaceDemoCommand
    {
        /// <summary>
        /// Root object of the JSON file: one list of edge probes and one of quad probes.
        /// </summary>
        private class Payload
        {
            public List<EdgeProbe> edges { get; set; }
            public List<QuadProbe> quads { get; set; }
        }

        /// <summary>
        /// One edge input plus the slope percent computed for it; field names are lower-case
        /// because they are the JSON keys.
        /// </summary>
        private class EdgeProbe
        {
            public string label { get; set; }
            public double ax { get; set; }
            public double ay { get; set; }
            public double az { get; set; }
            public double bx { get; set; }
            public double by { get; set; }
            public double bz { get; set; }
            public double metersPerUnit { get; set; }
            public double csharpSlopePct { get; set; }
        }

        /// <summary>
        /// One four-vertex input with each point as an [x, y, z] array, plus the max edge slope
        /// computed for it.
        /// </summary>
        private class QuadProbe
        {
            public string label { get; set; }
            public double[] p1 { get; set; }
            public double[] p2 { get; set; }
            public double[] p3 { get; set; }
            public double[] p4 { get; set; }
            public double metersPerUnit { get; set; }
            public double csharpMaxSlopePct { get; set; }
        }

        [CommandMethod("LEAFSURVEYFACEDEMO")]
        public void LeafSurveyFaceDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Editor stays null when no drawing is active; the probes still run and the file is
            // still written, only messages are skipped.
            Editor ed = doc != null ? doc.Editor : null;
            try
            {
                var p = new Payload
                {
                    edges = new List<EdgeProbe>(),
                    quads = new List<QuadProbe>()
                };

                // ---------- I1. Flat / Z=0 edge ----------
                AddEdge(p, "I1_flat_dZ_zero",
                        0, 0, 10, 100, 0, 10, 1.0);

                // ---------- I2. Degenerate horizontal ----------
                AddEdge(p, "I2_degen_horiz",
                        50, 50, 0, 50, 50, 5, 1.0);

                // ---------- I3. Pure 45 deg edge ----------
                AddEdge(p, "I3_deg45",
                        0, 0, 0, 10, 0, 10, 1.0);

                // ---------- I4. Endpoint symmetry ----------
                AddEdge(p, "I4_symmetry_fwd",
                        0, 0, 0, 7, 24, 5, 1.0);
                // Reversed vertex order of the I4 forward edge; both probes must report the same
                // slope.
                AddEdge(p, "I4_symmetry_rev",
                        7, 24, 5, 0, 0, 0, 1.0);

                // ---------- I5. Slope sign invariance ----------
                AddEdge(p, "I5_signpos",
                        0, 0, 0, 10, 0, 3, 1.0);
                // Mirror of I5_signpos with the rise negated; the recorded percent is expected to
                // match the positive case.
                AddEdge(p, "I5_signneg",
                        0, 0, 3, 10, 0, 0, 1.0);

                // ---------- I6. Scale independence (mpu) ----------
                AddEdge(p, "I6_metric_mpu_1",      0, 0, 0, 10, 0, 2, 1.0);
                // Same geometry as the mpu 1.0 probe with a feet-to-metres factor, so any
                // difference in the output comes only from how metersPerUnit enters the
                // calculation.
                AddEdge(p, "I6_metric_mpu_0p3048", 0, 0, 0, 10, 0, 2, 0.3048);

                // ---------- I7. Z-swap ----------
                AddEdge(p, "I7_zswap_a",    0, 0, 1, 10, 10, 4, 1.0);
                // Endpoints keep their X/Y but trade Z values with I7_zswap_a, so only the
                // direction of the rise changes.
                AddEdge(p, "I7_zswap_b",    0, 0, 4, 10, 10, 1, 1.0);
                // Single-edge reference for the steepest edge of the I8 quad, so the quad's max
                // can be compared against this edge's value.
                AddEdge(p, "I8_dominant_edge_ref", 0, 0, 0, 10, 0, 8, 1.0);

                // ---------- I8. Quad dominant-edge ----------
                // Max should pick the steepest edge, not the mean.
                AddQuad(p, "I8_dominant_edge",
                        new double[] { 0,  0, 0 },
                        new double[] { 10, 0, 8 },
                        new double[] { 10, 10, 8 },
                        new double[] { 0,  10,  0 },
                        1.0);

                // ---------- I9. Triangle-as-quad (p3 == p4) ----------
                AddEdge(p, "I9_tri_e12", 0, 0, 0, 10, 0, 2, 1.0);
                // The three I9 edges trace the same triangle as the I9 quad, so the quad's max can
                // be checked against the largest of these.
                AddEdge(p, "I9_tri_e23", 10, 0, 2, 5, 10, 6, 1.0);
                AddEdge(p, "I9_tri_e31", 5, 10, 6, 0, 0, 0, 1.0);
                // p3 and p4 are identical, which makes the p3-p4 edge zero-length; the result
                // should still equal the max of the three triangle edges.
                AddQuad(p, "I9_triangle",
                        new double[] { 0, 0, 0 },
                        new double[] { 10, 0, 2 },
                        new double[] { 5, 10, 6 },
                        new double[] { 5, 10, 6 },
                        1.0);

                // ---------- I13. Rotation invariance (cyclic vertex order) ----------
                // Same quadrilateral traversed from two different start vertices.
                double[] z  = new double[] { 0, 0, 0 };
                // These arrays are shared by both I13 quads; AddQuad copies the coordinates into
                // the probe, so the serialized data holds separate arrays.
                double[] a  = new double[] { 10, 0, 3 };
                double[] b  = new double[] { 10, 10, 7 };
                double[] c  = new double[] { 0, 10, 1 };
                AddQuad(p, "I13_rot_a", z, a, b, c, 1.0);
                // Same four vertices as I13_rot_a shifted one step cyclically; both probes are
                // expected to give the same max slope.
                AddQuad(p, "I13_rot_b", a, b, c, z, 1.0);

                // ---------- I14. Pure vertical (dx=dy=0) ----------
                AddEdge(p, "I14_vertical", 5, 7, 0, 5, 7, 100, 1.0);

                // ---------- pad-format quad: symmetric rise ----------
                AddQuad(p, "pad_symmetric_rise",
                        new double[] { 0, 0, 0 },
                        new double[] { 10, 0, 1 },
                        new double[] { 10, 10, 2 },
                        new double[] { 0,  10, 1 },
                        1.0);

                // ---------- Scale test (I6) for a quad ----------
                AddQuad(p, "pad_scale_test_0p3048",
                        new double[] { 0, 0, 0 },
                        new double[] { 10, 0, 1 },
                        new double[] { 10, 10, 2 },
                        new double[] { 0,  10, 1 },
                        0.3048);

                // Property names of the probe classes become the JSON keys, so renaming a property
                // changes the file format the other implementation reads.
                string json = JsonConvert.SerializeObject(p, Newtonsoft.Json.Formatting.Indented);
                // Fixed file name: each run overwrites the previous probe file.
                string target = Path.Combine(Path.GetTempPath(), "leafsurveyface_probes.json");
                File.WriteAllText(target, json);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFSURVEYFACEDEMO: emitted {p.edges.Count} edge + {p.quads.Count} quad probes to {target}");
                    // This summary is hand-written and must be kept in step with the probes added
                    // above.
                    ed.WriteMessage("\n  Probes cover: flat-edge / degen-horiz guard / 45-deg sanity / endpoint-symmetry / sign invariance / scale independence (mpu) / Z-swap / dominant-edge / triangle-as-quad / rotation-invariance / pure-vertical guard.");
                    ed.WriteMessage("\n  Invariants: I1 flat / I2 degen-horiz / I3 45deg / I4 symmetry / I5 sign / I6 scale / I7 Z-swap / I8 dominant / I9 triangle / I10 non-neg / I11 py reimpl edges / I12 py reimpl quads / I13 rotation / I14 pure-vertical guard.");
                }
            }
            catch (System.Exception ex)
            {
                // Any failure, whether in the analyzer or the file write, is reported only through
                // the editor; with no active document it is swallowed silently.
                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFSURVEYFACEDEMO error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Runs one edge through EdgeSlopePercent and records the inputs with the result.
        /// </summary>
        private static void AddEdge(Payload p, string label,
                                    double ax, double ay, double az,
                                    double bx, double by, double bz,
                                    double mpu)
        {
            var a = new SurveyVertex
            {
                X = ax, Y = ay, Z = az
            };
            var b = new SurveyVertex
            {
                X = bx, Y = by, Z = bz
            };
            double percent = SurveyFaceAnalyzer.EdgeSlopePercent(a, b, mpu);
            p.edges.Add(new EdgeProbe
            {
                label = label,
                ax = ax, ay = ay, az = az,
                bx = bx, by = by, bz = bz,
                metersPerUnit = mpu,
                csharpSlopePct = percent
            });
        }

        /// <summary>
        /// Runs four vertices through MaxEdgeSlope in the given order; each array must hold at
        /// least three elements (x, y, z).
        /// </summary>
        private static void AddQuad(Payload p, string label,
                                    double[] p1, double[] p2, double[] p3, double[] p4,
                                    double mpu)
        {
            var v1 = new SurveyVertex
            {
                X = p1[0], Y = p1[1], Z = p1[2]
            };
            var v2 = new SurveyVertex
            {
                X = p2[0], Y = p2[1], Z = p2[2]
            };
            var v3 = new SurveyVertex
            {
                X = p3[0], Y = p3[1], Z = p3[2]
            };
            var v4 = new SurveyVertex
            {
                X = p4[0], Y = p4[1], Z = p4[2]
            };
            double tilt = SurveyFaceAnalyzer.MaxEdgeSlope(v1, v2, v3, v4, mpu);
            p.quads.Add(new QuadProbe
            {
                label = label,
                p1 = new double[] { p1[0], p1[1], p1[2] },
                p2 = new double[] { p2[0], p2[1], p2[2] },
                p3 = new double[] { p3[0], p3[1], p3[2] },
                p4 = new double[] { p4[0], p4[1], p4[2] },
                metersPerUnit = mpu,
                csharpMaxSlopePct = tilt
            });
        }
    }
}

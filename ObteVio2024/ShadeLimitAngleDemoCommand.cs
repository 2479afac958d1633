/*
 * Writes LEAFSHADELIMITDEMO's CSV of shade limit angle checks to a fixed temp-folder file. Block A
 * sends three known GCR and tilt pairs to BacktrackingCalculator.ComputeShadeLimitAngle and back
 * through MaxGcrForSla. Block B runs a 5 by 3 grid of angle and tilt through MaxGcrForSla and
 * back. Block C runs AutoCalculate for two UTC instants at latitude 40, longitude -105, with 60
 * degree tilt. A 2.10 m cross-axis width is used throughout, giving 3 + 15 + 2 = 20 data rows, and
 * the byte and row counts are reported.
 */
using System;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// LEAFSHADELIMITDEMO — emits the Shade Limit Angle forward/inverse oracle CSV.
    /// </summary>
    public class ShadeLimitAngleDemoCommand
    {
        [CommandMethod("LEAFSHADELIMITDEMO")]
        public void LeafShadeLimitDemoCommand()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                var inv = CultureInfo.InvariantCulture;
                // Each anchor fits the MaxGcrForSla formula exactly: at tilt 45, tan 45 / (sin 45
                // + tan 45 · cos 45) = 1 / 1.41421 = 0.70711, which is the GCR 1/√2 paired with an
                // expected angle of 45.
                var anchors = new (string Name, double Gcr, double Tilt, double SlaExpected)[]
                {
                    ("Anchor_GCR_0.5_Tilt_60", 0.5, 60, 30),
                    ("Anchor_GCR_InvRoot2_Tilt_45", 1.0 / Math.Sqrt(2.0), 45, 45),
                    ("Anchor_GCR_Root3Over2_Tilt_30", Math.Sqrt(3.0) / 2.0, 30, 60),
                };

                var slaGrid = new double[] { 10, 20, 30, 40, 50 };
                var tiltGrid = new double[] { 30, 45, 60 };

                var autoCalc = new (string Name, DateTime Utc, double Cross)[]
                {
                    ("AutoCalc_Boulder_WinterNoon_2025", new DateTime(2025, 12, 21, 19, 0, 0, DateTimeKind.Utc), 26.56),
                    ("AutoCalc_Boulder_SummerNoon_2025", new DateTime(2025, 6, 21, 19, 0, 0, DateTimeKind.Utc), 73.44),
                };

                string tempPath = Path.Combine(Path.GetTempPath(), "leafshadelimit_demo.csv");
                if (File.Exists(tempPath)) File.Delete(tempPath);
                // Counts data rows only; the comment lines and the header are not included.
                int n = 0;
                // StreamWriter opened on a path writes UTF-8 without a byte-order mark, unlike the
                // LEAFSHADE CSV.
                using (var w = new StreamWriter(tempPath))
                {
                    w.WriteLine("# LEAFSHADELIMITDEMO Q2 Shade Limit Angle forward/inverse live-smoke");
                    w.WriteLine(string.Format(inv, "# cross_axis_m={0} (matches Q10/loop-11 fixture)", 2.10));
                    w.WriteLine("# block=A: external anchors (Lorenzo 2011 Eq.6 + trig identity)");
                    w.WriteLine("# block=B: forward-inverse round-trip grid");
                    w.WriteLine("# block=C: AutoCalculate Boulder solstice anchors");
                    // Eleven columns; each block leaves the ones it does not fill empty. A and B
                    // rows end with three commas for the sun fields, and C rows leave gcr_in and
                    // sla_reconstructed_deg blank.
                    w.WriteLine("block,label,gcr_in,tilt_deg,sla_target_deg,max_gcr,sla_reconstructed_deg,min_pitch_m,sun_elev_deg,sun_az_deg,is_daytime");

                    foreach (var a in anchors)
                    {
                        // In block A, the sla_target_deg column holds slaOut computed from the
                        // input GCR, not the expected angle; the expected angle only drives
                        // gcrTarget and the pitch.
                        double slaOut = BacktrackingCalculator.ComputeShadeLimitAngle(a.Gcr, a.Tilt);
                        double gcrTarget = ShadeLimitAngleCalculator.MaxGcrForSla(a.SlaExpected, a.Tilt);
                        double recon = BacktrackingCalculator.ComputeShadeLimitAngle(gcrTarget, a.Tilt);
                        double pitch = ShadeLimitAngleCalculator.MinPitchForSla(a.SlaExpected, 2.10, a.Tilt);
                        w.WriteLine(string.Format(inv,
                            "A,{0},{1:F12},{2:F6},{3:F12},{4:F12},{5:F12},{6:F9},,,",
                            a.Name, a.Gcr, a.Tilt, slaOut, gcrTarget, recon, pitch));
                        n++;
                    }

                    foreach (double tilt in tiltGrid)
                    {
                        foreach (double sla in slaGrid)
                        {
                            double gcr = ShadeLimitAngleCalculator.MaxGcrForSla(sla, tilt);
                            double recon = BacktrackingCalculator.ComputeShadeLimitAngle(gcr, tilt);
                            double pitch = ShadeLimitAngleCalculator.MinPitchForSla(sla, 2.10, tilt);
                            // The label repeats angle and tilt as whole numbers, e.g.
                            // RoundTrip_SLA20_Tilt45, and tilt also fills the fourth column at six
                            // decimals.
                            w.WriteLine(string.Format(inv,
                                "B,RoundTrip_SLA{0:F0}_Tilt{1:F0},,{1:F6},{0:F12},{2:F12},{3:F12},{4:F9},,,",
                                sla, tilt, gcr, recon, pitch));
                            n++;
                        }
                    }

                    foreach (var a in autoCalc)
                    {
                        ShadeLimitAutoResult res = ShadeLimitAngleCalculator.AutoCalculate(new ShadeLimitAutoInput
                        {
                            LatitudeDeg = 40.0,
                            LongitudeDeg = -105.0,
                            DesignUtc = a.Utc,
                            ModuleCrossAxisM = 2.10,
                            MaxTiltDeg = 60.0
                        });
                        // Sun elevation fills sla_target_deg, since that is the angle
                        // AutoCalculate uses before its 89.999 cap. An infinite pitch is written
                        // as NaN, and daytime as 1 or 0.
                        w.WriteLine(string.Format(inv,
                            "C,{0},,60.000000,{1:F12},{2:F12},,{3:F9},{4:F6},{5:F6},{6}",
                            a.Name, res.SunElevationDeg, res.MaxGcr,
                            double.IsInfinity(res.MinPitchM) ? double.NaN : res.MinPitchM,
                            res.SunElevationDeg, res.SunAzimuthDeg,
                            res.IsDaytime ? 1 : 0));
                        n++;
                    }
                }

                var info = new FileInfo(tempPath);
                // Read after the writer is disposed, so the length includes all the flushed text.
                ed.WriteMessage(string.Format(inv,
                    "\nLEAFSHADELIMITDEMO - wrote {0} bytes to {1} ({2} probes).",
                    info.Length, tempPath, n));
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFSHADELIMITDEMO error: " + ex.Message);
            }
        }
    }
}

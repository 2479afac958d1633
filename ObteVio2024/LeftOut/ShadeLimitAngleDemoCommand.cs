/*
 * Writes a CSV that exercises the shade-limit-angle formulas in both directions, pairing
 * MaxGcrForSla and MinPitchForSla with BacktrackingCalculator.ComputeShadeLimitAngle. Block A runs
 * three GCR/tilt anchors forward and back, and block B sends a 5 × 3 grid of SLA and tilt values
 * through MaxGcrForSla and back. Block C calls AutoCalculate at two fixed UTC times for one site.
 * Every data line has the 11 header columns, with unused fields left empty. The editor reports the
 * byte count and the number of data lines.
 */
using System;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using EditorFactory = Autodesk.AutoCAD.EditorInput.Editor;

namespace ObteVio
{
    /// <summary>
    /// LEAFSHADELIMITDEMO — DEV command.
    ///
    /// Writes three blocks of shade-limit-angle probes to
    /// <c>%TEMP%\leafshadelimit_demo.csv</c>: (A) GCR/tilt anchors, (B) an SLA × tilt
    /// round-trip grid with minimum pitch, (C) <see cref="ShadeLimitAngleCalculator.AutoCalculate"/>
    /// at two 2025 solstice times for a fixed site.
    /// </summary>
    public class ShadeLimitAngleDemoCommand
    {
        [CommandMethod("LEAFSHADELIMITDEMO")]
        public void LeafShadeLimitDemoCommand()
        {
            EditorFactory? ed = Application.DocumentManager.MdiActiveDocument.Editor;

            try
            {
                // This is the collector width used for every pitch value: pitch = 2.1 / GCR, so a
                // GCR of 0.5 gives 4.2.
                var crossAxisM = 2.1;

                // Each anchor GCR equals MaxGcrForSla(target, tilt). For SLA 30 and tilt 60: tan
                // 30 = 0.5774, sin 60 = 0.8660 and cos 60 = 0.5, so the denominator is 0.8660 +
                // 0.2887 = 1.1547 and the GCR is 0.5. Likewise, SLA 45 with tilt 45 gives 1/√2,
                // and SLA 60 with tilt 30 gives √3/2.
                var anchors = new[]
                {
                    new
                    {
                        Label = "Anchor_GCR_0.5_Tilt_60",
                        Gcr = 0.5,
                        TiltDeg = 60.0,
                        TargetSlaDeg = 30.0,
                    },
                    new
                    {
                        Label = "Anchor_GCR_InvRoot2_Tilt_45",
                        Gcr = 1.0 / Math.Sqrt(2.0),
                        TiltDeg = 45.0,
                        TargetSlaDeg = 45.0,
                    },
                    new
                    {
                        Label = "Anchor_GCR_Root3Over2_Tilt_30",
                        Gcr = Math.Sqrt(3.0) / 2.0,
                        TiltDeg = 30.0,
                        TargetSlaDeg = 60.0,
                    },
                };

                // 5 SLAs × 3 tilts give 15 block B lines, so with 3 anchors and 2 auto probes the
                // file holds 20 data lines.
                var slaSweep = new[] { 10.0, 20, 30, 40, 50 };   // SLA sweep (deg)
                var tiltSweep = new[] { 30.0, 45, 60 };  // tilt sweep (deg)

                // This is the max tilt passed to both AutoCalculate probes.
                var autoMaxTilt = 60.0;
                var autoProbes = new[]
                {
                    new
                    {
                        Label = "AutoCalc_Boulder_WinterNoon_2025",
                        DesignUtc = new DateTime(2025, 12, 21, 19, 0, 0, DateTimeKind.Utc),
                        TargetSlaDeg = 26.56,
                    },
                    new
                    {
                        Label = "AutoCalc_Boulder_SummerNoon_2025",
                        DesignUtc = new DateTime(2025, 6, 21, 19, 0, 0, DateTimeKind.Utc),
                        TargetSlaDeg = 73.44,
                    },
                };

                var artifactPath = Path.Combine(Path.GetTempPath(), "leafshadelimit_demo.csv");

                // Any earlier artifact is removed before the writer opens the path.
                if (File.Exists(artifactPath))
                {
                    File.Delete(artifactPath);
                }

                // This counts data lines only; comment and header lines are not included.
                int totalRows = 0;
                // The writer is disposed, and so flushed, before FileInfo reads the length below;
                // reading it inside the using block could report a short file.
                using (var w = new StreamWriter(artifactPath))
                {
                    w.WriteLine("# LEAFSHADELIMITDEMO Q2 Shade Limit Angle forward/inverse live-smoke");
                    w.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "# cross_axis_m={0} (matches Q10/loop-11 fixture)", crossAxisM));
                    w.WriteLine("# block=A: external anchors (Lorenzo 2011 Eq.6 + trig identity)");
                    w.WriteLine("# block=B: forward-inverse round-trip grid");
                    w.WriteLine("# block=C: AutoCalculate Boulder solstice anchors");
                    w.WriteLine("block,label,gcr_in,tilt_deg,sla_target_deg,max_gcr,sla_reconstructed_deg,min_pitch_m,sun_elev_deg,sun_az_deg,is_daytime");

                    // Block A: external anchors
                    foreach (var anchor in anchors)
                    {
                        // Forward: anchor GCR → SLA.
                        var slaForwardDeg = BacktrackingCalculator.ComputeShadeLimitAngle(anchor.Gcr, anchor.TiltDeg);
                        // Inverse: target SLA → GCR, then back to SLA.
                        var gcrInverseClosed = ShadeLimitAngleCalculator.MaxGcrForSla(anchor.TargetSlaDeg, anchor.TiltDeg);
                        // This closes the round trip from target SLA to GCR and back to an SLA,
                        // written to sla_reconstructed_deg. Block A's sla_target_deg column
                        // instead holds slaForwardDeg, computed from the anchor GCR.
                        var slaReconstructedDeg = BacktrackingCalculator.ComputeShadeLimitAngle(gcrInverseClosed, anchor.TiltDeg);
                        var minPitch = ShadeLimitAngleCalculator.MinPitchForSla(anchor.TargetSlaDeg, crossAxisM, anchor.TiltDeg);

                        // The fields are label, anchor GCR, tilt, forward SLA, inverse GCR,
                        // reconstructed SLA and minimum pitch, followed by three empty sun fields.
                        w.WriteLine(string.Format(CultureInfo.InvariantCulture,
                            "A,{0},{1:F12},{2:F6},{3:F12},{4:F12},{5:F12},{6:F9},,,",
                            anchor.Label, anchor.Gcr, anchor.TiltDeg,
                            slaForwardDeg,
                            gcrInverseClosed, slaReconstructedDeg,
                            minPitch));
                        totalRows++;
                    }

                    // Block B: round-trip grid + minimum-pitch
                    foreach (var tilt in tiltSweep)
                    {
                        foreach (var sla in slaSweep)
                        {
                            var gcrInverse = ShadeLimitAngleCalculator.MaxGcrForSla(sla, tilt);
                            var slaReconstructed = BacktrackingCalculator.ComputeShadeLimitAngle(gcrInverse, tilt);
                            var minPitch = ShadeLimitAngleCalculator.MinPitchForSla(sla, crossAxisM, tilt);
                            // Block B leaves gcr_in empty and writes the swept SLA itself into
                            // sla_target_deg. The F0 formats yield labels such as
                            // RoundTrip_SLA30_Tilt45.
                            w.WriteLine(string.Format(CultureInfo.InvariantCulture,
                                "B,RoundTrip_SLA{0:F0}_Tilt{1:F0},,{1:F6},{0:F12},{2:F12},{3:F12},{4:F9},,,",
                                sla, tilt, gcrInverse, slaReconstructed, minPitch));
                            totalRows++;
                        }
                    }

                    // Block C: AutoCalculate
                    foreach (var a in autoProbes)
                    {
                        // Both probes use latitude 40 and longitude -105 with the same width and
                        // max tilt; only the UTC time differs.
                        var result = ShadeLimitAngleCalculator.AutoCalculate(new ShadeLimitAutoInput
                        {
                            LatitudeDeg = 40.0,
                            LongitudeDeg = -105.0,
                            DesignUtc = a.DesignUtc,
                            ModuleCrossAxisM = crossAxisM,
                            MaxTiltDeg = autoMaxTilt,
                        });
                        // sla_target_deg and sun_elev_deg both receive the computed sun elevation,
                        // and sla_reconstructed_deg stays empty.
                        w.WriteLine(string.Format(CultureInfo.InvariantCulture,
                            "C,{0},,{1:F6},{2:F12},{3:F12},,{4:F9},{5:F6},{6:F6},{7}",
                            a.Label, autoMaxTilt,
                            result.SunElevationDeg, result.MaxGcr,
                            double.IsInfinity(result.MinPitchM) ? double.NaN : result.MinPitchM,
                            result.SunElevationDeg,
                            result.SunAzimuthDeg,
                            result.IsDaytime ? 1 : 0));
                        totalRows++;
                    }
                }

                ed?.WriteMessage(
                    $"\nLEAFSHADELIMITDEMO - wrote {new FileInfo(artifactPath).Length} bytes to {artifactPath} ({totalRows} probes).");
            }
            catch (Exception ex)
            {
                ed?.WriteMessage("\nLEAFSHADELIMITDEMO error: " + ex.Message);
            }
        }
    }
}

// ============================================================
// LEAF CIVIL COMMAND REGISTRATION
// ------------------------------------------------------------
// Exposes the Civil tool as AutoCAD commands:
//   LEAFCIVIL                    - shows the Civil Analysis palette
//   LEAFTRACKERSLOPEVIOLATIONS   - draws red overlays for LEAF-TRACKERS polylines whose slope
//                                  exceeds the active frame preset's limits
//   LEAFCLEARTRACKERSLOPEVIOLATIONS - removes those overlay polylines
// ============================================================

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using ObteVio;
using ObteVio.Palette;
using ObteVio.Pvcase;
using Test1.Telemetry;
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;

namespace ObteVio
{
    /// <summary>
    /// Each public method is its own AutoCAD command entry point, and all three follow one pattern:
    /// return silently when no document is active, open a telemetry command scope, then record a
    /// TrackEvent whose command_status is Succeeded or Failed.
    /// </summary>
    public class LeafCivilCommand
    {
        // Palette drive: shows the Civil palette.
        [CommandMethod("LEAFCIVIL")]
        public void LeafCivil()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document there is no editor to write to, so the command returns
            // before the telemetry scope opens and records no event.
            if (doc == null) return;
            // The using block disposes the scope on every exit path, including the early return
            // after a null report in the next command.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFCIVIL"))
            {
                // Unlike the other two commands, this one has no try/catch, so an exception from
                // Show leaves the method before the Succeeded event is tracked.
                ObteVio.Palette.LeafCivilPaletteSet.Show();
                doc.Editor.WriteMessage("\nLEAFCIVIL: Civil Analysis palette shown.");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFCIVIL", new System.Collections.Generic.Dictionary<string, string> { ["command_status"] = "Succeeded" });
            }
        }

        [CommandMethod("LEAFTRACKERSLOPEVIOLATIONS")]
        public void LeafTrackerSlopeViolations()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFTRACKERSLOPEVIOLATIONS"))
            {
                try
                    {
                    // The units factor and the active frame preset are fetched fresh on every run,
                    // with a new FramePresetStore each time, so the next invocation sees any
                    // change to the active preset.
                    double metersPerUnit = TrackerSlopeDrawing.ActiveMetersPerUnit();
                    FramePreset fp = new FramePresetStore().GetActive();
                    // BuildReport signals failure by returning null. Because statusMessage is an
                    // out parameter, it is always assigned, and it is echoed either way: as the
                    // failure text, or as the start of the success line below.
                    TrackerSlopeBatchReport report = TrackerSlopeDrawing.BuildReport(db, fp, metersPerUnit, out string statusMessage);
                    if (report == null)
                    {
                        ed.WriteMessage($"\nLEAFTRACKERSLOPEVIOLATIONS: {statusMessage}");
                        Test1.Telemetry.Telemetry.TrackEvent("LEAFTRACKERSLOPEVIOLATIONS", new System.Collections.Generic.Dictionary<string, string> { ["command_status"] = "Failed" });
                        return;
                    }

                    // The message and the count_violations value both use the number of overlays
                    // actually drawn, not a count taken from the report.
                    int drawn = TrackerSlopeDrawing.DrawViolationOverlays(db, report);
                    ed.WriteMessage($"\nLEAFTRACKERSLOPEVIOLATIONS: {statusMessage} Drew {drawn} red overlay(s) on {TrackerSlopeDrawing.ViolationLayerName}.");
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFTRACKERSLOPEVIOLATIONS", new System.Collections.Generic.Dictionary<string, string> { ["command_status"] = "Succeeded", ["count_violations"] = drawn.ToString() });
                }
                catch (System.Exception ex)
                {
                    // Any exception from the units lookup, preset lookup, report building or
                    // drawing is shown to the user and logged twice: once as a Failed event and
                    // once as a tracked exception tagged with the method name.
                    ed.WriteMessage($"\nLEAFTRACKERSLOPEVIOLATIONS error: {ex.Message}");
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFTRACKERSLOPEVIOLATIONS", new System.Collections.Generic.Dictionary<string, string> { ["command_status"] = "Failed" });
                    Test1.Telemetry.Telemetry.TrackException(ex, "LeafCivilCommand.LeafTrackerSlopeViolations");
                }
            }
        }

        [CommandMethod("LEAFCLEARTRACKERSLOPEVIOLATIONS")]
        public void LeafClearTrackerSlopeViolations()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFCLEARTRACKERSLOPEVIOLATIONS"))
            {
                try
                {
                    // Removing zero overlays is still a normal success, so it logs Succeeded with
                    // count_removed of 0.
                    int cleared = TrackerSlopeDrawing.ClearViolationOverlays(doc.Database);
                    doc.Editor.WriteMessage($"\nLEAFCLEARTRACKERSLOPEVIOLATIONS: removed {cleared} overlay(s).");
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFCLEARTRACKERSLOPEVIOLATIONS", new System.Collections.Generic.Dictionary<string, string> { ["command_status"] = "Succeeded", ["count_removed"] = cleared.ToString() });
                }
                catch (System.Exception ex)
                {
                    doc.Editor.WriteMessage("\nLEAFCLEARTRACKERSLOPEVIOLATIONS error: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFCLEARTRACKERSLOPEVIOLATIONS", new System.Collections.Generic.Dictionary<string, string> { ["command_status"] = "Failed" });
                    Test1.Telemetry.Telemetry.TrackException(ex, "LeafCivilCommand.LeafClearTrackerSlopeViolations");
                }
            }
        }
    }
}

/*
 * Shows the Step 7 slope-analysis panel and decides whether the step passes. It passes only when a
 * tracker slope report can be built from the active drawing. Each refresh builds one status text
 * from three parts: the slope report message, entity counts on the slope layers, and the result of
 * terrain auto-promotion. If no terrain interpolator can be read, the refresh starts a single
 * background job that promotes 3DFACE terrain into LEAFTOPO. When the job finishes, it stores its
 * message and posts another refresh back to the UI thread.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Commands;
using ObteVio.Piles;
using ObteVio.Pvcase;

namespace ObteVio.Palette.Steps.PvcaseParity
{
    public class PvcaseParityStep7_SlopeAnalysis : PvcaseParityStepBase
    {
        /// <summary>
        /// Last message from terrain auto-promotion; later refreshes show it again, and it starts
        /// empty.
        /// </summary>
        private string _autoTopoStatusMessage = "";
        /// <summary>
        /// Set to "missing-leaftopo" after a failure-like result. It is assigned only in the
        /// completion callback, so once set, this panel never queues promotion again.
        /// </summary>
        private string _autoTopoNoResultKey = "";
        /// <summary>
        /// True from queueing until the completion callback runs, so one refresh cannot start a
        /// second job.
        /// </summary>
        private bool _autoTopoQueued;

        protected override int StepIndex { get { return 7; } }
        protected override string Title { get { return "Slope analysis"; } }
        protected override string Description { get { return "Open the Civil analysis palette to review imported site terrain and tracker slope against the active frame preset constraints. Use mesh diff to compare the topo and panel design surfaces. Existing civil 3DFACE terrain can be promoted into LEAFTOPO for downstream slope/shading tools."; } }

        protected override string[] WatchedCommands
        {
            get { return new[] { "LEAFCIVIL", "LEAFSLOPE", "LEAFTRACKERSLOPEVIOLATIONS", "LEAFMESHDIFFVIEW", "LEAFTOPOFROM3DFACES" }; }
        }

        protected override int StatusBoxHeight { get { return 156; } }

        protected override CommandEntry[] Commands
        {
            get
            {
                return new[]
                {
                    new CommandEntry("Civil analysis (LEAFCIVIL)", "Opens the Civil analysis palette - slope tab colors the site.", "LEAFCIVIL"),
                    new CommandEntry("Use existing 3DFACE terrain (LEAFTOPOFROM3DFACES)", "Promotes modelspace 3DFACE terrain into the LEAFTOPO grid consumed by slope, shading, piling, and export.", "LEAFTOPOFROM3DFACES"),
                    new CommandEntry("Mesh diff viewer (LEAFMESHDIFFVIEW)", "Opens a pivotable 3D topo-vs-panel residual viewer.", "LEAFMESHDIFFVIEW"),
                };
            }
        }

        protected override void RefreshStatus()
        {
            string message;
            // Only the slope report decides the gate; the layer and terrain texts are
            // informational.
            bool slopeReady = ReadTrackerSlopeStatus(out message);
            string outputStatus = ReadSlopeOutputStatusText();
            if (!string.IsNullOrWhiteSpace(outputStatus))
                message += Environment.NewLine + outputStatus;
            // A refresh can start background work here as a side effect.
            string topoStatus = QueueAutoPromoteTopoFrom3dFacesIfMissing();
            if (!string.IsNullOrWhiteSpace(topoStatus))
                message += Environment.NewLine + topoStatus;
            SetGateStatus(slopeReady, message);
        }

        private string QueueAutoPromoteTopoFrom3dFacesIfMissing()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return "";

            bool terrainReady;
            try
            {
                // Reads terrain under a document lock; any exception, including a failed lock, is
                // reported as busy instead of queueing.
                using (doc.LockDocument())
                {
                    double metersPerUnit = TrackerSlopeDrawing.ActiveMetersPerUnit();
                    terrainReady = TrackerCommand.TryReadTerrainInterpolator(doc.Database, metersPerUnit, null) != null;
                }
            }
            catch
            {
                return "Terrain auto-promote: drawing is busy.";
            }

            // When terrain already exists, returns the stored promote message, which is empty if
            // no promotion ran.
            if (terrainReady)
                return _autoTopoStatusMessage;

            // After a failure-like outcome, keeps showing that message and does not retry.
            if (!string.IsNullOrEmpty(_autoTopoNoResultKey)
                && string.Equals(_autoTopoNoResultKey, "missing-leaftopo", StringComparison.Ordinal))
                return _autoTopoStatusMessage;

            if (!AutoRunEnabled)
                return AutoRunPausedStatus("Terrain auto-promote", "LEAFTOPOFROM3DFACES");
            if (_autoTopoQueued || IsPaletteProcessing)
                return "Terrain auto-promote: processing...";

            // Both values are set before processing starts, so a refresh during the job reports
            // processing.
            _autoTopoQueued = true;
            _autoTopoStatusMessage = "Terrain auto-promote: processing...";
            RunPaletteProcessing(
                "Processing terrain",
                "Promoting existing 3DFACE terrain into LEAFTOPO...",
                progress =>
                {
                    try
                    {
                        progress("Locking drawing for terrain promotion...");
                        TopoFrom3dFacesCommand.TopoFrom3dFacesResult result;
                        using (doc.LockDocument())
                        {
                            double metersPerUnit = TrackerSlopeDrawing.ActiveMetersPerUnit();
                            progress("Sampling 3DFACE terrain...");
                            // Counted progress from the sampler is turned into text such as
                            // "Sampling 3DFACE terrain (40/120)".
                            result = TopoFrom3dFacesCommand.PersistFrom3dFaces(doc.Database, metersPerUnit, 150,
                                (detail, current, total) => progress(FormatCountedProgress(detail, current, total)));
                        }

                        progress("Checking persisted LEAFTOPO grid...");
                        // The command's own failure message is passed on with the step prefix.
                        if (!result.Succeeded)
                            return "Terrain auto-promote: " + result.Message;

                        return string.Format("Terrain auto-promote: persisted LEAFTOPO {0}x{1} from {2} 3DFACE(s).",
                            result.Rows, result.Cols, result.SourceFaces);
                    }
                    catch
                    {
                        progress("Terrain auto-promote failed.");
                        return "Terrain auto-promote: unavailable.";
                    }
                },
                result =>
                {
                    _autoTopoQueued = false;
                    _autoTopoStatusMessage = result ?? "";
                    // Failure is detected by matching message text; for example, "Terrain
                    // auto-promote: unavailable." contains "unavailable", so the key is set.
                    _autoTopoNoResultKey = _autoTopoStatusMessage.Contains("only ")
                        || _autoTopoStatusMessage.Contains("unavailable")
                        || _autoTopoStatusMessage.Contains("no modelspace 3DFACE")
                        ? "missing-leaftopo"
                        : "";
                    // The callback can arrive after the panel is closed; BeginInvoke moves the
                    // refresh onto the UI thread only while the handle still exists.
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(SafeRefreshStatus));
                });

            // On the call that queues the job this is the processing text set just above.
            return _autoTopoStatusMessage;
        }

        private static string FormatCountedProgress(string detail, int current, int total)
        {
            // A blank detail falls back to "Processing..."; a total of zero or less drops the
            // counter.
            string text = string.IsNullOrWhiteSpace(detail) ? "Processing..." : detail;
            if (total <= 0)
                return text;
            // Current is clamped to 0..total: current 1200 with total 1000 gives "(1,000/1,000)"
            // under en-US formatting.
            int complete = Math.Max(0, Math.Min(current, total));
            return text + string.Format(" ({0:N0}/{1:N0})", complete, total);
        }

        private static bool ReadTrackerSlopeStatus(out string message)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                message = "Tracker slope: no active drawing.";
                return false;
            }

            try
            {
                using (doc.LockDocument())
                {
                    // The report is checked against the active frame preset from the store.
                    var preset = new FramePresetStore().GetActive();
                    double metersPerUnit = TrackerSlopeDrawing.ActiveMetersPerUnit();
                    var report = TrackerSlopeDrawing.BuildReport(doc.Database, preset, metersPerUnit, out message);
                    // BuildReport fills the message; the step is ready only when it returns a
                    // report.
                    return report != null;
                }
            }
            catch
            {
                // Every exception here is reported as busy, because a command in progress can hold
                // the drawing.
                message = "Tracker slope: drawing is busy; retry after the current command finishes.";
                return false;
            }
        }

        private static string ReadSlopeOutputStatusText()
        {
            // All three layers are counted in one call, and each layer's count is read from the
            // result.
            var counts = CountEntitiesOnLayers(new[] { "LEAF-TOPO", "LEAF-SLOPE", "LEAF-SLOPE-VIOLATIONS" });
            int topo = LayerCount(counts, "LEAF-TOPO");
            int slope = LayerCount(counts, "LEAF-SLOPE");
            int violations = LayerCount(counts, "LEAF-SLOPE-VIOLATIONS");
            string text = "Visible slope layers: "
                + string.Format("{0:N0} {1} face(s) + ", topo, "LEAF-TOPO")
                + string.Format("{0:N0} {1} cell(s) + ", slope, "LEAF-SLOPE")
                + string.Format("{0:N0} {1} overlay(s).", violations, "LEAF-SLOPE-VIOLATIONS");
            // The hint appears only when both output layers are empty; LEAF-TOPO faces alone do
            // not count as drawn analysis.
            if (slope <= 0 && violations <= 0)
                text += " Run LEAFSLOPE or LEAFTRACKERSLOPEVIOLATIONS to draw visible Step 7 analysis layers.";
            return text;
        }
    }
}

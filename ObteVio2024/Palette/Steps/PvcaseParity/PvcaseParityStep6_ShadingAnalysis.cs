/*
 * Reports the state of shading analysis in the palette. One model-space pass tallies the shading
 * inputs (tree, station and vegetation layers plus fence linework) and the outputs (shadow tails,
 * heatmap entities and diagnostic curtain faces), and RefreshStatus builds a multi-line status
 * text from them. RefreshStatus also calls QueueAutoRunShadeSimulationIfSmall. That method hands
 * one LEAFSHADESIM run to the palette's background processing when inputs exist, no heatmap does,
 * terrain is readable and CountTrackerFramesBounded finds between 1 and 300 frames. The _autoShade
 * fields are shared by the refresh and the completion callback, and that callback triggers a fresh
 * refresh on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.Pvcase;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Palette.Steps.PvcaseParity
{
    /// <summary>
    /// Informational step that counts shading inputs and outputs; its gate is always open.
    /// </summary>
    public class PvcaseParityStep6_ShadingAnalysis : PvcaseParityStepBase
    {
        /// <summary>
        /// The first three layers are inputs, summed with fence linework into shadingObjects; of
        /// the three output layers, only the heatmap count affects the auto-run.
        /// </summary>
        private const string TreeLayer = "LEAF-PVCASE-SHADING-TREE";
        private const string StationLayer = "LEAF-PVCASE-SHADING-STATION";
        private const string VegetationLayer = "LEAF-PVCASE-SHADING-VEGETATION";
        private const string ShadowLayer = "LEAF-PVCASE-SHADOWS";
        private const string HeatmapLayer = "LEAF-SHADE-HEATMAP";
        private const string ShadowCurtainLayer = "LEAF-SHADE-SHADOW-CURTAIN";
        /// <summary>
        /// Upper bound on tracker frames for the unattended simulation; larger layouts must be
        /// simulated manually.
        /// </summary>
        private const int MaxAutoShadeFrames = 300;
        /// <summary>
        /// Set just before RunPaletteProcessing and cleared only in the result callback, so a
        /// refresh during a run returns the processing message instead of queuing a second run.
        /// </summary>
        private bool _autoShadeQueued;

        protected override int StepIndex { get { return 6; } }
        protected override string Title { get { return "Shading analysis"; } }
        protected override string Description
        {
            get
            {
                return "Prioritize onboard/GPU shade simulation against topo, DSM, vegetation, and fence geometry. " +
                       "Use PVsyst scene export only as a fallback or external validation path.";
            }
        }

        protected override string[] WatchedCommands
        {
            get
            {
                return new string[]
                {
                    "LEAFSHADING",
                    "LEAFSHADINGSHOWAT",
                    "LEAFSHADESIM",
                    "LEAFSHADOWCURTAIN",
                    "LEAFSHADECURTAIN",
                    "LEAFEXPORTSCENE",
                    "LEAFSHADECOMPARE"
                };
            }
        }

        protected override CommandEntry[] Commands
        {
            get
            {
                return new[]
                {
                    new CommandEntry(
                        "Shading analysis (LEAFSHADING)",
                        "Opens the shading palette with date / time scrubber.",
                        "LEAFSHADING"),
                    new CommandEntry(
                        "Run onboard/GPU shade simulation (LEAFSHADESIM)",
                        "Primary path: panel-vs-topo/DSM/vegetation/fence shade simulation and heatmap.",
                        "LEAFSHADESIM"),
                    new CommandEntry(
                        "Compare sim/fallback results (LEAFSHADECOMPARE)",
                        "Runs onboard sim, exports the PVsyst fallback scene, then opens side-by-side stats and overlay toggles.",
                        "LEAFSHADECOMPARE"),
                    new CommandEntry(
                        "Draw shadow curtains (LEAFSHADOWCURTAIN)",
                        "Diagnostic overlay: draws source-colored 3D curtain faces from stored heatmap ray interceptions.",
                        "LEAFSHADOWCURTAIN"),
                    new CommandEntry(
                        "Fallback: export PVsyst scene (LEAFEXPORTSCENE)",
                        "Use when onboard sim is blocked or external PVsyst validation is needed; writes .pvc and .dae.",
                        "LEAFEXPORTSCENE")
                };
            }
        }

        protected override void RefreshStatus()
        {
            Dictionary<string, int> shadingCounts = CreateLayerCountMap(new[] {
                TreeLayer, StationLayer, VegetationLayer, ShadowLayer, HeatmapLayer, ShadowCurtainLayer });
            Dictionary<string, int> fenceCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Single model-space pass: named shading layers are counted by exact name, while fence
            // linework is counted per actual layer name that CivilLayers recognises as a fence.
            VisitModelSpaceEntities(ent =>
            {
                // A null layer name becomes empty, so the helpers below never receive null.
                string layer = ent.Layer ?? "";
                IncrementMatchingNamedLayer(shadingCounts, layer);
                // Both checks must pass, so an entity on a fence layer that is not linear civil
                // linework adds nothing to fenceCounts.
                if (CivilDrawingTraversal.IsLinearCivilEntity(ent) && CivilLayers.IsFenceLayer(layer))
                    IncrementActualLayerCount(fenceCounts, layer);
            });
            int trees = LayerCount(shadingCounts, TreeLayer);
            int stations = LayerCount(shadingCounts, StationLayer);
            int vegetation = LayerCount(shadingCounts, VegetationLayer);
            // Fence counts are summed across every fence layer found, e.g. 3 items on one fence
            // layer and 2 on another give 5.
            int fences = fenceCounts.Values.Sum();
            int shadingObjects = trees + stations + vegetation + fences;
            // Shadow, heatmap and curtain counts are outputs and are not added to shadingObjects.
            int shadowCount = LayerCount(shadingCounts, ShadowLayer);
            int heatmapCount = LayerCount(shadingCounts, HeatmapLayer);
            int curtainCount = LayerCount(shadingCounts, ShadowCurtainLayer);
            // Auto-run needs at least one shading object and no existing heatmap, so a finished
            // heatmap stops further runs.
            string autoShadeStatus = QueueAutoRunShadeSimulationIfSmall(shadingObjects, heatmapCount);

            // With no inputs, the breakdown is replaced by a single line rather than listing four
            // zeros.
            string inputText = shadingObjects > 0
                ? "Inputs: " + trees + " trees + " + stations + " stations + " +
                  vegetation + " vegetation masses + " + fences + " fence linework items."
                : "Inputs: 0 shading objects recognized from Step 4/fence layers.";
            // Each zero-count text names the action that produces that output, so the status
            // doubles as a next-step hint.
            string shadowText = shadowCount > 0
                ? "Shadows: " + shadowCount + " tail entities on " + ShadowLayer + "."
                : "Shadows: 0 tail entities on " + ShadowLayer + "; click Show shading in LEAFSHADING.";
            string heatmapText = heatmapCount > 0
                ? "Heatmap: " + heatmapCount + " entities on " + HeatmapLayer + "."
                : "Heatmap: 0 entities on " + HeatmapLayer + ".";
            string curtainText = curtainCount > 0
                ? "Shadow curtains: " + curtainCount + " diagnostic faces on " + ShadowCurtainLayer + "."
                : "Shadow curtains: 0 diagnostic faces on " + ShadowCurtainLayer +
                  "; run LEAFSHADOWCURTAIN after LEAFSHADESIM.";
            string info = inputText + Environment.NewLine +
                          shadowText + Environment.NewLine +
                          heatmapText + Environment.NewLine +
                          curtainText;
            // The auto-run line is appended only when non-empty, e.g. it is left out when no
            // drawing is active.
            if (!string.IsNullOrWhiteSpace(autoShadeStatus))
                info += Environment.NewLine + autoShadeStatus;

            // Always passes, so a layout without shading objects can still move past this step.
            SetGateStatus(true, info);
        }

        /// <summary>
        /// Last auto-run outcome, returned while inputs are absent or a heatmap exists, so the
        /// result of a successful run stays visible after its heatmap stops further runs.
        /// </summary>
        private string _autoShadeStatusMessage = "";
        /// <summary>
        /// Key of the last run that produced no heatmap or failed; empty when no such run is
        /// recorded.
        /// </summary>
        private string _autoShadeNoResultKey = "";

        /// <summary>
        /// Queues one background LEAFSHADESIM run for layouts with up to 300 frames when terrain
        /// exists and no heatmap has been created yet.
        /// </summary>
        private string QueueAutoRunShadeSimulationIfSmall(int shadingObjects, int heatmapCount)
        {
            // Any heatmap entity counts as done; deleting all heatmap entities lets the remaining
            // checks run again.
            if (shadingObjects <= 0 || heatmapCount > 0)
                return _autoShadeStatusMessage;

            // Returns an empty line, not the stored message, when no drawing is active.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return "";

            int frameCount;
            bool terrainAvailable;
            // Both values are assigned inside the lock, and the catch returns, so the checks below
            // only see a successful read.
            try
            {
                using (doc.LockDocument())
                {
                    // Counting stops at cap 301, so a count over 300 only shows that the limit was
                    // exceeded, and the reported number is then at most 301.
                    frameCount = CountTrackerFramesBounded(doc.Database, MaxAutoShadeFrames + 1);
                    double metersPerUnit = TrackerSlopeDrawing.ActiveMetersPerUnit();
                    // Terrain is only probed for existence here; the interpolator itself is
                    // discarded.
                    terrainAvailable = TrackerCommand.TryReadTerrainInterpolator(doc.Database, metersPerUnit) != null;
                }
            }
            catch
            {
                return "Shade simulation auto-run: drawing is busy.";
            }

            // Terrain is checked before frames, so a drawing missing both reports the terrain wait
            // first.
            if (!terrainAvailable)
                return "Shade simulation auto-run: waiting for LEAFTOPO terrain.";
            if (frameCount <= 0)
                return "Shade simulation auto-run: waiting for layout frames.";
            // Example: with 450 frames counting stops at 301, so the message shows 301 rather than
            // the true total.
            if (frameCount > MaxAutoShadeFrames)
                return "Shade simulation auto-run: skipped for " + frameCount +
                       " frames; run adaptive LEAFSHADESIM manually when ready.";

            // Key combines shading objects and frames, for example 12|40; a change in either
            // allows another attempt after a no-result or failure.
            string workKey = shadingObjects.ToString(CultureInfo.InvariantCulture) + "|" +
                             frameCount.ToString(CultureInfo.InvariantCulture);
            // A stored key equal to the current one returns the previous no-result message without
            // another run.
            if (!string.IsNullOrEmpty(_autoShadeNoResultKey) &&
                string.Equals(_autoShadeNoResultKey, workKey, StringComparison.OrdinalIgnoreCase))
                return _autoShadeStatusMessage;

            // Checked after the retry key, so a blocked key keeps showing its own message even
            // while auto-run is paused.
            if (!AutoRunEnabled)
                return AutoRunPausedStatus("Shade simulation auto-run", "LEAFSHADESIM");

            // Also yields to any other palette processing, so the piling and shading runs never
            // overlap.
            if (_autoShadeQueued || IsPaletteProcessing)
                return "Shade simulation auto-run: processing...";

            // Flag and message are set before queuing so that the returned text and any refresh
            // during the run both show processing.
            _autoShadeQueued = true;
            _autoShadeStatusMessage = "Shade simulation auto-run: processing...";
            // The work delegate reports progress text and returns a final status string, which the
            // second delegate stores.
            RunPaletteProcessing(
                "Processing shading",
                "Running shade simulation for this small layout...",
                progress =>
                {
                    try
                    {
                        progress("Locking drawing for shade simulation...");
                        // The lock taken for counting ended with its using block, so the work
                        // takes a new lock around the command.
                        using (doc.LockDocument())
                        {
                            progress("Running shade simulation...");
                            new LeafShadeSimCommand().LeafShadeSim();
                        }
                        progress("Checking generated heatmap objects...");
                        // Success is judged only by whether the heatmap layer holds entities
                        // afterwards, not by any result from the command.
                        int created = CountEntitiesOnLayer(HeatmapLayer);
                        if (created <= 0)
                            return "Shade simulation auto-run: source found, but no heatmap was created.";
                        return "Shade simulation auto-run: created " + created + " heatmap object(s).";
                    }
                    catch
                    {
                        // Any exception becomes the unavailable message, which the callback
                        // records as a no-result outcome for this key.
                        progress("Shade simulation auto-run failed.");
                        return "Shade simulation auto-run: unavailable.";
                    }
                },
                result =>
                {
                    // Cleared first so the refresh started below can queue again if the key allows
                    // it.
                    _autoShadeQueued = false;
                    _autoShadeStatusMessage = result ?? "";
                    // Only no-heatmap and failure outcomes block retries for the same key; a
                    // success clears it, and the heatmap count then stops further runs.
                    _autoShadeNoResultKey = _autoShadeStatusMessage.Contains("no heatmap") ||
                                            _autoShadeStatusMessage.Contains("unavailable")
                        ? workKey
                        : "";
                    // The refresh goes through BeginInvoke onto the UI thread, and only while the
                    // palette handle is still alive.
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(SafeRefreshStatus));
                });
            // Returns the processing text at once; the real outcome appears on the refresh after
            // the callback.
            return _autoShadeStatusMessage;
        }

        /// <summary>
        /// Counts polylines on LEAF-TRACKERS and block references on the PVcase full-frame module
        /// layer, stopping once the cap is reached; a cap below 1 is raised to 1.
        /// </summary>
        private static int CountTrackerFramesBounded(Database db, int maxCount)
        {
            // A null database counts as zero frames, which the caller reports as waiting for
            // layout frames.
            if (db == null)
                return 0;
            int count = 0;
            // Example: a requested cap of 301 stays 301, while 0 or a negative value becomes 1, so
            // at worst the loop stops after the first frame.
            int cap = Math.Max(1, maxCount);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The casts yield null on a wrong type, and those cases commit and return zero
                // instead of throwing.
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
                if (bt == null)
                {
                    tr.Commit();
                    return count;
                }
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead, false) as BlockTableRecord;
                if (ms == null)
                {
                    tr.Commit();
                    return count;
                }
                // Entities on other layers or of other types still reach the cap check below, but
                // the count only grows on a match.
                foreach (ObjectId id in ms)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (ent == null)
                        continue;
                    string layer = ent.Layer ?? "";
                    // Both kinds add to one total, e.g. 200 tracker polylines plus 150 module
                    // blocks reach the 301 cap before the scan ends.
                    if (ent is Polyline &&
                        string.Equals(layer, "LEAF-TRACKERS", StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                    }
                    else if (ent is BlockReference &&
                             string.Equals(layer, "PVcase PV Modules (full frames)", StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                    }
                    // Checked after every entity and the count grows by at most one each time, so
                    // the result never exceeds the cap.
                    if (count >= cap)
                        break;
                }
                // Nothing was modified, so committing only ends the read transaction.
                tr.Commit();
            }
            return count;
        }
    }
}

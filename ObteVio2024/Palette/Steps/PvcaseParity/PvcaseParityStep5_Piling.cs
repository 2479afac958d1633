/*
 * Reports whether the active drawing has piles and, when it has none, starts pile generation in
 * the background. RefreshStatus gathers several counts: piles on the piling layer, split by their
 * LEAFPILING XData kind, and piles implied by PVCase tracker rows. It also reads a racking mapping
 * summary and reveal bucket text, then passes the gate when the combined count reaches the
 * minimum. QueueAutoGeneratePilesIfMissing runs LeafPiling through RunPaletteProcessing only when
 * no piles exist, trackers and terrain are present, auto-run is enabled and nothing is already
 * pending. Its completion callback stores the result and posts another refresh. Three instance
 * fields carry this state between refreshes, so a run that yields nothing is not repeated while
 * the tracker count stays the same.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using ObteVio.Pvcase;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Palette.Steps.PvcaseParity
{
    public class PvcaseParityStep5_Piling : PvcaseParityStepBase
    {
        /// <summary>
        /// Gate layer, and also the layer whose entities are counted, classified by XData and
        /// recounted after auto-generation.
        /// </summary>
        private const string PilingLayer = "LEAF-PILING";
        /// <summary>
        /// Only the entity count on this layer is used: zero means there is no source for
        /// auto-generation, and the count itself becomes the retry key.
        /// </summary>
        private const string TrackerLayer = "LEAF-TRACKERS";
        /// <summary>
        /// Set just before a background run starts and cleared only in its completion callback, so
        /// overlapping refreshes cannot queue a second run.
        /// </summary>
        private bool _autoPilingQueued;

        protected override int StepIndex { get { return 5; } }
        protected override string Title { get { return "Piling"; } }
        protected override string Description
        {
            get
            {
                return "Generate piles along each tracker tube. " +
                       "LEAFPILING reads LEAF-TRACKERS and emits lightweight pile markers on LEAF-PILING. " +
                       "PVCase tracker piles are also accepted from PVCasePiling XData.";
            }
        }
        protected override string GateLayer { get { return PilingLayer; } }
        protected override int GateMinCount { get { return 1; } }

        protected override string[] WatchedCommands
        {
            get
            {
                return new[]
                {
                    "LEAFPILEBLOCKMAP",
                    "LEAFPILING",
                    "LEAFPILETEMPLATES"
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
                        "Map racking block pile layouts (LEAFPILEBLOCKMAP)",
                        "Define pile stations once per matching tracker/racking block type.",
                        "LEAFPILEBLOCKMAP"),
                    new CommandEntry(
                        "Generate piles (LEAFPILING)",
                        "Use saved block mappings, PVCasePiling XData, or the active template.",
                        "LEAFPILING"),
                    new CommandEntry(
                        "Manage pile templates (LEAFPILETEMPLATES)",
                        "Edit named PVCase-style pile placement templates.",
                        "LEAFPILEBLOCKMAP")
                };
            }
        }

        /// <summary>
        /// Called on every status refresh; each helper swallows its own exceptions and falls back
        /// to zero or empty text, so a busy drawing yields a degraded message rather than an error.
        /// </summary>
        protected override void RefreshStatus()
        {
            int gridPiles;
            int jointPiles;
            int stationPiles;
            CountLeafPilesByKind(out gridPiles, out jointPiles, out stationPiles);
            int pileCount = gridPiles + jointPiles + stationPiles;
            PileTemplate trackerTemplateForCounts;
            // A template found on a PVCase tracker row takes precedence over the template resolved
            // from the active frame preset.
            int pvcasePileCount = CountPvcasePilingXDataPiles(out trackerTemplateForCounts);
            int totalPileCount = pileCount + pvcasePileCount;
            // Must come after both counts, because it only queues generation when both are zero.
            string pilingStatus = QueueAutoGeneratePilesIfMissing(pileCount, pvcasePileCount);
            string mappingStatus = ReadBlockMappingStatusText();

            var templateStore = new PileTemplateStore();
            FramePreset preset = null;
            // Any failure reading the active preset leaves it null, and that null is what Resolve
            // receives.
            try { preset = new FramePresetStore().GetActive(); } catch { }
            PileTemplate template = trackerTemplateForCounts ?? templateStore.Resolve(preset);
            string templateLabel = template == null
                ? "template: n/a"
                : "template: " + template.Name + ", H×V=" + template.HorizontalPoleCount + "×" + template.VerticalPoleCount;

            // For example, 40 grid, 8 joint and 2 station piles give "Piles: 40 H×V grid + 8 joint
            // + 2 station piles (template: ...)".
            string info = totalPileCount > 0
                ? "Piles: " + gridPiles + " H×V grid + " + jointPiles + " joint + " + stationPiles +
                  " station piles (" + templateLabel + ")"
                : "Need ≥1 pile (LEAF-PILING entity or PVCase tracker with PVCasePiling XData).";

            // When every pile comes from PVCase XData, the message is rebuilt with explicit zeros
            // and reveal buckets are not read.
            if (totalPileCount > 0 && pvcasePileCount > 0 && pileCount == 0)
                info = "Piles: 0 H×V grid + 0 joint + 0 station piles; " +
                       pvcasePileCount + " PVCase XData-derived (" + templateLabel + ")";
            else if (totalPileCount > 0)
            {
                if (pvcasePileCount > 0)
                    info += " + " + pvcasePileCount + " PVCase XData-derived";
                // Reveal buckets are only attempted when at least one LEAF-PILING or PVCase pile
                // was counted, and they use the same template shown in the label.
                string revealText = TryReadRevealBucketText(template);
                if (!string.IsNullOrWhiteSpace(revealText))
                    info += " - reveal buckets: " + revealText;
            }
            if (!string.IsNullOrWhiteSpace(pilingStatus))
                info += Environment.NewLine + pilingStatus;
            if (!string.IsNullOrWhiteSpace(mappingStatus))
                info += Environment.NewLine + mappingStatus;

            // The gate uses the combined total, so PVCase XData piles alone are enough to pass.
            SetGateStatus(totalPileCount >= GateMinCount, info);
        }

        /// <summary>
        /// Last result text from a background run, returned unchanged on later refreshes while
        /// piles exist or while the retry key matches.
        /// </summary>
        private string _autoPilingStatusMessage = "";
        /// <summary>
        /// Tracker count at which the last run produced nothing or failed; empty means no
        /// suppression.
        /// </summary>
        private string _autoPilingNoResultKey = "";

        /// <summary>
        /// Returns the status line for auto-generation and, as a side effect, may start generation.
        /// The checks run in order: existing piles, trackers, document, terrain, retry suppression,
        /// auto-run setting, pending run.
        /// </summary>
        private string QueueAutoGeneratePilesIfMissing(int leafPiles, int pvcasePiles)
        {
            // Once piles exist, this returns the stored message, e.g. "created 120 LEAF-PILING
            // object(s)" after a successful run.
            if (leafPiles > 0 || pvcasePiles > 0)
                return _autoPilingStatusMessage;

            int trackers = CountEntitiesOnLayer(TrackerLayer);
            if (trackers <= 0)
                return "";

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return "";

            bool terrainAvailable;
            // Reading terrain needs the document lock; any exception, including a lock failure, is
            // reported as busy without queuing.
            try
            {
                using (doc.LockDocument())
                {
                    double metersPerUnit = TrackerSlopeDrawing.ActiveMetersPerUnit();
                    terrainAvailable = TrackerCommand.TryReadTerrainInterpolator(doc.Database, metersPerUnit) != null;
                }
            }
            catch
            {
                return "Piling auto-generate: drawing is busy.";
            }

            if (!terrainAvailable)
                return "Piling auto-generate: waiting for LEAFTOPO terrain.";

            // The key is only the tracker count: a run with 12 trackers that creates nothing
            // stores "12", and no retry happens until the count changes.
            string workKey = trackers.ToString(CultureInfo.InvariantCulture);

            if (!string.IsNullOrEmpty(_autoPilingNoResultKey) &&
                string.Equals(_autoPilingNoResultKey, workKey, StringComparison.OrdinalIgnoreCase))
                return _autoPilingStatusMessage;

            if (!AutoRunEnabled)
                return AutoRunPausedStatus("Piling auto-generate", "LEAFPILING");

            // A pending run or other palette processing reports progress text instead of starting
            // another run.
            if (_autoPilingQueued || IsPaletteProcessing)
                return "Piling auto-generate: processing...";

            // Both fields are set before processing starts so any refresh during the run sees it
            // as pending.
            _autoPilingQueued = true;
            _autoPilingStatusMessage = "Piling auto-generate: processing...";
            RunPaletteProcessing(
                "Processing piles",
                "Generating terrain-following piles from tracker rows...",
                progress =>
                {
                    // Worker body; its return string becomes the result passed to the completion
                    // callback below.
                    try
                    {
                        progress("Locking drawing for pile generation...");
                        using (doc.LockDocument())
                        {
                            progress("Generating terrain-following piles...");
                            // Generation runs entirely inside the document lock.
                            new LeafPilingCommand().LeafPiling();
                        }
                        progress("Counting created pile objects...");
                        // Counting happens after the lock is released and includes every entity on
                        // the layer, not only those this run created.
                        int created = CountEntitiesOnLayer(PilingLayer);
                        if (created <= 0)
                            return "Piling auto-generate: source found, but no piles were created.";
                        return "Piling auto-generate: created " + created + " LEAF-PILING object(s).";
                    }
                    catch
                    {
                        progress("Piling auto-generate failed.");
                        return "Piling auto-generate: unavailable.";
                    }
                },
                result =>
                {
                    // Completion callback: clears the pending flag and records the outcome before
                    // the next refresh reads it.
                    _autoPilingQueued = false;
                    _autoPilingStatusMessage = result ?? "";
                    // Matches on substrings of the two messages built above; success clears the
                    // key so a later empty drawing can trigger a new run.
                    _autoPilingNoResultKey = _autoPilingStatusMessage.Contains("no piles") ||
                                             _autoPilingStatusMessage.Contains("unavailable")
                        ? workKey
                        : "";
                    // The refresh is posted only while the control still exists.
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(SafeRefreshStatus));
                });
            // Returns "processing..." immediately; the real result arrives through the posted
            // refresh.
            return _autoPilingStatusMessage;
        }

        /// <summary>
        /// Classifies each model-space entity on the piling layer by string values in its
        /// LEAFPILING XData; entities without that XData count as grid piles.
        /// </summary>
        private static void CountLeafPilesByKind(out int gridPiles, out int jointPiles, out int stationPiles)
        {
            gridPiles = 0;
            jointPiles = 0;
            stationPiles = 0;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;

            try
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                    foreach (ObjectId id in ms)
                    {
                        Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null)
                            continue;
                        if (!string.Equals(ent.Layer, PilingLayer, StringComparison.OrdinalIgnoreCase))
                            continue;

                        bool joint = false;
                        bool station = false;
                        using (ResultBuffer rb = ent.GetXDataForApplication("LEAFPILING"))
                        {
                            if (rb != null)
                            {
                                // Scanning stops at the first "Joint" value, so order matters:
                                // ["Station","Joint"] counts as station, while ["Joint","Station"]
                                // counts as joint.
                                foreach (TypedValue tv in rb.AsArray())
                                {
                                    string value = tv.Value as string;
                                    if (value != null && value.Equals("Joint", StringComparison.OrdinalIgnoreCase))
                                    {
                                        joint = true;
                                        break;
                                    }
                                    if (value != null && value.Equals("Station", StringComparison.OrdinalIgnoreCase))
                                        station = true;
                                }
                            }
                        }

                        // Station outranks joint, which outranks grid, so each entity is counted
                        // exactly once.
                        if (station)
                            stationPiles++;
                        else if (joint)
                            jointPiles++;
                        else
                            gridPiles++;
                    }
                    tr.Commit();
                }
            }
            catch
            {
                // Any failure resets all three counts so partial totals are not reported.
                gridPiles = 0;
                jointPiles = 0;
                stationPiles = 0;
            }
        }

        /// <summary>
        /// Builds a one-line summary of detected racking sources; returns empty when the document
        /// is missing or nothing is detected.
        /// </summary>
        private static string ReadBlockMappingStatusText()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return "";

            try
            {
                using (doc.LockDocument())
                {
                    PileBlockMappingDocument mapping = PileBlockMappingStore.Read(doc.Database);
                    var summaries = PileBlockMappingStore.DetectSources(doc.Database, mapping);
                    int mapped = summaries.Count(s => s.HasMapping);
                    // A source that has both a mapping and PVCase XData counts only as mapped; the
                    // three counts therefore never overlap.
                    int unmapped = summaries.Count(s => !s.HasMapping && !s.HasPvcasePiling);
                    int pvcaseXData = summaries.Count(s => !s.HasMapping && s.HasPvcasePiling);
                    if (summaries.Count == 0)
                        return "";
                    return "Racking mappings: " + mapped + " mapped type(s), " +
                           pvcaseXData + " PVcase XData type(s), " +
                           unmapped + " unmapped type(s).";
                }
            }
            catch
            {
                return "Racking mappings: drawing is busy.";
            }
        }

        /// <summary>
        /// Sums pile overrides across tracker rows and also returns the first pile template found
        /// on any row.
        /// </summary>
        private static int CountPvcasePilingXDataPiles(out PileTemplate template)
        {
            template = null;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return 0;

            try
            {
                using (doc.LockDocument())
                {
                    int count = 0;
                    double metersPerUnit = TrackerSlopeDrawing.ActiveMetersPerUnit();
                    foreach (TrackerRow row in TrackerRowReader.ReadTrackerRows(doc.Database, metersPerUnit))
                    {
                        // Only positive overrides contribute, so rows with zero or negative values
                        // add nothing.
                        if (row.PileCountOverride > 0)
                            count += row.PileCountOverride;
                        // The first row carrying a template wins; later rows cannot replace it.
                        if (template == null && row.PileTemplate != null)
                            template = row.PileTemplate;
                    }
                    return count;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns compact reveal bucket text for existing pile entities against the terrain, or
        /// empty when terrain, piles or sampled results are missing, or on any exception.
        /// </summary>
        private static string TryReadRevealBucketText(PileTemplate template)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return "";
            try
            {
                using (doc.LockDocument())
                {
                    double metersPerUnit = TrackerSlopeDrawing.ActiveMetersPerUnit();
                    TerrainGridInterpolator interpolator =
                        TrackerCommand.TryReadTerrainInterpolator(doc.Database, metersPerUnit);
                    if (interpolator == null)
                        return "";
                    var piles = PileDrawingReader.ReadPileEntities(doc.Database);
                    if (piles.Count == 0)
                        return "";
                    // Without a template the bucketer receives null boundaries.
                    double[] boundaries = template != null ? template.RevealBucketBoundariesM.ToArray() : null;
                    PileRevealReport report = new PileRevealBucketer().Bucket(piles, interpolator, boundaries);
                    return report.SampledPiles > 0 ? report.FormatCompact() : "";
                }
            }
            catch
            {
                return "";
            }
        }
    }
}

/*
 * Counts shading objects on the fixed LEAF-PVCASE-SHADING layers (trees, stations, restrictions,
 * vegetation masses and their mesh faces). It also counts civil woodland boundaries and height
 * labels that could become vegetation masses. RefreshStatus gathers these counts in one
 * model-space pass and asks QueueAutoImportVegetationIfMissing whether to start a background
 * import of woodland heights. It then appends the last import summary stored in the drawing. The
 * import is held back while masses already exist, while either civil input is missing, or while no
 * terrain can be read. It is also held back when the saved summary or the in-memory no-result key
 * shows the same inputs already produced nothing. A queued flag shared with the completion
 * callback keeps imports from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using ObteVio.Pvcase;

namespace ObteVio.Palette.Steps.PvcaseParity
{
    public class PvcaseParityStep4_ShadingObjects : PvcaseParityStepBase
    {
        /// <summary>
        /// Canonical layers counted by exact name. The mesh layer holds faces rather than objects,
        /// so it stays out of the object total.
        /// </summary>
        private const string TreeLayer = "LEAF-PVCASE-SHADING-TREE";
        private const string StationLayer = "LEAF-PVCASE-SHADING-STATION";
        private const string RestrictionLayer = "LEAF-PVCASE-SHADING-RESTRICTION";
        private const string VegetationLayer = "LEAF-PVCASE-SHADING-VEGETATION";
        private const string VegetationMeshLayer = "LEAF-PVCASE-SHADING-VEGETATION-MESH";

        /// <summary>
        /// Last import outcome, repeated while masses exist or while suppression applies.
        /// </summary>
        private string _autoVegetationStatusMessage = "";
        /// <summary>
        /// Region count, label count and meters-per-unit at which the last run gave nothing usable
        /// or failed; empty when no suppression applies.
        /// </summary>
        private string _autoVegetationNoResultKey = "";
        /// <summary>
        /// Set from queueing until the completion callback runs, so a refresh does not start a
        /// second import.
        /// </summary>
        private bool _autoVegetationQueued;

        protected override int StepIndex => 4;
        protected override string Title => "Shading objects";
        protected override string Description =>
            $"Plot trees (circles) and stations (rectangles) on the site. " +
            $"Trees land on {TreeLayer}, stations on {StationLayer}, and vegetation masses on {VegetationLayer}. " +
            "Optional.";
        protected override string[] WatchedCommands => new[]
        {
            "LEAFSHADINGOBJECT",
            "LEAFVEGETATIONFROMCIVIL",
        };
        protected override int StatusBoxHeight => 176;

        protected override CommandEntry[] Commands => new[]
        {
            new CommandEntry(
                "Place tree / station (LEAFSHADINGOBJECT)",
                "Shading-object dialog - pick Tree or Station and place at a point.",
                "LEAFSHADINGOBJECT"),
            new CommandEntry(
                "Import vegetation heights (LEAFVEGETATIONFROMCIVIL)",
                "Reads civil woodland polygons + height labels into vegetation mass regions.",
                "LEAFVEGETATIONFROMCIVIL"),
        };

        protected override void RefreshStatus()
        {
            var shadingCounts = CreateLayerCountMap(new[] { TreeLayer, StationLayer, RestrictionLayer, VegetationLayer, VegetationMeshLayer });
            var civilVegetationRegions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var civilVegetationLabels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            VisitModelSpaceEntities(ent =>
            {
                string layer = ent.Layer ?? "";
                IncrementMatchingNamedLayer(shadingCounts, layer);
                // Woodland boundaries must be linear civil entities, but height labels count by
                // layer alone, whatever their entity type.
                if (CivilDrawingTraversal.IsLinearCivilEntity(ent) && VegetationMass.IsCivilWoodlandBoundaryLayer(layer))
                    IncrementActualLayerCount(civilVegetationRegions, layer);
                if (VegetationMass.IsCivilWoodlandHeightLayer(layer))
                    IncrementActualLayerCount(civilVegetationLabels, layer);
            });

            int treeCount = LayerCount(shadingCounts, TreeLayer);
            int stationCount = LayerCount(shadingCounts, StationLayer);
            int restrictionCount = LayerCount(shadingCounts, RestrictionLayer);
            int vegetationCount = LayerCount(shadingCounts, VegetationLayer);
            int vegetationMeshCount = LayerCount(shadingCounts, VegetationMeshLayer);
            // Mesh faces are left out of the total, so a drawing with only vegetation mesh faces
            // reports the all-zero line.
            int total = treeCount + stationCount + vegetationCount + restrictionCount;
            int civilRegionCount = civilVegetationRegions.Values.Sum();
            int civilLabelCount = civilVegetationLabels.Values.Sum();
            string autoVegetationStatus = QueueAutoImportVegetationIfMissing(
                vegetationCount,
                vegetationMeshCount,
                civilRegionCount,
                civilLabelCount);
            // The summary is read from the drawing database, so it reflects the last import
            // recorded there and not only imports run by this palette.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var vegetationSummary = doc != null
                ? VegetationMass.TryReadLastImportSummary(doc.Database)
                : null;

            string gateStatus = total > 0
                ? $"Shading objects: {treeCount} trees + {stationCount} stations + {vegetationCount} vegetation masses ({vegetationMeshCount} mesh faces) + {restrictionCount} restrictions."
                : "Shading objects: 0 trees + 0 stations + 0 vegetation masses + 0 restrictions.";
            if (civilRegionCount > 0 || civilLabelCount > 0)
                gateStatus += Environment.NewLine + $"Civil vegetation candidates: {civilRegionCount} woodland region(s), {civilLabelCount} height label(s).";
            if (!string.IsNullOrEmpty(autoVegetationStatus))
                gateStatus += Environment.NewLine + autoVegetationStatus;
            if (vegetationSummary != null)
                gateStatus += Environment.NewLine + vegetationSummary.FormatPaletteStatus();
            SetGateStatus(true, gateStatus);
        }

        private string QueueAutoImportVegetationIfMissing(
            int vegetationCount,
            int vegetationMeshCount,
            int civilRegionCount,
            int civilLabelCount)
        {
            // Existing masses end the auto-import. Masses with no mesh faces get a fixed warning
            // instead of the stored message.
            if (vegetationCount > 0)
            {
                if (vegetationMeshCount <= 0)
                    return "Vegetation mesh: mass outlines exist, but no 3D mesh faces are present.";
                return _autoVegetationStatusMessage;
            }
            // Both woodland regions and height labels are needed; if either is zero there is
            // nothing to import.
            if (civilRegionCount == 0 || civilLabelCount == 0)
                return "";

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return "";

            VegetationMassImportSummary lastImport = null;
            double metersPerUnit;
            bool terrainAvailable;
            // Reads the saved summary, the unit scale and terrain availability under one lock. Any
            // failure returns unavailable without touching the stored state.
            try
            {
                using (doc.LockDocument())
                {
                    lastImport = VegetationMass.TryReadLastImportSummary(doc.Database);
                    metersPerUnit = VegetationMass.ResolveMetersPerUnit(doc.Database);
                    terrainAvailable = TrackerCommand.TryReadTerrainInterpolator(doc.Database, metersPerUnit) != null;
                }
            }
            catch
            {
                return "Vegetation auto-import: unavailable.";
            }

            // A saved import that saw the same region and label counts but produced no regions
            // would only repeat itself, so it is skipped. Because the summary is read from the
            // drawing, this holds even when the in-memory key is empty.
            if (lastImport != null &&
                lastImport.ImportedRegions == 0 &&
                lastImport.SourceRegions == civilRegionCount &&
                lastImport.HeightLabels == civilLabelCount)
            {
                return _autoVegetationStatusMessage;
            }
            // Checked after the saved-summary test, so a known empty import shows its stored
            // message rather than the terrain wait.
            if (!terrainAvailable)
                return "Vegetation auto-import: waiting for LEAFTOPO terrain.";

            // The round-trip format keeps the full unit scale in the key, so any change of units
            // retries. For example, 12 regions and 30 labels at 0.001 gives "12|30|0.001".
            string workKey = string.Join("|", civilRegionCount, civilLabelCount, metersPerUnit.ToString("R", CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(_autoVegetationNoResultKey) &&
                string.Equals(_autoVegetationNoResultKey, workKey, StringComparison.Ordinal))
                return _autoVegetationStatusMessage;

            // When auto-run is paused, the status names LEAFVEGETATIONFROMCIVIL for a manual
            // import.
            if (!AutoRunEnabled) return AutoRunPausedStatus("Vegetation auto-import", "LEAFVEGETATIONFROMCIVIL");
            if (_autoVegetationQueued || IsPaletteProcessing) return "Vegetation auto-import: processing...";

            _autoVegetationQueued = true;
            _autoVegetationStatusMessage = "Vegetation auto-import: processing...";
            RunPaletteProcessing(
                "Processing vegetation",
                "Importing civil vegetation height regions...",
                progress =>
                {
                    try
                    {
                        progress("Locking drawing for vegetation import...");
                        VegetationMassImportResult result;
                        // The import and the saving of its result share one lock, so the saved
                        // summary matches what was imported.
                        using (doc.LockDocument())
                        {
                            progress("Interpolating woodland height labels...");
                            result = VegetationMass.ImportCivilWoodlandHeights(doc.Database);

                            progress("Saving vegetation import result...");
                            // Saved even when nothing was imported; later refreshes use this
                            // record in the saved-summary skip above.
                            VegetationMass.SaveLastImportResult(doc.Database, result);
                        }

                        progress("Checking generated vegetation masses...");
                        if (result.ImportedRegions <= 0)
                            return "Vegetation auto-import: source found, but no height labels fell inside woodland polygons.";

                        string message = result.MeshFaces > 0
                            ? $"Vegetation auto-import: generated {result.ImportedRegions} mass region(s) and {result.MeshFaces} mesh face(s)."
                            : $"Vegetation auto-import: generated {result.ImportedRegions} mass outline(s), but 0 3D mesh faces.";
                        // The editor write has its own empty catch, so a failed message does not
                        // turn a successful import into unavailable.
                        try { doc.Editor.WriteMessage("\n" + message); } catch { }
                        return message;
                    }
                    catch (Exception ex)
                    {
                        progress("Vegetation auto-import failed.");
                        try { doc.Editor.WriteMessage("\nVegetation auto-import failed: " + ex.Message); } catch { }
                        return "Vegetation auto-import: unavailable.";
                    }
                },
                result =>
                {
                    _autoVegetationQueued = false;
                    _autoVegetationStatusMessage = result ?? "";
                    // An outline-only result ("0 3D mesh") is suppressed along with the no-labels
                    // result and failure. These substrings must match the messages returned above.
                    _autoVegetationNoResultKey = _autoVegetationStatusMessage.Contains("no height labels") ||
                                                 _autoVegetationStatusMessage.Contains("0 3D mesh") ||
                                                 _autoVegetationStatusMessage.Contains("unavailable")
                        ? workKey
                        : "";
                    // The refresh is posted only while the control still has a live handle.
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(SafeRefreshStatus));
                });
            // Gives the callback's result if it has already run, and the processing text
            // otherwise.
            return _autoVegetationStatusMessage;
        }
    }
}

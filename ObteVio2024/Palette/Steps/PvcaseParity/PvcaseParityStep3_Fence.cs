/*
 * Reports fence and setback linework in model space and keeps a terrain-following 3D fence surface
 * in step with it. RefreshStatus walks model-space entities once. It counts fence linework on
 * recognized fence layers, and it counts polyline-family setback linework both on the canonical
 * setback list and on any recognized setback layer; it then composes a multi-line status. While
 * building that status it calls QueueAutoBuildFenceSurfaceIfMissing, which audits the fence
 * surface and starts a background mesh build when source fences exist without mesh faces. The
 * queued flag, last message and no-result key shared with its completion callback stop repeated or
 * overlapping builds. Two static readers add the 3D audit line and the setback compliance text,
 * each under its own document lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using ObteVio.Pvcase;

namespace ObteVio.Palette.Steps.PvcaseParity
{
    public class PvcaseParityStep3_Fence : PvcaseParityStepBase
    {
        /// <summary>
        /// Last auto-build outcome, repeated while mesh faces exist or while the audit state still
        /// matches the no-result key.
        /// </summary>
        private string _autoFenceStatusMessage = "";
        /// <summary>
        /// Pipe-joined audit figures at which the last build made no faces or failed; empty when
        /// nothing is suppressed.
        /// </summary>
        private string _autoFenceNoResultKey = "";
        private bool _autoFenceQueued;

        protected override int StepIndex => 3;
        protected override string Title => "Fence";
        protected override string Description =>
            "Draw the site boundary fence. Uses LEAFSHADINGOBJECT " +
            "in Fence mode - a closed polyline on layer " +
            "LEAF-PVCASE-SHADING-FENCE. Optional step. Recognizes LEAF, PVcase, and vendor civil fence layers; flat civil fence linework can be draped back to LEAFTOPO for shade analysis.";
        protected override string[] WatchedCommands => new[]
        {
            "LEAFSHADINGOBJECT",
            "LEAFSHADINGOBJECTAT",
            "LEAFFENCE3DAUDIT",
            "LEAFFENCEMESHFROMCIVIL",
        };
        protected override int StatusBoxHeight => 156;

        protected override CommandEntry[] Commands => new[]
        {
            new CommandEntry(
                "Draw fence (LEAFSHADINGOBJECT)",
                "Opens the shading-object dialog. Pick Fence and digitise the perimeter.",
                "LEAFSHADINGOBJECT"),
            new CommandEntry(
                "Build 3D fence surface (LEAFFENCEMESHFROMCIVIL)",
                "Preserves source Z where present; otherwise drapes recognized fence linework to LEAFTOPO.",
                "LEAFFENCEMESHFROMCIVIL"),
        };

        protected override void RefreshStatus()
        {
            var fenceCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The canonical map is built from CivilLayers.SetbackLayers, and the same list is
            // passed to FormatCounts below. The recognized map gains a key only for layers
            // actually seen.
            var canonicalSetbackCounts = CreateLayerCountMap(CivilLayers.SetbackLayers);
            var recognizedSetbackCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            VisitModelSpaceEntities(ent =>
            {
                string layer = ent.Layer ?? "";
                bool polylineFamily = IsPolylineFamily(ent);

                // Fence counts accept any linear civil entity, while the setback counts below are
                // limited to the polyline family.
                if (CivilDrawingTraversal.IsLinearCivilEntity(ent) && CivilLayers.IsFenceLayer(layer))
                    IncrementActualLayerCount(fenceCounts, layer);

                // Non-polyline entities stop here, so they never count toward either setback map.
                if (!polylineFamily)
                    return;

                IncrementMatchingNamedLayer(canonicalSetbackCounts, layer);
                if (CivilLayers.IsSetbackLayer(layer))
                    IncrementActualLayerCount(recognizedSetbackCounts, layer);
            });

            int total = fenceCounts.Values.Sum();
            int recognizedSetbackTotal = recognizedSetbackCounts.Values.Sum();
            string topText = PvcaseParityLayerStatusText.FormatTopLayerCounts(fenceCounts, 4);
            string status = total > 0
                ? $"Fence: {total} recognized fence linework item(s) ({topText})."
                : "Fence: 0 recognized fence linework items.";
            string setbackStatus = PvcaseParityLayerStatusText.FormatCounts(
                "Setbacks present",
                canonicalSetbackCounts,
                CivilLayers.SetbackLayers);
            // Queued before the text is composed, so a build that has just started shows its
            // processing line in this same refresh.
            string autoSurfaceStatus = QueueAutoBuildFenceSurfaceIfMissing();
            string setbackComplianceStatus = ReadFenceSetbackComplianceText();
            string gateStatus = status + Environment.NewLine + setbackStatus;
            if (!string.IsNullOrEmpty(autoSurfaceStatus))
                gateStatus += Environment.NewLine + autoSurfaceStatus;
            // The 3D audit line is always appended, after the auto-build line and before the
            // recognized setbacks and compliance text.
            gateStatus += Environment.NewLine + ReadFence3dStatusText();
            if (recognizedSetbackTotal > 0)
            {
                string recognizedTopText = PvcaseParityLayerStatusText.FormatTopLayerCounts(recognizedSetbackCounts, 4);
                gateStatus += Environment.NewLine + $"Recognized setback linework: {recognizedSetbackTotal} item(s) ({recognizedTopText}).";
            }
            if (!string.IsNullOrEmpty(setbackComplianceStatus))
                gateStatus += Environment.NewLine + setbackComplianceStatus;
            SetGateStatus(true, gateStatus);
        }

        private string QueueAutoBuildFenceSurfaceIfMissing()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return "";

            FenceSurfaceAudit audit;
            // An audit exception ends here with an unavailable message and leaves the stored state
            // untouched, so the next refresh tries again.
            try
            {
                using (doc.LockDocument())
                    audit = FenceSurface.Audit(doc.Database);
            }
            catch
            {
                return "Fence 3D auto-build: unavailable.";
            }

            // No source fences, or faces already present, means there is nothing to build, so the
            // last outcome is shown instead.
            if (audit.SourceFences == 0 || audit.MeshFaces > 0)
                return _autoFenceStatusMessage;

            // Sources that are neither 3D nor drapable flat linework cannot be meshed, so no
            // message is returned.
            if (audit.Source3d == 0 && audit.DrapableFlat == 0)
                return "";

            // The key reflects the audit inputs. For example, 4 fences, none with Z, 4 flat and 4
            // drapable gives "4|0|4|4|" followed by the HasTopo value. A suppressed build is
            // retried as soon as any figure changes.
            string workKey = string.Join("|",
                audit.SourceFences,
                audit.Source3d,
                audit.Flat,
                audit.DrapableFlat,
                audit.HasTopo);
            if (!string.IsNullOrEmpty(_autoFenceNoResultKey) &&
                string.Equals(_autoFenceNoResultKey, workKey, StringComparison.Ordinal))
                return _autoFenceStatusMessage;

            // With auto-run off no build is queued, and the paused text names the command to run
            // by hand.
            if (!AutoRunEnabled) return AutoRunPausedStatus("Fence 3D auto-build", "LEAFFENCEMESHFROMCIVIL");
            if (_autoFenceQueued || IsPaletteProcessing) return "Fence 3D auto-build: processing...";

            _autoFenceQueued = true;
            _autoFenceStatusMessage = "Fence 3D auto-build: processing...";
            RunPaletteProcessing(
                "Processing fence surface",
                "Building terrain-following fence surface...",
                progress =>
                {
                    try
                    {
                        progress("Locking drawing for fence surface build...");
                        FenceSurfaceBuildResult build;
                        // The lock covers only the mesh build; the face check runs after it is
                        // released.
                        using (doc.LockDocument())
                        {
                            progress("Draping fence linework to terrain...");
                            build = FenceSurface.BuildMeshes(doc.Database, 2d, 0.2);
                        }

                        progress("Checking generated fence mesh faces...");
                        if (build.MeshFaces <= 0)
                            return "Fence 3D auto-build: source found, but no mesh faces could be created.";

                        return $"Fence 3D auto-build: generated {build.MeshFaces} mesh face(s).";
                    }
                    catch
                    {
                        progress("Fence 3D auto-build failed.");
                        return "Fence 3D auto-build: unavailable.";
                    }
                },
                result =>
                {
                    _autoFenceQueued = false;
                    _autoFenceStatusMessage = result ?? "";
                    // These substrings must stay in step with the failure texts above, or failed
                    // builds are retried on every refresh.
                    _autoFenceNoResultKey = _autoFenceStatusMessage.Contains("no mesh faces") ||
                                           _autoFenceStatusMessage.Contains("unavailable")
                        ? workKey
                        : "";
                    // The status refresh is posted only while the control still has a live handle.
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(SafeRefreshStatus));
                });
            return _autoFenceStatusMessage;
        }

        /// <summary>
        /// Runs its own audit under a lock and returns the formatted line. An audit error gives a
        /// fixed fallback line instead of an exception.
        /// </summary>
        private static string ReadFence3dStatusText()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return "";
            try
            {
                using (doc.LockDocument())
                    return FenceSurface.Audit(doc.Database).FormatStatusLine();
            }
            catch
            {
                return "Fence 3D: audit unavailable.";
            }
        }

        /// <summary>
        /// Checks fence polylines against setback zones under a lock. Any error yields empty text,
        /// which RefreshStatus then leaves out.
        /// </summary>
        private static string ReadFenceSetbackComplianceText()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return "";
            try
            {
                using (doc.LockDocument())
                {
                    var compliance = SetbackZones.CheckFenceCompliance(doc.Database);
                    return PvcaseParityLayerStatusText.FormatSetbackCompliance(compliance, "fence polylines");
                }
            }
            catch
            {
                return "";
            }
        }
    }
}

/*
 * Reports how much road linework the active drawing holds. When recognized centerlines exist but
 * none are on LEAF-ROAD, it starts a one-off background promotion of them to LEAF-ROAD.
 * RefreshStatus counts linear entities per road layer and splits them into centerline layers and
 * other road layers. It then passes the centerline total and the LEAF-ROAD count to
 * QueueAutoMaterializeRoadCenterlinesIfMissing. That method and its completion callback share
 * three fields: a queued flag that blocks a second run, the last outcome message, and a key that
 * records the centerline total at which a run created nothing or failed, so the same drawing state
 * is not retried on every refresh.
 */
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using ObteVio.Pvcase;

namespace ObteVio.Palette.Steps.PvcaseParity
{
    public class PvcaseParityStep2_DrawRoad : PvcaseParityStepBase
    {
        /// <summary>
        /// Last auto-promote outcome, shown again on later refreshes while LEAF-ROAD items exist or
        /// the no-result key still matches.
        /// </summary>
        private string _autoRoadStatusMessage = "";
        /// <summary>
        /// Centerline total, as text, at which the last run created nothing or failed; empty when
        /// no suppression applies.
        /// </summary>
        private string _autoRoadNoResultKey = "";
        /// <summary>
        /// True from queueing until the completion callback runs, so an overlapping refresh does
        /// not start a second promotion.
        /// </summary>
        private bool _autoRoadQueued;

        protected override int StepIndex => 2;
        protected override string Title => "Draw road";
        protected override string Description =>
            "Lay a road polyline through the tracker field. " +
            "LEAFDRAWROAD prompts for width / radius / offset " +
            "and emits edge + offset polylines. " +
            "Optional step. Recognizes LEAF, PVcase, and vendor civil road centerlines plus road-context linework.";
        protected override string[] WatchedCommands => new[] { "LEAFDRAWROAD", "LEAFROAD" };

        protected override CommandEntry[] Commands => new[]
        {
            new CommandEntry(
                "Draw road (LEAFDRAWROAD)",
                "Pick a centerline (2 points or an existing polyline); enter width / radius / offset.",
                "LEAFDRAWROAD"),
        };

        protected override void RefreshStatus()
        {
            var byLinearLayer = CountLinearEntitiesByLayerPredicate(CivilLayers.IsRoadLayer);
            // The two filters partition byLinearLayer: each road layer lands in exactly one map,
            // depending on whether it is a centerline layer.
            var byCenterlineLayer = byLinearLayer
                .Where(kv => CivilLayers.IsRoadCenterline(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            var otherRoadLayer = byLinearLayer
                .Where(kv => !CivilLayers.IsRoadCenterline(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            int total = byCenterlineLayer.Values.Sum();
            int otherTotal = otherRoadLayer.Values.Sum();
            // LEAF-ROAD items are counted across all road layers, not only centerline ones, and
            // any such item stops the auto-promote.
            int leafRoadCount = byLinearLayer
                .Where(kv => LayerMatches(kv.Key, "LEAF-ROAD"))
                .Sum(kv => kv.Value);
            string roadGenerationMessage = QueueAutoMaterializeRoadCenterlinesIfMissing(total, leafRoadCount);
            string topText = PvcaseParityLayerStatusText.FormatTopLayerCounts(byCenterlineLayer, 4);
            string otherTopText = PvcaseParityLayerStatusText.FormatTopLayerCounts(otherRoadLayer, 4);
            string status = total > 0
                ? $"Roads: {total} centerline item(s) ({topText})."
                : "Roads: 0 recognized road centerline items.";
            if (otherTotal > 0)
                status += Environment.NewLine + $"Other road linework: {otherTotal} item(s) ({otherTopText}).";
            if (!string.IsNullOrWhiteSpace(roadGenerationMessage))
                status += Environment.NewLine + roadGenerationMessage;
            SetGateStatus(true, status);
        }

        private string QueueAutoMaterializeRoadCenterlinesIfMissing(int centerlineTotal, int leafRoadCount)
        {
            // With no recognized centerlines there is nothing to promote. Once LEAF-ROAD items
            // exist, the promotion counts as done and only the stored message is repeated.
            if (centerlineTotal <= 0) return "";
            if (leafRoadCount > 0) return _autoRoadStatusMessage;

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return "";

            // The key is just the centerline count. For example, a run over 3 centerlines that
            // creates none stores "3", so refreshes at 3 are skipped while a count of 4 retries.
            string workKey = centerlineTotal.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(_autoRoadNoResultKey) &&
                string.Equals(_autoRoadNoResultKey, workKey, StringComparison.Ordinal))
                return _autoRoadStatusMessage;
            if (!AutoRunEnabled) return AutoRunPausedStatus("Road auto-promote", "LEAFDRAWROAD");
            if (_autoRoadQueued || IsPaletteProcessing) return "Road auto-promote: processing...";

            // Flag and message are set before RunPaletteProcessing so that a refresh arriving
            // meanwhile sees the processing state.
            _autoRoadQueued = true;
            _autoRoadStatusMessage = "Road auto-promote: processing...";
            RunPaletteProcessing(
                "Processing roads",
                "Promoting recognized road centerlines to LEAF-ROAD...",
                progress =>
                {
                    try
                    {
                        progress("Locking drawing for road centerline promotion...");
                        CivilRoadGeometry.RoadCenterlineMaterializeResult materialize;
                        // The document lock is held only around the database write; the result
                        // check runs after it is released.
                        using (doc.LockDocument())
                        {
                            progress("Creating LEAF-ROAD centerlines...");
                            materialize = CivilRoadGeometry.MaterializeRecognizedCenterlines(doc.Database);
                        }

                        progress("Checking created road objects...");
                        if (materialize.CreatedCenterlines <= 0)
                            return "Road auto-promote: source found, but no canonical centerlines were created.";

                        return $"Road auto-promote: created {materialize.CreatedCenterlines} LEAF-ROAD centerline(s).";
                    }
                    catch
                    {
                        progress("Road auto-promote failed.");
                        return "Road auto-promote: unavailable.";
                    }
                },
                result =>
                {
                    _autoRoadQueued = false;
                    _autoRoadStatusMessage = result ?? "";
                    // These substrings must match the failure texts returned above; if those
                    // messages are renamed, suppression stops and the run retries on every
                    // refresh.
                    _autoRoadNoResultKey = _autoRoadStatusMessage.Contains("no canonical") ||
                                          _autoRoadStatusMessage.Contains("unavailable")
                        ? workKey
                        : "";
                    // The refresh is posted through BeginInvoke only while the control still has a
                    // live handle, so the new message is shown without touching a disposed
                    // control.
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(SafeRefreshStatus));
                });
            // Returns the field, which holds the callback's result if it has already run and the
            // processing text otherwise.
            return _autoRoadStatusMessage;
        }

    }
}

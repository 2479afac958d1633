using System;
using System.Collections.Generic;

namespace ObteVio.ProjectSummaryLive
{
    /// <summary>
    /// A cable as it currently exists in the drawing — geometry measured live, sizing still
    /// persisted. Mirrors the webview's re-measurement of file-loaded runs.
    /// </summary>
    public sealed class LiveCable
    {
        public string Handle { get; set; }
        public string Circuit { get; set; }
        public string GaugeLabel { get; set; }
        /// <summary>Length last stored for the cable; used for cables added since the last sizing.</summary>
        public double PersistedLengthFt { get; set; }
        /// <summary>Polyline length in feet, geometry measured now; drift past tolerance invalidates.</summary>
        public double GeometryLengthFt { get; set; }
    }

    /// <summary>
    /// Outcome of merging the cached circuit list with the live drawing: the circuits to
    /// display/aggregate, plus how many cached circuits had to be dropped because their
    /// cable was erased since the last sizing.
    /// </summary>
    public sealed class CircuitMergeResult
    {
        public List<SummaryCircuit> Circuits { get; set; }
        public int RemovedSinceSizing { get; set; }
    }

    /// <summary>
    /// Pure circuit-merge core for ProjectSummaryLive.
    /// </summary>
    public static class ProjectSummaryCircuitMerge
    {
        /// <summary>Length drift below this does not mark a cached circuit stale.</summary>
        public const double LengthToleranceFt = 0.5;

        /// <summary>
        /// Merges the last persisted summary circuits with the drawing as it exists NOW, the
        /// same way the webview's refreshSummaryFromDrawing merges its cache with a full DWG
        /// re-read:
        /// <list type="bullet">
        /// <item>Cached circuits whose handle was erased since the last sizing
        /// (<see cref="CableHandleState.Erased"/>) are DROPPED and counted into
        /// <see cref="CircuitMergeResult.RemovedSinceSizing"/> (webview <c>removedSinceSizing</c>).</item>
        /// <item>Surviving circuits keep their persisted sizing (vdrop, derated ampacity,
        /// parallel runs) but adopt the LIVE geometry length when it drifted past
        /// <see cref="LengthToleranceFt"/> (or 0.5% of the length, whichever is larger);
        /// any drift — or a stale basis — flips <c>changedSinceSizing</c> and clears the
        /// derived sizing fields.</item>
        /// <item>Live cables the cache never saw (added since that sizing) are appended, fresh.</item>
        /// </list>
        /// Handles are matched case-sensitively (AutoCAD handles are unique ordinal strings).
        /// </summary>
        public static CircuitMergeResult Merge(
            IReadOnlyList<SummaryCircuit> cached,
            IReadOnlyList<LiveCable> live,
            Func<string, CableHandleState> handleState,
            bool basisStale)
        {
            cached = cached ?? new List<SummaryCircuit>();
            live = live ?? new List<LiveCable>();

            // First live cable per handle wins, as in the webview's liveByHandle map.
            var liveByHandle = new Dictionary<string, LiveCable>(StringComparer.Ordinal);
            foreach (LiveCable cable in live)
            {
                if (!string.IsNullOrEmpty(cable.Handle) && !liveByHandle.ContainsKey(cable.Handle))
                {
                    liveByHandle.Add(cable.Handle, cable);
                }
            }
            var cableHandlesCached = new HashSet<string>(StringComparer.Ordinal);
            foreach (SummaryCircuit c in cached)
            {
                if (!string.IsNullOrEmpty(c.Handle))
                {
                    cableHandlesCached.Add(c.Handle);
                }
            }

            var result = new CircuitMergeResult { Circuits = new List<SummaryCircuit>() };
            foreach (SummaryCircuit src in cached)
            {
                // With no state callback every handle counts as NotAnEntity, so nothing is dropped
                // and no live length is matched.
                CableHandleState state = handleState == null
                    ? CableHandleState.NotAnEntity
                    : handleState(src.Handle);
                if (state == CableHandleState.Erased)
                {
                    result.RemovedSinceSizing++;
                    continue;
                }

                // Copy so the caller's persisted list is never mutated in place.
                var merged = new SummaryCircuit
                {
                    Handle = src.Handle,
                    ChangedSinceSizing = src.ChangedSinceSizing,
                    Kind = src.Kind,
                    Circuit = src.Circuit,
                    InverterNumber = src.InverterNumber,
                    StringCount = src.StringCount,
                    LengthFt = src.LengthFt,
                    ContinuousCurrentA = src.ContinuousCurrentA,
                    SystemVoltageV = src.SystemVoltageV,
                    GaugeLabel = src.GaugeLabel,
                    ParallelRuns = src.ParallelRuns,
                    DeratedAmpacityA = src.DeratedAmpacityA,
                    VdropPct = src.VdropPct,
                    Success = src.Success,
                    BudgetNotMet = src.BudgetNotMet,
                    FailureReason = src.FailureReason,
                    Phase = src.Phase,
                };

                LiveCable match = null;
                // Only a Live handle may adopt the drawn length; other non-erased states keep the
                // cached length.
                if (state == CableHandleState.Live && !string.IsNullOrEmpty(src.Handle))
                {
                    liveByHandle.TryGetValue(src.Handle, out match);
                }

                bool lengthChanged = match != null
                    && Math.Abs(match.GeometryLengthFt - src.LengthFt)
                        > Math.Max(LengthToleranceFt, 0.005 * src.LengthFt);
                if (lengthChanged)
                {
                    merged.LengthFt = match.GeometryLengthFt;
                }

                // A stale basis clears derived sizing even when no length drifted; gauge and
                // parallel runs stay.
                if (lengthChanged || basisStale)
                {
                    merged.ChangedSinceSizing = true;
                    merged.Success = null;
                    merged.VdropPct = null;
                    merged.DeratedAmpacityA = null;
                    merged.ContinuousCurrentA = null;
                    merged.BudgetNotMet = false;
                    merged.FailureReason = null;
                }
                result.Circuits.Add(merged);
            }

            // Cables added since the cached sizing arrive as fresh (unsized) circuits.
            foreach (LiveCable cable in live)
            {
                // Live cables with empty handles cannot match the cache, so each is appended as
                // new.
                if (string.IsNullOrEmpty(cable.Handle) || !cableHandlesCached.Contains(cable.Handle))
                {
                    result.Circuits.Add(new SummaryCircuit
                    {
                        Kind = SummaryCircuitKind.Cable,
                        Handle = cable.Handle,
                        Circuit = cable.Circuit,
                        GaugeLabel = cable.GaugeLabel,
                        LengthFt = cable.PersistedLengthFt,
                    });
                }
            }
            return result;
        }
    }
}

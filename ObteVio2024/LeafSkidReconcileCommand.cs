/*
 * Reads the saved map of L1 collector ids to L2 combiner ids from the drawing properties and gives
 * every L2 combiner in that map the same configured slot count. It passes the ids, the map and
 * those capacities to SkidReconciler, then prints the verdict, the expected-versus-available
 * counts and each reconciler message. Each run that gets past the active-document check ends in
 * one telemetry event. If the properties cannot be read or the map is empty, the command stops
 * early with a Failed status.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// LEAFSKIDRECONCILE — reads the L1 -> L2 combiner assignments saved to this
    /// drawing by LEAFCOMBINERAUTO and reconciles them against the configured
    /// number of L1 collectors per L2 combiner, for every L2 combiner the
    /// assignments use.
    /// </summary>
    public class LeafSkidReconcileCommand
    {
        [CommandMethod("LEAFSKIDRECONCILE", CommandFlags.Modal)]
        public void LeafSkidReconcile()
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            // With no active drawing there is no editor to write to, so the command returns
            // silently and records no telemetry.
            if (doc is null) return;
            var ed = doc.Editor;
            // The whole run sits inside a telemetry command scope that is disposed when it ends,
            // including on the early returns.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSKIDRECONCILE"))
            {
                RunLeafSkidReconcile(ed);
            }
        }

        private void RunLeafSkidReconcile(Editor ed)
        {
            // ---- read the L1 assignments saved by LEAFCOMBINERAUTO -------------
            DrawingPropertiesJson drawingProps;
            // A read failure is reported on the command line and recorded twice, as a Failed event
            // and as a tracked exception, before the command stops.
            try { drawingProps = new DrawingProperties().Default; }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nLEAFSKIDRECONCILE: could not read drawing properties: {ex.Message}");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSKIDRECONCILE",
                    new Dictionary<string, string> { ["command_status"] = CommandStatus.Failed.ToString() });
                Test1.Telemetry.Telemetry.TrackException(ex, $"{nameof(LeafSkidReconcileCommand)}.{nameof(LeafSkidReconcile)}");
                return;
            }

            // The null-conditional covers a null properties object, and a null map and an empty
            // map both count as nothing saved.
            Dictionary<int, int>? l1ToL2 = drawingProps?.L1ToL2Assignments;
            if (l1ToL2 is null || l1ToL2.Count == 0)
            {
                ed.WriteMessage("\nLEAFSKIDRECONCILE: no L1->L2 combiner assignments found. Run LEAFCOMBINERAUTO (with Use L2 Collectors enabled) first.");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFSKIDRECONCILE",
                    new Dictionary<string, string> { ["command_status"] = CommandStatus.Failed.ToString() });
                return;
            }

            // ---- configured per-combiner capacity -------------------------------
            int slotsPerCombiner = ObteVio.Properties.Settings.Default.L1CollectorsPerL2;
            // A zero or negative configured value falls back to 12 slots per combiner.
            if (slotsPerCombiner <= 0) slotsPerCombiner = 12;

            // Reconcile against the physical combiners the assignments actually use.
            Dictionary<int, int> capacities = new Dictionary<int, int>();
            // Each distinct L2 id gets one capacity entry. For example, the map {1→7, 2→7, 3→9}
            // with 12 slots gives {7:12, 9:12}, which is 24 slots for 3 L1 collectors.
            foreach (KeyValuePair<int, int> kv in l1ToL2)
            {
                int l2 = kv.Value;
                if (!capacities.ContainsKey(l2)) capacities[l2] = slotsPerCombiner;
            }

            // ---- reconcile -------------------------------------------------------
            SkidReconcileRequest request = new SkidReconcileRequest
            {
                StringIds = new List<int>(l1ToL2.Keys),
                StringToCombiner = l1ToL2,
                CombinerCapacities = capacities
            };
            // The L1 ids double as the string ids, and the saved map is passed unchanged as the
            // string-to-combiner map.
            SkidReconcileResult result = SkidReconciler.Reconcile(request);

            ed.WriteMessage($"\nLEAFSKIDRECONCILE: {(result.IsReconciled ? "RECONCILED" : "MISMATCH")}.");
            // The bracketed part restates how the slot total was built: the number of distinct
            // combiners times the per-combiner slot count.
            ed.WriteMessage($"\n  L1 collectors: {result.ExpectedVsActual.ExpectedStrings}, L2 input slots: {result.ExpectedVsActual.AvailableSlots} ({capacities.Count} L2 x {slotsPerCombiner} slots).");
            foreach (string message in result.Messages)
                ed.WriteMessage($"\n  {message}");

            // A mismatch is recorded as Partial, not Failed, because the command itself ran to
            // completion.
            Test1.Telemetry.Telemetry.TrackEvent("LEAFSKIDRECONCILE",
                new Dictionary<string, string>
                {
                    ["command_status"] = result.IsReconciled ? CommandStatus.Succeeded.ToString() : CommandStatus.Partial.ToString(),
                    ["reconciled"] = result.IsReconciled.ToString()
                });
        }
    }
}

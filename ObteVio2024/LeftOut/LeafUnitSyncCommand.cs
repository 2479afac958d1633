/*
 * Registers the LEAFUNITSYNC AutoCAD command, which sets the active drawing's INSUNITS system
 * variable to match the distance unit stored in the layout generation settings. The command method
 * returns quietly when no document is active and otherwise runs the work inside a telemetry
 * command scope. The worker compares the wanted code with the current value, writes it only when
 * they differ, then reads it back to verify, reporting the result on the command line and as a
 * telemetry event.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Core;
using ObteVio.Pvcase;
using Test1.Telemetry;

namespace ObteVio
{
    public class LeafUnitSyncCommand
    {
        [CommandMethod("LEAFUNITSYNC")]
        public void LeafUnitSync()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document nothing is written and no telemetry is recorded.
            if (doc == null)
                return;

            var ed = doc.Editor;
            // The using block disposes the scope even if the work throws.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFUNITSYNC"))
                RunLeafUnitSync(ed);
        }

        private void RunLeafUnitSync(Autodesk.AutoCAD.EditorInput.Editor ed)
        {
            // The desired INSUNITS is always read live from LayoutGenerationSettings,
            // never from any cached or persisted INSUNITS value.
            LengthUnit lengthUnit = ToLengthUnit(LayoutGenerationSettingsStore.Load().Distance);
            // The numeric code and the message label both come from the same LengthUnit, so they
            // always agree.
            var wanted = UnitSync.ToInsUnitsCode(lengthUnit);
            string wantLabel = UnitSync.Label(lengthUnit);
            // GetSystemVariable returns an object, so it is converted through Int32 to short for a
            // numeric comparison with the wanted code.
            var before = (short)Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("INSUNITS"));
            // Equal values skip the write entirely; the event records changed as false.
            if (before == wanted)
            {
                ed.WriteMessage($"\nLEAFUNITSYNC: INSUNITS already {wanted} ({wantLabel}); no change.\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFUNITSYNC", new Dictionary<string, string> { { "command_status", "Succeeded" }, { "changed", "false" } });
                return;
            }
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("INSUNITS", wanted);
            // Reading back after the write verifies it took effect; a mismatch is reported as
            // Failed instead of throwing.
            var after = (short)Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("INSUNITS"));
            if (after != wanted)
            {
                ed.WriteMessage($"\nLEAFUNITSYNC: SetSystemVariable failed - INSUNITS={after} (wanted {wanted}).\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFUNITSYNC", new Dictionary<string, string> { { "command_status", "Failed" } });
            }
            else
            {
                ed.WriteMessage($"\nLEAFUNITSYNC: Units synced to {wantLabel} (INSUNITS {before} → {wanted}).\n");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFUNITSYNC", new Dictionary<string, string> { { "command_status", "Succeeded" }, { "changed", "true" } });
            }
        }

        /// <summary>Maps the persisted distance unit to Core's fixed drawing-unit system.</summary>
        internal static Core.LengthUnit ToLengthUnit(DistanceUnit u)
        {
            // Only Meters and Feet map; any other value throws ArgumentOutOfRangeException, which
            // leaves RunLeafUnitSync before INSUNITS is read or written.
            switch (u)
            {
                case DistanceUnit.Meters: return Core.LengthUnit.Meters;
                case DistanceUnit.Feet: return Core.LengthUnit.Feet;
                default: throw new ArgumentOutOfRangeException(nameof(u), $"unmapped Pvcase.DistanceUnit: {u}");
            }
        }
    }
}

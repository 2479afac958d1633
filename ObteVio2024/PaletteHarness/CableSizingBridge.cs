/*
 * Turns each string in a design snapshot into an NEC DC feeder sizing request, runs it through
 * NecCableSizingEngine.Size and flattens each result into a CableSizeRow with a citation note.
 * Every string shares the same module Voc and Isc (40 V and 10 A are used when the snapshot values
 * are not positive) and the same run length, which comes from the defaults in metres and is
 * converted to feet. Only the panel count changes the voltage from one string to the next. A null
 * snapshot throws; null defaults are replaced with a new CableSizingDefaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObteVio.Guardrails.Core;

namespace ObteVio.PaletteHarness
{
    public static class CableSizingBridge
    {
        /// <summary>
        /// With the 30 m default this gives 30 × 3.28084 ≈ 98.43 ft for every string.
        /// </summary>
        private const double FeetPerMetre = 3.28084;

        public static List<CableSizeRow> SizeAll(DesignSnapshot snapshot, CableSizingDefaults defaults)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (defaults == null) defaults = new CableSizingDefaults();
            var rows = new List<CableSizeRow>();
            // A snapshot with null or no strings yields an empty list, not an exception.
            if (snapshot.Strings == null || snapshot.Strings.Count == 0) return rows;

            double moduleVoc = snapshot.ModuleVoc > 0 ? snapshot.ModuleVoc : 40.0;
            double moduleIsc = snapshot.ModuleIsc > 0 ? snapshot.ModuleIsc : 10.0;
            double lengthFeet = defaults.DefaultLengthMeters * FeetPerMetre;

            for (int i = 0; i < snapshot.Strings.Count; i++)
            {
                StringInfo s = snapshot.Strings[i];
                // The panel count is floored at 1, so a zero or negative count still gives one
                // module's Voc; for example, 40 V × 12 panels = 480 V.
                double systemVoltageV = moduleVoc * Math.Max(1, s.PanelCount);

                // NEC 690.8(A)(1): continuous Isc * 1.25
                double iscContinuous = moduleIsc * 1.25;

                // Conductor, conduit, installation, temperature, derating and voltage-drop limit
                // come from the shared defaults, so VoltageV is the only input that differs
                // between strings.
                NecCableSizingInput input = new NecCableSizingInput
                {
                    Phase = NecPhase.DC,
                    LoadType = NecLoadType.Feeder,
                    VoltageV = systemVoltageV,
                    CurrentOverrideAmps = iscContinuous,
                    Material = defaults.ConductorMaterial,
                    Conduit = defaults.Conduit,
                    Installation = defaults.Installation,
                    LengthFeet = lengthFeet,
                    InsulationTempRatingC = defaults.InsulationTempRatingC,
                    DeratingFactor = defaults.DeratingFactor,
                    VdRunMaxPercent = defaults.VdRunMaxPercent
                };

                NecCableSizingResult result = NecCableSizingEngine.Size(input);

                string note;
                if (result.Success)
                {
                    note = $"NEC 690.8(A) - Isc x 1.25 = {iscContinuous:F2}A; selected {result.WireSize} {result.WireSizeUnit} (ampacity {result.DeratedAmpacity:F0}A, VD {result.VdRunPercent:F2}%)";
                }
                else
                {
                    // When the engine gives no reason, the note reads "unknown" instead of being
                    // left blank.
                    note = $"NEC 690.8(A) - Isc x 1.25 = {iscContinuous:F2}A; sizing failed: {result.FailureReason ?? "unknown"}";
                }

                // StringIndex is the position in snapshot.Strings. On failure AwgOrKcmil is null,
                // but ampacity and voltage drop are still copied from the result.
                rows.Add(new CableSizeRow
                {
                    StringIndex = i,
                    Circuit = s.Circuit,
                    LengthFeet = lengthFeet,
                    IscContinuousAmps = iscContinuous,
                    SystemVoltageV = systemVoltageV,
                    AwgOrKcmil = result.Success ? $"{result.WireSize} {result.WireSizeUnit}" : null,
                    AmpacityA = result.DeratedAmpacity,
                    VoltageDropPct = result.VdRunPercent,
                    NecCitationNote = note,
                    PassFail = result.Success,
                    FailureReason = result.FailureReason
                });
            }
            return rows;
        }
    }
}

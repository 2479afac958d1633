/*
 * Decides whether the palette's zone step may move on by running electrical zones, then height
 * zones, through a fixed series of checks and returning the first failing status with a user
 * message, or Ready. CanAdvance reduces Evaluate's result to a bool.
 * HasConfirmedGlobalStringSizing is the fallback used only when there are no electrical zones. The
 * counts of missing panel handles come from the caller; this code only tests whether they are
 * above zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio.Palette.Steps
{
    public static class PaletteZoneAdvanceGate
    {
        /// <summary>
        /// Needs both a positive sequence length and the confirmation flag; for example, 0 panels
        /// with the flag set still gives false.
        /// </summary>
        public static bool HasConfirmedGlobalStringSizing(int panelsInSequence, bool globalStringSizingConfirmed)
            => panelsInSequence > 0 && globalStringSizingConfirmed;

        public static bool CanAdvance(
            IEnumerable<ElectricalZone> electricalZones,
            IEnumerable<ElevationZone> elevationZones,
            int panelsInSequence,
            bool globalStringSizingConfirmed,
            int missingElectricalPanelHandles = 0,
            int missingElevationPanelHandles = 0)
            => Evaluate(electricalZones, elevationZones, panelsInSequence, globalStringSizingConfirmed,
                    missingElectricalPanelHandles, missingElevationPanelHandles)
                .IsReady;

        public static PaletteZoneAdvanceGateResult Evaluate(
            IEnumerable<ElectricalZone> electricalZones,
            IEnumerable<ElevationZone> elevationZones,
            int panelsInSequence,
            bool globalStringSizingConfirmed,
            int missingElectricalPanelHandles = 0,
            int missingElevationPanelHandles = 0)
        {
            // Null inputs become empty lists so the counts and LINQ checks below work. Building
            // lists also means each input is enumerated only once.
            var elecZones = (electricalZones ?? Enumerable.Empty<ElectricalZone>()).ToList();
            var elevZones = (elevationZones ?? Enumerable.Empty<ElevationZone>()).ToList();

            // Global sizing stands in for per-zone sizing only when no electrical zones exist.
            // When zones are present this check is skipped and each zone must carry its own
            // PanelsInSequence.
            if (elecZones.Count == 0 && !HasConfirmedGlobalStringSizing(panelsInSequence, globalStringSizingConfirmed))
            {
                return new PaletteZoneAdvanceGateResult(
                    PaletteZoneAdvanceGateStatus.MissingGlobalStringSizing,
                    "No electrical zones. Confirm a current drawing string length or run StringSizer before continuing.");
            }

            if (elecZones.Count > 0)
            {
                // Null zones and null names both map to "". That way a null zone fails the name
                // check here before the panel checks are reached.
                var nameList = elecZones.Select(z => z?.Name == null ? "" : z.Name.Trim()).ToList();
                if (nameList.Any(n => n.Length == 0))
                    return new PaletteZoneAdvanceGateResult(PaletteZoneAdvanceGateStatus.EmptyElectricalZoneName, "Electrical zones need names before continuing.");
                // Names are compared after trimming and without regard to case, so "East " and
                // "east" count as duplicates.
                if (nameList.Count != nameList.Distinct(StringComparer.OrdinalIgnoreCase).Count())
                    return new PaletteZoneAdvanceGateResult(PaletteZoneAdvanceGateStatus.DuplicateElectricalZoneName, "Electrical zone names must be unique before continuing.");
                if (elecZones.Any(z => z == null || z.PanelHandles == null || z.PanelHandles.Count == 0))
                    return new PaletteZoneAdvanceGateResult(PaletteZoneAdvanceGateStatus.EmptyElectricalZonePanels, "Assign panels to every electrical zone before continuing.");
                // Checks return at the first failure, so the order sets which problem is reported.
                // A zone with a duplicate name and no panels reports only the name.
                if (missingElectricalPanelHandles > 0)
                    return new PaletteZoneAdvanceGateResult(
                        PaletteZoneAdvanceGateStatus.MissingElectricalZonePanelHandles,
                        $"Found {missingElectricalPanelHandles} electrical-zone panel reference(s) that no longer exist in the drawing. " +
                        "Reassign or clear affected zones before continuing.");
                // Per-zone sizing is checked last among the electrical checks, so it is reported
                // only after names, panels and handles pass.
                if (elecZones.Any(z => z == null || z.PanelsInSequence <= 0))
                    return new PaletteZoneAdvanceGateResult(PaletteZoneAdvanceGateStatus.MissingElectricalZoneSizing, "Run StringSizer for every electrical zone before continuing.");
            }

            // Height zones are optional, get no sizing check, and are examined only once every
            // electrical check has passed.
            if (elevZones.Count > 0)
            {
                var nameList = elevZones.Select(z => z?.Name == null ? "" : z.Name.Trim()).ToList();
                if (nameList.Any(n => n.Length == 0))
                    return new PaletteZoneAdvanceGateResult(PaletteZoneAdvanceGateStatus.EmptyElevationZoneName, "Height zones need names before continuing.");
                if (nameList.Count != nameList.Distinct(StringComparer.OrdinalIgnoreCase).Count())
                    return new PaletteZoneAdvanceGateResult(PaletteZoneAdvanceGateStatus.DuplicateElevationZoneName, "Height zone names must be unique before continuing.");
                if (elevZones.Any(z => z == null || z.PanelHandles == null || z.PanelHandles.Count == 0))
                    return new PaletteZoneAdvanceGateResult(PaletteZoneAdvanceGateStatus.EmptyElevationZonePanels, "Assign panels to every height zone before continuing.");
                if (missingElevationPanelHandles > 0)
                    return new PaletteZoneAdvanceGateResult(
                        PaletteZoneAdvanceGateStatus.MissingElevationZonePanelHandles,
                        $"Found {missingElevationPanelHandles} height-zone panel reference(s) that no longer exist in the drawing. " +
                        "Reassign or clear affected height zones before continuing.");
            }

            // This is also reached when both lists are empty, as long as global sizing was
            // confirmed.
            return new PaletteZoneAdvanceGateResult(PaletteZoneAdvanceGateStatus.Ready, "Zones are ready.");
        }
    }
}

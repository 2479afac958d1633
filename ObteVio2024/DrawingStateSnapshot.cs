/*
 * Holds the counters, zone lists, cable assignment maps and inverter type maps that belong to one
 * profile, copied out of and back into a DrawingPropertiesJson. FromDrawingProperties reads the
 * state into a new snapshot, and ApplyToDrawingProperties writes it back. Both directions replace
 * a null collection with an empty one and build new lists and dictionaries, so the snapshot and
 * the drawing properties never share a container instance. Only ElectricalZones entries are copied
 * one by one through DeepCopy.
 */
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Captures all per-drawing state that should be swapped when switching
    /// between design profiles. This includes string/inverter/string-group
    /// numbering, zones, cable assignments, and inverter type config.
    /// </summary>
    public class DrawingStateSnapshot
    {
        // ── Numbering state ──
        public int StringNumber { get; set; } = 1;
        public int InverterNumber { get; set; } = 1;
        public char MPPTLetter { get; set; } = 'a';
        public int PanelGroupNumber { get; set; } = 1;
        public int PanelGroupColour { get; set; } = 0;

        // ── Zone state ──
        public List<ElevationZone> ElevationZones { get; set; } = new List<ElevationZone>();
        public List<ElectricalZone> ElectricalZones { get; set; } = new List<ElectricalZone>();

        // ── Cable assignments ──
        public Dictionary<int, int> L1ToL2Assignments { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> L1ToL2InputAssignments { get; set; } = new Dictionary<int, int>();

        // ── Inverter type config ──
        public Dictionary<char, InverterTypeConfig> InverterTypes { get; set; } = new Dictionary<char, InverterTypeConfig>();
        public Dictionary<int, char> InverterTypeAssignments { get; set; } = new Dictionary<int, char>();

        /// <summary>
        /// Creates a snapshot from the given drawing properties, copying all collections.
        /// </summary>
        public static DrawingStateSnapshot FromDrawingProperties(DrawingPropertiesJson dp)
        {
            // A null properties object gives the defaults: StringNumber 1, InverterNumber 1, MPPT
            // letter 'a', PanelGroupNumber 1, colour 0 and empty collections.
            if (dp == null)
                return new DrawingStateSnapshot();

            return new DrawingStateSnapshot
            {
                StringNumber = dp.StringNumber,
                InverterNumber = dp.InverterNumber,
                MPPTLetter = dp.MPPTLetter,
                PanelGroupNumber = dp.PanelGroupNumber,
                PanelGroupColour = dp.PanelGroupColour,
                ElevationZones = dp.ElevationZones != null ? new List<ElevationZone>(dp.ElevationZones) : new List<ElevationZone>(),
                ElectricalZones = dp.ElectricalZones != null ? dp.ElectricalZones.ConvertAll(z => z.DeepCopy()) : new List<ElectricalZone>(),
                L1ToL2Assignments = dp.L1ToL2Assignments != null ? new Dictionary<int, int>(dp.L1ToL2Assignments) : new Dictionary<int, int>(),
                L1ToL2InputAssignments = dp.L1ToL2InputAssignments != null ? new Dictionary<int, int>(dp.L1ToL2InputAssignments) : new Dictionary<int, int>(),
                InverterTypes = dp.InverterTypes != null ? new Dictionary<char, InverterTypeConfig>(dp.InverterTypes) : new Dictionary<char, InverterTypeConfig>(),
                InverterTypeAssignments = dp.InverterTypeAssignments != null ? new Dictionary<int, char>(dp.InverterTypeAssignments) : new Dictionary<int, char>()
            };
        }

        /// <summary>
        /// Writes this snapshot back into the given drawing properties, copying all collections.
        /// </summary>
        public void ApplyToDrawingProperties(DrawingPropertiesJson dp)
        {
            // With null properties nothing is written, so the target keeps its current state.
            if (dp == null)
                return;

            dp.StringNumber = StringNumber;
            dp.InverterNumber = InverterNumber;
            dp.MPPTLetter = MPPTLetter;
            dp.PanelGroupNumber = PanelGroupNumber;
            dp.PanelGroupColour = PanelGroupColour;
            // A new list with the same entries, so later adding or removing zones on either side
            // does not change the other list.
            dp.ElevationZones = ElevationZones != null ? new List<ElevationZone>(ElevationZones) : new List<ElevationZone>();
            // Each electrical zone is deep-copied, so editing a zone in the drawing properties
            // does not change the snapshot's stored zones, and applying the same snapshot twice
            // restores the same values.
            dp.ElectricalZones = ElectricalZones != null ? ElectricalZones.ConvertAll(z => z.DeepCopy()) : new List<ElectricalZone>();
            // Both keys and values are ints, so the new dictionary is fully independent of the
            // snapshot's.
            dp.L1ToL2Assignments = L1ToL2Assignments != null ? new Dictionary<int, int>(L1ToL2Assignments) : new Dictionary<int, int>();
            dp.L1ToL2InputAssignments = L1ToL2InputAssignments != null ? new Dictionary<int, int>(L1ToL2InputAssignments) : new Dictionary<int, int>();
            // Only the dictionary is new; its InverterTypeConfig values are passed over as they
            // are, not through DeepCopy like electrical zones.
            dp.InverterTypes = InverterTypes != null ? new Dictionary<char, InverterTypeConfig>(InverterTypes) : new Dictionary<char, InverterTypeConfig>();
            dp.InverterTypeAssignments = InverterTypeAssignments != null ? new Dictionary<int, char>(InverterTypeAssignments) : new Dictionary<int, char>();
        }
    }
}

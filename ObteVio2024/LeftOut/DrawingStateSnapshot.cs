/*
 * Holds one design's naming counters and zone, voltage and inverter assignments, so they can be
 * saved in a DesignProfile and swapped into or out of a drawing. FromDrawingProperties reads them
 * from the drawing's DrawingPropertiesJson, and ApplyToDrawingProperties writes them back. Both
 * directions build new lists and dictionaries, so the snapshot and the live properties never share
 * a container, and later edits to one do not change the other. Electrical zones are copied element
 * by element through DeepCopy, while the other collections are new containers holding the same
 * elements. A null source gives defaults, and a null collection becomes empty.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    /// <summary>
    /// The design-specific half of drawing state: naming counters and zone/voltage
    /// assignments, held in <see cref="DesignProfile.DrawingState"/>.
    /// </summary>
    public class DrawingStateSnapshot
    {
        /// <summary>
        /// Counter defaults used when no drawing properties exist: numbering starts at 1 and MPPT
        /// lettering at 'a'.
        /// </summary>
        public int StringNumber { get; set; } = 1;
        public int InverterNumber { get; set; } = 1;
        public char MPPTLetter { get; set; } = 'a';
        public int PanelGroupNumber { get; set; } = 1;
        /// <summary>
        /// No initializer, so the colour defaults to 0.
        /// </summary>
        public int PanelGroupColour { get; set; }
        /// <summary>
        /// Initialized empty so a fresh or deserialized snapshot without these members still has
        /// collections to read.
        /// </summary>
        public List<ElevationZone> ElevationZones { get; set; } = new List<ElevationZone>();
        public List<ElectricalZone> ElectricalZones { get; set; } = new List<ElectricalZone>();
        public Dictionary<int, int> L1ToL2Assignments { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, int> L1ToL2InputAssignments { get; set; } = new Dictionary<int, int>();
        public Dictionary<char, InverterTypeConfig> InverterTypes { get; set; } = new Dictionary<char, InverterTypeConfig>();
        public Dictionary<int, char> InverterTypeAssignments { get; set; } = new Dictionary<int, char>();

        /// <summary>Captures the per-design half of a drawing's properties (see class summary).</summary>
        public static DrawingStateSnapshot FromDrawingProperties(DrawingPropertiesJson dp)
        {
            // A missing properties object yields the default snapshot rather than null.
            if (dp == null)
            {
                return new DrawingStateSnapshot();
            }

            // Counters are value copies; each collection is rebuilt so the snapshot does not alias
            // the drawing's live containers.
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

        /// <summary>Writes this snapshot's assignments into the drawing's live properties.</summary>
        public void ApplyToDrawingProperties(DrawingPropertiesJson dp)
        {
            // Nothing to write into; the call is a no-op.
            if (dp == null)
            {
                return;
            }

            // Counters overwrite the drawing's values outright, so applying a snapshot resets
            // numbering to where that design left off.
            dp.StringNumber = StringNumber;
            dp.InverterNumber = InverterNumber;
            dp.MPPTLetter = MPPTLetter;
            dp.PanelGroupNumber = PanelGroupNumber;
            dp.PanelGroupColour = PanelGroupColour;
            // A null collection in the snapshot is written as an empty one, so the drawing
            // properties never receive null here.
            dp.ElevationZones = ElevationZones != null ? new List<ElevationZone>(ElevationZones) : new List<ElevationZone>();
            // DeepCopy is applied per zone so later changes in the drawing do not reach the zones
            // stored in the snapshot.
            dp.ElectricalZones = ElectricalZones != null ? ElectricalZones.ConvertAll(z => z.DeepCopy()) : new List<ElectricalZone>();
            dp.L1ToL2Assignments = L1ToL2Assignments != null ? new Dictionary<int, int>(L1ToL2Assignments) : new Dictionary<int, int>();
            dp.L1ToL2InputAssignments = L1ToL2InputAssignments != null ? new Dictionary<int, int>(L1ToL2InputAssignments) : new Dictionary<int, int>();
            dp.InverterTypes = InverterTypes != null ? new Dictionary<char, InverterTypeConfig>(InverterTypes) : new Dictionary<char, InverterTypeConfig>();
            dp.InverterTypeAssignments = InverterTypeAssignments != null ? new Dictionary<int, char>(InverterTypeAssignments) : new Dictionary<int, char>();
        }
    }
}

/*
 * Carries a panel group's serialized settings as plain settable properties, whose initializers
 * give a new instance empty handle lists and an empty assignment map instead of nulls, so callers
 * can add to them at once; numbers start at zero and flags at false.
 */
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Serialized metadata of a panel group.
    /// </summary>
    public class PanelGroupJson
    {
        /// <summary>
        /// Defaults to Ground until overwritten.
        /// </summary>
        public string InstallationDesign { get; set; } = "Ground";
        public double PanelXOffset { get; set; } = 0;
        public double PanelYOffset { get; set; } = 0;
        public List<string> PanelHandlesList { get; set; } = new List<string>();
        public List<string> AddedPanelHandlesList { get; set; } = new List<string>();
        /// <summary>
        /// Starts null, unlike the handle lists, so readers must check it before use.
        /// </summary>
        public string TrackerHandle { get; set; } = null;
        public int ModuleSlots { get; set; } = 0;
        public int ModulePowerWatts { get; set; } = 0;
        public int RowIndex { get; set; } = 0;
        public int ModuleRows { get; set; } = 0;
        public int ModuleColumns { get; set; } = 0;
        public bool UsesInBlockPanelRefs { get; set; } = false;
        public bool SuppressHeaderLabels { get; set; } = false;
        public double ModuleWidthAlongRow { get; set; } = 0;
        public double ModuleHeightAcrossRow { get; set; } = 0;
        /// <summary>Per-L2Number string/sequence assignment.</summary>
        public Dictionary<int, PanelStringAssignment> PanelAssignments { get; set; } =
            new Dictionary<int, PanelStringAssignment>();
        /// <summary>Electrical zone recorded for the group.</summary>
        public string ElectricalZoneName { get; set; }
    }
}

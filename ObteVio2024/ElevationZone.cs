using System.Collections.Generic;

namespace ObteVio {
    /// <summary>
    /// A named surface area (region of strings) treated with the same Z-elevation offset.
    /// Used when panels/strings cross ridgelines between hillside and valley.
    /// </summary>
    public class ElevationZone {
        public string Name { get; set; }

        /// <summary>Z-offset in meters. Positive = above datum.</summary>
        public double Offset { get; set; }

        /// <summary>AutoCAD color index used when highlighting this zone.</summary>
        public int ColorIndex { get; set; }

        /// <summary>Handles of ZB_Strings blocks belonging to this zone.</summary>
        public List<string> StringHandles { get; set; }

        /// <summary>Handles of ZB_Panels blocks belonging to this zone.</summary>
        public List<string> PanelHandles { get; set; }

        /// <summary>
        /// The parameterless constructor serves deserialization and sets defaults that match those
        /// of the three-argument form.
        /// </summary>
        public ElevationZone() {
            Name = "";
            Offset = 0.0;
            ColorIndex = 1;
            StringHandles = new List<string>();
            PanelHandles = new List<string>();
        }

        public ElevationZone(string name, double offset, int colorIndex) {
            Name = name;
            Offset = offset;
            ColorIndex = colorIndex;
            StringHandles = new List<string>();
            PanelHandles = new List<string>();
        }
    }
}

using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    /// <summary>
    /// Captures a PV panel position and string data for downstream processing.
    /// </summary>
    public class StringEndpointData
    {
        /// <summary>
        /// Position holds only the panel's 2D point; nothing else in this type ties it to the
        /// string or circuit handles.
        /// </summary>
        public Point2d Position { get; set; }
        public int InverterNumber { get; set; }
        public string StringHandle { get; set; }
        public string CircuitTextHandle { get; set; }
        public string Circuit { get; set; }
        public bool IsStartHomerun { get; set; }
        // -1 means "unassigned, do not treat as a geometric stitch row."
        public int RowIndex { get; set; } = -1;
        /// <summary>
        /// Same sentinel as RowIndex: -1 means no panel group has been assigned.
        /// </summary>
        public int PanelGroupIndex { get; set; } = -1;
    }
}

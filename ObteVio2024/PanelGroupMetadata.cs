using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    /// <summary>
    /// Stores metadata associated with a group of panels required for connector calculations
    /// </summary>
    public class PanelGroupMetadata
    {
        public double RowAngle { get; set; }
        public string InstallationType { get; set; }
        public int RowCount { get; set; }
        public List<double> RowPositions { get; set; }
        public List<Point2d> PanelCenters { get; set; }
        public double PanelWidth { get; set; }
        public double PanelHeight { get; set; }
        public double BufferDistance { get; set; }

        /// <summary>
        /// Initializes a new instance of the PanelGroupMetadata class with default values
        /// </summary>
        public PanelGroupMetadata()
        {
            // Both constructors set the same defaults, so the two lists are never null and a new
            // instance starts with zero panel size.
            RowAngle = 0.0;
            InstallationType = "Ground"; // Default installation type
            RowCount = 0;
            RowPositions = new List<double>();
            PanelCenters = new List<Point2d>();
            PanelWidth = 0.0;
            PanelHeight = 0.0;
            // Buffer is in inches, matching the inch-based panel dimensions used by connector
            // calculations.
            BufferDistance = 12.0; // Default buffer distance in inches
        }

        /// <summary>
        /// Initializes a new instance of the PanelGroupMetadata class with specified values
        /// </summary>
        public PanelGroupMetadata(double rowAngle, string installationType, int rowCount)
        {
            RowAngle = rowAngle;
            // Unlike the parameterless constructor, a null installation type is stored as given.
            InstallationType = installationType;
            RowCount = rowCount;
            RowPositions = new List<double>();
            PanelCenters = new List<Point2d>();
            PanelWidth = 0.0;
            PanelHeight = 0.0;
            BufferDistance = 12.0; // Default buffer distance in inches
        }
    }
}

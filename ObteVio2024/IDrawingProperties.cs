/*
 * Declares the drawing-scoped design properties and a null implementation for runs without a
 * drawing. The null implementation returns fixed values from its getters. It keeps the group
 * number, colour and rack-extraction flag only in memory, and its Save stores nothing.
 */
namespace ObteVio
{
    /// <summary>
    /// Drawing-scoped design properties.
    /// </summary>
    public interface IDrawingProperties
    {
        /// <summary>
        /// Only this, PanelGroupColour and ExtractPanelsFromRackBlocks have setters; every other
        /// property is read-only through the interface.
        /// </summary>
        int PanelGroupNumber { get; set; }
        int PanelGroupColour { get; set; }
        int PanelsInSequence        { get; }
        string InstallationDesign      { get; }
        double PanelGroupLabelHeight   { get; }
        double PanelGroupOutlineWidth  { get; }
        double VisualScale { get; }
        double AlignmentTolerance { get; }
        double BranchMaxOffset    { get; }
        bool ExtractPanelsFromRackBlocks { get; set; }
        void Save();
    }

    /// <summary>
    /// Null-object for headless / automated / simulation execution modes.
    /// Returns safe defaults, persists nothing, never touches AutoCAD.
    /// </summary>
    public sealed class NullDrawingProperties : IDrawingProperties
    {
        /// <summary>
        /// Group numbering starts at 1, while the colour starts at the int default of 0.
        /// </summary>
        public int PanelGroupNumber       { get; set; } = 1;
        public int PanelGroupColour       { get; set; }
        /// <summary>
        /// This is fixed at 0, so the null object supplies no panel count per sequence.
        /// </summary>
        public int PanelsInSequence       { get { return 0; } }
        public string InstallationDesign     { get { return ObteVio.AppConstants.Roof; } }
        public double PanelGroupLabelHeight  { get { return 50.0; } }
        public double PanelGroupOutlineWidth { get { return 2.0; } }
        public double VisualScale            { get { return 1.0; } }
        public double AlignmentTolerance     { get { return 36.0; } }
        public double BranchMaxOffset        { get { return 60.0; } }
        public bool ExtractPanelsFromRackBlocks { get; set; }
        public void Save() { /* no-op: no real props to persist */ }
    }
}

using System.Xml.Serialization;

namespace ObteVio
{
    /// <summary>How a module cell was oriented when it was placed.</summary>
    public enum PanelOrientation { Landscape, Portrait }

    /// <summary>
    /// Outcome of laying out one piece.
    /// </summary>
    public enum PieceOutcomeKind { Completed, Straggled }
}

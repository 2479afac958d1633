using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio.Validation
{
    /// <summary>
    /// A DWG-free model of a drawing: its entities, bounding
    /// boxes, and rule-relevant geometry, read by the visual sanity rules
    /// with no database access.
    /// </summary>
    public class DrawingStateSnapshot
    {
        public string? DrawingPath { get; set; }

        /// <summary>Layer name to entity count, for the whole drawing.</summary>
        public Dictionary<string, int> LayerEntityCounts { get; set; }

        public List<EntityRecord> Entities { get; set; }
        public List<PanelGroupRecord> PanelGroups { get; set; }
        public List<StringRecord> Strings { get; set; }
        public List<HomerunRecord> Homeruns { get; set; }
        public List<InverterRecord> Inverters { get; set; }
        public List<ZoneRecord> Zones { get; set; }
        public List<TextRecord> Texts { get; set; }

        public ViewportSnapshot? Viewport { get; set; }

        /// <summary>
        /// Drawing-scoped text properties the snapshot was seeded with, keyed by name.
        /// </summary>
        public Dictionary<string, string> DrawingProperties { get; set; }
    }

    public class EntityRecord
    {
        public string? Handle { get; set; }
        public string? Layer { get; set; }
        public string? Type { get; set; }

        /// <summary>Axis-aligned bounding box: XYZ, doubles in drawing units.</summary>
        public double[]? ExtentsMin { get; set; }

        public double[]? ExtentsMax { get; set; }
        public double Rotation { get; set; }
    }

    public class PanelGroupRecord
    {
        public string? Handle { get; set; }

        /// <summary>Number of PV modules in the group.</summary>
        public int PanelCount { get; set; }

        /// <summary>
        /// Each vertex is a coordinate array in drawing units.
        /// </summary>
        public List<double[]> BoundaryVertices { get; set; }

        /// <summary>The group's long-axis direction, radians from the X axis.</summary>
        public double LongAxisRadians { get; set; }
    }

    public class StringRecord
    {
        public string? Handle { get; set; }
        public string? CircuitTag { get; set; }
        public int PanelCount { get; set; }
        public List<double[]> Vertices { get; set; }
        public string? OwningPanelGroupHandle { get; set; }
    }

    public class HomerunRecord
    {
        public string? Handle { get; set; }
        public List<double[]> Vertices { get; set; }
        public string? SourcePanelGroupHandle { get; set; }
        public string? TargetHandle { get; set; }

        /// <summary>
        /// Whether the home run carries its own segment cable callout.
        /// </summary>
        public bool HasCableCallout { get; set; }
    }

    public class InverterRecord
    {
        public string? Handle { get; set; }
        public string? BlockName { get; set; }
        /// <summary>
        /// Coordinate array in drawing units, as for the entity extents.
        /// </summary>
        public double[]? InsertionPoint { get; set; }
        public string? CircuitLabel { get; set; }
        public List<string> FedByStringHandles { get; set; }
    }

    public class ZoneRecord
    {
        public string? Handle { get; set; }
        public string? ZoneId { get; set; }
        public List<double[]> Vertices { get; set; }
    }

    public class TextRecord
    {
        public string? Handle { get; set; }
        public string? Layer { get; set; }
        public double[]? Location { get; set; }
        public string? Content { get; set; }
    }

    public class ViewportSnapshot
    {
        public string? LayoutName { get; set; }
        public bool IsModelSpace { get; set; }
        public double[]? Center { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
    }
}

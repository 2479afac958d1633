using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    /// <summary>
    /// POCO version of RoutingNode for headless testing.
    /// Represents a point where a branch terminates (at string end or trunk junction).
    /// </summary>
    public class RoutingNode
    {
        public Point2d Position { get; set; }
        public RoutingNodeType NodeType { get; set; }
        public string OwnerHandle { get; set; }       // String block handle (if StringEndpoint)
        public int InverterNumber { get; set; }       // Which inverter group (if TrunkJunction)
        public int NodeId { get; set; }               // Unique identifier

        public RoutingNode(Point2d position, RoutingNodeType nodeType, int nodeId)
        {
            Position = position;
            NodeType = nodeType;
            NodeId = nodeId;
            OwnerHandle = "";
            InverterNumber = -1;
        }

        public RoutingNode(Point2d position, RoutingNodeType nodeType, int nodeId,
                          string ownerHandle, int inverterNumber)
        {
            Position = position;
            NodeType = nodeType;
            NodeId = nodeId;
            OwnerHandle = ownerHandle;
            InverterNumber = inverterNumber;
        }
    }

    /// <summary>
    /// POCO version of RoutingEdge for headless testing.
    /// </summary>
    public class RoutingEdge
    {
        public RoutingNode From { get; set; }
        public RoutingNode To { get; set; }
        public double Length { get; set; }
        public EdgeType Type { get; set; }
        public int BundleCount { get; set; }  // For shared trunk: how many branches use this edge

        public RoutingEdge(RoutingNode from, RoutingNode to, EdgeType type)
        {
            From = from;
            To = to;
            // Length is computed once at construction. Changing From or To afterwards does not
            // update it.
            Length = from.Position.GetDistanceTo(to.Position);
            Type = type;
            // A new edge starts out carrying one branch.
            BundleCount = 1;
        }
    }

    /// <summary>
    /// POCO version of TrunkSegment for headless testing.
    /// EndpointData is optional.
    /// </summary>
    public class TrunkSegment
    {
        public List<Point2d> Points { get; set; }
        public List<int> InverterNumbers { get; set; }
        public int CircuitCount { get; set; }
        public double Length { get; set; }

        public StringEndpointData EndpointData { get; set; }

        public TrunkSegment()
        {
            Points = new List<Point2d>();
            InverterNumbers = new List<int>();
            CircuitCount = 0;
            Length = 0;
            EndpointData = null;
        }

        public TrunkSegment(Point2d start, Point2d end, int inverterNumber, int circuitCount)
        {
            Points = new List<Point2d> { start, end };
            InverterNumbers = new List<int> { inverterNumber };
            CircuitCount = circuitCount;
            // The two-point constructor seeds Length so that later AddPoint calls extend it
            // cumulatively.
            Length = start.GetDistanceTo(end);
            EndpointData = null;
        }

        public void AddPoint(Point2d pt)
        {
            // The first point adds no length. Every later point adds its straight-line distance
            // from the previous last point.
            if (Points.Count > 0)
            {
                Length += Points.Last().GetDistanceTo(pt);
            }
            Points.Add(pt);
        }
    }

    /// <summary>
    /// POCO version of BranchSegment for headless testing.
    /// </summary>
    public class BranchSegment
    {
        public Point2d TrunkConnectionPoint { get; set; }
        public Point2d StringEndpoint { get; set; }
        public List<Point2d> Points { get; set; }        // Polyline path (connection -> ... -> endpoint)
        public string StringHandle { get; set; }         // Which string this branch serves
        public string CircuitTextHandle { get; set; }    // Circuit number for this branch
        public string Circuit { get; set; }               // The actual circuit label (e.g. "TX_009-001-001-3")
        public int InverterNumber { get; set; }           // Which group this branch belongs to
        public double Length { get; set; }
        public bool IsStartHomerun { get; set; }          // Direction for tie-in logic
        public int RowIndex { get; set; } = -1;           // 0-based row index
        public BranchSegment(Point2d trunkConnection, Point2d stringEndpoint,
                            string stringHandle, string circuitTextHandle,
                            string circuit, int inverterNumber, bool isStartHomerun)
        {
            TrunkConnectionPoint = trunkConnection;
            StringEndpoint      = stringEndpoint;
            // The straight constructor uses a two-vertex path, so Length is the direct distance.
            Points              = new List<Point2d> { trunkConnection, stringEndpoint };
            StringHandle        = stringHandle;
            CircuitTextHandle   = circuitTextHandle;
            Circuit             = circuit;
            InverterNumber      = inverterNumber;
            Length              = trunkConnection.GetDistanceTo(stringEndpoint);
            IsStartHomerun      = isStartHomerun;
        }

        /// <summary>
        /// Constructor for corridor-based routes: Points is the full polyline (>= 2 vertices).
        /// TrunkConnectionPoint and StringEndpoint are derived from the first and last points.
        /// </summary>
        public BranchSegment(List<Point2d> pathPoints,
                             string stringHandle, string circuitTextHandle,
                             string circuit, int inverterNumber, bool isStartHomerun,
                             int rowIndex = -1)
        {
            if (pathPoints == null || pathPoints.Count < 2)
                throw new ArgumentException("Branch path must have at least 2 points");

            // The list is copied, so later changes to the caller's list do not affect Points, and
            // Length reflects the path as passed in.
            Points              = new List<Point2d>(pathPoints);
            TrunkConnectionPoint = pathPoints[0];
            StringEndpoint      = pathPoints[pathPoints.Count - 1];
            StringHandle        = stringHandle;
            CircuitTextHandle   = circuitTextHandle;
            Circuit             = circuit;
            InverterNumber      = inverterNumber;
            IsStartHomerun      = isStartHomerun;
            RowIndex            = rowIndex;

            Length = 0;
            for (int i = 0; i < pathPoints.Count - 1; i++)
                Length += pathPoints[i].GetDistanceTo(pathPoints[i + 1]);
        }
    }

    /// <summary>
    /// POCO version of SolutionMetrics for headless testing.
    /// </summary>
    public class SolutionMetrics
    {
        public double TotalTrunkLength { get; set; }
        public double TotalBranchLength { get; set; }
        public double TotalCircuitLength { get; set; }
        public int TrunkSegmentCount { get; set; }
        public int BranchSegmentCount { get; set; }
        public int TotalCircuitCount { get; set; }

        public SolutionMetrics()
        {
            TotalTrunkLength = 0;
            TotalBranchLength = 0;
            TotalCircuitLength = 0;
            TrunkSegmentCount = 0;
            BranchSegmentCount = 0;
            TotalCircuitCount = 0;
        }

        public void Calculate(List<TrunkSegment> trunks, List<BranchSegment> branches)
        {
            TotalTrunkLength = trunks.Sum(t => t.Length);
            TotalBranchLength = branches.Sum(b => b.Length);
            TrunkSegmentCount = trunks.Count;
            BranchSegmentCount = branches.Count;
            // Each branch counts as one circuit.
            TotalCircuitCount = branches.Count;

            // Total circuit length = sum of all branch conductors
            // (each branch carries its own circuit from string to inverter)
            TotalCircuitLength = TotalBranchLength;

            // Plus trunk lengths times the circuits they carry
            foreach (var trunk in trunks)
            {
                // A trunk is counted once per circuit it carries. Example: a 100-unit trunk with 4
                // circuits adds 400.
                TotalCircuitLength += trunk.Length * trunk.CircuitCount;
            }
        }

        public string GetSummary()
        {
            // Dividing by 12 treats drawing units as inches. Example: 1200 units prints as 100.0
            // ft.
            double trunkFeet = TotalTrunkLength / 12.0;
            double branchFeet = TotalBranchLength / 12.0;
            double totalFeet = TotalCircuitLength / 12.0;

            return $"Trunk: {trunkFeet:F1} ft ({TrunkSegmentCount} segments)\n" +
                   $"Harness: {branchFeet:F1} ft ({BranchSegmentCount} branches)\n" +
                   $"Total Circuit: {totalFeet:F1} ft";
        }
    }

    /// <summary>
    /// Per-segment conductor report.
    /// Each entry tells the drawing procedure exactly what conductors to draw on one trunk segment.
    /// </summary>
    public class SegmentConductorReport
    {
        /// <summary>Segment geometry start.</summary>
        public Point2d Start { get; set; }
        /// <summary>Segment geometry end.</summary>
        public Point2d End { get; set; }
        /// <summary>Number of conductor strands for this segment.</summary>
        public int CircuitCount { get; set; }
    }
}

/*
 * Defines the data carriers for combiner placement. A CombinerPlacementRequest bundles panel
 * groups, L2 inverter snapshots, tracker rows, road and alignment polylines, options, a wire gauge
 * provider and optional prebuilt strings. A CombinerPlacementResult returns placed combiners, an
 * L1-to-L2 map, detected alleys and optional cloud routing. Most types are mutable property bags
 * with no validation, so unset references stay null and unset numbers stay zero. The only logic is
 * a few null-tolerant reads (PanelCount, Success, HasGeometry), the CombinerGroup constructor and
 * CombinerPlacementOptions.CreateDefault, which supplies a full starting configuration for callers
 * to adjust before attaching it to a request.
 */
using System;
using System.Collections.Generic;
using ObteVio.CableSizing;
using ObteVio.Engineering;

namespace ObteVio.CombinerPlacement
{
    /// <summary>
    /// One panel as placement input: its center point, its size along and across its row, the L2
    /// and string numbers it belongs to, and its row and column grid position. Nothing ties these
    /// values together, so callers must keep them consistent.
    /// </summary>
    public sealed class PanelInputXY
    {
        public string Handle { get; set; }
        public XY Center { get; set; }
        /// <summary>
        /// Width and height are kept in row-relative terms, not world X/Y extents, so they stay
        /// meaningful whatever the row angle.
        /// </summary>
        public double WidthAlongRow { get; set; }
        public double HeightAcrossRow { get; set; }
        public int L2Number { get; set; }
        public int StringNumber { get; set; }
        public int RowIndex { get; set; }
        public int ColIndex { get; set; }
    }

    /// <summary>
    /// One L1/logical group from the command. StringSummary receives <see cref="GroupId"/> from this value.
    /// </summary>
    public sealed class PanelGroupInputXY
    {
        public string GroupId { get; set; }
        /// <summary>
        /// Row angle in radians, held once per group, so every panel listed in this group shares
        /// this single direction.
        /// </summary>
        public double RowAngleRad { get; set; }
        /// <summary>
        /// Left null when unset; no empty list is created here.
        /// </summary>
        public IReadOnlyList<PanelInputXY> Panels { get; set; }
        /// <summary>When true, panels were inferred from string outlines, not real solar .dwg geometry.</summary>
        public bool IsSynthesizedFromOutline { get; set; }
    }

    /// <summary>Paired tracker row / torque-tube axis with rack segments for combiner row classification.</summary>
    public sealed class TrackerRowInputXY
    {
        public string Handle { get; set; }
        public XY AxisStart { get; set; }
        public XY AxisEnd { get; set; }
        public double ChordWidth { get; set; }
        /// <summary>
        /// Rack segments sit under the row that owns them, so one row can carry several segments
        /// with their own axis and chord width.
        /// </summary>
        public IReadOnlyList<TrackerRackSegmentXY> RackSegments { get; set; }
    }

    /// <summary>DWGSolarTrackerRackSegment geometry used to split spanning rows into physical string rows.</summary>
    public sealed class TrackerRackSegmentXY
    {
        public string Handle { get; set; }
        public XY AxisStart { get; set; }
        public XY AxisEnd { get; set; }
        public double ChordWidth { get; set; }
    }

    /// <summary>
    /// Immutable snapshot of an L2 inverter: its number, insertion point and handle are fixed by
    /// the constructor. As a struct, default(L2Snapshot) has Number 0, a default InsertPt and a
    /// null Handle.
    /// </summary>
    public readonly struct L2Snapshot
    {
        public int Number { get; }
        public XY InsertPt { get; }
        public string Handle { get; }

        public L2Snapshot(int number, XY insertPt, string handle)
        {
            Number = number;
            InsertPt = insertPt;
            Handle = handle;
        }
    }

    /// <summary>
    /// One electrical string built from its panels. It keeps the string's centroid, row, column
    /// span and two endpoints, plus the physical row key and group id that place it within the
    /// layout.
    /// </summary>
    public sealed class StringSummary
    {
        public int L2Number { get; set; }
        public int StringNumber { get; set; }
        public IReadOnlyList<PanelInputXY> Panels { get; set; }
        public XY Centroid { get; set; }
        public int RowIndex { get; set; }
        /// <summary>
        /// ColIndexMin and ColIndexMax are separate settable values; the class does not derive them
        /// from Panels, so they can differ from the panels' own ColIndex values.
        /// </summary>
        public int ColIndexMin { get; set; }
        public int ColIndexMax { get; set; }
        public XY EndpointA { get; set; }
        public XY EndpointB { get; set; }
        public double RowAngleRad { get; set; }
        public string PhysicalRowKey { get; set; }
        public string GroupId { get; set; }
        /// <summary>
        /// Returns 0 when Panels is null, so callers can read a count without a null check; a
        /// string with an empty list also reports 0.
        /// </summary>
        public int PanelCount => Panels != null ? Panels.Count : 0;
    }

    /// <summary>
    /// Strings gathered under one L2 number, together with the last row index recorded for the
    /// group.
    /// </summary>
    public sealed class CombinerGroup
    {
        public int L2Number { get; set; }
        public List<StringSummary> Strings { get; set; }
        public int LastRowIndex { get; set; }

        public CombinerGroup()
        {
            // Starting with an empty list lets callers Add strings to a new group straight away
            // without a null check.
            Strings = new List<StringSummary>();
            // int.MinValue is lower than every other int, so any real row index compared against
            // it is greater or equal.
            LastRowIndex = int.MinValue;
        }
    }

    /// <summary>
    /// Extent of one row: its bounding points, its projected span and center, and optional subarray
    /// block bounds with row pitch, chord width and rack segments.
    /// </summary>
    public sealed class RowExtentXY
    {
        public string Key { get; set; }
        public int RowIndex { get; set; }
        public double RowAngleRad { get; set; }
        public XY MinPoint { get; set; }
        public XY MaxPoint { get; set; }
        public double MinU { get; set; }
        public double MaxU { get; set; }
        public double CenterT { get; set; }
        /// <summary>
        /// HasProjectionBounds and HasSubarrayBlock are separate flags, and the doubles next to
        /// them default to 0 when unset, so a zero bound cannot show on its own whether it was ever
        /// filled.
        /// </summary>
        public bool HasProjectionBounds { get; set; }
        public int SubarrayBlockId { get; set; }
        public double BlockMinU { get; set; }
        public double BlockMaxU { get; set; }
        public double BlockMinT { get; set; }
        public double BlockMaxT { get; set; }
        public double BlockRowPitchFt { get; set; }
        public bool HasSubarrayBlock { get; set; }
        public double ChordWidthFt { get; set; }
        public IReadOnlyList<TrackerRackSegmentXY> RackSegments { get; set; }
    }

    /// <summary>
    /// Tuning values for placement, grouped as input counts, joint row-end optimization limits,
    /// clearances and road access, row and subarray splitting gaps, voltage-drop limits, wire
    /// gauges and panel electrical data.
    /// </summary>
    public sealed class CombinerPlacementOptions
    {
        public int TargetInputs { get; set; }
        public int MinInputs { get; set; }
        public int MaxInputs { get; set; }
        public bool AllowRebalanceAboveTarget { get; set; }
        public int MaxL1PerL2 { get; set; }
        public bool EnableJointL2RowEndOptimization { get; set; }
        public int JointL2RowEndMaxPasses { get; set; }
        public double JointL2RowEndTailRatio { get; set; }
        public double JointL2RowEndTailPenalty { get; set; }
        public double JointL2RowEndWireWeight { get; set; }
        public double JointL2RowEndMinSavingsFt { get; set; }
        public int JointL2RowEndMaxCandidateL2 { get; set; }
        public int JointL2RowEndMaxSwapPartnersPerL2 { get; set; }
        public int JointL2RowEndMaxMilliseconds { get; set; }
        public double EnclosureClearanceFt { get; set; }
        public double MinAlleyWidthFt { get; set; }
        public double MaxRoadWidthFt { get; set; }
        public double RoadAccessFreeDistanceFt { get; set; }
        public double RoadAccessWeight { get; set; }
        public double HomeRunConductorsPerString { get; set; }
        public bool ApplyConductorFactor { get; set; }
        public double RowSegmentFallbackGapFt { get; set; }
        public double RowSegmentPitchMultiplier { get; set; }
        public double RowSegmentMinGapFt { get; set; }
        public double RowSegmentMaxGapFt { get; set; }
        public double TrackerRowMatchAlongPaddingFt { get; set; }
        public double SubarrayBlockGapMultiplier { get; set; }
        public double SubarrayBlockMinGapFt { get; set; }
        public double SubarrayBlockAlongToleranceFt { get; set; }
        public double SubarrayPerimeterClearanceFt { get; set; }
        public double MaxRowEndReachFt { get; set; }
        public double MaxAcrossRowDeviationFt { get; set; }
        public double StringMaxVdropPct { get; set; }
        public double TrunkMaxVdropPct { get; set; }
        public double TotalMaxVdropPct { get; set; }
        public CostWeights Weights { get; set; }
        public EndPolicy EndPolicy { get; set; }
        /// <summary>
        /// When true, the solver may join strings into Y-harnesses.
        /// </summary>
        public bool AllowYHarness { get; set; }
        public string TrunkWireGauge { get; set; }
        public string StringWireGauge { get; set; }
        public double PanelIscA { get; set; }
        public double PanelVmpV { get; set; }
        /// <summary>
        /// Preliminary project panel profile: when false use catalog Isc/Vmp (default 400 W / 11 A / 41 V); when true use PV model + SolarEdge bus voltage.
        /// </summary>
        public bool IsSolarEdge { get; set; }
        /// <summary>Project module Pmax when <see cref="IsSolarEdge"/> is false.</summary>
        public double PanelPmaxW { get; set; }
        public double SolarEdgeBusVoltageV { get; set; }
        public bool? ForceFixedTilt { get; set; }
        public bool RouteHomerunsInCloud { get; set; }

        /// <summary>
        /// Each call builds a new instance, so changing one caller's options does not affect
        /// another caller's defaults.
        /// </summary>
        public static CombinerPlacementOptions CreateDefault()
        {
            return new CombinerPlacementOptions
            {
                TargetInputs = 16,
                MinInputs = 8,
                MaxInputs = 24,
                AllowRebalanceAboveTarget = true,
                MaxL1PerL2 = 0,
                EnableJointL2RowEndOptimization = true,
                JointL2RowEndMaxPasses = 4,
                JointL2RowEndTailRatio = 4.0,
                JointL2RowEndTailPenalty = 1.5,
                JointL2RowEndWireWeight = 0.02,
                JointL2RowEndMinSavingsFt = 0.001,
                JointL2RowEndMaxCandidateL2 = 8,
                JointL2RowEndMaxSwapPartnersPerL2 = 4,
                JointL2RowEndMaxMilliseconds = 30000,
                EnclosureClearanceFt = 4.0,
                MinAlleyWidthFt = 3.0,
                MaxRoadWidthFt = 60.0,
                RoadAccessFreeDistanceFt = 35.0,
                RoadAccessWeight = 10.0,
                HomeRunConductorsPerString = 2.0,
                ApplyConductorFactor = false,
                RowSegmentFallbackGapFt = 10.0,
                RowSegmentPitchMultiplier = 1.5,
                RowSegmentMinGapFt = 10.0,
                RowSegmentMaxGapFt = 30.0,
                TrackerRowMatchAlongPaddingFt = 30.0,
                SubarrayBlockGapMultiplier = 2.75,
                SubarrayBlockMinGapFt = 65.0,
                SubarrayBlockAlongToleranceFt = 220.0,
                SubarrayPerimeterClearanceFt = 18.0,
                MaxRowEndReachFt = 250.0,
                MaxAcrossRowDeviationFt = 30.0,
                StringMaxVdropPct = 1.5,
                TrunkMaxVdropPct = 1.5,
                TotalMaxVdropPct = 2.0,
                Weights = CostWeights.Default,
                EndPolicy = EndPolicy.NearestInverter,
                AllowYHarness = false,
                TrunkWireGauge = "1/0 AWG",
                StringWireGauge = "10 AWG",
                PanelIscA = 11.0,
                PanelVmpV = 41.0,
                IsSolarEdge = false,
                PanelPmaxW = 400.0,
                SolarEdgeBusVoltageV = 0.0,
                ForceFixedTilt = null,
                RouteHomerunsInCloud = false
            };
        }
    }

    /// <summary>
    /// Everything one placement run is given: panel groups, L2 inverters, alignment and road
    /// polylines, tracker rows, options and a wire gauge provider.
    /// </summary>
    public sealed class CombinerPlacementRequest
    {
        public IReadOnlyList<PanelGroupInputXY> PanelGroups { get; set; }
        public IReadOnlyList<L2Snapshot> L2Inverters { get; set; }
        public IReadOnlyList<XY> AlignmentLine { get; set; }
        /// <summary>Project road polylines; enables alley road standoff in placement scoring.</summary>
        public IReadOnlyList<IReadOnlyList<XY>> AccessRoadLines { get; set; }
        public IReadOnlyList<TrackerRowInputXY> TrackerRows { get; set; }
        public CombinerPlacementOptions Options { get; set; }
        public IWireGaugeProvider WireGaugeProvider { get; set; }
        /// <summary>Precomputed string rows (e.g. from DWG panels); skips string splitting for placement.</summary>
        public IReadOnlyList<StringSummary> PreBuiltStrings { get; set; }
    }

    /// <summary>
    /// Placement output: placed combiners, the L1-to-L2 map, detected alleys, the alignment line
    /// and optional cloud routing, plus the warnings that decide Success.
    /// </summary>
    public sealed class CombinerPlacementResult
    {
        public IReadOnlyList<PlacedCombiner> Combiners { get; set; }
        public IReadOnlyDictionary<int, int> L1ToL2Assignments { get; set; }
        public IReadOnlyList<Alley> DetectedAlleys { get; set; }
        public IReadOnlyList<XY> AlignmentLine { get; set; }
        /// <summary>Cloud path waypoints for string home runs and optional trunk extensions.</summary>
        public CloudHomerunRouteSet HomerunRouting { get; set; }

        /// <summary>
        /// Computed on each read from Warnings rather than stored. Null entries are skipped, and
        /// the check is a case-sensitive prefix match. For example, a list holding "Row gap" and
        /// "CRITICAL: no inverter" gives false, while "critical: x" alone gives true.
        /// </summary>
        public bool Success
        {
            get
            {
                // A result with no warnings list at all, or an empty one, counts as successful.
                if (Warnings == null || Warnings.Count == 0) return true;
                for (var i = 0; i < Warnings.Count; i++)
                {
                    if (Warnings[i] != null && Warnings[i].StartsWith("CRITICAL")) return false;
                }
                return true;
            }
        }
        public IReadOnlyList<string> Warnings { get; set; }
    }

    /// <summary>String home-run polyline for cloud. Path ends at target (combiner terminal or inverter HR).</summary>
    public sealed class CloudStringRoute
    {
        /// <summary>
        /// String identifier for this home run, alongside the L1 and parent L2 numbers of the
        /// combiner it serves.
        /// </summary>
        public int StringId { get; set; }
        /// <summary>&quot;PositiveTerminal&quot; or &quot;NegativeTerminal&quot;.</summary>
        public string EndpointRole { get; set; }
        public bool IsStartHomerun { get; set; }
        public int L1Number { get; set; }
        public int ParentL2Number { get; set; }
        /// <summary>World XY path points of the string home run.</summary>
        public IReadOnlyList<XY> Path { get; set; }
        public string Classification { get; set; }
    }

    /// <summary>
    /// One combiner–inverter trunk leg from <see cref="PlacedCombiner.TrunkRoutePoints"/> (combiner → inverter).
    /// </summary>
    public sealed class CloudTrunkRoute
    {
        public int L1Number { get; set; }
        public int L2Number { get; set; }
        public IReadOnlyList<XY> Path { get; set; }
    }

    /// <summary>
    /// String and trunk cloud paths from the same router output, kept in separate lists
    /// (<see cref="CloudStringRoute"/> and <see cref="CloudTrunkRoute"/>).
    /// </summary>
    public sealed class CloudHomerunRouteSet
    {
        /// <summary>
        /// Two independent flags; nothing in this class sets them from the route lists or checks
        /// them against those lists.
        /// </summary>
        public bool AppendTrunkToInverter { get; set; }

        public bool AppendSharedHubToInverter { get; set; }
        public IReadOnlyList<CloudStringRoute> StringRoutes { get; set; }
        public IReadOnlyList<CloudTrunkRoute> TrunkRoutes { get; set; }

        /// <summary>
        /// True when at least one of the two lists is non-null and holds an entry. Both null, or
        /// both empty, gives false.
        /// </summary>
        public bool HasGeometry
        {
            get
            {
                return (StringRoutes != null && StringRoutes.Count > 0)
                    || (TrunkRoutes != null && TrunkRoutes.Count > 0);
            }
        }
    }

    /// <summary>
    /// One placed combiner: its L1 and parent L2 numbers, location, served strings, input counts,
    /// snap source, voltage-drop citations, rationale and trunk route with its routed and straight
    /// lengths.
    /// </summary>
    public sealed class PlacedCombiner
    {
        public int L1Number { get; set; }
        public int ParentL2Number { get; set; }
        public XY Location { get; set; }
        /// <summary>
        /// Served string ids are stored on their own list, separate from InputCountUsed; this class
        /// does not enforce any link between the two counts.
        /// </summary>
        public IReadOnlyList<int> ServedStringIds { get; set; }
        public int InputCountUsed { get; set; }
        /// <summary>Preliminary hardware input count; not derived from <see cref="InputCountUsed"/> alone.</summary>
        public int InputCountSku { get; set; }
        public SnapSource Snap { get; set; }
        public NecCitation StringSideVdrop { get; set; }
        public NecCitation TrunkVdrop { get; set; }
        public string PlacementRationale { get; set; }
        /// <summary>Polyline length along combiner-to-inverter contours.</summary>
        public double RoutedTrunkDistanceFt { get; set; }
        /// <summary>Straight-line combiner-to-inverter distance for comparison.</summary>
        public double StraightTrunkDistanceFt { get; set; }
        /// <summary>
        /// Ordered world points of the combiner-to-inverter trunk. RoutedTrunkDistanceFt is set
        /// separately and is not recomputed from this list here.
        /// </summary>
        public IReadOnlyList<XY> TrunkRoutePoints { get; set; }
    }
}

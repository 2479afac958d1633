/*
 * Simulates site-wide shading for solar panel samples in the active AutoCAD drawing by ray
 * marching, paints one heatmap square per panel, and offers two commands that read those squares
 * back. LEAFSHADESIM merges terrain, optional DSM, vegetation polygons and fence segments into one
 * height surface, finds panel centres, picks a sun-angle profile from the panel count, and traces
 * on a GPU grid snapshot or falls back to the CPU engine. It then re-traces blocked angles on the
 * CPU, stores the first hits as marker XData, and writes CSV files. LEAFSHADEEXPLAIN and
 * LEAFSHADOWCURTAIN read that stored XData.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ApplicationManager = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ObteVio.Performance;
using ObteVio.Shading;
using Test1.Telemetry;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// LEAFSHADESIM — site-wide shade simulator + heatmap painter.
    ///
    /// Assumptions:
    ///   *  CPU fallback uses DSM first, falls back to DTM; GPU tracing uses a snapshot
    ///      of the same composite shade surface.
    ///   *  Panel centres read from "PVcase PV Modules (full frames)";
    ///      falls back to module-layer polylines and LEAF-TRACKERS.
    ///   *  Default profile: 10°×10° az/alt grid, 5–85° altitude band
    ///      (cos(zenith)-weighted). Profiles auto-select against panel count.
    ///   *  Output: AzAl matrix, SAM beam-shading CSV, per-panel + per-panel-kWh CSVs.
    /// </summary>
    public class LeafShadeSimCommand
    {
        /// <summary>
        /// Layer and registered-application names shared by the writer (DrawHeatmap) and the
        /// readers (TryReadHeatmapXData, DrawShadowCurtainsFromHeatmap). Renaming one side alone
        /// means later commands find no markers and report that LEAFSHADESIM must be run first.
        /// </summary>
        private const string HeatmapLayer = "LEAF-SHADE-HEATMAP";
        private const string ShadowCurtainLayer = "LEAF-SHADE-SHADOW-CURTAIN";
        private const string ShadeSimXDataApp = "LEAFSHADESIM";
        private const string ShadowCurtainXDataApp = "LEAFSHADOWCURTAIN";
        /// <summary>
        /// Total number of progress steps in LeafShadeSim. The UpdateShadeProgress calls there use
        /// steps 1 to 7, so adding a stage means raising this value as well, or the bar passes its
        /// maximum.
        /// </summary>
        private const int ShadeProgressStepCount = 7;

        /// <summary>
        /// Last aggregate LEAFSHADESIM run result available to the panel. Populated
        /// when LEAFSHADESIM completes (including early-exit error paths).
        /// </summary>
        public static ShadeSimRunSummary LastRunSummary { get; private set; }

        /// <summary>
        /// Flat result record that LeafShadeSim publishes through LastRunSummary. Failure paths
        /// fill only Succeeded and Error. The nullable TMY and yield fields stay null unless both a
        /// site location and a cloud token were available and those stages completed.
        /// </summary>
        public sealed class ShadeSimRunSummary
        {
            public bool Succeeded { get; set; }
            public string Error { get; set; }
            public string Backend { get; set; }
            public string PanelSource { get; set; }
            public string SurfaceSource { get; set; }
            public string ProfileName { get; set; }
            public int PanelCount { get; set; }
            public int SunAngleCount { get; set; }
            public int HeatmapCount { get; set; }
            public double RuntimeSeconds { get; set; }
            public double TraceSeconds { get; set; }
            /// <summary>
            /// Plain mean over panels of PanelIrradianceWeightedShade as a fraction from 0 to 1. It
            /// is not weighted by panel area or power, and it is 0 when the result holds no panels.
            /// </summary>
            public double MeanCosZenithShade { get; set; }
            public double? BeamShadeTmyWeighted { get; set; }
            public double? PoaShadeTmyWeighted { get; set; }
            public double? PoaShadeWithDiffuseTmyWeighted { get; set; }
            public double? SkyViewFactor { get; set; }
            public double? TotalAnnualKwh { get; set; }
            public string AzAltMatrixPath { get; set; }
            public string SamBeamTablePath { get; set; }
            public string PerPanelPath { get; set; }
            public string PerPanelKwhPath { get; set; }
            public string PvWattsMessage { get; set; }
        }

        /// <summary>
        /// Tracing settings for one run: the sun angles, the ray step and the maximum ray length in
        /// metres. SelectShadeSimulationProfile builds one from the panel count. LEAFSHADEEXPLAIN
        /// rebuilds it the same way, so a replay uses the angles of a simulation run on the same
        /// panel set.
        /// </summary>
        private sealed class ShadeSimulationProfile
        {
            public string Name { get; set; }
            public List<SunAngle> Angles { get; set; }
            public double RayStepMeters { get; set; }
            public double MaxRayMeters { get; set; }
            /// <summary>
            /// Rough workload figure used only in the progress message: panels × angles × steps per
            /// ray. It ignores rays that stop early on a hit or when they leave the surface.
            /// </summary>
            public long EstimatedRaySamples { get; set; }
        }

        /// <summary>
        /// Composite site surface: terrain/DSM plus vegetation + fence masses.
        /// The base Z uses DSM when available and DTM otherwise; vegetation polygons
        /// and fence segments raise the local Z where they are taller.
        /// </summary>
        internal sealed class CompositeShadingSurface : ISurfaceGrid
        {
            private readonly TerrainGridInterpolator _dtm;  // bare-earth terrain (may be null)
            private readonly TerrainGridInterpolator _dsm;  // optional surface model
            private readonly IReadOnlyList<VegetationSurfaceRegion> _vegetation;
            private readonly IReadOnlyList<FenceSurface.FenceSurfaceSegment> _fences;
            private readonly SpatialIndex<VegetationSurfaceRegion> _vegetationIndex;
            private readonly SpatialIndex<FenceSurface.FenceSurfaceSegment> _fenceIndex;
            /// <summary>
            /// Drawing-unit scale. Heights from the terrain grids are in metres and are divided by
            /// this value, so every Z the surface returns is in drawing units, like the panel
            /// coordinates.
            /// </summary>
            private readonly double _metersPerUnit;

            /// <summary>
            /// The spatial indexes are built once here from the lists as passed in. Fence segments
            /// appended to the source list after construction are never queried, which is why
            /// callers finish AppendClippedFenceSegments before creating the surface.
            /// </summary>
            public CompositeShadingSurface(
                TerrainGridInterpolator dtm,
                TerrainGridInterpolator dsm,
                IReadOnlyList<VegetationSurfaceRegion> vegetation,
                IReadOnlyList<FenceSurface.FenceSurfaceSegment> fences,
                double metersPerUnit)
            {
                _dtm = dtm;
                _dsm = dsm;
                // Null vegetation or fence input becomes an empty list, so the index build and the
                // lookups below never need a null check on the collections.
                _vegetation = vegetation ?? new List<VegetationSurfaceRegion>();
                _fences = fences ?? new List<FenceSurface.FenceSurfaceSegment>();
                // A zero or negative scale falls back to 1 drawing unit per metre, so the
                // divisions by _metersPerUnit below can never divide by zero.
                _metersPerUnit = metersPerUnit > 0 ? metersPerUnit : 1.0;
                // Index cells are about 30 m wide, but never narrower than one drawing unit.
                // Example: with 1 metre per unit a cell is 30 units; with 0.3048 metres per unit
                // it is about 98.4 units. Both cover roughly 30 m on the ground.
                double cellSize = Math.Max(1.0, 30.0 / _metersPerUnit);
                _vegetationIndex = SpatialIndex<VegetationSurfaceRegion>.Build(
                    _vegetation,
                    cellSize,
                    region => region.Bounds);
                _fenceIndex = SpatialIndex<FenceSurface.FenceSurfaceSegment>.Build(
                    _fences,
                    cellSize,
                    FenceSegmentBounds);
            }

            /// <summary>
            /// Entry point for ISurfaceGrid users such as the CPU shading engine and the ray
            /// marchers in this class. The base height comes from DSM when it has a value, and from
            /// DTM otherwise.
            /// </summary>
            public double? InterpolateZ(double x, double y)
            {
                return InterpolateZ(x, y, null);
            }

            /// <summary>
            /// Used only when building the GPU snapshot. The grid node's own Z, in metres, replaces
            /// the DSM/DTM lookup so the snapshot samples its reference grid exactly, while
            /// vegetation and fences are still added on top.
            /// </summary>
            internal double? InterpolateZWithBaseMeters(double x, double y, double baseMeters)
            {
                return InterpolateZ(x, y, baseMeters);
            }

            /// <summary>
            /// Returns the highest of the base height, every vegetation mass whose polygon contains
            /// the point and every fence top at the point, all in drawing units. It returns null
            /// only when no base height exists, which the ray marchers treat as the ray leaving the
            /// surface.
            /// </summary>
            private double? InterpolateZ(double x, double y, double? baseMetersOverride)
            {
                double? baseMeters = baseMetersOverride ?? _dsm?.InterpolateZ(x, y) ?? _dtm?.InterpolateZ(x, y);
                if (!baseMeters.HasValue) return null;
                double baseZDrawing = baseMeters.Value / _metersPerUnit;
                Point2d pt = new Point2d(x, y);
                double z = baseZDrawing;
                // Vegetation heights are measured from bare-earth DTM and tilted by its normal, so
                // vegetation is skipped entirely when no DTM is loaded, even if a DSM is.
                if (_dtm != null)
                {
                    IReadOnlyList<VegetationSurfaceRegion> vegetationCandidates = _vegetationIndex.Query(pt);
                    for (int i = 0; i < vegetationCandidates.Count; i++)
                    {
                        VegetationSurfaceRegion region = vegetationCandidates[i];
                        if (!region.Contains(pt)) continue;
                        double? terrainZ = VegetationMass.TryTerrainZDrawingUnits(_dtm, pt, _metersPerUnit);
                        if (!terrainZ.HasValue) continue;
                        Vector3d normal = VegetationMass.TerrainNormalAt(_dtm, pt, _metersPerUnit);
                        double localHeight = region.InterpolateHeightDrawingUnits(pt);
                        // Canopy top equals terrain plus the region height scaled by the vertical
                        // part of the terrain normal. Example: terrain Z 100, local height 10 and
                        // normal.Z 0.98 give a top of 109.8. On flat ground normal.Z is 1 and the
                        // full height applies.
                        double massTopZ = terrainZ.Value + localHeight * normal.Z;
                        if (massTopZ > z) z = massTopZ;
                    }
                }
                // Fence candidates come from the grid cell only. TryInterpolateTopZ decides
                // whether the point actually lies on the segment's footprint and gives the fence
                // top there.
                IReadOnlyList<FenceSurface.FenceSurfaceSegment> fenceCandidates = _fenceIndex.Query(pt);
                for (int i = 0; i < fenceCandidates.Count; i++)
                {
                    FenceSurface.FenceSurfaceSegment segment = fenceCandidates[i];
                    if (segment == null) continue;
                    if (segment.TryInterpolateTopZ(pt, out double topZ) && topZ > z)
                        z = topZ;
                }
                // The result is a maximum, never a sum. Vegetation standing on a DSM that already
                // includes the trees only counts where its modelled top is higher than the DSM.
                return z;
            }

            /// <summary>
            /// Same layers as InterpolateZ, but each source is judged separately so a hit can be
            /// credited to one named source. Unlike InterpolateZ, DTM is checked even when a DSM
            /// exists. A point blocks only if some source rises strictly above the ray height rayZ.
            /// </summary>
            internal bool TryExplainBlocker(double x, double y, double rayZ, out ShadeBlockerHit hit)
            {
                hit = null;
                double bestZ = double.NegativeInfinity;
                string bestSource = "";

                // Keeps the highest candidate that is above the ray. Ties keep the first source
                // checked, so the check order terrain, DSM, vegetation, fence decides the label
                // when two sources have equal heights.
                void Consider(string source, double? candidateZ)
                {
                    if (!candidateZ.HasValue) return;
                    double z = candidateZ.Value;
                    if (z <= rayZ || z <= bestZ) return;
                    bestZ = z;
                    bestSource = source;
                }

                Point2d pt = new Point2d(x, y);
                if (_dtm != null)
                {
                    double? terrainZ = _dtm.InterpolateZ(x, y);
                    // Grid heights are in metres and are divided by the scale to match rayZ, which
                    // is in drawing units. Vegetation and fence values are already in drawing
                    // units.
                    if (terrainZ.HasValue) Consider("Terrain/topo", terrainZ.Value / _metersPerUnit);
                }
                if (_dsm != null)
                {
                    double? dsmZ = _dsm.InterpolateZ(x, y);
                    if (dsmZ.HasValue) Consider("DSM", dsmZ.Value / _metersPerUnit);
                }
                if (_dtm != null)
                {
                    IReadOnlyList<VegetationSurfaceRegion> vegetationCandidates = _vegetationIndex.Query(pt);
                    for (int i = 0; i < vegetationCandidates.Count; i++)
                    {
                        VegetationSurfaceRegion region = vegetationCandidates[i];
                        if (!region.Contains(pt)) continue;
                        double? terrainZ = VegetationMass.TryTerrainZDrawingUnits(_dtm, pt, _metersPerUnit);
                        if (!terrainZ.HasValue) continue;
                        Vector3d normal = VegetationMass.TerrainNormalAt(_dtm, pt, _metersPerUnit);
                        double localHeight = region.InterpolateHeightDrawingUnits(pt);
                        Consider("Vegetation", terrainZ.Value + localHeight * normal.Z);
                    }
                }
                IReadOnlyList<FenceSurface.FenceSurfaceSegment> fenceCandidates = _fenceIndex.Query(pt);
                for (int i = 0; i < fenceCandidates.Count; i++)
                {
                    FenceSurface.FenceSurfaceSegment segment = fenceCandidates[i];
                    if (segment != null && segment.TryInterpolateTopZ(pt, out double topZ))
                        Consider("Fence", topZ);
                }

                // bestSource stays empty unless Consider accepted a candidate, so an empty label
                // means nothing rose above the ray at this sample.
                if (string.IsNullOrWhiteSpace(bestSource)) return false;
                hit = new ShadeBlockerHit
                {
                    Source = bestSource,
                    X = x,
                    Y = y,
                    BlockerZ = bestZ,
                    RayZ = rayZ
                };
                return true;
            }

            /// <summary>
            /// Reports how many vegetation and fence entries share the query point's index cell.
            /// This counts cell membership only, before any polygon or footprint test.
            /// </summary>
            internal (int vegetationCandidates, int fenceCandidates) CountSpatialCandidates(double x, double y)
            {
                Point2d pt = new Point2d(x, y);
                return (_vegetationIndex.Query(pt).Count, _fenceIndex.Query(pt).Count);
            }

            /// <summary>
            /// Index bounds for a fence are its centreline box grown by the half-width on every
            /// side, so points on the wide part of the fence near its ends still find the segment.
            /// </summary>
            private static Bounds2d FenceSegmentBounds(FenceSurface.FenceSurfaceSegment fence)
            {
                // Bounds2d.Empty has minimum values above maximum values and fails IsValid, so
                // SpatialIndex.Build skips null fences instead of indexing them.
                if (fence == null) return Bounds2d.Empty;
                double pad = Math.Max(0.0, fence.HalfWidthDrawingUnits);
                return new Bounds2d
                {
                    MinX = fence.Bounds.MinX - pad,
                    MinY = fence.Bounds.MinY - pad,
                    MaxX = fence.Bounds.MaxX + pad,
                    MaxY = fence.Bounds.MaxY + pad
                };
            }
        }

        /// <summary>
        /// A closed vegetation polygon with a default height and optional height samples. The
        /// height is in drawing units and is measured from local terrain. CompositeShadingSurface
        /// places it on the terrain.
        /// </summary>
        internal sealed class VegetationSurfaceRegion
        {
            public List<Point2d> Vertices { get; set; }
            public double HeightDrawingUnits { get; set; }
            public List<VegetationMass.VegetationHeightSample> HeightSamples { get; set; }
            public Bounds2d Bounds { get; set; }

            public bool Contains(Point2d point)
            {
                // The bounding-box test comes first as a cheap rejection. The spatial index hands
                // back every region whose box overlaps the cell, so most candidates fail here
                // before the more costly polygon test.
                return Bounds.Contains(point) && PointInPolygon(Vertices, point);
            }

            public double InterpolateHeightDrawingUnits(Point2d point)
            {
                return VegetationMass.InterpolateHeightDrawingUnits(point, HeightSamples, HeightDrawingUnits);
            }
        }

        /// <summary>
        /// A blocker found along one ray. TryExplainBlocker sets Source, X, Y, BlockerZ and RayZ in
        /// drawing units. ExplainPanelShade then adds the sun angle, the distance along the ray in
        /// metres and how far the blocker rises above the ray in metres.
        /// </summary>
        internal sealed class ShadeBlockerHit
        {
            public string Source { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double BlockerZ { get; set; }
            public double RayZ { get; set; }
            public double AzimuthDeg { get; set; }
            public double AltitudeDeg { get; set; }
            public double DistanceMeters { get; set; }
            public double OverRayMeters { get; set; }
        }

        /// <summary>
        /// Per-source tally used by both explanation outputs. Weight is the sum of the cos(zenith)
        /// weights of the blocked angles and is used only by the CPU replay path.
        /// </summary>
        private sealed class ShadeSourceStats
        {
            public int Count { get; set; }
            public double Weight { get; set; }
            /// <summary>
            /// Starts at positive infinity so that a source with no recorded distance prints no
            /// "nearest" clause in the formatters.
            /// </summary>
            public double NearestMeters { get; set; } = double.PositiveInfinity;
        }

        /// <summary>
        /// Collects the CPU replay of one panel. It counts all angles and their weights, records at
        /// most one first hit per blocked angle, and keeps per-source totals in a case-insensitive
        /// dictionary, so "fence" and "Fence" share one entry.
        /// </summary>
        private sealed class ShadeExplanation
        {
            private readonly Dictionary<string, ShadeSourceStats> _stats = new Dictionary<string, ShadeSourceStats>(StringComparer.OrdinalIgnoreCase);

            public int AngleCount { get; set; }
            public int BlockedAngles { get; private set; }
            public double TotalWeight { get; set; }
            public double BlockedWeight { get; private set; }
            public double WeightedShade { get; private set; }
            public List<ShadeBlockerHit> Hits { get; } = new List<ShadeBlockerHit>();

            /// <summary>
            /// Hits with no source are dropped without counting as blocked. Each accepted hit adds
            /// its angle weight to the overall total and to its source's total, and lowers that
            /// source's nearest distance when it is closer.
            /// </summary>
            public void AddHit(ShadeBlockerHit hit, double weight)
            {
                if (hit == null || string.IsNullOrWhiteSpace(hit.Source)) return;
                Hits.Add(hit);
                BlockedAngles++;
                BlockedWeight += weight;
                if (!_stats.TryGetValue(hit.Source, out ShadeSourceStats stats))
                {
                    stats = new ShadeSourceStats();
                    _stats[hit.Source] = stats;
                }
                stats.Count++;
                stats.Weight += weight;
                if (hit.DistanceMeters < stats.NearestMeters)
                    stats.NearestMeters = hit.DistanceMeters;
            }

            /// <summary>
            /// Must run after all angles are added. Example: two angles at 30° and 60° altitude
            /// weigh 0.5 and 0.866; if only the 30° angle is blocked, the shade is 0.5 / 1.366,
            /// about 36.6%. With no total weight the result is 0, never NaN.
            /// </summary>
            public void FinalizeWeightedShade()
            {
                WeightedShade = TotalWeight > 0 ? BlockedWeight / TotalWeight : 0;
            }

            /// <summary>
            /// Lists the four known sources in a fixed order first, then any other source in
            /// dictionary order. The HashSet stops a known source from appearing twice.
            /// </summary>
            public IEnumerable<string> FormatSourceLines()
            {
                string[] preferred = { "Terrain/topo", "DSM", "Vegetation", "Fence" };
                HashSet<string> emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < preferred.Length; i++)
                {
                    if (_stats.TryGetValue(preferred[i], out ShadeSourceStats stats))
                    {
                        emitted.Add(preferred[i]);
                        yield return FormatSourceLine(preferred[i], stats);
                    }
                }
                foreach (KeyValuePair<string, ShadeSourceStats> pair in _stats)
                {
                    if (!emitted.Contains(pair.Key))
                        yield return FormatSourceLine(pair.Key, pair.Value);
                }
            }

            /// <summary>
            /// The percentage is taken against all angles' weight, not only the blocked ones, so
            /// the per-source percentages add up to the overall weighted shade. Example: weight 0.5
            /// out of 1.366 prints 36.60%.
            /// </summary>
            private string FormatSourceLine(string source, ShadeSourceStats stats)
            {
                double pct = TotalWeight > 0 ? (stats.Weight / TotalWeight) * 100.0 : 0.0;
                string nearest = double.IsInfinity(stats.NearestMeters)
                    ? ""
                    : string.Format(", nearest first-hit {0:F1}m", stats.NearestMeters);
                return string.Format("{0}: {1} blocked angle(s), weighted contribution {2:F2}%{3}.",
                    source, stats.Count, pct, nearest);
            }
        }

        /// <summary>
        /// Axis-aligned box in drawing units. Mutable fields let ComputeBounds grow it in place.
        /// Contains includes the edges.
        /// </summary>
        internal struct Bounds2d
        {
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;

            /// <summary>
            /// The inverted infinite box fails IsValid. It serves as the start value for growing a
            /// box over vertices, and as the "no extent" result.
            /// </summary>
            public static Bounds2d Empty
            {
                get
                {
                    return new Bounds2d
                    {
                        MinX = double.PositiveInfinity,
                        MinY = double.PositiveInfinity,
                        MaxX = double.NegativeInfinity,
                        MaxY = double.NegativeInfinity
                    };
                }
            }

            public bool Contains(Point2d p)
            {
                return p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;
            }

            /// <summary>
            /// Rejects NaN corners and inverted boxes. Build uses this to skip items with no usable
            /// extent, such as a polygon with no vertices or a null fence.
            /// </summary>
            public bool IsValid
            {
                get
                {
                    return !double.IsNaN(MinX) && !double.IsNaN(MinY) && !double.IsNaN(MaxX) && !double.IsNaN(MaxY)
                        && MinX <= MaxX && MinY <= MaxY;
                }
            }
        }

        /// <summary>
        /// Uniform grid hash from a cell key to every item whose box overlaps that cell. A point
        /// query reads one cell, so it gives a superset of the items that may contain the point,
        /// and callers must still test containment.
        /// </summary>
        private sealed class SpatialIndex<T>
        {
            private static readonly T[] EmptyItems = Array.Empty<T>();
            private readonly Dictionary<long, List<T>> _cells;
            private readonly double _cellSize;

            private SpatialIndex(Dictionary<long, List<T>> cells, double cellSize)
            {
                _cells = cells ?? new Dictionary<long, List<T>>();
                // A cell size at or near zero would make Cell divide by almost zero and produce
                // huge or overflowing cell numbers, so it falls back to 1 drawing unit.
                _cellSize = cellSize > 1e-9 ? cellSize : 1.0;
            }

            /// <summary>
            /// Adds each item to every cell its box covers. Example: 30-unit cells and a box from X
            /// 25 to 65 and Y 0 to 10 give cells x 0..2 and y 0..0, so the item is put in three
            /// buckets. Large items cost buckets in proportion to their area.
            /// </summary>
            public static SpatialIndex<T> Build(IReadOnlyList<T> items, double cellSize, Func<T, Bounds2d> boundsSelector)
            {
                Dictionary<long, List<T>> cells = new Dictionary<long, List<T>>();
                double safeCell = cellSize > 1e-9 ? cellSize : 1.0;
                if (items == null || boundsSelector == null)
                    return new SpatialIndex<T>(cells, safeCell);

                for (int i = 0; i < items.Count; i++)
                {
                    T item = items[i];
                    Bounds2d bounds = boundsSelector(item);
                    // Items with invalid bounds never enter any bucket, so Query can never return
                    // them.
                    if (!bounds.IsValid) continue;
                    int minCx = Cell(bounds.MinX, safeCell);
                    int maxCx = Cell(bounds.MaxX, safeCell);
                    int minCy = Cell(bounds.MinY, safeCell);
                    int maxCy = Cell(bounds.MaxY, safeCell);
                    // Loop bounds include both ends, so an item whose box ends exactly on a cell
                    // border is still put in the cell that border begins.
                    for (int cx = minCx; cx <= maxCx; cx++)
                    {
                        for (int cy = minCy; cy <= maxCy; cy++)
                        {
                            long key = Key(cx, cy);
                            if (!cells.TryGetValue(key, out List<T> bucket))
                            {
                                bucket = new List<T>();
                                cells[key] = bucket;
                            }
                            bucket.Add(item);
                        }
                    }
                }
                return new SpatialIndex<T>(cells, safeCell);
            }

            /// <summary>
            /// Returns the stored bucket itself, or a shared empty array. Callers only read it, so
            /// no list is allocated per lookup.
            /// </summary>
            public IReadOnlyList<T> Query(Point2d point)
            {
                long key = Key(Cell(point.X, _cellSize), Cell(point.Y, _cellSize));
                return _cells.TryGetValue(key, out List<T> bucket) ? bucket : EmptyItems;
            }

            /// <summary>
            /// Math.Floor makes negative coordinates fall into negative cells. Example: with
            /// 30-unit cells, -0.5 goes to cell -1 and 29.9 goes to cell 0.
            /// </summary>
            private static int Cell(double value, double cellSize)
            {
                return (int)Math.Floor(value / cellSize);
            }

            /// <summary>
            /// The high 32 bits carry x and the low 32 bits carry y. Casting y to uint keeps it
            /// from sign-extending over x, so every (x, y) pair gets its own key. Example: x = 1, y
            /// = -1 gives 0x1_FFFFFFFF.
            /// </summary>
            private static long Key(int x, int y)
            {
                return ((long)x << 32) ^ (uint)y;
            }
        }

        #region Explain / curtain commands

        /// <summary>
        /// Explains the shade of one panel. When the picked heatmap marker carries stored first-hit
        /// XData from LEAFSHADESIM, that record is printed and the command ends. Otherwise it
        /// rebuilds the same composite surface and profile as the simulation and replays the
        /// selected panel on the CPU, naming the source of each blocked angle.
        /// </summary>
        [CommandMethod("LEAFSHADEEXPLAIN")]
        [CommandMethod("LEAFSHADOWEXPLAIN")]
        public void LeafShadeExplain()
        {
            Document doc = ApplicationManager.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // The alias is reported under its own telemetry name, but the performance scope always
            // uses the primary name.
            string commandName = ResolveInvokedCommandName(doc, "LEAFSHADEEXPLAIN", "LEAFSHADOWEXPLAIN");
            using (Telemetry.BeginCommandScope(commandName))
            using (PerformanceCommandRunner.Begin("LEAFSHADEEXPLAIN", doc, false, true))
            try
            {
                // Returns false only when the user cancels or the selected object is not an
                // entity. The out values then tell the two paths apart: panelIndex is at least 0
                // only when the entity carried LEAFSHADESIM XData with a panel entry.
                if (!PromptShadeExplainTarget(
                    ed,
                    db,
                    out Point3d pickPoint,
                    out int panelIndex,
                    out double? heatmapShade,
                    out ShadeHeatmapRaySummary heatmapRaySummary,
                    out string targetLabel))
                {
                    TrackShadeExplain(commandName, "Cancelled", 0);
                    return;
                }
                // The stored path runs only when the marker recorded at least one blocked angle or
                // hit. A marker of an unshaded panel falls through to the CPU replay, which
                // normally also finds nothing.
                if (heatmapRaySummary != null &&
                    (heatmapRaySummary.BlockedAngleCount > 0 || heatmapRaySummary.Hits.Count > 0))
                {
                    ed.WriteMessage(
                        $"\nLEAFSHADEEXPLAIN: {targetLabel}; panel {panelIndex:N0}" +
                        (heatmapShade.HasValue
                            ? $", heatmap shade {(heatmapShade.Value * 100.0):F2}%"
                            : "") + ".");
                    ed.WriteMessage(
                        "\n  Stored ray interceptions from LEAFSHADESIM: " +
                        $"{heatmapRaySummary.BlockedAngleCount} blocked angle(s), " +
                        $"{heatmapRaySummary.Hits.Count} stored first-hit record(s)" +
                        (heatmapRaySummary.MissedBlockerCount > 0
                            ? $", {heatmapRaySummary.MissedBlockerCount} shaded angle(s) could not be source-attributed"
                            : "") + ".");
                    foreach (string line in FormatStoredRaySourceLines(heatmapRaySummary))
                        ed.WriteMessage("\n  " + line);
                    // At most six examples are printed. Stored hits are already ordered nearest
                    // first by AddNearestStoredHit, so these are the closest blockers.
                    int shown = Math.Min(6, heatmapRaySummary.Hits.Count);
                    if (shown > 0)
                    {
                        ed.WriteMessage("\n  Stored first-hit examples:");
                        for (int i = 0; i < shown; i++)
                        {
                            ShadeHeatmapRayHit hit = heatmapRaySummary.Hits[i];
                            ed.WriteMessage(
                                $"\n    {hit.Source}: az {hit.AzimuthDeg:F0} deg, alt {hit.AltitudeDeg:F0} deg, " +
                                $"hit {hit.DistanceMeters:F1}m away, over-ray {hit.OverRayMeters:F2}m, " +
                                $"blockerZ {hit.BlockerZ:F2}, rayZ {hit.RayZ:F2}");
                        }
                    }
                    ed.WriteMessage(
                        "\n  Note: these hits were recorded when the heatmap square was drawn; " +
                        "rerun LEAFSHADESIM to refresh stale heatmap XData.\n");
                    TrackShadeExplain(commandName, "Succeeded", heatmapRaySummary.Hits.Count);
                    return;
                }

                // The replay reloads everything from the drawing instead of reusing the
                // simulation's objects, so edits made since the last LEAFSHADESIM are reflected
                // here but not in the heatmap colour.
                double metersPerUnit = TrackerSlopeDrawing.ActiveMetersPerUnit();
                TerrainGridInterpolator dtm = TrackerCommand.TryReadTerrainInterpolator(
                    db,
                    metersPerUnit,
                    null);
                if (dtm == null)
                {
                    ed.WriteMessage("\nLEAFSHADEEXPLAIN: no LEAFTOPO data found.\n");
                    TrackShadeExplain(commandName, "Failed", 0);
                    return;
                }

                TerrainGridInterpolator dsm = TerrainCommand.TryReadDsmInterpolator(db, metersPerUnit);
                var vegetation = ReadVegetationSurfaceRegions(db);
                var fences = FenceSurface.ReadSurfaceSegments(
                    db,
                    dtm,
                    metersPerUnit,
                    halfWidthMeters: 2.0,
                    heightMeters: 0.2);
                // Same fence inputs as LeafShadeSim: read segments with the same widths, then add
                // the clipped off-grid runs. This must happen before the composite surface is
                // built, because its index is made only in the constructor.
                AppendClippedFenceSegments(db, dtm, metersPerUnit, fences);

                DateTime panelStart = DateTime.UtcNow;
                List<PanelSample> panels = ReadPanelCentres(db, dtm, metersPerUnit, out string panelSource);
                double panelReadSeconds = (DateTime.UtcNow - panelStart).TotalSeconds;
                if (panels.Count == 0)
                {
                    ed.WriteMessage("\nLEAFSHADEEXPLAIN: no panel samples found.\n");
                    TrackShadeExplain(commandName, "Failed", 0);
                    return;
                }
                double nearestPanelDistance;
                // An index from XData is trusted only if it is inside the freshly read list. Panel
                // indices are list positions, so it still points at the right panel if discovery
                // found the same set. Otherwise the panel nearest the picked point is used.
                panelIndex = panelIndex >= 0 && panelIndex < panels.Count
                    ? panelIndex
                    : FindNearestPanelIndex(panels, pickPoint, out nearestPanelDistance);
                if (panelIndex < 0)
                {
                    ed.WriteMessage("\nLEAFSHADEEXPLAIN: no nearby panel sample found.\n");
                    TrackShadeExplain(commandName, "Failed", 0);
                    return;
                }
                PanelSample panel = panels[panelIndex];
                double distToPickedPoint = Distance2d(panel.X, panel.Y, pickPoint.X, pickPoint.Y) * metersPerUnit;
                // The profile depends only on the panel count, so the replay uses the same angle
                // grid, step and ray length that LEAFSHADESIM used for this drawing's panel count.
                ShadeSimulationProfile profile = SelectShadeSimulationProfile(panels.Count);
                var composite = new CompositeShadingSurface(dtm, dsm, vegetation, fences, metersPerUnit);
                // Ray step and maximum length are converted from metres to drawing units here,
                // matching the conversion LeafShadeSim does before tracing.
                ShadeExplanation explanation = ExplainPanelShade(
                    panel,
                    profile,
                    composite,
                    profile.RayStepMeters / metersPerUnit,
                    profile.MaxRayMeters / metersPerUnit,
                    metersPerUnit);

                ed.WriteMessage($"\nLEAFSHADEEXPLAIN: {targetLabel}; panel {panelIndex:N0} " +
                                $"({distToPickedPoint:F1}m from picked point).");
                ed.WriteMessage($"\n  Panels: {panels.Count:N0} from {panelSource} in {panelReadSeconds:F1}s.");
                ed.WriteMessage($"\n  Surface: {(dsm != null ? "LEAFDSM" : "LEAFTOPO")}" +
                                (vegetation.Count > 0 ? $" + {vegetation.Count} vegetation mass(es)" : "") +
                                (fences.Count > 0 ? $" + {fences.Count} fence segment(s)" : "") + ".");
                ed.WriteMessage($"\n  Diagnostic profile: {profile.Name}, {profile.Angles.Count} angle(s), " +
                                $"step={profile.RayStepMeters:F1}m, max ray={profile.MaxRayMeters:F0}m.");
                ed.WriteMessage($"\n  Result: {explanation.BlockedAngles}/{explanation.AngleCount} angle(s) blocked; " +
                                $"cos(zenith)-weighted shade {(explanation.WeightedShade * 100.0):F2}%.");
                // No CPU blocker but a coloured marker means the heatmap came from other data or
                // from the GPU raster, which samples the surface only at grid nodes. The message
                // points the user at a rerun instead of treating this as an error.
                if (explanation.BlockedAngles == 0)
                {
                    ed.WriteMessage("\n  No CPU-side blocker was found for this panel. " +
                                    "If the heatmap is still colored, rerun LEAFSHADESIM after this build; " +
                                    "old markers or the coarse GPU raster may differ.\n");
                    TrackShadeExplain(commandName, "Succeeded", 0);
                    return;
                }

                foreach (string line in explanation.FormatSourceLines())
                    ed.WriteMessage("\n  " + line);
                int examples = Math.Min(6, explanation.Hits.Count);
                if (examples > 0)
                {
                    ed.WriteMessage("\n  First-hit examples:");
                    for (int i = 0; i < examples; i++)
                    {
                        ShadeBlockerHit hit = explanation.Hits[i];
                        ed.WriteMessage($"\n    {hit.Source}: az {hit.AzimuthDeg:F0} deg, alt {hit.AltitudeDeg:F0} deg, " +
                                        $"hit {hit.DistanceMeters:F1}m away, blockerZ {hit.BlockerZ:F2}, rayZ {hit.RayZ:F2}");
                    }
                }
                ed.WriteMessage("\n  Note: explanation replays one selected panel on CPU with rich source attribution; " +
                                "the production GPU heatmap remains the fast aggregate view.\n");
                TrackShadeExplain(commandName, "Succeeded", explanation.Hits.Count);
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\nLEAFSHADEEXPLAIN error: {ex.Message}\n");
                TrackShadeExplain(commandName, "Failed", 0);
            }
        }

        /// <summary>
        /// Draws diagnostic 3DFACE curtains from the first-hit records stored on heatmap markers,
        /// without re-tracing anything. Every exit, including the no-drawing case, goes through a
        /// CommandOutcome that is shown and tracked, so the user always gets a result summary.
        /// </summary>
        [CommandMethod("LEAFSHADOWCURTAIN")]
        [CommandMethod("LEAFSHADECURTAIN")]
        public void LeafShadowCurtain()
        {
            Document doc = ApplicationManager.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                CommandOutcomeReporter.ShowAndTrack(
                    CommandOutcome.Failure(
                        ShadowCurtainXDataApp,
                        "LEAFSHADOWCURTAIN did not run: no active drawing.",
                        "Open a drawing with LEAFSHADESIM heatmap markers, then rerun LEAFSHADOWCURTAIN.",
                        ShadeSimXDataApp,
                        null));
                return;
            }
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // The progress window is closed in finally only if this command opened it, so a
            // caller's window that is already open survives.
            bool ownsProgress = false;
            // Only the alias raises this extra telemetry event. The performance scope and outcome
            // always use the LEAFSHADOWCURTAIN application name.
            if (string.Equals(doc.CommandInProgress, "LEAFSHADECURTAIN", StringComparison.OrdinalIgnoreCase))
                Telemetry.TrackEvent("LEAFSHADECURTAIN");
            CommandOutcome outcome = CommandOutcome.Start(ShadowCurtainXDataApp);
            using (PerformanceCommandRunner.Begin(ShadowCurtainXDataApp, doc, true, true))
            try
            {
                // The three determinate steps match the progress calls inside
                // DrawShadowCurtainsFromHeatmap: scan (1 of 3), draw (per marker) and commit (3 of
                // 3).
                ownsProgress = !ProgressHelper.IsActive;
                if (ownsProgress)
                    ProgressHelper.ShowDeterminate(ShadowCurtainXDataApp, "Reading stored shade-ray interceptions...", 3, false);
                ReportShadowCurtainProgress("Scanning heatmap markers...", 0, 3);
                int drawn = DrawShadowCurtainsFromHeatmap(
                    db,
                    out int heatmapCount,
                    out int storedHitCount,
                    out int skippedHitCount,
                    out int cleared,
                    out bool capped,
                    ReportShadowCurtainProgress);
                // Zero markers and markers without stored hits fail for different reasons and
                // carry different advice. Existing curtains are still erased in both cases, since
                // the wipe runs before drawing.
                if (heatmapCount == 0)
                {
                    ed.WriteMessage("\nLEAFSHADOWCURTAIN: no LEAF-SHADE-HEATMAP markers found. " +
                                    "Run LEAFSHADESIM first.\n");
                    outcome.Fail(
                        "LEAFSHADOWCURTAIN did not draw: no heatmap markers found.",
                        "Run LEAFSHADESIM first so each heatmap square can carry stored ray-interception XData.",
                        ShadeSimXDataApp,
                        BuildShadowCurtainOutcomeCounts(drawn, heatmapCount, storedHitCount,
                            skippedHitCount, cleared, capped));
                    return;
                }
                // drawn stays 0 when markers exist but none decodes any hits, for example markers
                // drawn before ray records were stored, or when every hit failed to build a quad.
                if (drawn == 0)
                {
                    ed.WriteMessage($"\nLEAFSHADOWCURTAIN: found {heatmapCount:N0} heatmap marker(s), " +
                                    "but none had stored ray interceptions. Rerun LEAFSHADESIM with this build.\n");
                    outcome.Fail(
                        "LEAFSHADOWCURTAIN did not draw: heatmap has no stored ray hits.",
                        $"Found {heatmapCount:N0} heatmap marker(s), but none contained stored ray-interception XData.",
                        ShadeSimXDataApp,
                        BuildShadowCurtainOutcomeCounts(drawn, heatmapCount, storedHitCount,
                            skippedHitCount, cleared, capped));
                    return;
                }

                ed.WriteMessage($"\nLEAFSHADOWCURTAIN: drew {drawn:N0} shadow curtain face(s) on {ShadowCurtainLayer}; " +
                                $"cleared {cleared:N0} old face(s), read {storedHitCount:N0} stored hit(s)" +
                                (skippedHitCount > 0 ? $", skipped {skippedHitCount:N0} invalid hit(s)" : "") +
                                (capped ? $", capped at {ShadeShadowCurtainGeometry.DefaultMaxCurtainFaces:N0} faces" : "") + ".\n");
                string summary =
                    $"Drew {drawn:N0} diagnostic 3DFACE curtain(s) on {ShadowCurtainLayer}. " +
                    $"Read {storedHitCount:N0} stored hit(s) across {heatmapCount:N0} heatmap marker(s).";
                var countsDict = BuildShadowCurtainOutcomeCounts(drawn, heatmapCount, storedHitCount,
                    skippedHitCount, cleared, capped);
                // Hitting the face cap or skipping hits marks the run as partial, with one warning
                // per cause, instead of full success. The curtains already committed stay in the
                // drawing.
                if (capped || skippedHitCount > 0)
                {
                    outcome.MarkPartial(
                        "LEAFSHADOWCURTAIN drew shadow curtains with limits.",
                        summary,
                        countsDict);
                    if (capped)
                        outcome.AddWarning($"Curtain faces were capped at {ShadeShadowCurtainGeometry.DefaultMaxCurtainFaces:N0} to protect AutoCAD responsiveness.");
                    if (skippedHitCount > 0)
                        outcome.AddWarning($"Skipped {skippedHitCount:N0} invalid stored ray hit(s).");
                }
                else
                {
                    outcome.Succeed("LEAFSHADOWCURTAIN drew shadow curtains.", summary, countsDict);
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\nLEAFSHADOWCURTAIN error: {ex.Message}\n");
                outcome.Fail(
                    "LEAFSHADOWCURTAIN failed: " + ex.Message,
                    ex.ToString(),
                    ShadeSimXDataApp,
                    null);
            }
            finally
            {
                if (ownsProgress)
                {
                    try { ProgressHelper.Close(); } catch { }
                }
                // Reporting in finally ensures the outcome built by any path, including the
                // exception path, is shown and tracked exactly once after progress closes.
                CommandOutcomeReporter.ShowAndTrack(outcome);
            }
        }

        /// <summary>
        /// Turns the run counters into the outcome dictionary. Negative counts are clamped to 0 and
        /// the capped flag becomes 0 or 1, so every value is a non-negative integer.
        /// </summary>
        private static Dictionary<string, int> BuildShadowCurtainOutcomeCounts(
            int drawn, int heatmapCount, int storedHitCount, int skippedHitCount, int cleared, bool capped)
        {
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["curtain_faces"] = Math.Max(0, drawn),
                ["heatmap_markers"] = Math.Max(0, heatmapCount),
                ["stored_ray_hits"] = Math.Max(0, storedHitCount),
                ["skipped_ray_hits"] = Math.Max(0, skippedHitCount),
                ["cleared_old_faces"] = Math.Max(0, cleared),
                ["capped"] = capped ? 1 : 0
            };
        }

        /// <summary>
        /// Telemetry for LEAFSHADEEXPLAIN under whichever name was used. The hit count is the
        /// number of stored or replayed first-hit records, not the blocked-angle count.
        /// </summary>
        private static void TrackShadeExplain(string commandName, string status, int hitCount)
        {
            Telemetry.TrackEvent(commandName, new Dictionary<string, string>
            {
                { "command_status", status },
                { "count_hits", hitCount.ToString() }
            });
        }

        /// <summary>
        /// A null document or an empty in-progress name returns the primary name. Only an exact,
        /// case-insensitive match on the alias returns the alias.
        /// </summary>
        private static string ResolveInvokedCommandName(Document doc, string primaryName, string aliasName)
        {
            string inProgress = doc?.CommandInProgress;
            if (!string.IsNullOrEmpty(inProgress)
                && string.Equals(inProgress, aliasName, StringComparison.OrdinalIgnoreCase))
            {
                return aliasName;
            }
            return primaryName;
        }

        /// <summary>
        /// Progress callback passed to DrawShadowCurtainsFromHeatmap. A blank detail falls back to
        /// a default message.
        /// </summary>
        private static void ReportShadowCurtainProgress(string detail, int current, int total)
        {
            try
            {
                string message = string.IsNullOrWhiteSpace(detail) ? "Drawing shadow curtains..." : detail;
                // A total of 0 marks a phase with unknown length, such as the object scan, so only
                // the message text changes and the bar keeps its position.
                if (total > 0)
                    ProgressHelper.UpdateProgress(message, current, total);
                else
                    ProgressHelper.Update(message);
                AutoCadUiPump.Pump();
            }
            catch
            {
                // Progress is best-effort; drawing must not fail just because
                // the status window could not be refreshed.
            }
        }

        #endregion

        #region LEAFSHADESIM

        /// <summary>
        /// Main simulation command. Its order matters: load surfaces, find and datum-bind panels,
        /// build the composite surface, trace on GPU or CPU, optionally weight by TMY and derate
        /// with PVWatts, re-trace blocked angles for XData, redraw markers, write CSVs, then
        /// publish LastRunSummary.
        /// </summary>
        [CommandMethod("LEAFSHADESIM")]
        public void LeafShadeSim()
        {
            Document doc = ApplicationManager.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            bool ownsProgress = false;
            // Cleared before any work so a panel reading LastRunSummary during or after a failed
            // run never sees the previous run's result. Every path below sets a new value.
            LastRunSummary = null;
            DateTime startedUtc = DateTime.UtcNow;

            using (Telemetry.BeginCommandScope(ShadeSimXDataApp))
            using (PerformanceCommandRunner.Begin(ShadeSimXDataApp, doc, true, true))
            try
            {
            // 1. Load terrain (LEAFTOPO), optional LEAFDSM and vegetation masses.
            double metersPerUnit = TrackerSlopeDrawing.ActiveMetersPerUnit();
            TerrainGridInterpolator dtm = TrackerCommand.TryReadTerrainInterpolator(
                db,
                metersPerUnit,
                null);
            TerrainGridInterpolator dsm = TerrainCommand.TryReadDsmInterpolator(db, metersPerUnit);
            List<VegetationSurfaceRegion> vegetation = ReadVegetationSurfaceRegions(db);
            var fences = new List<FenceSurface.FenceSurfaceSegment>();
            // The DTM is required because panel Z fallback, vegetation placement, fence clipping
            // and datum binding all use it. A DSM alone is not enough to run.
            if (dtm == null)
            {
                LastRunSummary = new ShadeSimRunSummary
                {
                    Succeeded = false,
                    Error = "No LEAFTOPO data; run LEAFSITEFROMMAP or LEAFTOPO first."
                };
                ed.WriteMessage("\nLEAFSHADESIM: no LEAFTOPO data - run LEAFSITEFROMMAP or LEAFTOPO first.");
                TrackShadeSim("Failed", 0, 0, startedUtc);
                return;
            }
            // Fence layers are also shadow-casting surfaces.
            fences = FenceSurface.ReadSurfaceSegments(
                db,
                dtm,
                metersPerUnit,
                halfWidthMeters: 2.0,
                heightMeters: 0.2);
            // Runs after ReadSurfaceSegments and before the composite surface is built. The
            // returned counts appear in the surface message only when any run was clipped or
            // skipped.
            FenceMeshResult fenceClip = AppendClippedFenceSegments(db, dtm, metersPerUnit, fences);
            // Informational only. The composite surface already falls back to DTM per point when
            // no DSM exists.
            if (dsm == null)
            {
                ed.WriteMessage($"\nLEAFSHADESIM: no LEAFDSM data; using LEAFTOPO terrain" +
                                (vegetation.Count > 0 ? " + vegetation masses" : "") + " as the shade surface.");
            }

            // 2. Read panel centres — three-tier preference:
            //    (a) PVcase full-frame panel solids (true module extents).
            //    (b) Layer-configured module polylines.
            //    (c) LEAF-TRACKERS block rows or polylines (fallback).
            DateTime panelReadStarted = DateTime.UtcNow;
            List<PanelSample> panels = ReadPanelCentres(db, dtm, metersPerUnit, out string panelSource);
            double panelReadSeconds = (DateTime.UtcNow - panelReadStarted).TotalSeconds;
            if (panels.Count == 0)
            {
                LastRunSummary = new ShadeSimRunSummary
                {
                    Succeeded = false,
                    Error = "No PVcase panel solids, module-layer panels, or LEAF-TRACKERS rows found."
                };
                ed.WriteMessage("\nLEAFSHADESIM: no PVcase panel solids, module-layer panels, or LEAF-TRACKERS rows found.");
                TrackShadeSim("Failed", 0, 0, startedUtc);
                return;
            }
            ed.WriteMessage($"\nLEAFSHADESIM: panel discovery found {panels.Count:N0} panel sample(s) " +
                            $"from {panelSource} in {panelReadSeconds:F1}s.");

            // Built only after the fence list is final, because its spatial indexes are made in
            // the constructor.
            var composite = new CompositeShadingSurface(dtm, dsm, vegetation, fences, metersPerUnit);
            // Example: 800 panels choose the "balanced" profile, with a 3 m step and a 400 m
            // maximum ray. The same rule picks the replay profile in LEAFSHADEEXPLAIN.
            ShadeSimulationProfile profile = SelectShadeSimulationProfile(panels.Count);
            int panelCount = panels.Count;
            int workerCount = ShadingEngine.ResolveMaxCpuWorkers(0);
            List<SunAngle> sunGrid = profile.Angles;
            // The progress window is opened only now, after the early exits for missing terrain
            // and panels, so those exits need no progress cleanup.
            ownsProgress = BeginShadeProgress(panelCount, sunGrid.Count, profile.Name);
            ed.WriteMessage($"\nLEAFSHADESIM: panel source = {panelSource}; " +
                            $"shade surface = {(dsm != null ? "LEAFDSM" : "LEAFTOPO")}" +
                            (vegetation.Count > 0 ? $" + {vegetation.Count} vegetation mass(es)" : "") +
                            (fences.Count > 0 ? $" + {fences.Count} fence segment(s)" : "") +
                            (fenceClip.ClippedSegments > 0 || fenceClip.SkippedSegments > 0
                                ? $"; fences: {fenceClip.ClippedSegments} segment(s) clipped to the terrain grid, {fenceClip.SkippedSegments} skipped (outside the grid)"
                                : "") + ".");
            ed.WriteMessage($"\nLEAFSHADESIM: {panelCount} panels × {sunGrid.Count} sun angles " +
                            $"= {panelCount * sunGrid.Count:N0} ray tests; " +
                            $"{profile.Name} profile, step={profile.RayStepMeters:F1}m, " +
                            $"max ray={profile.MaxRayMeters:F0}m, " +
                            $"CPU fallback workers={workerCount}, " +
                            $"~{profile.EstimatedRaySamples:N0} surface probes …");

            DateTime traceStarted = DateTime.UtcNow;
            // Metres become drawing units before tracing, since panels and surfaces use drawing
            // coordinates. Example: with 0.3048 metres per unit, a 400 m ray is about 1312 units
            // and a 1 m step about 3.28 units.
            double maxRayDrawingUnits = profile.MaxRayMeters / metersPerUnit;
            double rayStepDrawingUnits = profile.RayStepMeters / metersPerUnit;

            // 3. Run shade simulation. Step units are converted from meters to AutoCAD
            //    drawing units so they match the DTM/panel coordinate space.
            ShadeResult result;
            string backendName;
            UpdateShadeProgress(
                "Building GPU-ready shade surface snapshot...",
                1,
                ShadeProgressStepCount);
            DateTime surfaceStarted = DateTime.UtcNow;
            // The snapshot samples the composite surface at each node of the DSM grid, or the DTM
            // grid without a DSM. Vegetation and fences narrower than the grid spacing may
            // therefore appear smaller or larger than in CPU tracing.
            ShadingSurfaceGridSnapshot gpuSurface = TryBuildGpuSurfaceSnapshot(
                composite,
                dsm ?? dtm,
                out string gpuSurfaceFailure);
            double surfaceSeconds = (DateTime.UtcNow - surfaceStarted).TotalSeconds;
            if (gpuSurface != null)
            {
                ed.WriteMessage($"\nLEAFSHADESIM: GPU surface snapshot ready " +
                                $"({gpuSurface.Rows}x{gpuSurface.Cols}, {gpuSurface.Rows * gpuSurface.Cols:N0} cells) " +
                                $"in {surfaceSeconds:F1}s.");
            }
            else
            {
                ed.WriteMessage($"\nLEAFSHADESIM: GPU surface snapshot unavailable after {surfaceSeconds:F1}s " +
                                $"({gpuSurfaceFailure}).");
            }

            string gpuFailure = "";
            string gpuBackendFailure = "";
            UpdateShadeProgress(
                "Tracing panel shade rays...",
                2,
                ShadeProgressStepCount);
            double traceSeconds;
            // The GPU path runs only when a snapshot exists and ShadingGpuEngine.TryRun succeeds.
            // Any other case, including a snapshot failure, goes to the CPU engine with the
            // full-resolution composite surface.
            if (gpuSurface != null && ShadingGpuEngine.TryRun(
                    panels, sunGrid, gpuSurface,
                    rayStepDrawingUnits, maxRayDrawingUnits,
                    out result, out gpuFailure, out gpuBackendFailure))
            {
                // Time since the snapshot started, minus the time spent building it, leaves the
                // time spent in the GPU call.
                traceSeconds = (DateTime.UtcNow - surfaceStarted).TotalSeconds - surfaceSeconds;
                backendName = "GPU " + gpuFailure;
                ed.WriteMessage($"\nLEAFSHADESIM: using {backendName}; trace+transfer {traceSeconds:F1}s.");
                ed.WriteMessage("\n" + ShadeSimBackendLine.Format(true, gpuFailure, null));
            }
            else
            {
                backendName = "CPU";
                // The failure reason shown is the snapshot error when no snapshot was built, and
                // the GPU engine's own error otherwise.
                string reason = gpuSurface == null ? gpuSurfaceFailure : gpuBackendFailure;
                ed.WriteMessage($"\nLEAFSHADESIM: GPU unavailable ({reason}); " +
                                $"falling back to CPU workers={workerCount}.");
                ed.WriteMessage("\n" + ShadeSimBackendLine.Format(false, null, reason));
                UpdateShadeProgress(
                    $"GPU unavailable; running CPU shade trace with {workerCount} worker(s)...",
                    2,
                    ShadeProgressStepCount);
                DateTime cpuStarted = DateTime.UtcNow;
                result = ShadingEngine.Run(
                    panels,
                    sunGrid,
                    composite,
                    rayStepDrawingUnits,
                    maxRayDrawingUnits,
                    workerCount);
                traceSeconds = (DateTime.UtcNow - cpuStarted).TotalSeconds;
                ed.WriteMessage($"\nLEAFSHADESIM: CPU trace completed in {traceSeconds:F1}s.");
            }
            // Total time from the start of the snapshot through the end of tracing. It excludes
            // panel discovery, TMY, PVWatts, drawing and exports.
            double runtime = (DateTime.UtcNow - traceStarted).TotalSeconds;

            // 4. Optional — site-specific TMY (GHI/DNI/DHI) irradiance weighting.
            var siteLoc = TerrainCommand.TryReadSiteLocation(db);
            // Both optional stages below need a stored site location and a signed-in cloud token.
            // Without either one, the TMY fields of result and the kWh values stay null.
            string cloudToken = ObteVio.Auth0Service.IsAuthenticated
                ? ObteVio.Auth0Service.AccessToken : null;
            UpdateShadeProgress(
                "Aggregating irradiance-weighted shade results...",
                3,
                ShadeProgressStepCount);
            // Failures in the TMY fetch, parse or aggregation are caught and reported. The run
            // then continues without the TMY fields, and later stages check for them.
            if (siteLoc.HasValue && !string.IsNullOrEmpty(cloudToken))
            {
                try
                {
                    ed.WriteMessage($"\nLEAFSHADESIM: fetching TMY for " +
                                    $"({siteLoc.Value.lat:F4}, {siteLoc.Value.lon:F4}) for irradiance-weighted aggregation …");
                    // The asynchronous fetch is waited on synchronously inside the command, so
                    // AutoCAD waits until the request finishes or throws.
                    var tmyJson = new ObteVio.SiteFromMap.SiteFromMapClient(null)
                        .FetchTmyAsync(siteLoc.Value.lat, siteLoc.Value.lon, cloudToken)
                        .GetAwaiter().GetResult();
                    var tmy = ObteVio.Shading.TmyHourly.Parse(tmyJson);
                    // Plane-of-array tilt comes from the active frame preset, or 0° if there is
                    // none. Azimuth 180° and albedo 0.20 are fixed arguments and match the message
                    // printed below.
                    double tilt = new ObteVio.FramePresetStore().GetActive()?.TiltDegrees ?? 0.0;
                    ShadingEngine.AggregateWithTmy<ObteVio.Shading.TmyHourlyRecord>(
                        result,
                        tmy.Hours,
                        h => (h.Utc, h.DniWPerM2, h.DhiWPerM2, h.GhiWPerM2),
                        utc =>
                        {
                            var sp = ObteVio.SunPositionCalculator.Calculate(
                                siteLoc.Value.lat, siteLoc.Value.lon, utc);
                            return (sp.AzimuthDeg, sp.ElevationDeg);
                        },
                        tilt,
                        180.0,
                        albedo: 0.20);
                    ed.WriteMessage($"\nLEAFSHADESIM: POA model = tilted plane (tilt={tilt:F1}° south-facing, albedo=0.20).");
                }
                catch (Exception ex)
                {
                    ed.WriteMessage($"\nLEAFSHADESIM: TMY weighting skipped - {ex.Message}");
                }
            }

            // 5. PVWatts derate — per-panel kWh/yr using the shade ratio.
            double? totalKwh = null;
            double[] perPanelKwh = null;
            string pvwMsg = "";
            UpdateShadeProgress(
                "Calculating PVWatts yield derate...",
                4,
                ShadeProgressStepCount);
            if (siteLoc.HasValue && !string.IsNullOrEmpty(cloudToken))
            {
                try
                {
                    // Without a frame preset, the system size assumes 40 kWp per panel sample and
                    // the tilt is 15°. PVWatts is asked for the whole array, and the result is
                    // then split evenly across the panels.
                    var fp = new ObteVio.FramePresetStore().GetActive();
                    double systemKW = (fp?.FramePowerKWp ?? 40.0) * panelCount;
                    double tilt = fp?.TiltDegrees ?? 15.0;
                    var pv = new ObteVio.SiteFromMap.SiteFromMapClient(null)
                        .FetchPvWattsAsync(siteLoc.Value.lat, siteLoc.Value.lon,
                            systemKW, tilt, 180.0, 14.0,
                            cloudToken)
                        .GetAwaiter().GetResult();
                    if (pv?.outputs != null)
                    {
                        double baseAnnual = pv.outputs.ac_annual;
                        // Annual AC divided by kWp, shown in the message as kWh/kWp.
                        double kwhPerKwp = systemKW > 0 ? baseAnnual / systemKW : 0.0;
                        perPanelKwh = new double[panelCount];
                        // Each panel starts with an equal share of the array's annual AC energy,
                        // before its own shade is removed.
                        double perPanelBaseKwh = baseAnnual / panelCount;

                        // Use TMY POA loss if available, scaled against the beam loss;
                        // otherwise the beam shade fraction applies unscaled.
                        double[] shadeFrac = result.PanelShadeTmyWeighted ?? result.PanelIrradianceWeightedShade;
                        var poaLoss = result.PoaShadeTmyWeighted;
                        // Per-panel beam shade is scaled by the POA-to-beam loss ratio. Example:
                        // beam 10% and POA 6% give a factor of 0.6, so a panel with 20% beam shade
                        // loses 12% and keeps 0.88 of its share.
                        double scaleOverExcelLoss = (poaLoss ?? result.BeamShadeTmyWeighted ?? 0)
                            / Math.Max(1e-9, result.BeamShadeTmyWeighted ?? 1e-9);
                        // Without a usable beam loss the ratio would be meaningless or divide by
                        // almost zero, so the per-panel shade applies unscaled.
                        if (!result.BeamShadeTmyWeighted.HasValue || result.BeamShadeTmyWeighted.Value <= 1e-9)
                            scaleOverExcelLoss = 1.0;
                        for (int i = 0; i < panelCount; i++)
                        {
                            double shadeFactor = (shadeFrac != null && i < shadeFrac.Length ? shadeFrac[i] : 0.0)
                                                * scaleOverExcelLoss;
                            // Clamping at 1 keeps a panel's yield from going negative when scaling
                            // pushes the shade above 100%.
                            if (shadeFactor > 1.0) shadeFactor = 1.0;
                            perPanelKwh[i] = perPanelBaseKwh * (1.0 - shadeFactor);
                            totalKwh = (totalKwh ?? 0.0) + perPanelKwh[i];
                        }

                        // The minimum and maximum feed only the range in the message. perPanelKwh
                        // has one entry per panel, so the loop always sets both.
                        double kwhMin = double.PositiveInfinity, kwhMax = double.NegativeInfinity;
                        for (int i = 0; i < perPanelKwh.Length; i++)
                        {
                            if (perPanelKwh[i] < kwhMin) kwhMin = perPanelKwh[i];
                            if (perPanelKwh[i] > kwhMax) kwhMax = perPanelKwh[i];
                        }
                        pvwMsg = $"\nLEAFSHADESIM: PVWatts - station {pv.station_info?.weather_data_source}, " +
                                 $"system {systemKW:F0} kWp → baseline {(pv.outputs.ac_annual / 1000.0):F1} MWh/yr " +
                                 $"({kwhPerKwp:F0} kWh/kWp), " +
                                 $"capacity factor {pv.outputs.capacity_factor:F1}%." +
                                 $"\nLEAFSHADESIM: shading-derated total = {(totalKwh.Value / 1000.0):F1} MWh/yr " +
                                 $"(loss {(1.0 - totalKwh.Value / pv.outputs.ac_annual) * 100.0:F2}%); " +
                                 $"per-panel range {kwhMin:F0}-{kwhMax:F0} kWh/yr.";
                    }
                }
                catch (Exception ex)
                {
                    pvwMsg = $"\nLEAFSHADESIM: PVWatts skipped - {ex.Message}";
                }
            }

            // 5.5 — Record stored ray hits and render heatmap markers coloured by shade loss.
            UpdateShadeProgress(
                "Recording heatmap ray interceptions...",
                5,
                ShadeProgressStepCount);
            // Runs after the trace and before drawing, because DrawHeatmap writes these records
            // into each marker's XData. Only angles the engine marked as blocked are re-traced, on
            // the CPU composite surface even when the GPU produced the result.
            Dictionary<int, ShadeHeatmapRaySummary> heatmapRayInterceptions =
                BuildHeatmapRayInterceptions(
                    panels,
                    result,
                    profile,
                    composite,
                    rayStepDrawingUnits,
                    maxRayDrawingUnits,
                    metersPerUnit);
            UpdateShadeProgress(
                "Drawing shade heatmap in AutoCAD...",
                6,
                ShadeProgressStepCount);
            // Erases the previous heatmap and draws a fresh marker per panel in one transaction.
            // heatmapReplaced is the number of old entities erased.
            int heatmapCount = DrawHeatmap(db, panels, result, heatmapRayInterceptions, out int heatmapReplaced);

            // 6. CSV exports in the temp directory.
            string outDir = EnsureOutputDir();
            // One local-time stamp names all exports of this run, so the files sort together and a
            // later run never overwrites them unless it starts within the same second.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string amPath       = Path.Combine(outDir, stamp + "-azal-matrix.csv");
            string samPath      = Path.Combine(outDir, stamp + "-sam.csv");
            string perPanelPath = Path.Combine(outDir, stamp + "-per-panel.csv");
            string perKwhPath   = null;
            UpdateShadeProgress(
                "Writing shade simulation exports...",
                7,
                ShadeProgressStepCount);
            ShadingExports.WriteAzAlMatrix(amPath, result);
            ShadingExports.WriteSamBeamTable(samPath, result);
            ShadingExports.WritePerPanelTable(perPanelPath, result);
            if (perPanelKwh != null)
            {
                perKwhPath = Path.Combine(outDir, stamp + "-per-panel-kwh.csv");
                // The extra kWh table is written only when PVWatts produced per-panel values.
                // InvariantCulture keeps decimal points in the CSV on systems whose locale uses
                // commas.
                using (var sw = new StreamWriter(perKwhPath))
                {
                    sw.WriteLine("PanelIndex,X,Y,ShadeFraction,AnnualKWh");
                    double[] poaFrac = result.PanelShadeTmyWeighted ?? result.PanelIrradianceWeightedShade;
                    for (int i = 0; i < panelCount; i++)
                    {
                        // The shade column uses the same per-panel array the derate used, but
                        // without the POA scaling, so the kWh column may reflect a different shade
                        // than the one printed beside it.
                        double f = i < poaFrac.Length ? poaFrac[i] : 0.0;
                        sw.WriteLine($"{i},{panels[i].X.ToString("F2", CultureInfo.InvariantCulture)},{panels[i].Y.ToString("F2", CultureInfo.InvariantCulture)},{f.ToString("F4", CultureInfo.InvariantCulture)},{perPanelKwh[i].ToString("F1", CultureInfo.InvariantCulture)}");
                    }
                }
            }

            // Math.Max(1, …) makes an empty result give 0 instead of NaN.
            double meanShade = 0;
            foreach (var v in result.PanelIrradianceWeightedShade) meanShade += v;
            meanShade /= Math.Max(1, result.PanelIrradianceWeightedShade.Length);

            string fracDescr;
            // The TMY clause prints only when aggregation filled the POA loss. Otherwise the
            // message names the missing sign-in or site location as the likely cause.
            if (result.PoaShadeTmyWeighted.HasValue)
            {
                string diffuse = result.PoaShadeWithDiffuseTmyWeighted.HasValue
                    ? $", with diffuse-via-SVF = {(result.PoaShadeWithDiffuseTmyWeighted.Value * 100.0):F2}%"
                    : "";
                string svf = result.SkyViewFactor.HasValue
                    ? $", SVF = {(result.SkyViewFactor.Value * 100.0):F1}% open sky"
                    : "";
                fracDescr = $"  TMY-weighted beam shade = {(result.BeamShadeTmyWeighted.Value * 100.0):F2}%, " +
                            $"POA shade loss (matches SAM) = {(result.PoaShadeTmyWeighted.Value * 100.0):F2}%" +
                            $"{diffuse}{svf}";
            }
            else
            {
                fracDescr = $"  (TMY-weighted unavailable: no LEAFLOGIN or no LEAFSITELOC)";
            }

            // Built only after every stage has finished, so a successful summary always has valid
            // export paths. PerPanelKwhPath stays null when the yield stage was skipped.
            LastRunSummary = new ShadeSimRunSummary
            {
                Succeeded = true,
                Backend = backendName,
                PanelSource = panelSource,
                SurfaceSource = (dsm != null ? "LEAFDSM" : "LEAFTOPO")
                    + (vegetation.Count > 0 ? $" + {vegetation.Count} vegetation mass(es)" : "")
                    + (fences.Count > 0 ? $" + {fences.Count} fence segment(s)" : ""),
                ProfileName = profile.Name,
                PanelCount = panelCount,
                SunAngleCount = sunGrid.Count,
                HeatmapCount = heatmapCount,
                RuntimeSeconds = runtime,
                TraceSeconds = traceSeconds,
                MeanCosZenithShade = meanShade,
                BeamShadeTmyWeighted = result.BeamShadeTmyWeighted,
                PoaShadeTmyWeighted = result.PoaShadeTmyWeighted,
                PoaShadeWithDiffuseTmyWeighted = result.PoaShadeWithDiffuseTmyWeighted,
                SkyViewFactor = result.SkyViewFactor,
                TotalAnnualKwh = totalKwh,
                AzAltMatrixPath = amPath,
                SamBeamTablePath = samPath,
                PerPanelPath = perPanelPath,
                PerPanelKwhPath = perKwhPath,
                PvWattsMessage = pvwMsg
            };

            ed.WriteMessage(
                $"\nLEAFSHADESIM: done in {runtime:F1}s - {backendName}, " +
                $"cos(zenith)-weighted = {meanShade*100:F2}%, {fracDescr}. " +
                $"{heatmapCount} panels tinted on {HeatmapLayer}" +
                (heatmapReplaced > 0 ? $" ({heatmapReplaced} prior heatmap entities replaced)." : ".") +
                pvwMsg);
            ed.WriteMessage($"\nLEAFSHADESIM: exports → " +
                            $"\n  AzAl matrix     : {amPath}" +
                            $"\n  SAM beam table  : {samPath}" +
                            $"\n  Per-panel (ours): {perPanelPath}" +
            "\n");
            TrackShadeSim("Succeeded", panelCount, heatmapCount, startedUtc);
            }
            catch (Exception ex)
            {
                // Any exception after the early checks ends here. The summary keeps only the
                // message, the same status goes to telemetry, and finally still closes an owned
                // progress window.
                LastRunSummary = new ShadeSimRunSummary
                {
                    Succeeded = false,
                    Error = ex.Message
                };
                ed.WriteMessage($"\nLEAFSHADESIM error: {ex.Message}\n");
                TrackShadeSim("Failed", 0, 0, startedUtc);
            }
            finally
            {
                EndShadeProgress(ownsProgress);
            }
        }

        /// <summary>
        /// Duration is measured from the start of the command, so early failures report their short
        /// runtime too. The counts are 0 on failure paths.
        /// </summary>
        private static void TrackShadeSim(string status, int panelCount, int heatmapCount, DateTime startedUtc)
        {
            double ms = (DateTime.UtcNow - startedUtc).TotalMilliseconds;
            Telemetry.TrackEvent(ShadeSimXDataApp, new Dictionary<string, string>
            {
                { "command_status", status },
                { "count_panels", panelCount.ToString() },
                { "count_heatmap_tinted", heatmapCount.ToString() },
                { "duration_ms", ms.ToString("F0") }
            });
        }

        /// <summary>
        /// Opens a determinate window only when none is active, and returns that ownership so
        /// EndShadeProgress closes only a window this command opened. The detail is written to
        /// whichever window is active.
        /// </summary>
        private static bool BeginShadeProgress(int panelCount, int angleCount, string profileName)
        {
            bool ownsProgress = !ProgressHelper.IsActive;
            string detail = $"{panelCount:N0} panel(s) x {angleCount:N0} sun angle(s); {profileName} profile.";
            if (ownsProgress)
                ProgressHelper.ShowDeterminate(ShadeSimXDataApp, "Preparing shade simulation...", ShadeProgressStepCount, false);
            ProgressHelper.UpdateProgress(detail, 0, ShadeProgressStepCount);
            PumpShadeProgressUi();
            return ownsProgress;
        }

        /// <summary>
        /// Updates the shared progress step. A failure to update is swallowed, and the UI is pumped
        /// afterwards so the window repaints during long synchronous stages.
        /// </summary>
        private static void UpdateShadeProgress(string detail, int currentStep, int totalSteps)
        {
            try
            {
                ProgressHelper.UpdateProgress(detail, currentStep, totalSteps);
            }
            catch
            {
                // Progress is advisory; never fail a shade run because a modal repaint failed.
            }
            PumpShadeProgressUi();
        }

        /// <summary>
        /// Does nothing for a window this command did not open, so an outer command's progress
        /// survives.
        /// </summary>
        private static void EndShadeProgress(bool ownsProgress)
        {
            if (!ownsProgress) return;
            try
            {
                ProgressHelper.Close();
            }
            catch
            {
                // Progress is advisory; never hide the successful simulation result because close failed.
            }
        }

        /// <summary>
        /// Processes pending Windows messages so progress text redraws while the command blocks the
        /// UI thread.
        /// </summary>
        private static void PumpShadeProgressUi()
        {
            try
            {
                System.Windows.Forms.Application.DoEvents();
            }
            catch
            {
                // DoEvents can fail while AutoCAD is blocking modal work. The loop
                // remains correct without an explicit repaint.
            }
        }

        /// <summary>
        /// Handles flat fence edges that leave the terrain grid. It maps them into grid
        /// coordinates, has FenceMeshBuilder clip them against the node heights, and appends each
        /// clipped piece back in drawing coordinates. The result counts are returned for reporting,
        /// and the segments list is changed in place.
        /// </summary>
        private static FenceMeshResult AppendClippedFenceSegments(
            Database db,
            TerrainGridInterpolator terrain,
            double metersPerUnit,
            List<FenceSurface.FenceSurfaceSegment> segments)
        {
            // Collects fence stretches whose endpoints fall outside the terrain grid,
            // clips them to the grid with FenceMeshBuilder and appends the resulting
            // sub-segments to `segments` as FenceSurface.FenceSurfaceSegment entries.
            var terrainGrid = terrain;
            // Determinant of the 2×2 matrix whose columns are the grid's X and Y axis vectors.
            // Near zero means the axes are parallel and no inverse exists, and grids with fewer
            // than two rows or columns have no cell to clip against; both return an empty result.
            double det = terrainGrid.XAxisX * terrainGrid.YAxisY - terrainGrid.XAxisY * terrainGrid.YAxisX;
            if (Math.Abs(det) <= 1e-12 || terrainGrid.Rows < 2 || terrainGrid.Cols < 2)
                return new FenceMeshResult();

            // Inverts origin + u·XAxis + v·YAxis to get (u, v) for a drawing point. Example: axes
            // (1,0) and (0,1) give det 1, so u = dx and v = dy. The mapping back to drawing
            // coordinates appears further below.
            double[] drawingToGridUv(Point3d p)
            {
                double dx = p.X - terrainGrid.OriginX;
                double dy = p.Y - terrainGrid.OriginY;
                return new[]
                {
                    (dx * terrainGrid.YAxisY - dy * terrainGrid.YAxisX) / det,
                    (terrainGrid.XAxisX * dy - terrainGrid.XAxisY * dx) / det,
                };
            }

            // The transaction is only read from. Commit in the try and Dispose in finally close it
            // on both the normal and the exception path.
            List<FenceRunInput> runs = new List<FenceRunInput>();
            Transaction tr = db.TransactionManager.StartTransaction();
            try
            {
                CivilDrawingTraversal.ForEachModelSpaceEntity(
                    tr,
                    db,
                    (ent, transform) =>
                    {
                        // Only entities on fence layers count. The traversal callback supplies
                        // each entity with its block transform, so runs inside blocks arrive in
                        // world coordinates.
                        if (ent == null || !CivilLayers.IsFenceLayer(ent.Layer))
                            return;

                        // Only flat runs are clipped here; FenceSurface.ReadSurfaceSegments takes a run
                        // drawn with elevation at its own Z.
                        if (!CivilDrawingTraversal.TryReadLinearVertices3d(
                                ent,
                                tr,
                                transform,
                                false,
                                out List<Point3d> rawVertices,
                                out bool rawClosed,
                                out bool hasSourceZ)
                            || hasSourceZ)
                        {
                            return;
                        }

                        // Consecutive vertices closer than 1e-6 units are merged, so repeated
                        // points never form zero-length edges.
                        List<Point3d> vertices = new List<Point3d>();
                        foreach (Point3d v in rawVertices)
                        {
                            if (vertices.Count == 0 || vertices[vertices.Count - 1].DistanceTo(v) > 1e-6)
                                vertices.Add(v);
                        }
                        // A repeated closing vertex is dropped and marks the run as closed.
                        bool isClosed = rawClosed;
                        if (vertices.Count > 1
                            && vertices[vertices.Count - 1].DistanceTo(vertices[0]) <= 1e-6)
                        {
                            vertices.RemoveAt(vertices.Count - 1);
                            isClosed = true;
                        }
                        if (vertices.Count < 2)
                            return;

                        // A closed run also has the edge from the last vertex back to the first.
                        // Example: four vertices give four edges when closed and three when open.
                        int lastEdgeExclusive = isClosed ? vertices.Count : vertices.Count - 1;
                        for (int i = 0; i < lastEdgeExclusive; i++)
                        {
                            Point3d pa = vertices[i];
                            Point3d pb = vertices[(i + 1) % vertices.Count];
                            double? aZ = terrainGrid.InterpolateZ(pa.X, pa.Y);
                            double? bZ = terrainGrid.InterpolateZ(pb.X, pb.Y);
                            // Only edges with an endpoint off the terrain, or with a non-finite
                            // height there, are sent for clipping. Edges fully on the grid are
                            // left to ReadSurfaceSegments. Each such edge becomes its own
                            // two-point run.
                            if (aZ == null || bZ == null || double.IsNaN(aZ.Value) || double.IsInfinity(aZ.Value)
                                || double.IsNaN(bZ.Value) || double.IsInfinity(bZ.Value))
                            {
                                runs.Add(new FenceRunInput
                                {
                                    Pts = new List<double[]> { drawingToGridUv(pa), drawingToGridUv(pb) }
                                });
                            }
                        }
                    });
                tr.Commit();
            }
            finally
            {
                if (tr != null) tr.Dispose();
            }

            if (runs.Count == 0)
                return new FenceMeshResult();

            // Dense row-major copy of the terrain nodes for the mesh builder, with rows first and
            // columns second. Example: with 5 columns, node 7 goes to row 1, column 2.
            var grid = new double[terrainGrid.Rows][];
            for (int r = 0; r < terrainGrid.Rows; r++)
                grid[r] = new double[terrainGrid.Cols];
            int cell = 0;
            // Heights in metres become drawing units. Infinite values become NaN, so the builder
            // sees a single "no data" marker.
            foreach (var (_, _, z) in terrainGrid.AllNodes())
            {
                grid[cell / terrainGrid.Cols][cell % terrainGrid.Cols] =
                    double.IsInfinity(z) ? double.NaN : z / metersPerUnit;
                cell++;
            }

            // The builder takes feet. The height is 2 m and the half-width is 0.5 m, each
            // converted with 0.3048 m per foot, so these clipped fences are sized differently from
            // those ReadSurfaceSegments builds at 2 m half-width and 0.2 m height.
            var request = new FenceMeshRequest
            {
                Runs = runs,
                // Grid expressed in terrain-node (u, v) space.
                Terrain = new VegetationTerrainGrid { MinX = 0, MinY = 0, MaxX = 1, MaxY = 1, Z = grid },
                MetersPerUnit = metersPerUnit,
                HeightFeet = 2.0 / 0.3048,
                HalfWidthFeet = (Math.Max(0.2, 1.0) * 0.5) / 0.3048,
            };
            // The builder returns segments in grid coordinates. Its counts of clipped and skipped
            // runs go back to the caller unchanged.
            FenceMeshResult built = FenceMeshBuilder.Build(request);
            foreach (FenceSegment s in built.FenceSegments)
            {
                // Forward mapping from grid (u, v) back to drawing coordinates, the inverse of
                // drawingToGridUv, so the appended segments share the panels' coordinate space.
                var pA = new Point2d(
                    terrainGrid.OriginX + terrainGrid.XAxisX * s.AX + terrainGrid.YAxisX * s.AY,
                    terrainGrid.OriginY + terrainGrid.XAxisY * s.AX + terrainGrid.YAxisY * s.AY);
                var pB = new Point2d(
                    terrainGrid.OriginX + terrainGrid.XAxisX * s.BX + terrainGrid.YAxisX * s.BY,
                    terrainGrid.OriginY + terrainGrid.XAxisY * s.BX + terrainGrid.YAxisY * s.BY);
                // The box is built from the centreline only. CompositeShadingSurface adds the
                // half-width when it indexes fences.
                segments.Add(new FenceSurface.FenceSurfaceSegment
                {
                    A = pA,
                    B = pB,
                    BaseZA = s.AZ,
                    BaseZB = s.BZ,
                    HeightDrawingUnits = s.HeightDrawingUnits,
                    HalfWidthDrawingUnits = s.HalfWidthDrawingUnits,
                    Bounds = new FenceSurface.Bounds2d
                    {
                        MinX = Math.Min(pA.X, pB.X),
                        MinY = Math.Min(pA.Y, pB.Y),
                        MaxX = Math.Max(pA.X, pB.X),
                        MaxY = Math.Max(pA.Y, pB.Y)
                    }
                });
            }
            return built;
        }

        /// <summary>
        ///  Samples the composite shade surface at every node of the reference grid
        ///  into a row-major snapshot for the GPU tracer, so both back ends use the
        ///  same <c>InterpolateZ</c> result.
        /// </summary>
        /// <param name="failureReason">
        ///  Why the snapshot could not be built, set only when this returns null.
        /// </param>
        private static ShadingSurfaceGridSnapshot TryBuildGpuSurfaceSnapshot(
            CompositeShadingSurface surface,
            TerrainGridInterpolator referenceGrid,
            out string failureReason)
        {
            // Reset so that a non-null snapshot always comes with an empty reason.
            failureReason = "";
            if (surface == null || referenceGrid == null)
            {
                failureReason = "missing shade surface or reference terrain grid";
                return null;
            }

            if (referenceGrid.Rows < 2 || referenceGrid.Cols < 2)
            {
                failureReason = $"reference grid is too small ({referenceGrid.Rows}x{referenceGrid.Cols})";
                return null;
            }

            int rows = referenceGrid.Rows;
            int cols = referenceGrid.Cols;
            double[] snapshotGrid = new double[rows * cols];
            int cellIndex = 0;
            // Assumes AllNodes yields nodes row by row, matching the row-major index and the
            // origin and axes passed to the snapshot.
            foreach (var (gx, gy, gz) in referenceGrid.AllNodes())
            {
                // Example: with 4 columns, node 9 is row 2, column 1. The row and column are used
                // only in the failure message.
                int r = cellIndex / cols;
                int c = cellIndex - r * cols;
                // Passing the node's own Z as the base avoids a second interpolation at the exact
                // grid node. The composite surface still adds vegetation and fences on top.
                double? z = surface.InterpolateZWithBaseMeters(gx, gy, gz);
                if (z == null)
                {
                    failureReason = $"shade surface had no Z at snapshot cell r={r}, c={c}, x={gx:F2}, y={gy:F2}";
                    return null;
                }
                snapshotGrid[cellIndex] = z.Value;
                cellIndex++;
            }

            // Catches a node enumeration that yields fewer values than rows × columns, which would
            // otherwise leave zero heights in the snapshot without notice.
            if (cellIndex != snapshotGrid.Length)
            {
                failureReason = $"reference grid node count mismatch ({cellIndex:N0} vs {snapshotGrid.Length:N0})";
                return null;
            }

            return new ShadingSurfaceGridSnapshot(
                snapshotGrid, rows, cols,
                referenceGrid.OriginX, referenceGrid.OriginY,
                referenceGrid.XAxisX, referenceGrid.XAxisY,
                referenceGrid.YAxisX, referenceGrid.YAxisY);
        }

        /// <summary>
        /// Entity selection allows Enter with no pick, and Enter falls through to a point prompt.
        /// Cancel at the entity prompt ends the command; any non-OK point result also returns
        /// false.
        /// </summary>
        private static bool PromptShadeExplainTarget(
            Editor ed,
            Database db,
            out Point3d point,
            out int panelIndex,
            out double? shade,
            out ShadeHeatmapRaySummary raySummary,
            out string label)
        {
            point = Point3d.Origin;
            panelIndex = -1;
            shade = null;
            raySummary = null;
            label = "picked point";
            if (ed == null || db == null) return false;

            PromptEntityOptions peo = new PromptEntityOptions(
                "\nSelect shade heatmap marker or press Enter to pick point: ")
            {
                AllowNone = true
            };
            PromptEntityResult per = ed.GetEntity(peo);
            // Only Cancel exits. PromptStatus.None, from Enter, goes on to the point prompt below.
            if (per.Status == PromptStatus.Cancel) return false;
            if (per.Status == PromptStatus.OK)
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Entity ent = tr.GetObject(per.ObjectId, OpenMode.ForRead, false) as Entity;
                    if (ent == null) return false;
                    // Any entity may be selected. XData is read if present, and otherwise the
                    // entity's centre becomes the point used for the nearest-panel search.
                    TryReadHeatmapXData(ent, out panelIndex, out shade, out raySummary);
                    point = EntityCenter(ent);
                    label = string.Equals(ent.Layer, HeatmapLayer, StringComparison.OrdinalIgnoreCase)
                        ? "selected shade heatmap marker"
                        : "selected entity on " + ent.Layer;
                    tr.Commit();
                }
                return true;
            }

            // Path used when Enter was pressed: the panel is chosen later by nearest centre to
            // this point.
            PromptPointResult ppr = ed.GetPoint(new PromptPointOptions("\nPick panel/heatmap point to explain: "));
            if (ppr.Status != PromptStatus.OK) return false;
            point = ppr.Value;
            label = "picked point";
            return true;
        }

        /// <summary>
        /// Centre of the 3D extents. Entities without valid extents throw, and the world origin is
        /// returned in that case.
        /// </summary>
        private static Point3d EntityCenter(Entity ent)
        {
            try
            {
                Extents3d ext = ent.GeometricExtents;
                return new Point3d(
                    (ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
                    (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5,
                    (ext.MinPoint.Z + ext.MaxPoint.Z) * 0.5);
            }
            catch
            {
                return Point3d.Origin;
            }
        }

        /// <summary>
        /// Reads the marker's XData as strings. Only "panel=" and "shade=" are parsed here; all
        /// non-blank strings go to ShadeHeatmapRayXData.Decode for the ray records. The return
        /// value is true only when a non-negative panel index was found.
        /// </summary>
        private static bool TryReadHeatmapXData(Entity ent, out int panelIndex, out double? shade, out ShadeHeatmapRaySummary raySummary)
        {
            panelIndex = -1;
            shade = null;
            raySummary = null;
            if (ent == null) return false;
            var stored = new List<string>();
            using (ResultBuffer rb = ent.GetXDataForApplication(ShadeSimXDataApp))
            {
                if (rb == null) return false;
                foreach (TypedValue tv in rb)
                {
                    // Only ASCII XData items count; the registered-application item and other
                    // types are skipped.
                    if (tv.TypeCode != (short)DxfCode.ExtendedDataAsciiString) continue;
                    string value = tv.Value as string;
                    if (string.IsNullOrWhiteSpace(value)) continue;
                    stored.Add(value);
                    if (value.StartsWith("panel=", StringComparison.OrdinalIgnoreCase))
                    {
                        if (int.TryParse(
                            value.Substring("panel=".Length),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out int p) && p >= 0)
                        {
                            panelIndex = p;
                        }
                    }
                    else if (value.StartsWith("shade=", StringComparison.OrdinalIgnoreCase) &&
                             double.TryParse(
                                value.Substring("shade=".Length),
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out double s))
                    {
                        shade = s;
                    }
                }
            }
            // Decode runs even without a panel entry, so raySummary may be set while the method
            // still returns false.
            raySummary = ShadeHeatmapRayXData.Decode(stored);
            return panelIndex >= 0;
        }

        /// <summary>
        /// Runs inside one document lock and transaction: collect heatmap markers in the current
        /// space, erase all earlier curtains, then build up to the face cap from the stored hits
        /// and commit once. Nothing is written when an exception ends the transaction before
        /// Commit.
        /// </summary>
        private static int DrawShadowCurtainsFromHeatmap(
            Database db,
            out int heatmapCount,
            out int storedHitCount,
            out int skippedHitCount,
            out int cleared,
            out bool capped,
            Action<string, int, int> progress = null)
        {
            heatmapCount = 0;
            storedHitCount = 0;
            skippedHitCount = 0;
            cleared = 0;
            capped = false;
            if (db == null) return 0;

            // The document lock is needed because the database is changed from a command that may
            // run outside the document context.
            using (DocumentLock docLock = ApplicationManager.DocumentManager.MdiActiveDocument.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                EnsureLayer(tr, db, ShadowCurtainLayer, 8);
                EnsureRegApp(tr, db, ShadeSimXDataApp);
                EnsureRegApp(tr, db, ShadowCurtainXDataApp);
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                // Marker IDs are collected first and curtains are erased before any new face is
                // added, so the block record is not changed while it is being enumerated.
                var heatmaps = new List<ObjectId>();
                progress?.Invoke("Scanning heatmap markers for stored shade-ray hits...", 0, 0);
                int scanCount = 0, uiPumpCounter = 0;
                long uiPumpStamp = AutoCadUiPump.Timestamp();
                foreach (ObjectId id in btr)
                {
                    scanCount++;
                    AutoCadUiPump.PumpIfDue(ref uiPumpCounter, ref uiPumpStamp);
                    // Progress every 1000 scanned objects, plus the first one. The total is 0
                    // because the number of objects is not known in advance.
                    if (scanCount == 1 || (scanCount % 1000) == 0)
                    {
                        progress?.Invoke(
                            $"Scanning heatmap markers ({scanCount:N0} drawing object(s) scanned)...",
                            scanCount,
                            0);
                    }
                    Entity ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (ent == null || ent.IsErased) continue;
                    if (!string.Equals(ent.Layer, HeatmapLayer, StringComparison.OrdinalIgnoreCase)) continue;
                    heatmaps.Add(id);
                }
                heatmapCount = heatmaps.Count;

                progress?.Invoke(
                    $"Erasing existing shadow curtain faces before redraw ({heatmapCount:N0} heatmap marker(s) found)...",
                    1,
                    3);
                // Old curtains are erased even when no new face will be drawn, so a rerun never
                // leaves stale faces behind.
                cleared = WipeLayerEntities(btr, tr, ShadowCurtainLayer);
                int drawn = 0;
                int drawLoopCounter = 0;
                long drawUiPumpStamp = AutoCadUiPump.Timestamp();
                for (int i = 0; i < heatmaps.Count; i++)
                {
                    AutoCadUiPump.PumpIfDue(ref drawLoopCounter, ref drawUiPumpStamp);
                    // Progress on the first marker, every 250th marker and the last one keeps
                    // updates cheap on large sites.
                    if (i == 0 || ((i + 1) % 250) == 0 || i + 1 == heatmaps.Count)
                    {
                        progress?.Invoke(
                            $"Drawing shadow curtains from heatmap markers ({i + 1:N0}/{heatmaps.Count:N0})...",
                            i + 1,
                            heatmaps.Count);
                    }
                    Entity ent = tr.GetObject(heatmaps[i], OpenMode.ForRead, false) as Entity;
                    if (ent == null || ent.IsErased) continue;
                    // Markers without a panel entry are skipped. Because TryReadHeatmapXData
                    // returns false in that case, their hits are not counted as stored or skipped.
                    if (!TryReadHeatmapXData(
                        ent,
                        out int panelIndex,
                        out _,
                        out ShadeHeatmapRaySummary raySummary))
                        continue;
                    if (raySummary == null || raySummary.Hits == null || raySummary.Hits.Count == 0) continue;
                    // If no centre can be found, every stored hit of that marker counts as
                    // skipped.
                    if (!TryGetHeatmapMarkerCenter(
                        ent,
                        out Point3d markerCenter,
                        out double markerHalfWidth))
                    {
                        skippedHitCount += raySummary.Hits.Count;
                        continue;
                    }

                    for (int h = 0; h < raySummary.Hits.Count; h++)
                    {
                        ShadeHeatmapRayHit hit = raySummary.Hits[h];
                        // The counter rises before the cap check, so the hit that triggers the cap
                        // is counted as read even though no face is drawn for it.
                        storedHitCount++;
                        // The hard cap on faces keeps a single transaction and redraw
                        // manageable.
                        if (drawn >= ShadeShadowCurtainGeometry.DefaultMaxCurtainFaces)
                        {
                            capped = true;
                            break;
                        }
                        // The geometry helper may reject a hit, for example one whose values give
                        // no usable quad. Such hits count as skipped instead of stopping the run.
                        if (!ShadeShadowCurtainGeometry.TryBuildCurtainQuad(
                            markerCenter.X,
                            markerCenter.Y,
                            markerCenter.Z,
                            markerHalfWidth,
                            hit,
                            out ShadeShadowCurtainQuad quad))
                        {
                            skippedHitCount++;
                            continue;
                        }

                        var face = new Face(
                            new Point3d(quad.P0X, quad.P0Y, quad.P0Z),
                            new Point3d(quad.P1X, quad.P1Y, quad.P1Z),
                            new Point3d(quad.P2X, quad.P2Y, quad.P2Z),
                            new Point3d(quad.P3X, quad.P3Y, quad.P3Z),
                            true, true, true, true)
                        {
                            Layer = ShadowCurtainLayer,
                            Color = Color.FromColorIndex(ColorMethod.ByAci, AciForShadeSource(hit.Source))
                        };
                        // Each face carries its own XData with the panel index, blocker source and
                        // sun angle. The source is cleaned to one line, so the face can be traced
                        // back to its marker and ray.
                        face.XData = new ResultBuffer(
                            new TypedValue((int)DxfCode.ExtendedDataRegAppName, ShadowCurtainXDataApp),
                            new TypedValue((int)DxfCode.ExtendedDataAsciiString, "schema=1"),
                            new TypedValue((int)DxfCode.ExtendedDataAsciiString, "panel=" + panelIndex.ToString(CultureInfo.InvariantCulture)),
                            new TypedValue((int)DxfCode.ExtendedDataAsciiString, "source=" + CleanCurtainXDataValue(hit.Source)),
                            new TypedValue((int)DxfCode.ExtendedDataAsciiString, "az=" + hit.AzimuthDeg.ToString("F3", CultureInfo.InvariantCulture)),
                            new TypedValue((int)DxfCode.ExtendedDataAsciiString, "alt=" + hit.AltitudeDeg.ToString("F3", CultureInfo.InvariantCulture)));
                        btr.AppendEntity(face);
                        tr.AddNewlyCreatedDBObject(face, true);
                        drawn++;
                    }
                    // The inner break leaves only the hit loop, so this check also stops the
                    // marker loop once the cap is reached.
                    if (drawn >= ShadeShadowCurtainGeometry.DefaultMaxCurtainFaces) break;
                }
                progress?.Invoke(
                    $"Committing {drawn:N0} shadow curtain face(s) to drawing...",
                    3,
                    3);
                tr.Commit();
                return drawn;
            }
        }

        /// <summary>
        ///  Rebuilds the marker center/square half-width from the drawn
        ///  <c>LEAF-SHADE-HEATMAP</c> polyline itself, falling back to the
        ///  entity's extents.
        /// </summary>
        private static bool TryGetHeatmapMarkerCenter(
            Entity ent,
            out Point3d center,
            out double markerHalfWidth)
        {
            center = Point3d.Origin;
            markerHalfWidth = 0.0;
            // For a polyline marker the centre is the mean of its vertices at the polyline's
            // elevation. The half-width is the largest distance from that centre to a vertex.
            // Example: DrawHeatmap's square of half side 2 gives 2√2 ≈ 2.83, the corner distance.
            if (ent is Polyline poly && poly.NumberOfVertices > 0)
            {
                double sumX = 0.0, sumY = 0.0;
                int vertexCount = poly.NumberOfVertices;
                for (int i = 0; i < vertexCount; i++)
                {
                    Point2d p = poly.GetPoint2dAt(i);
                    sumX += p.X;
                    sumY += p.Y;
                }
                center = new Point3d(sumX / vertexCount, sumY / vertexCount, poly.Elevation);
                for (int i = 0; i < vertexCount; i++)
                {
                    Point2d p = poly.GetPoint2dAt(i);
                    double d = Distance2d(center.X, center.Y, p.X, p.Y);
                    if (d > markerHalfWidth) markerHalfWidth = d;
                }
                // A degenerate polyline with every vertex on the centre gets half-width 1, so
                // curtain geometry never has zero width.
                if (markerHalfWidth <= 0.0) markerHalfWidth = 1.0;
                return true;
            }

            // Fallback for other entity types: the extents centre and half of the larger extent
            // side. An exception while reading extents means no usable centre.
            try
            {
                Extents3d ext = ent.GeometricExtents;
                center = new Point3d(
                    (ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
                    (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5,
                    (ext.MinPoint.Z + ext.MaxPoint.Z) * 0.5);
                markerHalfWidth = Math.Max(
                    Math.Abs(ext.MaxPoint.X - ext.MinPoint.X),
                    Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y)) * 0.5;
                if (markerHalfWidth <= 0.0) markerHalfWidth = 1.0;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Picks a colour index by substring, checked in this order. A label containing both
        /// "Vegetation" and "Fence" gets the vegetation colour, and unknown or blank sources share
        /// the default.
        /// </summary>
        private static short AciForShadeSource(string source)
        {
            if (string.IsNullOrWhiteSpace(source)) return 5;
            if (source.IndexOf("Vegetation", StringComparison.OrdinalIgnoreCase) >= 0) return 92;
            if (source.IndexOf("Fence", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
            if (source.IndexOf("DSM", StringComparison.OrdinalIgnoreCase) >= 0) return 30;
            if (source.IndexOf("Terrain", StringComparison.OrdinalIgnoreCase) >= 0 ||
                source.IndexOf("topo", StringComparison.OrdinalIgnoreCase) >= 0) return 8;
            return 5;
        }

        /// <summary>
        /// Line breaks would split the XData string, so they become spaces. Blank sources are
        /// stored as "Unknown".
        /// </summary>
        private static string CleanCurtainXDataValue(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? "Unknown"
                : value.Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        ///  Returns the index of the panel sample closest to <paramref name="point"/>,
        ///  or -1 if <paramref name="panels"/> is empty. Also writes the 2D distance to
        ///  <paramref name="nearestDistanceDrawingUnits"/>.
        /// </summary>
        private static int FindNearestPanelIndex(
            IReadOnlyList<PanelSample> panels,
            Point3d point,
            out double nearestDistanceDrawingUnits)
        {
            // Compares squared distances and takes one square root at the end. Ties keep the lower
            // index because the comparison is strict.
            nearestDistanceDrawingUnits = double.PositiveInfinity;
            if (panels == null || panels.Count == 0) return -1;
            int bestIdx = -1;
            double bestSq = double.PositiveInfinity;
            for (int i = 0; i < panels.Count; i++)
            {
                var p = panels[i];
                double dx = p.X - point.X;
                double dy = p.Y - point.Y;
                double d = dx * dx + dy * dy;
                if (d < bestSq) { bestSq = d; bestIdx = i; }
            }
            nearestDistanceDrawingUnits = Math.Sqrt(bestSq);
            return bestIdx;
        }

        private static double Distance2d(double ax, double ay, double bx, double by)
        {
            double dx = ax - bx;
            double dy = ay - by;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// CPU replay of one panel over every profile angle. Each ray marches from the panel toward
        /// the sun and stops at the first sample where some source rises above it, when the surface
        /// has no height there, or at the maximum length. The first hits are collected with their
        /// weights for per-source attribution.
        /// </summary>
        private static ShadeExplanation ExplainPanelShade(
            PanelSample panel,
            ShadeSimulationProfile profile,
            CompositeShadingSurface surface,
            double stepDrawingUnits,
            double maxRayDrawingUnits,
            double metersPerUnit)
        {
            var explanation = new ShadeExplanation();
            if (profile?.Angles == null || surface == null || stepDrawingUnits <= 0.0 || maxRayDrawingUnits <= 0.0)
                return explanation;

            for (int a = 0; a < profile.Angles.Count; a++)
            {
                SunAngle sun = profile.Angles[a];
                explanation.AngleCount++;
                double az = sun.AzimuthDeg * Math.PI / 180.0;
                double alt = sun.AltitudeDeg * Math.PI / 180.0;
                // The weight is sin(altitude), which equals cos(zenith). Example: the sun at 30°
                // weighs 0.5 and at 60° about 0.866. Negative altitudes weigh 0.
                double weight = Math.Max(0.0, Math.Sin(alt));
                explanation.TotalWeight += weight;
                // The angle has already been counted and weighted, so an angle at or below the
                // horizon counts as unshaded instead of being left out.
                if (sun.AltitudeDeg <= 0.0) continue;

                // Azimuth is measured clockwise from +Y: sin moves in X and cos in Y, so 90°
                // points along +X. dz is the rise per step. Example: at 45° altitude a 1-unit step
                // climbs 1 unit.
                double dx = Math.Sin(az) * stepDrawingUnits;
                double dy = Math.Cos(az) * stepDrawingUnits;
                double dz = Math.Tan(alt) * stepDrawingUnits;
                // Samples start one step out, so the panel's own position is never tested. The
                // 1e-9 tolerance keeps the final sample at exactly the maximum length from being
                // lost to rounding. Example: a 400-unit ray with 1-unit steps tests 400 samples.
                for (double distance = stepDrawingUnits; distance <= maxRayDrawingUnits + 1e-9; distance += stepDrawingUnits)
                {
                    double step = distance / stepDrawingUnits;
                    double tx = panel.X + step * dx;
                    double ty = panel.Y + step * dy;
                    double tz = panel.Z + step * dz;
                    if (surface.TryExplainBlocker(tx, ty, tz, out ShadeBlockerHit hit))
                    {
                        hit.AzimuthDeg = sun.AzimuthDeg;
                        hit.AltitudeDeg = sun.AltitudeDeg;
                        hit.DistanceMeters = distance * metersPerUnit;
                        hit.OverRayMeters = (hit.BlockerZ - hit.RayZ) * metersPerUnit;
                        explanation.AddHit(hit, weight);
                        break;
                    }

                    // A missing height means the ray has left every grid, so marching further
                    // cannot find a blocker.
                    if (!surface.InterpolateZ(tx, ty).HasValue) break;
                }
            }

            explanation.FinalizeWeightedShade();
            // Sorting by distance puts the nearest blockers first, so the six examples printed by
            // the command are the closest ones.
            explanation.Hits.Sort((a, b) => a.DistanceMeters.CompareTo(b.DistanceMeters));
            return explanation;
        }

        /// <summary>
        /// Returns a summary keyed by panel index, holding only panels with at least one blocked
        /// angle. Panel indices equal list positions, which lets DrawHeatmap look summaries up by
        /// loop index. Each blocked angle is re-traced to find a source; angles where the CPU finds
        /// none raise MissedBlockerCount.
        /// </summary>
        private static Dictionary<int, ShadeHeatmapRaySummary> BuildHeatmapRayInterceptions(
            IReadOnlyList<PanelSample> panels,
            ShadeResult result,
            ShadeSimulationProfile profile,
            CompositeShadingSurface surface,
            double stepDrawingUnits,
            double maxRayDrawingUnits,
            double metersPerUnit)
        {
            var interceptions = new Dictionary<int, ShadeHeatmapRaySummary>();
            if (panels == null || result?.ShadeByPanelAndAngle == null || profile?.Angles == null ||
                surface == null || stepDrawingUnits <= 0.0 || maxRayDrawingUnits <= 0.0)
                return interceptions;

            // Limits are the smaller of the panel or angle count and the result matrix size, so a
            // result shaped differently from the inputs cannot index past either array.
            int panelLimit = Math.Min(panels.Count, result.ShadeByPanelAndAngle.GetLength(0));
            int angleLimit = Math.Min(profile.Angles.Count, result.ShadeByPanelAndAngle.GetLength(1));
            for (int p = 0; p < panelLimit; p++)
            {
                ShadeHeatmapRaySummary panelSummary = null;
                for (int a = 0; a < angleLimit; a++)
                {
                    // Angles with a shade value below 0.5 count as lit. Fractional values from the
                    // engine count as blocked only at 0.5 or more.
                    if (result.ShadeByPanelAndAngle[p, a] < 0.5) continue;
                    if (panelSummary == null)
                        panelSummary = new ShadeHeatmapRaySummary();
                    panelSummary.BlockedAngleCount++;

                    if (TraceFirstBlocker(
                        panels[p],
                        profile.Angles[a],
                        surface,
                        stepDrawingUnits,
                        maxRayDrawingUnits,
                        metersPerUnit,
                        out ShadeHeatmapRayHit hit))
                    {
                        AddNearestStoredHit(panelSummary, hit);
                    }
                    else
                    {
                        panelSummary.MissedBlockerCount++;
                    }
                }

                // Panels with no blocked angles get no entry, so their markers carry only the
                // basic XData.
                if (panelSummary != null)
                    interceptions[panels[p].Index] = panelSummary;
            }
            return interceptions;
        }

        /// <summary>
        /// Same march as ExplainPanelShade, with the same step, azimuth convention and stop rules.
        /// It returns the first blocker as a storable record, whose X and Y are the ray sample and
        /// whose over-ray height is in metres.
        /// </summary>
        private static bool TraceFirstBlocker(
            PanelSample panel,
            SunAngle angle,
            CompositeShadingSurface surface,
            double stepDrawingUnits,
            double maxRayDrawingUnits,
            double metersPerUnit,
            out ShadeHeatmapRayHit storedHit)
        {
            storedHit = null;
            if (angle == null || angle.AltitudeDeg <= 0.0) return false;

            double az = angle.AzimuthDeg * Math.PI / 180.0;
            double alt = angle.AltitudeDeg * Math.PI / 180.0;
            double dx = Math.Sin(az) * stepDrawingUnits;
            double dy = Math.Cos(az) * stepDrawingUnits;
            double dz = Math.Tan(alt) * stepDrawingUnits;

            for (double distance = stepDrawingUnits; distance <= maxRayDrawingUnits + 1e-9; distance += stepDrawingUnits)
            {
                double step = distance / stepDrawingUnits;
                double tx = panel.X + step * dx;
                double ty = panel.Y + step * dy;
                double tz = panel.Z + step * dz;
                if (surface.TryExplainBlocker(tx, ty, tz, out ShadeBlockerHit hit))
                {
                    storedHit = new ShadeHeatmapRayHit
                    {
                        Source = hit.Source,
                        X = tx,
                        Y = ty,
                        BlockerZ = hit.BlockerZ,
                        RayZ = tz,
                        AzimuthDeg = angle.AzimuthDeg,
                        AltitudeDeg = angle.AltitudeDeg,
                        DistanceMeters = distance * metersPerUnit,
                        OverRayMeters = (hit.BlockerZ - tz) * metersPerUnit
                    };
                    return true;
                }

                // Stops when the composite surface has no height at the sample, that is, once the
                // ray leaves every grid.
                if (!surface.InterpolateZ(tx, ty).HasValue) break;
            }

            return false;
        }

        /// <summary>
        /// Example: with a limit of 5 and five stored hits, a new hit at 12 m replaces the farthest
        /// one if that one is beyond 12 m; otherwise the new hit is the one dropped.
        /// </summary>
        private static void AddNearestStoredHit(ShadeHeatmapRaySummary summary, ShadeHeatmapRayHit hit)
        {
            if (summary == null || hit == null) return;
            summary.Hits.Add(hit);
            // The list is re-sorted on every add and trimmed to the MaxStoredHitsPerPanel nearest
            // hits, which bounds the XData size per marker.
            summary.Hits.Sort((a, b) => a.DistanceMeters.CompareTo(b.DistanceMeters));
            while (summary.Hits.Count > ShadeHeatmapRayXData.MaxStoredHitsPerPanel)
                summary.Hits.RemoveAt(summary.Hits.Count - 1);
        }

        /// <summary>
        /// Groups stored hits by source, counting blank sources as "Unknown", and prints the known
        /// sources in a fixed order followed by the rest. Stored hits carry no weights, so only
        /// counts and nearest distances are printed.
        /// </summary>
        private static IEnumerable<string> FormatStoredRaySourceLines(ShadeHeatmapRaySummary summary)
        {
            var stats = new Dictionary<string, ShadeSourceStats>(StringComparer.OrdinalIgnoreCase);
            if (summary?.Hits == null || summary.Hits.Count == 0) yield break;
            for (int i = 0; i < summary.Hits.Count; i++)
            {
                ShadeHeatmapRayHit hit = summary.Hits[i];
                string source = string.IsNullOrWhiteSpace(hit.Source) ? "Unknown" : hit.Source;
                if (!stats.TryGetValue(source, out ShadeSourceStats sourceStats))
                {
                    sourceStats = new ShadeSourceStats();
                    stats[source] = sourceStats;
                }
                sourceStats.Count++;
                if (hit.DistanceMeters < sourceStats.NearestMeters)
                    sourceStats.NearestMeters = hit.DistanceMeters;
            }

            string[] preferred = { "Terrain/topo", "DSM", "Vegetation", "Fence" };
            HashSet<string> emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < preferred.Length; i++)
            {
                if (!stats.TryGetValue(preferred[i], out ShadeSourceStats sourceStats)) continue;
                emitted.Add(preferred[i]);
                yield return FormatStoredRaySourceLine(preferred[i], sourceStats);
            }
            foreach (KeyValuePair<string, ShadeSourceStats> pair in stats)
            {
                if (!emitted.Contains(pair.Key))
                    yield return FormatStoredRaySourceLine(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Counts only stored hits, which are limited per panel. The count can therefore be lower
        /// than the blocked-angle total printed just before.
        /// </summary>
        private static string FormatStoredRaySourceLine(string source, ShadeSourceStats stats)
        {
            string nearest = double.IsInfinity(stats.NearestMeters)
                ? ""
                : string.Format(", nearest stored hit {0:F1}m", stats.NearestMeters);
            return string.Format("{0}: {1} stored hit(s){2}.", source, stats.Count, nearest);
        }

        #endregion

        #region Panel discovery

        /// <summary>
        ///  Discovery order:
        ///    1. "PVcase PV Modules (full frames)" — panel solids enumerated from block refs.
        ///    2. Closed polylines on the configured module layer.
        ///    3. LEAF-TRACKERS block rows, else closed LEAF-TRACKERS polylines.
        ///
        ///  Closed polylines are treated as 2D footprints. Their horizontal vertex
        ///  centroid is their XY identity; their Z is kept when not near zero,
        ///  otherwise the terrain's local Z is used. The whole set is then bound to
        ///  the terrain by its median clearance.
        /// </summary>
        private static List<PanelSample> ReadPanelCentres(Database db, TerrainGridInterpolator dtm, double metersPerUnit, out string sourceLabel)
        {
            // Each source gets its own list and indices are given per list. The list returned
            // therefore has Index equal to its position, which the heatmap and explain commands
            // rely on.
            var fromSolid = new List<PanelSample>();
            var fromModuleLayer = new List<PanelSample>();
            var fromTracker = new List<PanelSample>();
            // Set only when a tracker block row actually produced a sample. It chooses between the
            // two tracker labels when trackers end up as the source.
            bool usedLeafTrackerRows = false;
            string moduleLayer = ObteVio.Properties.Settings.Default.ModuleLayer ?? "";
            ObteVio.Panels.PanelEnumerator.PanelDefinitionCache solidPanelCache =
                new ObteVio.Panels.PanelEnumerator.PanelDefinitionCache();
            int panelReadUiCounter = 0;
            long panelReadUiStamp = AutoCadUiPump.Timestamp();

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    AutoCadUiPump.PumpIfDue(ref panelReadUiCounter, ref panelReadUiStamp);
                    // Model space is scanned once and every entity goes to at most one list. Solid
                    // panels, tracker blocks and closed polylines are sorted by type and layer in
                    // the checks below.
                    Entity ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (ent == null || ent.IsErased) continue;

                    // (a) Source-of-truth PVcase full-frame module solids.
                    if (ent is BlockReference br0
                        && string.Equals(br0.Layer, "PVcase PV Modules (full frames)",
                                         StringComparison.OrdinalIgnoreCase)
                        && ObteVio.Panels.PanelEnumerator.TryEnumeratePanels(
                            br0,
                            tr,
                            solidPanelCache,
                            out ObteVio.Panels.PanelEnumerator.PanelEnumerationResult
                                solidResult,
                            () => AutoCadUiPump.Pump())
                        && solidResult?.Panels != null)
                    {
                        // Each enumerated panel uses its world position, and its authored Z is
                        // kept unless it is near zero. The definition cache lets repeated blocks
                        // reuse the enumeration of their block definition.
                        foreach (ObteVio.Panels.PanelRef panel in solidResult.Panels)
                        {
                            Point3d wp = panel.WorldPosition;
                            fromSolid.Add(BuildPanelSample(
                                fromSolid.Count, wp.X, wp.Y, wp.Z, true, dtm, metersPerUnit));
                        }
                        continue;
                    }

                    // (b) LEAF-TRACKERS block rows read through the tracker row reader.
                    if (ent is BlockReference br
                        && string.Equals(br.Layer, "LEAF-TRACKERS", StringComparison.OrdinalIgnoreCase)
                        && TrackerRowReader.TryReadTrackerEntity(br, tr, metersPerUnit, out TrackerRowReader.TrackerEntityGeometry trackerGeometry))
                    {
                        // A tracker row adds at most one sample, the centroid of its footprint.
                        // Comparing the count detects whether AppendFootprintPanelSample accepted
                        // it.
                        int before = fromTracker.Count;
                        AppendFootprintPanelSample(
                            fromTracker,
                            trackerGeometry.Footprint,
                            br.Position.Z,
                            dtm,
                            metersPerUnit);
                        if (fromTracker.Count > before)
                            usedLeafTrackerRows = true;
                        continue;
                    }

                    // (c) Module-layer polylines or LEAF-TRACKERS polylines — read
                    //     closed outlines directly as panel footprints.
                    if (ent is Polyline poly && poly.Closed && poly.NumberOfVertices >= 3)
                    {
                        // Module-layer outlines take priority over tracker outlines. A blank
                        // module-layer setting disables this branch, so closed polylines can then
                        // only count as tracker outlines.
                        if (!string.IsNullOrWhiteSpace(moduleLayer) &&
                            string.Equals(poly.Layer, moduleLayer, StringComparison.OrdinalIgnoreCase))
                        {
                            AppendPolylinePanelSample(fromModuleLayer, poly, dtm, metersPerUnit);
                        }
                        else if (string.Equals(poly.Layer, "LEAF-TRACKERS", StringComparison.OrdinalIgnoreCase))
                        {
                            // Fallback footprints; never preempt explicit modules.
                            AppendPolylinePanelSample(fromTracker, poly, dtm, metersPerUnit);
                        }
                    }
                }
                tr.Commit();

                // Priority: PVcase full-frame modules; else module-layer polylines;
                // else LEAF-TRACKERS rows/polylines.
                if (fromSolid.Count > 0)
                {
                    // Full-frame solids win whenever any exist, even if module-layer or tracker
                    // samples were also found. Those other samples are discarded.
                    sourceLabel = BindPanelDatumToTerrain(
                        fromSolid,
                        dtm,
                        metersPerUnit,
                        $"PVcase in-block panel solids ({solidPanelCache.Built} block definition(s), " +
                        $"{solidPanelCache.Hits} cache hit(s))");
                    return fromSolid;
                }
                if (fromModuleLayer.Count > 0)
                {
                    sourceLabel = BindPanelDatumToTerrain(
                        fromModuleLayer,
                        dtm,
                        metersPerUnit,
                        $"module-layer polylines ({moduleLayer})");
                    return fromModuleLayer;
                }
                {
                    // Final fallback, also reached when every list is empty. The empty list then
                    // goes back with its label unchanged, and callers stop on a count of zero.
                    sourceLabel = BindPanelDatumToTerrain(
                        fromTracker,
                        dtm,
                        metersPerUnit,
                        usedLeafTrackerRows ? "LEAF-TRACKERS rows" : "LEAF-TRACKERS polylines");
                    return fromTracker;
                }
            }
        }

        private static void AppendPolylinePanelSample(
            List<PanelSample> panels,
            Polyline poly,
            TerrainGridInterpolator dtm,
            double metersPerUnit)
        {
            if (panels == null || poly == null || poly.NumberOfVertices < 3) return;
            var corners = new List<Point2d>(poly.NumberOfVertices);
            for (int i = 0; i < poly.NumberOfVertices; i++)
                corners.Add(poly.GetPoint2dAt(i));
            AppendFootprintPanelSample(panels, corners, poly.Elevation, dtm, metersPerUnit);
        }

        /// <summary>
        /// Reduces a footprint to one sample at the mean of its vertices, not an area centroid.
        /// Footprints with fewer than three corners are ignored.
        /// </summary>
        private static void AppendFootprintPanelSample(
            List<PanelSample> panels,
            IReadOnlyList<Point2d> corners,
            double elevation,
            TerrainGridInterpolator dtm,
            double metersPerUnit)
        {
            if (panels == null || corners == null || corners.Count < 3) return;
            double sumX = 0, sumY = 0;
            int n = corners.Count;
            for (int i = 0; i < n; i++)
            {
                Point2d v = corners[i];
                sumX += v.X;
                sumY += v.Y;
            }
            double cx = sumX / n, cy = sumY / n;
            // A near-zero elevation is read as flat 2D geometry, so its Z comes from the terrain.
            // Any other elevation is kept as modelled.
            bool preserveAuthoredZ = Math.Abs(elevation) > 1e-9;
            panels.Add(BuildPanelSample(panels.Count, cx, cy, elevation, preserveAuthoredZ, dtm, metersPerUnit));
        }

        /// <summary>
        /// Z rule: keep the authored Z when preserve is requested and it is not near zero;
        /// otherwise use terrain Z at (x, y). If the terrain has no value there, the authored Z
        /// stays, which may be 0.
        /// </summary>
        private static PanelSample BuildPanelSample(
            int index,
            double x,
            double y,
            double authoredZ,
            bool preserveAuthoredZ,
            TerrainGridInterpolator dtm,
            double metersPerUnit)
        {
            double z = authoredZ;
            if (!preserveAuthoredZ || Math.Abs(z) <= 1e-9)
            {
                double? terrainZ = VegetationMass.TryTerrainZDrawingUnits(
                    dtm,
                    new Point2d(x, y),
                    metersPerUnit);
                if (terrainZ.HasValue)
                    z = terrainZ.Value;
            }

            return new PanelSample
            {
                Index = index,
                X = x,
                Y = y,
                Z = z
            };
        }

        /// <summary>
        ///  Binds the panel set to the terrain: when the median clearance above
        ///  terrain differs from the target clearance by more than 0.25 m, all
        ///  panels are shifted by the same amount so the median matches the target.
        /// </summary>
        private static string BindPanelDatumToTerrain(
            List<PanelSample> panels,
            TerrainGridInterpolator dtm,
            double metersPerUnit,
            string sourceLabel)
        {
            // Without panels or terrain there is nothing to bind, so the label passes through
            // unchanged.
            if (panels == null || panels.Count == 0 || dtm == null)
                return sourceLabel;
            if (metersPerUnit <= 0.0) metersPerUnit = 1.0;

            var clearances = new List<double>(panels.Count);
            for (int i = 0; i < panels.Count; i++)
            {
                PanelSample p = panels[i];
                double? terrainZ = VegetationMass.TryTerrainZDrawingUnits(
                    dtm,
                    new Point2d(p.X, p.Y),
                    metersPerUnit);
                // Panels outside the terrain grid add no clearance. They are still shifted with
                // the rest below.
                if (!terrainZ.HasValue) continue;

                // Signed clearance: panels below terrain count as negative.
                clearances.Add(p.Z - terrainZ.Value);
            }
            // With no panel over the terrain no median exists, and the Z values are left as they
            // are.
            if (clearances.Count == 0) return sourceLabel;

            // Median rather than mean, so a few panels with wrong heights cannot drag the datum.
            // Example: clearances of 0.1, 0.3, 0.5 and 0.9 m give 0.4 m.
            double medianClearanceDrawingUnits = Median(clearances);
            double medianClearanceMeters = medianClearanceDrawingUnits * metersPerUnit;
            double targetClearanceMeters = ResolvePanelTargetClearanceMeters();
            double targetClearanceDrawingUnits = targetClearanceMeters / metersPerUnit;

            // Already close to the target clearance: leave the source Z alone.
            // Otherwise preserve relative shape but move the whole array to the target datum.
            if (Math.Abs(targetClearanceMeters - medianClearanceMeters) <= 0.25)
                return sourceLabel + $" (topo-bound: median clearance {medianClearanceMeters:F2}m, target {targetClearanceMeters:F2}m)";

            // One shift for all panels keeps their relative heights. Example: target 1.5 m and
            // median 0.2 m give +1.3 m, while a median of 1.4 m is within 0.25 m and is left
            // alone.
            double shiftDrawingUnits = targetClearanceDrawingUnits - medianClearanceDrawingUnits;
            for (int i = 0; i < panels.Count; i++)
                panels[i].Z += shiftDrawingUnits;

            return sourceLabel + $" (auto topo-bound: shifted {(shiftDrawingUnits * metersPerUnit):F2}m to target " +
                   $"{targetClearanceMeters:F2}m clearance; raw median clearance {medianClearanceMeters:F2}m)";
        }

        /// <summary>
        /// Target clearance for datum binding: the torque-tube height from drawing properties when
        /// it is above 0 and below 20 m, otherwise 1.5 m. A failure reading the settings also falls
        /// back to 1.5 m.
        /// </summary>
        private static double ResolvePanelTargetClearanceMeters()
        {
            try
            {
                DrawingProperties props = new DrawingProperties();
                var snapshot = props.Default;
                double configured = snapshot?.TorqueTubeHeightM ?? 0.0;
                if (configured > 0.0 && configured < 20.0) return configured;
            }
            catch
            {
                // Keep this advisory; coordinate reading must not fail.
            }
            return 1.5;
        }

        /// <summary>
        /// Sorts the caller's list in place; the only caller passes a local list. An odd count
        /// returns the middle value and an even count the mean of the two middle values.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values == null || values.Count == 0) return 0.0;
            values.Sort();
            int mid = values.Count / 2;
            if ((values.Count & 1) == 1) return values[mid];
            return (values[mid - 1] + values[mid]) * 0.5;
        }
        #endregion

        #region Surface masses

        /// <summary>
        ///  Reads closed 2D vegetation polygons as surface masses. These are
        ///  intentionally read separately from panel discovery: a vegetation
        ///  rectangle is not a panel. Its height is added to local terrain Z.
        /// </summary>
        private static List<VegetationSurfaceRegion> ReadVegetationSurfaceRegions(Database db)
        {
            // Vegetation comes only from the shading-vegetation layer. Entities need a positive
            // height and at least three distinct vertices after NormalizeClosedVertices.
            var regions = new List<VegetationSurfaceRegion>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, transform) =>
                {
                    if (ent == null) return;
                    if (!string.Equals(ent.Layer, "LEAF-PVCASE-SHADING-VEGETATION", StringComparison.OrdinalIgnoreCase))
                        return;
                    if (!VegetationMass.TryReadHeightDrawingUnits(ent, out double heightDrawing)
                        || heightDrawing <= 0.0)
                        return;
                    if (!CivilDrawingTraversal.TryReadLinearVertices(
                        ent,
                        tr,
                        transform,
                        false,
                        out List<Point2d> raw,
                        out bool singleSpan))
                    {
                        return;
                    }
                    // Raw vertices come from the traversal with their block transform applied.
                    // Normalising them into a closed ring gives PointInPolygon a well-formed loop.
                    List<Point2d> vertices = VegetationMass.NormalizeClosedVertices(raw, singleSpan);
                    if (vertices.Count < 3) return;
                    regions.Add(new VegetationSurfaceRegion
                    {
                        Vertices = vertices,
                        HeightDrawingUnits = heightDrawing,
                        HeightSamples = VegetationMass.ReadHeightSamples(ent, tr),
                        Bounds = ComputeBounds(vertices)
                    });
                });
                tr.Commit();
                return regions;
            }
        }

        /// <summary>
        /// Grows an Empty-like box over the vertices. An empty list stays inverted, fails IsValid
        /// and is never indexed.
        /// </summary>
        private static Bounds2d ComputeBounds(IReadOnlyList<Point2d> vertices)
        {
            var b = new Bounds2d
            {
                MinX = double.PositiveInfinity,
                MinY = double.PositiveInfinity,
                MaxX = double.NegativeInfinity,
                MaxY = double.NegativeInfinity
            };
            for (int i = 0; i < vertices.Count; i++)
            {
                Point2d v = vertices[i];
                if (v.X < b.MinX) b.MinX = v.X;
                if (v.X > b.MaxX) b.MaxX = v.X;
                if (v.Y < b.MinY) b.MinY = v.Y;
                if (v.Y > b.MaxY) b.MaxY = v.Y;
            }
            return b;
        }

        /// <summary>
        /// Even-odd ray casting: each edge that straddles the point's Y and crosses to the right of
        /// it toggles inside. Example: square (0,0)–(2,2) and point (1,1) cross only the right
        /// edge, so the point is inside.
        /// </summary>
        private static bool PointInPolygon(IReadOnlyList<Point2d> vertices, Point2d point)
        {
            bool inside = false;
            int n = vertices != null ? vertices.Count : 0;
            if (n < 3) return false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Point2d a = vertices[i];
                Point2d b = vertices[j];
                // The straddle test already excludes horizontal edges, so the 1e-12 denominator
                // substitute is only there to keep the division defined.
                if (((a.Y > point.Y) != (b.Y > point.Y)) &&
                    point.X < (b.X - a.X) * (point.Y - a.Y) / ((b.Y - a.Y) == 0.0 ? 1e-12 : (b.Y - a.Y)) + a.X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        #endregion

        #region Heatmap rendering

        /// <summary>
        ///  Draws per-panel square polylines at panel centre on `LEAF-SHADE-HEATMAP`,
        ///  coloured by the shade-loss gradient bin of each panel's irradiance-weighted
        ///  shade. Each marker carries its shade fraction, loss bin and stored ray
        ///  interceptions as XData.
        /// </summary>
        private static int DrawHeatmap(
            Database db,
            IReadOnlyList<PanelSample> panels,
            ShadeResult result,
            IReadOnlyDictionary<int, ShadeHeatmapRaySummary> rayInterceptions,
            out int cleared)
        {
            cleared = 0;
            // Heatmap output happens in one locked transaction: make sure the layer and
            // application are registered, erase the old markers, then add one marker per panel.
            // Nothing is committed if an exception occurs before Commit.
            using (DocumentLock docLock = ApplicationManager.DocumentManager.MdiActiveDocument.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                EnsureLayer(tr, db, HeatmapLayer, 7);
                EnsureRegApp(tr, db, ShadeSimXDataApp);
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // Markers are erased by layer in the current space, so anything a user draws on
                // this layer is also erased on the next run.
                cleared = WipeLayerEntities(btr, tr, HeatmapLayer);
                int drawn = 0;

                for (int i = 0; i < panels.Count; i++)
                {
                    double shade = result.PanelIrradianceWeightedShade[i];
                    // Gradient bins take a percentage, so the 0–1 fraction is multiplied by 100.
                    // The same bin index is also stored in XData as lossbin.
                    int binIdx = ShadeLossGradient.GetBinIndex(shade * 100.0);
                    var (r, g, b) = ShadeLossGradient.GetColorForBin(binIdx);

                    // Fixed 2-unit half-width marker in drawing units.
                    double half = 2.0;

                    double px = panels[i].X;
                    double py = panels[i].Y;
                    double pz = panels[i].Z;

                    // A 4×4-unit square at the panel's Z. The size does not depend on the real
                    // panel size or on drawing units.
                    var pl = new Polyline(4);
                    pl.AddVertexAt(0, new Point2d(px - half, py - half), 0, 0, 0);
                    pl.AddVertexAt(1, new Point2d(px + half, py - half), 0, 0, 0);
                    pl.AddVertexAt(2, new Point2d(px + half, py + half), 0, 0, 0);
                    pl.AddVertexAt(3, new Point2d(px - half, py + half), 0, 0, 0);
                    pl.Closed = true;
                    pl.Layer = HeatmapLayer;
                    pl.Elevation = pz;
                    pl.Color = Color.FromRgb((byte)r, (byte)g, (byte)b);

                    // The registered-application item must come first; the key=value strings
                    // follow. TryReadHeatmapXData parses panel and shade back, and
                    // ShadeHeatmapRayXData.Decode reads the encoded ray strings appended after
                    // them.
                    var xBufferValues = new List<TypedValue>
                    {
                        new TypedValue((int)DxfCode.ExtendedDataRegAppName, ShadeSimXDataApp),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, "schema=1"),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, "panel=" + panels[i].Index.ToString(CultureInfo.InvariantCulture)),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, "shade=" + shade.ToString("F6", CultureInfo.InvariantCulture)),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, "lossbin=" + binIdx.ToString(CultureInfo.InvariantCulture))
                    };
                    // Lookup by loop position works because panel Index equals list position, and
                    // BuildHeatmapRayInterceptions keyed its summaries by Index.
                    if (rayInterceptions != null &&
                        rayInterceptions.TryGetValue(i, out ShadeHeatmapRaySummary raySummary))
                    {
                        foreach (string rayValue in ShadeHeatmapRayXData.Encode(raySummary))
                            xBufferValues.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, rayValue));
                    }
                    pl.XData = new ResultBuffer(xBufferValues.ToArray());

                    btr.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    drawn++;
                }
                tr.Commit();
                return drawn;
            }
        }

        /// <summary>
        ///  Erase every entity sitting on <paramref name="layerName"/>, so a rerun
        ///  replaces the prior result rather than stacking on top of it.
        /// </summary>
        private static int WipeLayerEntities(BlockTableRecord btr, Transaction tr, string layerName)
        {
            // Returns 0 for missing inputs or a blank layer name, so a mistake can never erase
            // every entity.
            if (btr == null || tr == null || string.IsNullOrWhiteSpace(layerName)) return 0;
            var ids = new List<ObjectId>();
            // IDs are collected first and erased afterwards, so the block record's enumeration is
            // not disturbed while entities change.
            foreach (ObjectId id in btr)
            {
                Entity ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (ent == null || ent.IsErased) continue;
                if (!string.Equals(ent.Layer, layerName, StringComparison.OrdinalIgnoreCase)) continue;
                ids.Add(id);
            }

            int erased = 0;
            // Each entity is reopened for write and skipped if it is already erased. The count
            // returned is the number this call erased.
            for (int i = 0; i < ids.Count; i++)
            {
                Entity ent = tr.GetObject(ids[i], OpenMode.ForWrite, false) as Entity;
                if (ent == null || ent.IsErased) continue;
                ent.Erase();
                erased++;
            }
            return erased;
        }

        /// <summary>Ensure a layer exists with the given name + colour. No-op if present.</summary>
        private static void EnsureLayer(Transaction tr, Database db, string name, short color)
        {
            // The table is opened for read and upgraded only when a layer must be added. An
            // existing layer keeps its colour even if it differs from the requested one.
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (lt.Has(name)) return;
            lt.UpgradeOpen();
            LayerTableRecord ltr = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, color) };
            lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
        }

        /// <summary>
        /// AutoCAD rejects XData for an application name that is not in the RegApp table, so both
        /// XData writers call this before attaching XData in the same transaction.
        /// </summary>
        private static void EnsureRegApp(Transaction tr, Database db, string appName)
        {
            if (tr == null || db == null || string.IsNullOrWhiteSpace(appName)) return;
            RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (rat.Has(appName)) return;
            rat.UpgradeOpen();
            RegAppTableRecord record = new RegAppTableRecord { Name = appName };
            rat.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        #endregion

        #region Output dir + profile + run state

        /// <summary>
        /// Fixed subfolder of the user's temp directory. CreateDirectory does nothing when the
        /// folder already exists, so each run can call it freely.
        /// </summary>
        private static string EnsureOutputDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "leaf-shade");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        ///  Select an adaptive full-year shade profile. Smaller arrays use the
        ///  10-degree grid because the per-panel ray cost is small, while larger
        ///  arrays compact to bounded ray workloads so the command remains usable.
        /// </summary>
        private static ShadeSimulationProfile SelectShadeSimulationProfile(int panelCount)
        {
            // Four fixed tiers by panel count. Larger sites get coarser angle grids and longer
            // steps while keeping the same 400 m maximum ray. Only the smallest tier passes true
            // as the last grid argument.
            if (panelCount <= 300)
            {
                List<SunAngle> grid = ShadingEngine.MakeSunAngleGrid(10.0, 10.0, 5.0, 85.0, true);
                return CreateProfile("full", grid, 1.0, 400.0, panelCount);
            }

            // Example: 301 to 1500 panels use a 3 m step, about 134 samples per 400 m ray instead
            // of 400.
            if (panelCount <= 1500)
            {
                List<SunAngle> grid = ShadingEngine.MakeSunAngleGrid(15.0, 10.0, 5.0, 85.0, false);
                return CreateProfile("balanced", grid, 3.0, 400.0, panelCount);
            }

            if (panelCount <= 5000)
            {
                List<SunAngle> grid = ShadingEngine.MakeSunAngleGrid(20.0, 15.0, 5.0, 80.0, false);
                return CreateProfile("large-site", grid, 5.0, 400.0, panelCount);
            }

            {
                // Sites above 5000 panels use a 10 m step and a narrower 10–70° altitude band, so
                // each ray needs only 40 samples.
                List<SunAngle> grid = ShadingEngine.MakeSunAngleGrid(30.0, 20.0, 10.0, 70.0, false);
                return CreateProfile("very-large-site", grid, 10.0, 400.0, panelCount);
            }
        }

        /// <summary>
        /// Packs the settings and computes the probe estimate. A step below 0.1 m is treated as 0.1
        /// m, so the step count stays finite.
        /// </summary>
        private static ShadeSimulationProfile CreateProfile(
            string name,
            List<SunAngle> angles,
            double rayStepMeters,
            double maxRayMeters,
            int panelCount)
        {
            // Example: 400 m at 3 m per step is 133.3, rounded up to 134 steps.
            int stepCount = (int)Math.Ceiling(maxRayMeters / Math.Max(0.1, rayStepMeters));
            // Multiplying in long avoids int overflow. Example: 5000 panels × 60 angles × 80 steps
            // is 24 million, and larger sites can go well past the int range.
            long estimated = (long)Math.Max(0, panelCount) * Math.Max(0, angles?.Count ?? 0) * Math.Max(0, stepCount);
            return new ShadeSimulationProfile
            {
                Name = name,
                Angles = angles ?? new List<SunAngle>(),
                RayStepMeters = rayStepMeters,
                MaxRayMeters = maxRayMeters,
                EstimatedRaySamples = estimated
            };
        }

        #endregion
    }
}

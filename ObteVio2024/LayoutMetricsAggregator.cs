/*
 * Builds the headline metrics for a drawing: frame, module, kWp and pile totals, boundary area,
 * coverage ratio, frame-type groups, tracker geometry and per-area figures. Compute reads tracker
 * rows first and derives a square-meter scale from the row coverage they report. It passes the
 * rows to the BOM calculator and averages their geometry, falling back to the active preset. It
 * then sums closed model-space polylines by layer for the boundary area, and finally repeats the
 * row work inside each stored PV area. The settings helpers swallow exceptions and return defaults
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    // Profile-aware headline metrics for the current drawing. Trackers come from
    // durable LEAF-TRACKERS/XData rows when present, with portrait fallback for
    // existing older layouts. Area comes from only LEAF-trusted closed boundaries.
    public static class LayoutMetricsAggregator
    {
        /// <summary>
        /// Matched case-insensitively in SumPolylineAreas. Closed polylines on this layer supply
        /// the boundary whenever tracker rows report coverage in drawing units.
        /// </summary>
        private const string PvcaseBoundaryLayerName = "PVcase PV Area";

        public class LayoutMetrics
        {
            public int Frames;
            public int Modules;
            public double KwpTotal;
            public int Piles;
            public double BoundaryAreaSqM;
            /// <summary>
            /// Stays null when the boundary area is zero. Otherwise it is capped at 1.0.
            /// </summary>
            public double? CoverageRatio;
            public List<FrameTypeMetric> FrameTypes = new List<FrameTypeMetric>();
            public List<AreaMetric> AreaMetrics = new List<AreaMetric>();
            /// <summary>
            /// Averaged from rows that carry geometry, otherwise taken from a fixed-tilt preset,
            /// otherwise left null.
            /// </summary>
            public TrackerGeometryMetric TrackerGeometry;
        }

        public class FrameTypeMetric
        {
            public int ModuleSlots;
            /// <summary>
            /// Equals ModuleSlots / 6 when ModuleSlots is positive and divisible by 6, else 0. For
            /// example, 84 slots gives 14 and 80 slots gives 0.
            /// </summary>
            public int StringCount;
            public int Count;
            public int ModulePowerWatts;
            /// <summary>
            /// Null when the grouped rows have a negative PileCountOverride.
            /// </summary>
            public int? PilesPerFrame;
        }

        public class AreaMetric
        {
            public string Name;
            public string SubAreaId;
            public int FrameCount;
            public int Modules;
            public double KwpTotal;
            public double BoundaryAreaSqM;
            public double CoveredAreaSqM;
            public double? CoverageRatio;
            /// <summary>
            /// Weighted by module slots. Null when no row in the area has a positive GCR.
            /// </summary>
            public double? GcrRatio;
            /// <summary>
            /// Taken from rows with a positive pitch. When there are none, both MinPitchM and
            /// MaxPitchM fall back to the area's PitchOverrideM.
            /// </summary>
            public double MinPitchM;
            public double MaxPitchM;
            public List<FrameTypeMetric> FrameTypes = new List<FrameTypeMetric>();
        }

        public class TrackerGeometryMetric
        {
            public double AverageTiltDeg;
            public double AxisAzimuthDeg;
            public double RomMinDeg;
            public double RomMaxDeg;
            public double HeightAtLowPoseM;
            public double HeightAtHighPoseM;
            public double MaxNsSlopePct;
            public double MaxRowToRowEwSlopePct;
            /// <summary>
            /// Averaged only over rows where both source heights are positive. SourceHeightUnits is
            /// the first non-blank unit among those rows.
            /// </summary>
            public double SourceHeightAtLowPose;
            public double SourceHeightAtHighPose;
            public string SourceHeightUnits = "";
        }

        // PVcase convention: polylines are CLOSED when they represent an area
        // (boundary) and OPEN when they represent a pile-row line. Only closed
        // lwpolylines contribute to area.
        public static LayoutMetrics Compute(Database db)
        {
            var layoutMetrics = new LayoutMetrics();
            // A null database yields zero counts, an empty boundary area, and a null coverage
            // ratio and geometry.
            if (db == null) return layoutMetrics;

            double metersPerUnit = MetersPerUnit(db);
            double metersPerUnitSq = metersPerUnit * metersPerUnit;

            var trackerRows = TrackerRowReader.ReadTrackerRows(db, metersPerUnit);
            // Negative per-row coverage is clamped to zero so it cannot reduce the total.
            double measuredBoundarySqM = trackerRows.Sum(r => Math.Max(0, r.CoverageAreaSqM));
            double measuredBoundaryDrawingSq = trackerRows.Sum(r => Math.Max(0, r.CoverageAreaDrawingUnitsSq));
            // True whenever any row reports coverage in drawing units. SumPolylineAreas then
            // prefers the PVcase boundary layer.
            bool measuredUnitsAreFeet = measuredBoundaryDrawingSq > 0;
            // Square meters per drawing unit² as implied by the rows. For example, 1000 m² over
            // 10764 units² gives about 0.0929. Without row data it falls back to the squared
            // metersPerUnit.
            double measuredSqM = measuredBoundaryDrawingSq > 0
                ? measuredBoundarySqM / measuredBoundaryDrawingSq
                : metersPerUnitSq;

            TrackerModuleSpec module = ReadStoredModule();
            if (trackerRows.Count > 0)
            {
                // BuildAreaMetrics passes the same 5.0 argument, so headline and per-area BOMs are
                // computed alike.
                TrackerBomResult bom = TrackerBomCalculator.Compute(trackerRows, module, 5.0);
                layoutMetrics.Frames = bom.TotalRows;
                layoutMetrics.Modules = bom.TotalModules;
                layoutMetrics.KwpTotal = bom.TotalDcCapacityKwp;
                layoutMetrics.Piles = bom.TotalPiles;
                layoutMetrics.FrameTypes = BuildFrameTypes(trackerRows, module);
                layoutMetrics.TrackerGeometry = BuildImportedTrackerGeometry(trackerRows);
            }

            if (layoutMetrics.TrackerGeometry == null)
            {
                // Runs both when there are no rows and when no row has geometry.
                layoutMetrics.TrackerGeometry = BuildPresetTrackerGeometry(ReadActivePreset());
            }

            SumPolylineAreas(db, measuredUnitsAreFeet, out double polyBoundaryDrawingSq,
                             out double polyTrackerDrawingSq, out bool boundaryUsesPvcaseUnits);

            // A PVcase boundary is converted with the row-derived factor, and any other boundary
            // with metersPerUnitSq. For example, 1000 units² × 0.0929 gives 92.9 m².
            double polyBoundarySqM = polyBoundaryDrawingSq * (boundaryUsesPvcaseUnits ? measuredSqM : metersPerUnitSq);
            // Tracker and module polylines always use the drawing's own scale.
            double polyTrackerSqM = polyTrackerDrawingSq * metersPerUnitSq;

            double boundarySqM = polyBoundarySqM;
            // Covered area is the row coverage. The closed tracker or module polylines are used
            // only when no row reports area, so the same ground is not counted twice.
            double coveredSqM = measuredBoundarySqM > 0 ? measuredBoundarySqM : polyTrackerSqM;

            layoutMetrics.BoundaryAreaSqM = boundarySqM;
            if (boundarySqM > 0)
                layoutMetrics.CoverageRatio = Math.Min(coveredSqM / boundarySqM, 1.0);

            var areas = PvAreaStore.LoadForDisplay(db);
            // Skipped when no areas are stored, which leaves AreaMetrics as the empty list.
            if (areas.Count > 0)
                layoutMetrics.AreaMetrics = BuildAreaMetrics(db, areas, trackerRows, module, metersPerUnitSq, measuredSqM);

            return layoutMetrics;
        }

        /// <summary>
        /// Only closed polylines with at least three vertices count. Tracker and module layers feed
        /// trackerDrawingSq. The PVcase boundary layer feeds its own sum, and also the measured sum
        /// when it is not preferred. All remaining non-LEAF layers feed the measured sum. After the
        /// scan, the PVcase sum wins only if it is preferred and positive.
        /// </summary>
        private static void SumPolylineAreas(Database db, bool preferPvcaseBoundary, out double boundaryDrawingSq,
                                             out double trackerDrawingSq, out bool boundaryUsesPvcaseUnits)
        {
            boundaryDrawingSq = 0;
            trackerDrawingSq = 0;
            boundaryUsesPvcaseUnits = false;
            double measuredBoundarySq = 0;
            double pvcaseBoundarySq = 0;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                // An early exit here leaves every out value at zero and the units flag false.
                if (bt == null) { tr.Commit(); return; }
                var space = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                if (space == null) { tr.Commit(); return; }

                foreach (ObjectId entId in space)
                {
                    var pl = tr.GetObject(entId, OpenMode.ForRead) as Polyline;
                    if (pl == null || !pl.Closed) continue;
                    if (pl.NumberOfVertices < 3) continue;  // degenerate

                    // The absolute value ensures that no area can subtract from a sum.
                    double area = Math.Abs(pl.Area);  // drawing units²
                    string layer = pl.Layer ?? "";

                    if (string.Equals(layer, "LEAF-TRACKERS", StringComparison.OrdinalIgnoreCase))
                    {
                        trackerDrawingSq += area;
                    }
                    else if (string.Equals(layer, "PVcase PV Modules (full frames)", StringComparison.OrdinalIgnoreCase))
                    {
                        trackerDrawingSq += area;
                    }
                    else if (string.Equals(layer, PvcaseBoundaryLayerName, StringComparison.OrdinalIgnoreCase))
                    {
                        pvcaseBoundarySq += area;
                        if (!preferPvcaseBoundary) measuredBoundarySq += area;
                    }
                    else if (!layer.StartsWith("LEAF-", StringComparison.OrdinalIgnoreCase))
                    {
                        // Trusted ordinary polylines only. Never derive the
                        // denominator by subtracting rows, roads, or modules.
                        measuredBoundarySq += area;
                    }
                    // Other LEAF-* layers excluded.
                }

                tr.Commit();
            }

            // When the PVcase layer is preferred but holds no area, the result falls back to the
            // measured sum. The PVcase layer was not added to that sum, but it is zero in this
            // case anyway.
            if (preferPvcaseBoundary && pvcaseBoundarySq > 0)
            {
                boundaryDrawingSq = pvcaseBoundarySq;
                boundaryUsesPvcaseUnits = true;
            }
            else
            {
                boundaryDrawingSq = measuredBoundarySq;
            }
        }

        /// <summary>
        /// The resolver's result is used only when it is above 1e-12. A failure or a non-positive
        /// value falls through to the feet setting, which gives 0.3048, and finally to 1.0.
        /// </summary>
        private static double MetersPerUnit(Database db)
        {
            double mpu = 0;
            try { mpu = DrawingScaleResolver.ResolveMetersPerUnit(db); } catch { }
            if (mpu > 1e-12) return mpu;
            try
            {
                if (new DrawingProperties().Default.DrawingUnitIsFeet) return 0.3048;
            }
            catch { }
            return 1.0;
        }

        // Reads the active module from the drawing settings; falls back to a
        // default module spec if that fails.
        private static TrackerModuleSpec ReadStoredModule()
        {
            try
            {
                var props = new DrawingProperties().Default;
                return ModuleCommand.GetActiveModule(props);
            }
            catch
            {
                return new TrackerModuleSpec();
            }
        }

        /// <summary>
        /// Returns null on any failure, which makes BuildPresetTrackerGeometry return null as well.
        /// </summary>
        private static FramePreset ReadActivePreset()
        {
            try { return new FramePresetStore().GetActive(); }
            catch { return null; }
        }

        /// <summary>
        /// Uses plain unweighted averages over the rows flagged with geometry. Returns null when
        /// there are no such rows, which lets Compute try the preset.
        /// </summary>
        private static TrackerGeometryMetric BuildImportedTrackerGeometry(IReadOnlyList<TrackerRow> rows)
        {
            var geometryRows = rows?
                .Where(r => r.HasTrackerGeometry)
                .ToList();
            if (geometryRows == null || geometryRows.Count == 0)
                return null;

            var metric = new TrackerGeometryMetric
            {
                AverageTiltDeg = geometryRows.Average(r => r.TiltDegrees),
                AxisAzimuthDeg = geometryRows.Average(r => r.AxisAzimuthDeg),
                RomMinDeg = geometryRows.Average(r => r.RomMinDeg),
                RomMaxDeg = geometryRows.Average(r => r.RomMaxDeg),
                HeightAtLowPoseM = geometryRows.Average(r => r.HeightAtLowPoseM),
                HeightAtHighPoseM = geometryRows.Average(r => r.HeightAtHighPoseM),
                MaxNsSlopePct = geometryRows.Average(r => r.MaxNsSlopePct),
                MaxRowToRowEwSlopePct = geometryRows.Average(r => r.MaxRowToRowEwSlopePct)
            };

            // Rows missing either source height are excluded so that zeros do not pull the
            // averages down.
            var sourceRows = geometryRows
                .Where(r => r.SourceHeightAtLowPose > 0 && r.SourceHeightAtHighPose > 0)
                .ToList();
            if (sourceRows.Count > 0)
            {
                metric.SourceHeightUnits = sourceRows
                    .Select(r => r.SourceHeightUnits ?? "")
                    .FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)) ?? "";
                metric.SourceHeightAtLowPose = sourceRows.Average(r => r.SourceHeightAtLowPose);
                metric.SourceHeightAtHighPose = sourceRows.Average(r => r.SourceHeightAtHighPose);
            }

            return metric;
        }

        private static TrackerGeometryMetric BuildPresetTrackerGeometry(FramePreset preset)
        {
            // Only fixed-tilt presets produce geometry. Any other framing type, or no preset at all,
            // leaves TrackerGeometry null.
            if (preset == null || preset.FramingType != FramingType.FixedTilt) return null;

            return new TrackerGeometryMetric
            {
                AverageTiltDeg = preset.TiltDegrees,
                AxisAzimuthDeg = preset.AxisAzimuthDeg,
                RomMinDeg = preset.RomMinDeg,
                RomMaxDeg = preset.RomMaxDeg,
                HeightAtLowPoseM = preset.HeightAtLowPoseM,
                HeightAtHighPoseM = preset.HeightAtHighPoseM,
                MaxNsSlopePct = preset.MaxNsSlopePct,
                MaxRowToRowEwSlopePct = preset.MaxRowToRowEwSlopePct
            };
        }

        /// <summary>
        /// Rows are grouped by slot count, effective module power and pile override. Rows without
        /// their own power use the module's PmaxW rounded, so 545.4 becomes 545. Equal slot counts
        /// with different power form separate entries. OrderBy is stable, so such ties keep their
        /// first-seen order.
        /// </summary>
        private static List<FrameTypeMetric> BuildFrameTypes(IReadOnlyList<TrackerRow> rows, TrackerModuleSpec module)
        {
            return rows
                .GroupBy(r =>
                {
                    int power = r.ModulePowerWatts > 0 ? r.ModulePowerWatts : (int)Math.Round(module.PmaxW);
                    int? piles = r.PileCountOverride >= 0 ? r.PileCountOverride : null;
                    return (r.ModuleSlots, power, piles);
                })
                .OrderBy(g => g.Key.ModuleSlots)
                .Select(g => new FrameTypeMetric
                {
                    ModuleSlots = g.Key.ModuleSlots,
                    StringCount = g.Key.ModuleSlots > 0 && g.Key.ModuleSlots % 6 == 0 ? g.Key.ModuleSlots / 6 : 0,
                    Count = g.Count(),
                    ModulePowerWatts = g.Key.power,
                    PilesPerFrame = g.Key.piles
                })
                .ToList();
        }

        /// <summary>
        /// Each area filters the full row list on its own, so a row can count in more than one area
        /// if boundaries overlap. Areas without a boundary snapshot are skipped entirely.
        /// </summary>
        private static List<AreaMetric> BuildAreaMetrics(Database db, IReadOnlyList<PvArea> areas, IReadOnlyList<TrackerRow> rows,
                                                         TrackerModuleSpec module, double unitSqToSqM, double pvcaseUnitSqToSqM)
        {
            var result = new List<AreaMetric>();
            if (areas == null || rows == null) return result;

            foreach (var area in areas)
            {
                if (area == null || !PvAreaStore.TryGetBoundarySnapshot(db, area.BoundaryId, out PvAreaStore.BoundarySnapshot boundary))
                    continue;

                var areaRows = rows.Where(r => RowIsInsideBoundary(r, boundary)).ToList();
                TrackerBomResult bom = TrackerBomCalculator.Compute(areaRows, module, 5.0);
                // The scale is chosen per boundary, in the same way Compute picks between the
                // row-derived factor and the drawing scale.
                double boundarySqM = boundary.AreaDrawingSq * (boundary.UsesPvcaseUnits ? pvcaseUnitSqToSqM : unitSqToSqM);
                // Covered area comes only from row coverage, never from polylines.
                double coveredSqM = areaRows.Sum(r => Math.Max(0, r.CoverageAreaSqM));
                var pitchedRows = areaRows.Where(r => r.PitchMeters > 0).ToList();

                result.Add(new AreaMetric
                {
                    Name = string.IsNullOrWhiteSpace(area.Name) ? "Area" : area.Name,
                    SubAreaId = area.SubAreaId,
                    FrameCount = bom.TotalRows,
                    Modules = bom.TotalModules,
                    KwpTotal = bom.TotalDcCapacityKwp,
                    BoundaryAreaSqM = boundarySqM,
                    CoveredAreaSqM = coveredSqM,
                    CoverageRatio = boundarySqM > 0 ? Math.Min(coveredSqM / boundarySqM, 1.0) : null,
                    GcrRatio = WeightedAverage(areaRows.Where(r => r.GcrRatio > 0), r => r.GcrRatio, r => Math.Max(1, r.ModuleSlots)),
                    MinPitchM = pitchedRows.Count > 0 ? pitchedRows.Min(r => r.PitchMeters) : area.PitchOverrideM,
                    MaxPitchM = pitchedRows.Count > 0 ? pitchedRows.Max(r => r.PitchMeters) : area.PitchOverrideM,
                    FrameTypes = BuildFrameTypes(areaRows, module)
                });
            }

            return result;
        }

        /// <summary>
        /// A row is inside if its center, its axis start or its axis midpoint lies in the boundary.
        /// The bounding-box test runs first, and the polygon test runs only when that test passes.
        /// A missing Bounds means no row matches.
        /// </summary>
        private static bool RowIsInsideBoundary(TrackerRow row, PvAreaStore.BoundarySnapshot boundary)
        {
            if (boundary?.Bounds == null) return false;
            var points = new[]
            {
                (row.CenterX, row.CenterY),
                row.AxisStart,
                ((row.AxisStart.Item1 + row.AxisEnd.Item1) * 0.5, (row.AxisStart.Item2 + row.AxisEnd.Item2) * 0.5)
            };
            foreach (var p in points)
            {
                if (boundary.Bounds.Contains(p.Item1, p.Item2) &&
                    PvAreaStore.PointInPolygon((p.Item1, p.Item2), boundary.Vertices))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Non-positive weights are skipped. Returns null when the total weight is zero, as happens
        /// with an empty input.
        /// </summary>
        private static double? WeightedAverage(IEnumerable<TrackerRow> rows, Func<TrackerRow, double> value, Func<TrackerRow, int> weight)
        {
            double weighted = 0;
            double totalWeight = 0;
            foreach (var row in rows)
            {
                int w = Math.Max(0, weight(row));
                if (w == 0) continue;
                weighted += value(row) * w;
                totalWeight += w;
            }
            return totalWeight > 0 ? weighted / totalWeight : null;
        }
    }
}

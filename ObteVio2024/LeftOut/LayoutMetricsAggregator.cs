/*
 * Builds a read-only summary of the layout. Compute reads tracker rows with a meters-per-unit
 * scale and takes BOM totals from TrackerBomCalculator. It groups the rows into frame types and
 * averages their tracker geometry, falling back to the active frame preset. Closed model-space
 * polylines supply a boundary area and a covered area for the site-wide coverage ratio, and each
 * persisted PV area is then scored against the rows lying inside its boundary. Areas use one of
 * two square-meter factors: the scale squared for ordinary drawing units, or a ratio derived from
 * the rows when trackers report their own drawing-unit area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    /// <summary>
    /// Read-only summary of the current layout. Every value comes from
    /// geometry and BOM data already present in this drawing: imported/drawn
    /// trackers plus closed boundary polylines.
    /// </summary>
    public static class LayoutMetricsAggregator
    {
        /// <summary>
        /// The boundary layer is preferred only when the tracker rows report drawing-unit area, so
        /// the boundary converts with the same factor as those rows.
        /// </summary>
        private const string PvcaseBoundaryLayerName = "PVcase PV Area";

        /// <summary>
        /// Site-wide totals. CoverageRatio stays null when there is no boundary area, and
        /// TrackerGeometry stays null when neither the rows nor the preset supply geometry.
        /// </summary>
        public class LayoutMetrics
        {
            public int Frames;
            public int Modules;
            public double KwpTotal;
            public int Piles;
            public double BoundaryAreaSqM;
            public double? CoverageRatio;
            public TrackerGeometryMetric TrackerGeometry;
            public List<FrameTypeMetric> FrameTypes = new List<FrameTypeMetric>();
            public List<AreaMetric> AreaMetrics = new List<AreaMetric>();
        }

        /// <summary>
        /// One group of rows sharing slot count, module power and pile override; StringCount is
        /// nonzero only when the slots divide evenly by six.
        /// </summary>
        public class FrameTypeMetric
        {
            public int ModuleSlots;
            public int StringCount;
            public int Count;
            public int ModulePowerWatts;
            public int? PilesPerFrame;
        }

        /// <summary>
        /// Metrics for one persisted PV area. Pitch bounds come from the area's own rows, or from
        /// the area's override when no row has a pitch.
        /// </summary>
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
            public double? GcrRatio;
            public double MinPitchM;
            public double MaxPitchM;
            public List<FrameTypeMetric> FrameTypes = new List<FrameTypeMetric>();
        }

        /// <summary>
        /// Geometry fields hold averages over rows or the preset's values. The Source fields are
        /// filled only from rows whose low and high source heights are both positive.
        /// </summary>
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
            public double SourceHeightAtLowPose;
            public double SourceHeightAtHighPose;
            public string SourceHeightUnits = "";
        }

        public static LayoutMetrics Compute(Database db)
        {
            var result = new LayoutMetrics();
            // A null database yields an all-zero result with empty lists and null ratios.
            if (db == null) return result;

            double mpu = MetersPerUnit(db);
            // Square of the linear scale, e.g. 0.3048 m per unit gives about 0.0929 m² per square
            // unit.
            double drawingUnitSqToSqM = mpu * mpu;
            var trackers = TrackerRowReader.ReadTrackerRows(db, mpu);
            // Negative row areas are clamped to zero so they cannot reduce the totals.
            double trackerAreaSqM = trackers.Sum(r => Math.Max(0, r.CoverageAreaSqM));
            double trackerAreaDrawingSq = trackers.Sum(r => Math.Max(0, r.CoverageAreaDrawingUnitsSq));
            bool trackersUsePvcaseDrawingUnits = trackerAreaDrawingSq > 0d;
            // Example: rows reporting 500 m² over 5382 square units give about 0.0929 m² per
            // unit²; with no drawing-unit area reported, the scale-squared factor is used instead.
            double trackerAreaToMetersSq = trackerAreaDrawingSq > 0d
                ? trackerAreaSqM / trackerAreaDrawingSq
                : drawingUnitSqToSqM;

            var module = ReadStoredModule();
            if (trackers.Count > 0)
            {
                // BOM totals and frame types are filled only when rows exist; otherwise counts
                // stay zero and FrameTypes stays empty.
                var bom = TrackerBomCalculator.Compute(trackers, module, 5d);
                result.Frames = bom.TotalRows;
                result.Modules = bom.TotalModules;
                result.KwpTotal = bom.TotalDcCapacityKwp;
                result.Piles = bom.TotalPiles;
                result.FrameTypes = BuildFrameTypes(trackers, module);
                result.TrackerGeometry = BuildImportedTrackerGeometry(trackers);
            }
            // Covers both no rows and rows without geometry; the preset helper returns null for a
            // missing or non-horizontal-single-axis preset, leaving TrackerGeometry null.
            if (result.TrackerGeometry == null)
            {
                result.TrackerGeometry = BuildPresetTrackerGeometry(ReadActivePreset());
            }

            double boundaryDrawingSq;
            double otherDrawingSq;
            bool boundaryUsesPvcaseUnits;
            // The second out value receives the area of polylines on tracker layers, used below
            // only when no row reports square meters.
            SumPolylineAreas(db, trackersUsePvcaseDrawingUnits, out boundaryDrawingSq, out otherDrawingSq, out boundaryUsesPvcaseUnits);
            double boundaryAreaSqM = boundaryDrawingSq
                * (boundaryUsesPvcaseUnits ? trackerAreaToMetersSq : drawingUnitSqToSqM);
            // Tracker area is taken in meters squared directly, because the rows already report it
            // that way. The tracker polylines are converted and used only when no row reports area.
            double otherAreaSqM = trackerAreaSqM > 0d ? trackerAreaSqM : otherDrawingSq * drawingUnitSqToSqM;
            result.BoundaryAreaSqM = boundaryAreaSqM;
            // Coverage is capped at 1, e.g. 12,000 m² covered over a 10,000 m² boundary reports
            // 1.0; a zero boundary leaves the ratio null.
            if (boundaryAreaSqM > 0)
                result.CoverageRatio = Math.Min(otherAreaSqM / boundaryAreaSqM, 1.0);

            // No fallback: a drawing without persisted PV areas simply has no
            // area rows.
            var persistedAreas = PvAreaStore.LoadForDisplay(db);
            if (persistedAreas.Count > 0)
                result.AreaMetrics = BuildAreaMetrics(db, persistedAreas, trackers, module,
                    drawingUnitSqToSqM, trackerAreaToMetersSq);
            return result;
        }

        /// <summary>
        /// Sums the closed polylines in model space. Tracker layers add to
        /// <paramref name="trackerDrawingSq"/>. The boundary is the PVcase
        /// boundary layer when preferred and present; otherwise it is every
        /// other closed polyline not on a "LEAF-" layer.
        /// </summary>
        private static void SumPolylineAreas(Database db, bool preferPvcaseBoundary, out double boundaryDrawingSq, out double trackerDrawingSq, out bool boundaryUsesPvcaseUnits)
        {
            // PVcase boundaries take precedence when present and preferred.
            boundaryDrawingSq = 0;
            trackerDrawingSq = 0;
            boundaryUsesPvcaseUnits = false;
            double otherDrawingSq = 0;
            double pvcaseDrawingSq = 0;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                // A missing table or model space returns with all outputs still zero.
                if (bt == null) { tr.Commit(); return; }

                BlockTableRecord ms = tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                if (ms == null) { tr.Commit(); return; }

                foreach (ObjectId id in ms)
                {
                    Polyline pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    // The cast gives null for non-polyline entities; open or degenerate outlines
                    // are skipped, and Area is made positive regardless of winding.
                    if (pl == null || !pl.Closed || pl.NumberOfVertices < 3)
                        continue;

                    double area = Math.Abs(pl.Area);
                    string layer = pl.Layer ?? "";
                    // Layer names match case-insensitively. Boundary-layer area is always
                    // collected separately and counts as an ordinary boundary only when not
                    // preferred; other "LEAF-" layers are excluded from all sums.
                    if (string.Equals(layer, "LEAF-TRACKERS", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(layer, "PVcase PV Modules (full frames)", StringComparison.OrdinalIgnoreCase))
                        trackerDrawingSq += area;
                    else if (string.Equals(layer, PvcaseBoundaryLayerName, StringComparison.OrdinalIgnoreCase))
                    {
                        pvcaseDrawingSq += area;
                        if (!preferPvcaseBoundary)
                            otherDrawingSq += area;
                    }
                    else if (!layer.StartsWith("LEAF-", StringComparison.OrdinalIgnoreCase))
                        otherDrawingSq += area;
                }
                tr.Commit();
            }

            // When preferred but empty, the ordinary total is used, and it was summed without
            // boundary-layer polylines.
            if (preferPvcaseBoundary && pvcaseDrawingSq > 0d)
            {
                boundaryDrawingSq = pvcaseDrawingSq;
                boundaryUsesPvcaseUnits = true;
                return;
            }

            boundaryDrawingSq = otherDrawingSq;
        }

        private static double MetersPerUnit(Database db)
        {
            double drawingScale = 0.0;
            // Resolver failures and zero, negative or near-zero results are ignored, falling
            // through to the feet setting (0.3048) and then to 1.0.
            try { drawingScale = DrawingScaleResolver.ResolveMetersPerUnit(db); } catch { }
            if (drawingScale > 1e-12)
                return drawingScale;

            try { if (new DrawingProperties().Default.DrawingUnitIsFeet) return 0.3048; } catch { }
            return 1.0; // meters
        }

        private static TrackerModuleSpec ReadStoredModule()
        {
            try
            {
                // Any failure yields a default module spec, so callers always get a non-null
                // module.
                return ModuleCommand.GetActiveModule(new DrawingProperties().Default);
            }
            catch
            {
                return new TrackerModuleSpec();
            }
        }

        private static FramePreset ReadActivePreset()
        {
            // Any failure returns null, which makes the preset geometry fallback return null too.
            try { return new FramePresetStore().GetActive(); } catch { return null; }
        }

        private static TrackerGeometryMetric BuildImportedTrackerGeometry(IReadOnlyList<TrackerRow> rows)
        {
            var withGeometry = rows?.Where(r => r.HasTrackerGeometry).ToList();
            if (withGeometry == null || withGeometry.Count == 0) return null;
            // Plain unweighted means over rows with geometry, so each "Max" slope is the mean of
            // the per-row maxima.
            var result = new TrackerGeometryMetric
            {
                AverageTiltDeg = withGeometry.Average(r => r.TiltDegrees),
                AxisAzimuthDeg = withGeometry.Average(r => r.AxisAzimuthDeg),
                RomMinDeg = withGeometry.Average(r => r.RomMinDeg),
                RomMaxDeg = withGeometry.Average(r => r.RomMaxDeg),
                HeightAtLowPoseM = withGeometry.Average(r => r.HeightAtLowPoseM),
                HeightAtHighPoseM = withGeometry.Average(r => r.HeightAtHighPoseM),
                MaxNsSlopePct = withGeometry.Average(r => r.MaxNsSlopePct),
                MaxRowToRowEwSlopePct = withGeometry.Average(r => r.MaxRowToRowEwSlopePct),
            };
            var source = withGeometry.Where(r =>
                r.SourceHeightAtLowPose > 0 && r.SourceHeightAtHighPose > 0).ToList();
            if (source.Count > 0)
            {
                // Units come from the first non-blank value among rows with source heights, so
                // mixed units are not reconciled.
                result.SourceHeightUnits = source
                    .Select(r => r.SourceHeightUnits ?? "")
                    .FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)) ?? "";
                result.SourceHeightAtLowPose = source.Average(r => r.SourceHeightAtLowPose);
                result.SourceHeightAtHighPose = source.Average(r => r.SourceHeightAtHighPose);
            }
            return result;
        }

        private static TrackerGeometryMetric BuildPresetTrackerGeometry(FramePreset preset)
        {
            if (preset == null || preset.FramingType != FramingType.HorizontalSingleAxis)
                return null;
            return new TrackerGeometryMetric
            {
                AverageTiltDeg = preset.TiltDegrees,
                AxisAzimuthDeg = preset.AxisAzimuthDeg,
                RomMinDeg = preset.RomMinDeg,
                RomMaxDeg = preset.RomMaxDeg,
                HeightAtLowPoseM = preset.HeightAtLowPoseM,
                HeightAtHighPoseM = preset.HeightAtHighPoseM,
                MaxNsSlopePct = preset.MaxNsSlopePct,
                MaxRowToRowEwSlopePct = preset.MaxRowToRowEwSlopePct,
            };
        }

        private static List<FrameTypeMetric> BuildFrameTypes(IReadOnlyList<TrackerRow> rows, TrackerModuleSpec module)
        {
            // Row power falls back to the module Pmax rounded, e.g. 545.4 W gives 545; a negative
            // pile override becomes null. Example: 84 slots gives 14 strings, 80 slots gives 0.
            // Groups are ordered by slot count.
            return rows
                .GroupBy(r => (
                    Slots: r.ModuleSlots,
                    Power: r.ModulePowerWatts > 0 ? r.ModulePowerWatts : (int)Math.Round(module.PmaxW),
                    Piles: r.PileCountOverride >= 0 ? (int?)r.PileCountOverride : null))
                .OrderBy(g => g.Key.Slots)
                .Select(g => new FrameTypeMetric
                {
                    ModuleSlots = g.Key.Slots,
                    StringCount = g.Key.Slots > 0 && g.Key.Slots % 6 == 0 ? g.Key.Slots / 6 : 0,
                    Count = g.Count(),
                    ModulePowerWatts = g.Key.Power,
                    PilesPerFrame = g.Key.Piles,
                })
                .ToList();
        }

        private static List<AreaMetric> BuildAreaMetrics(
            Database db,
            IReadOnlyList<PvArea> areas,
            IReadOnlyList<TrackerRow> rows,
            TrackerModuleSpec module,
            double unitSqToSqM,
            double pvcaseUnitSqToSqM)
        {
            var result = new List<AreaMetric>();
            // A null area or row list returns an empty list rather than throwing.
            if (areas == null || rows == null) return result;
            foreach (var area in areas)
            {
                // Null areas and areas whose boundary snapshot cannot be read are skipped
                // silently.
                if (area == null
                    || !PvAreaStore.TryGetBoundarySnapshot(db, area.BoundaryId, out var boundary))
                    continue;
                // Each area filters all rows independently, so a row inside overlapping boundaries
                // counts in each of them.
                var areaRows = rows.Where(r => RowIsInsideBoundary(r, boundary)).ToList();
                var bom = TrackerBomCalculator.Compute(areaRows, module, 5d);
                // Each snapshot picks its own conversion factor, so areas drawn in different unit
                // systems stay comparable in m².
                double areaBoundarySq = boundary.AreaDrawingSq
                    * (boundary.UsesPvcaseUnits ? pvcaseUnitSqToSqM : unitSqToSqM);
                double coveredSq = areaRows.Sum(r => Math.Max(0, r.CoverageAreaSqM));
                var gcrRows = areaRows.Where(r => r.GcrRatio > 0d).ToList();
                var pitchRows = areaRows.Where(r => r.PitchMeters > 0d).ToList();
                // GCR is weighted by slot count with a minimum weight of 1, e.g. 0.4 at 84 slots
                // and 0.5 at 28 slots gives (33.6 + 14) / 112 = 0.425; it is null when no row has
                // a positive GCR.
                result.Add(new AreaMetric
                {
                    Name = string.IsNullOrWhiteSpace(area.Name) ? "Area" : area.Name,
                    SubAreaId = area.SubAreaId,
                    FrameCount = bom.TotalRows,
                    Modules = bom.TotalModules,
                    KwpTotal = bom.TotalDcCapacityKwp,
                    BoundaryAreaSqM = areaBoundarySq,
                    CoveredAreaSqM = coveredSq,
                    CoverageRatio = areaBoundarySq > 0 ? Math.Min(coveredSq / areaBoundarySq, 1.0) : (double?)null,
                    GcrRatio = WeightedAverage(gcrRows, r => r.GcrRatio, r => Math.Max(1, r.ModuleSlots)),
                    MinPitchM = pitchRows.Count > 0 ? pitchRows.Min(r => r.PitchMeters) : area.PitchOverrideM,
                    MaxPitchM = pitchRows.Count > 0 ? pitchRows.Max(r => r.PitchMeters) : area.PitchOverrideM,
                    FrameTypes = BuildFrameTypes(areaRows, module),
                });
            }
            return result;
        }

        /// <summary>
        /// A row belongs to an area when its center, axis start or axis
        /// midpoint lies inside the area's boundary.
        /// </summary>
        private static bool RowIsInsideBoundary(TrackerRow row, PvAreaStore.BoundarySnapshot boundary)
        {
            // A snapshot without bounds never contains a row.
            if (boundary?.Bounds == null) return false;
            // The axis end is not probed on its own, so a row touching the boundary only at that
            // end is not counted.
            var probes = new[]
            {
                (row.CenterX, row.CenterY),
                row.AxisStart,
                ((row.AxisStart.Item1 + row.AxisEnd.Item1) * 0.5, (row.AxisStart.Item2 + row.AxisEnd.Item2) * 0.5),
            };
            foreach (var p in probes)
            {
                // The rectangle test is a cheap rejection before the full point-in-polygon check.
                if (!boundary.Bounds.Contains(p.Item1, p.Item2)) continue;
                if (PvAreaStore.PointInPolygon(new ValueTuple<double, double>(p.Item1, p.Item2), boundary.Vertices))
                    return true;
            }
            return false;
        }

        private static double? WeightedAverage(
            IEnumerable<TrackerRow> rows,
            Func<TrackerRow, double> value,
            Func<TrackerRow, int> weight)
        {
            double weighted = 0d;
            double totalWeight = 0d;
            foreach (var r in rows)
            {
                // Non-positive weights are skipped entirely, and an empty or all-zero input
                // returns null instead of dividing by zero.
                int w = Math.Max(0, weight(r));
                if (w == 0) continue;
                weighted += value(r) * w;
                totalWeight += w;
            }
            return totalWeight > 0d ? weighted / totalWeight : (double?)null;
        }
    }
}

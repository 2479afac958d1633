/*
 * Holds the nested data types and small helpers of BranchCmd. FlushDrawSession closes any batched
 * drawing session open on an auto-fill or per-region context, then adds its commit time, group
 * count and commit count to that context's running totals. Most nested classes are plain holders
 * for inverter placement, string assignment, panel lookup and parsed PDF results.
 * SpatialInverterIndex is the one with real logic. It lays a square grid over inverter insertion
 * points and answers nearest-inverter-with-capacity queries, searching outward ring by ring and
 * stopping once no farther ring can beat the best distance found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Helpers;
using ObteVio.Panels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Commits the context's open session, times the commit, and adds the result to the
        /// context's totals. The context is passed by ref so the resets below reach the caller's
        /// variable.
        /// </summary>
        static void FlushDrawSession(ref AutoFillCtx ctx)
        {
            // With no open session there is nothing pending and the counters stay as they are, so
            // calling this twice in a row is harmless.
            if (ctx.drawSession == null) return;
            Stopwatch sw = Stopwatch.StartNew();
            ctx.drawSession.Commit();
            sw.Stop();
            ctx.drawSessionCommitMs += sw.ElapsedMilliseconds;
            // The group count is added before it is zeroed below. Swapping these steps would add
            // zero to the committed total.
            ctx.drawSessionCommittedGroups += ctx.drawSessionGroupCount;
            ctx.drawSessionCommitCount++;
            // Disposing and then nulling the session means the next group must begin a new one and
            // never reuses a disposed session. It also turns a second flush into a no-op.
            ctx.drawSession.Dispose();
            ctx.drawSession = null;
            ctx.drawSessionGroupCount = 0;
        }

        private int GetConfiguredPanelCountInSequence(string zoneName)
        {
            // Returns 0 when the drawing properties or their Default are missing, or when the zone
            // lookup gives null.
            return mDrawingProperties?.Default?.GetPanelsInSequenceForZone(zoneName) ?? 0;
        }

        private void WriteLine(string msg)
        {
            mWriter.WriteMessage(msg);
        }

        /// <summary>
        /// Starts a new batch session on mDb and seeds it with the shared start and end block ids
        /// from the region context. The returned session is not stored on the context here.
        /// </summary>
        private BatchStringingSession CreateSharedAreaSession(ref PerRegionCtx ctx)
        {
            BatchStringingSession session = BatchStringingSession.Begin(mDb);
            session.StartBlockId = ctx.sharedStartBlockId;
            session.EndBlockId = ctx.sharedEndBlockId;
            return session;
        }

        /// <summary>
        /// Same steps as the AutoFillCtx overload, applied to the per-region context's fields.
        /// </summary>
        static void FlushDrawSession(ref PerRegionCtx ctx)
        {
            if (ctx.drawSession == null) return;
            Stopwatch sw = Stopwatch.StartNew();
            ctx.drawSession.Commit();
            sw.Stop();
            ctx.drawSessionCommitMs += sw.ElapsedMilliseconds;
            ctx.drawSessionCommittedGroups += ctx.drawSessionGroupCount;
            ctx.drawSessionCommitCount++;
            ctx.drawSession.Dispose();
            ctx.drawSession = null;
            ctx.drawSessionGroupCount = 0;
        }

        /// <summary>
        /// Membership test on the set of accepted no-answer pieces. A piece number is either in the
        /// set or not, with no order kept.
        /// </summary>
        private bool IsLastAcceptedNoAnswerPiece(int piece)
        {
            return _lastAcceptedNoAnswerPieces.Contains(piece);
        }

        private bool WasAcceptedNoAnswerPiece(int piece) { return _lastAcceptedNoAnswerPieces.Contains(piece); }

        /// <summary>
        /// Membership test on the straggler piece set.
        /// </summary>
        private bool IsLastStragglerPiece(int piece) { return _lastStragglerPieces.Contains(piece); }
        // A previously confirmed, usable disk-side answer for one sub-area.
        internal class PreSolvedEntry
        {
            public string ResponseJson;       // the cloud-shaped answer
            public int PanelsPerString;       // string size it was solved at
            public int PanelCount;            // panels bid (placement sanity check)
        }

        /// <summary>
        /// Pairs a panel group's JSON with its matrix JSON as two raw strings.
        /// </summary>
        internal class AutoFillSnapshotEntry
        {
            public string PanelGroupJson;
            public string MatrixJson;
        }

        // One placed PanelGroup in the region being placed.
        private sealed class InverterPlacementGroup
        {
            public string Handle { get; set; }
            public string Key { get; set; }
            public JObject GroupJson { get; set; }
            public int StringCount { get; set; }
            public Point2d Centroid { get; set; }
        }

        // A spatial plan/apply unit of placed groups.
        private sealed class InverterPlacementBatch
        {
            public int Index { get; set; }
            public string Key { get; set; }
            public List<InverterPlacementGroup> Groups { get; set; } = new List<InverterPlacementGroup>();
            public int StringCount { get; set; }
            public int TargetInverters { get; set; }
            public int PairsPerPoint { get; set; }
            public string PayloadJson { get; set; }
            public int PayloadBytes { get; set; }
            public Point2d Centroid { get; set; }
        }

        // One cloud-returned inverter site and its string assignments.
        private sealed class InverterPlacementPoint
        {
            public Point2d Position { get; set; }
            /// <summary>
            /// Each string assignment is kept as a string-to-string dictionary, as returned, with
            /// no typed fields.
            /// </summary>
            public List<Dictionary<string, string>> Strings { get; set; } = new List<Dictionary<string, string>>();
        }

        private sealed class PanelGroupPlacementMetadata
        {
            public string SubAreaId { get; set; }
            public Point2d Centroid { get; set; }
        }

        /// <summary>
        /// Uniform grid over inverter insertion points for nearest-neighbour queries filtered by
        /// remaining capacity. It is built once from a list and never changed afterwards.
        /// </summary>
        private sealed class SpatialInverterIndex
        {
            private readonly List<Inverter> _inverters;
            private readonly int _gridSize;
            private readonly double _minX;
            private readonly double _minY;
            private readonly double _cellWidth;
            private readonly double _cellHeight;
            private readonly Dictionary<long, List<Inverter>> _buckets = new Dictionary<long, List<Inverter>>();

            public SpatialInverterIndex(List<Inverter> inverters)
            {
                // A null list becomes empty and null entries are dropped, so the Min/Max lambdas
                // and bucket loop never dereference a null inverter.
                _inverters = inverters == null
                    ? new List<Inverter>()
                    : inverters.Where(i => i != null).ToList();
                // The grid side is ceil(sqrt(n)) with a minimum of 1, giving roughly n cells. For
                // example, 10 inverters give ceil(3.16) = 4, a 4x4 grid of 16 cells. With 0
                // inverters the side is 1.
                _gridSize = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(Math.Max(1, _inverters.Count))));

                // Unit cell sizes keep BucketX/BucketY from dividing by zero. No buckets are
                // filled, and queries return null early.
                if (_inverters.Count == 0)
                {
                    _minX = 0;
                    _minY = 0;
                    _cellWidth = 1;
                    _cellHeight = 1;
                    return;
                }

                double minX = _inverters.Min(i => i.mInsertPt.X);
                double maxX = _inverters.Max(i => i.mInsertPt.X);
                double minY = _inverters.Min(i => i.mInsertPt.Y);
                double maxY = _inverters.Max(i => i.mInsertPt.Y);
                _minX = minX;
                _minY = minY;
                // The 1e-9 floor covers inverters that all share one X or Y. Without it the width
                // would be 0 and the bucket division would blow up. For X from 0 to 100 on a
                // 4-wide grid, the width is 25. X = 100 floors to 4 and is clamped to column 3.
                _cellWidth = Math.Max(1e-9, (maxX - minX) / _gridSize);
                _cellHeight = Math.Max(1e-9, (maxY - minY) / _gridSize);

                foreach (var inv in _inverters)
                {
                    int bx = BucketX(inv.mInsertPt.X);
                    int by = BucketY(inv.mInsertPt.Y);
                    long key = BucketKey(bx, by);
                    List<Inverter> list;
                    if (!_buckets.TryGetValue(key, out list))
                    {
                        list = new List<Inverter>();
                        _buckets[key] = list;
                    }
                    list.Add(inv);
                }
            }

            /// <summary>
            /// Returns the inverter closest to point whose mNumber maps to a positive remaining
            /// count and which passes the optional predicate, or null if none qualifies. The
            /// capacity dictionary is only read here, never decremented.
            /// </summary>
            public Inverter NearestWithCapacity(Point2d point,
                Dictionary<int, int> capacityRemaining,
                Func<Inverter, bool> predicate = null)
            {
                if (_inverters.Count == 0 || capacityRemaining == null || capacityRemaining.Count == 0)
                    return null;

                // The query point's cell is clamped into the grid, so points outside the
                // inverters' bounds start from the nearest edge cell.
                int cx = BucketX(point.X);
                int cy = BucketY(point.Y);
                Inverter best = null;
                double bestDistSq = double.MaxValue;
                // A radius of gridSize - 1 reaches every cell from any starting cell, so the full
                // grid is covered before giving up.
                int maxRadius = Math.Max(_gridSize - 1, 0);

                for (int radius = 0; radius <= maxRadius; radius++)
                {
                    int minX = Math.Max(0, cx - radius);
                    int maxX = Math.Min(_gridSize - 1, cx + radius);
                    int minY = Math.Max(0, cy - radius);
                    int maxY = Math.Min(_gridSize - 1, cy + radius);
                    for (int bx = minX; bx <= maxX; bx++)
                    {
                        for (int by = minY; by <= maxY; by++)
                        {
                            // Only cells on the ring's border (Chebyshev distance equal to radius)
                            // are scanned. Inner cells were already visited at smaller radii.
                            int ringDist = Math.Max(Math.Abs(bx - cx), Math.Abs(by - cy));
                            if (ringDist != radius) continue;
                            List<Inverter> bucket;
                            if (!_buckets.TryGetValue(BucketKey(bx, by), out bucket)) continue;
                            foreach (var inv in bucket)
                            {
                                if (!HasCapacity(inv, capacityRemaining)) continue;
                                if (predicate != null && !predicate(inv)) continue;
                                double dx = inv.mInsertPt.X - point.X;
                                double dy = inv.mInsertPt.Y - point.Y;
                                double distSq = dx * dx + dy * dy;
                                // Strictly closer wins, so among equal distances the first
                                // inverter found is kept.
                                if (distSq >= bestDistSq) continue;
                                bestDistSq = distSq;
                                best = inv;
                            }
                        }
                    }

                    if (best == null) continue;
                    // An inverter found in this ring is not surely the nearest, because a cell in
                    // the next ring may hold a closer one. The search stops only when the closest
                    // edge of any next-ring cell is at least as far as the current best.
                    if (radius >= maxRadius || MinRingDistanceSq(point, cx, cy, radius + 1) >= bestDistSq)
                        return best;
                }

                // Every found best returns inside the loop by the last radius at the latest, so
                // reaching this line means nothing qualified and best is null.
                return best;
            }

            private bool HasCapacity(Inverter inv, Dictionary<int, int> capacityRemaining)
            {
                int left;
                // An inverter missing from the dictionary, or with zero or negative remaining
                // count, counts as full.
                return inv != null && capacityRemaining.TryGetValue(inv.mNumber, out left) && left > 0;
            }

            private double MinRingDistanceSq(Point2d point, int cx, int cy, int radius)
            {
                // Radius 0 is the query's own cell and gives 0. The caller always passes radius +
                // 1, which is at least 1.
                if (radius <= 0) return 0;
                double best = double.MaxValue;
                int minX = Math.Max(0, cx - radius);
                int maxX = Math.Min(_gridSize - 1, cx + radius);
                int minY = Math.Max(0, cy - radius);
                int maxY = Math.Min(_gridSize - 1, cy + radius);
                for (int bx = minX; bx <= maxX; bx++)
                {
                    for (int by = minY; by <= maxY; by++)
                    {
                        if (Math.Max(Math.Abs(bx - cx), Math.Abs(by - cy)) != radius) continue;
                        double d = CellDistanceSq(point, bx, by);
                        if (d < best) best = d;
                    }
                }
                return best;
            }

            /// <summary>
            /// Squared distance from the point to the cell's rectangle, or 0 when the point lies
            /// inside. For example, a cell spanning X 0..25 and a point at X = 30 gives dx = 5.
            /// </summary>
            private double CellDistanceSq(Point2d point, int bx, int by)
            {
                double minX = _minX + bx * _cellWidth;
                double maxX = minX + _cellWidth;
                double minY = _minY + by * _cellHeight;
                double maxY = minY + _cellHeight;
                double dx = 0;
                if (point.X < minX) dx = minX - point.X;
                else if (point.X > maxX) dx = point.X - maxX;
                double dy = 0;
                if (point.Y < minY) dy = minY - point.Y;
                else if (point.Y > maxY) dy = point.Y - maxY;
                return dx * dx + dy * dy;
            }

            /// <summary>
            /// Floor then clamp, so offsets below the minimum map to 0 and offsets past the far
            /// edge map to the last column.
            /// </summary>
            private int BucketX(double x) { return Clamp((int)Math.Floor((x - _minX) / _cellWidth), 0, _gridSize - 1); }
            private int BucketY(double y) { return Clamp((int)Math.Floor((y - _minY) / _cellHeight), 0, _gridSize - 1); }
            private static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
            /// <summary>
            /// Packs bx into the high 32 bits and by into the low 32. The uint cast stops a
            /// sign-extended by from overwriting bx's bits. For example, (1, 2) becomes
            /// 0x0000000100000002.
            /// </summary>
            private static long BucketKey(int bx, int by) { return ((long)bx << 32) | (uint)by; }
        }

        // Local assignment tables for a sub-area:
        // PanelGroup.PanelRef first, Matrix panel handle second.
        private sealed class PanelAssignmentContext
        {
            /// <summary>
            /// Both lookups ignore letter case, so refs or handles that differ only in case share
            /// one entry.
            /// </summary>
            public Dictionary<string, PanelGroupData> GroupsByPanelRefRoot { get; } =
                new Dictionary<string, PanelGroupData>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, Tuple<PanelGroupData, PanelJson>> MatrixPanelsByHandle { get; } =
                new Dictionary<string, Tuple<PanelGroupData, PanelJson>>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// A set, so registering the same group more than once keeps one entry.
            /// </summary>
            public HashSet<PanelGroupData> ChangedGroups { get; } = new HashSet<PanelGroupData>();
        }

        private sealed class PatternStringAssignment
        {
            public Cable Cable { get; set; }
            public Inverter Inverter { get; set; }
            public bool TargetIsL2 { get; set; }
            public int StringNumber { get; set; }
            public CircuitNumber CircuitNumber { get; set; }
            public string Tag { get; set; }
            public string FormattedTagText { get; set; }
        }

        private sealed class PatternStringRowGroup
        {
            public string Key { get; set; }
            public bool IsTrackerRow { get; set; }
            public Point2d Centroid { get; set; }
            public List<Cable> Strings { get; set; } = new List<Cable>();
        }

        private sealed class PatternInverterWriteState
        {
            public StringPlacement StringPlacement { get; set; }
            public int ColorIndex { get; set; }
        }

        // Prepared per-string write package.
        private sealed class PatternStringXDataPayload
        {
            public PatternStringAssignment Assignment { get; set; }
            public ObjectId TextId { get; set; }
            public ObjectId PolylineId { get; set; }
            public ObjectId FromBlockId { get; set; }
            public ObjectId ToBlockId { get; set; }
            public int ColorIndex { get; set; }
            public ResultBuffer TagXData { get; set; }
            public ResultBuffer CableXData { get; set; }
        }

        private sealed class InverterPlacementBatchResult
        {
            public int BatchIndex { get; set; }
            public List<InverterPlacementPoint> Points { get; set; } = new List<InverterPlacementPoint>();
        }

        // Per-range runtime state for the Pass-1 retry loop.
        private class RetryState
        {
            public int OriginalIndex { get; set; }
            public int CurrentJogs { get; set; }
            public int CurrentDepth { get; set; }
            public bool Exhausted { get; set; }
        }

        private class CornerPanel { public string Id { get; set; }
                                    public int    RowIndex { get; set; }
                                    public int    ColIndex { get; set; } }

        private class EdgePanelInfo { public string Id { get; set; }
                                      public int    RowIndex { get; set; }
                                      public int    ColIndex { get; set; } }

        /// <summary>
        /// The ref parameters are only read. The fields hold copies of their values at
        /// construction, and later changes on either side are not shared.
        /// </summary>
        public class MatrixGenProperties
        {
            public bool selectionConfirmed;
            public bool cancel;
            public MatrixGenProperties(ref bool selectionConfirmed, ref bool cancel)
            {
                this.selectionConfirmed = selectionConfirmed;
                this.cancel = cancel;
            }
        }

        private sealed class PanelRefOverlayCacheEntry
        {
            public double RowAngle;
            public double Width;
            public double Height;
            /// <summary>
            /// Panels keyed by sub-index, so adding a second panel under the same sub-index
            /// replaces the first.
            /// </summary>
            public Dictionary<int, PanelRef> PanelsBySubIndex = new Dictionary<int, PanelRef>();
        }

        private sealed class PanelSearchIndex
        {
            public double CellSize;
            /// <summary>
            /// Buckets keyed by an integer (x, y) cell pair, with CellSize as the cell's side
            /// length.
            /// </summary>
            public Dictionary<Tuple<int, int>, List<Panel>> Buckets;
        }

        private sealed class SolarEdgePdfParseResult
        {
            public List<MatrixJson> PdfJsons;
            public int TotalPanels;
            public int TotalOptimizers;
            public string RatioType;
            public int Frequency;
            /// <summary>
            /// Counts of panels found at each optimizer ratio, kept alongside RatioType and
            /// Frequency.
            /// </summary>
            public int PanelsWith2to1;
            public int PanelsWith1to1;
            public bool HasPositionKeywords;
            /// <summary>
            /// String infos grouped by inverter number, with AllStringInfos holding the flat list.
            /// </summary>
            public Dictionary<int, List<PdfStringInfo>> InverterStrings;
            public List<PdfStringInfo> AllStringInfos;
            public Dictionary<int, RgbColor> InverterPdfColors;
        }
    }
}

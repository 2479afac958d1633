/*
 * Holds the nested data types used by the branch command, a grid index for finding inverters, and
 * small helpers that close batched drawing sessions and check piece sets. The data types carry
 * placement groups and batches, stringing assignments, XData payloads and PDF parse results.
 * SpatialInverterIndex splits the inverters' bounding box into a square grid at construction.
 * NearestWithCapacity then scans rings of cells outward from the query point and stops once no
 * further cell can hold a closer inverter. The two commit helpers finish the open draw session on
 * a region or zone context and add its timing and group count to that context's running totals.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Data.SQLite;
using Autodesk.AutoCAD.Runtime;
using System.Linq;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using DrawText = Autodesk.AutoCAD.DatabaseServices.DBText;
using InsertLayoutManager = Autodesk.AutoCAD.DatabaseServices.LayoutManager;
using ObteVio.Core;
using Leaf;
using Cable_Sizing;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using ObteVio.Panels;
using ObteVio.Optimization;
using Autodesk.AutoCAD.GraphicsInterface;
using Panel = ObteVio.Panels.Panel;
using Test1.DrawingCommands.DataContext;

namespace ObteVio
{
    /// <summary>
    /// Branch inverter-to-array AutoCAD command implementation.
    /// </summary>
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Pairs a stored response JSON string with the per-string and total panel counts that go
        /// with it.
        /// </summary>
        internal class PreSolvedEntry
        {
            public string ResponseJson;
            public int PanelsPerString;
            public int PanelCount;
        }

        /// <summary>
        /// Keeps the panel-group JSON and matrix JSON side by side as two raw strings.
        /// </summary>
        internal class AutoFillSnapshotEntry
        {
            public string PanelGroupJson;
            public string MatrixJson;
        }

        private sealed class InverterPlacementGroup
        {
            public string Handle { get; set; }
            public string Key { get; set; }
            public JObject GroupJson { get; set; }
            public int StringCount { get; set; }
            public Point2d Centroid { get; set; }
        }

        /// <summary>
        /// Groups are collected into Groups; StringCount, TargetInverters, PairsPerPoint,
        /// PayloadJson, PayloadBytes and Centroid are plain settable values with no logic in this
        /// type.
        /// </summary>
        private sealed class InverterPlacementBatch
        {
            public int Index { get; set; }
            public List<InverterPlacementGroup> Groups { get; set; } = new List<InverterPlacementGroup>();
            public string Key { get; set; }
            public int StringCount { get; set; }
            public int TargetInverters { get; set; }
            public int PairsPerPoint { get; set; }
            public string PayloadJson { get; set; }
            public int PayloadBytes { get; set; }
            public Point2d Centroid { get; set; }
        }

        private sealed class InverterPlacementPoint
        {
            public Point2d Position { get; set; }
            public List<Dictionary<string, string>> Strings { get; set; } = new List<Dictionary<string, string>>();
        }

        private sealed class PanelGroupPlacementMetadata
        {
            public string SubAreaId { get; set; }
            public Point2d Centroid { get; set; }
        }

        /// <summary>
        /// Read-only after construction: buckets are built once, and capacity is passed in on each
        /// query, so one index can serve repeated queries as capacity counts change.
        /// </summary>
        private sealed class SpatialInverterIndex
        {
            private readonly List<Inverter> _inverters;
            /// <summary>
            /// Only cells that hold at least one inverter get an entry, so a missing key means an
            /// empty cell.
            /// </summary>
            private readonly Dictionary<long, List<Inverter>> _buckets = new Dictionary<long, List<Inverter>>();
            /// <summary>
            /// Number of cells per side. For 10 inverters this is ceil(sqrt(10)) = 4, giving a 4 by
            /// 4 grid of 16 cells, about one inverter per cell if they are spread evenly.
            /// </summary>
            private readonly int _gridSize;
            private readonly double _minX;
            private readonly double _minY;
            private readonly double _cellWidth;
            private readonly double _cellHeight;

            public SpatialInverterIndex(List<Inverter> inverters)
            {
                // A null list gives an empty index, and null items are dropped so later reads of
                // mInsertPt never meet a null.
                _inverters = inverters == null
                    ? new List<Inverter>()
                    : inverters.Where(i => i != null).ToList();
                // The inner Math.Max(1, ...) keeps the grid at one cell when the list is empty.
                _gridSize = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(Math.Max(1, _inverters.Count))));

                // With no inverters there is no bounding box, so unit cells are set so that bucket
                // division never divides by zero. NearestWithCapacity returns null before it uses
                // them.
                if (_inverters.Count == 0)
                {
                    _minX = 0.0;
                    _minY = 0.0;
                    _cellWidth = 1.0;
                    _cellHeight = 1.0;
                    return;
                }

                var minX = _inverters.Min(i => i.mInsertPt.X);
                var maxX = _inverters.Max(i => i.mInsertPt.X);
                var minY = _inverters.Min(i => i.mInsertPt.Y);
                var maxY = _inverters.Max(i => i.mInsertPt.Y);
                _minX = minX;
                _minY = minY;
                // The 1e-9 floor handles inverters that all share one X or one Y. A zero span
                // would otherwise make the cell size zero and the bucket division infinite or NaN.
                _cellWidth = Math.Max(1e-9, (maxX - minX) / _gridSize);
                _cellHeight = Math.Max(1e-9, (maxY - minY) / _gridSize);

                // Each inverter goes into exactly one bucket, the cell that contains its insertion
                // point.
                foreach (var inverter in _inverters)
                {
                    int bx = BucketX(inverter.mInsertPt.X);
                    int by = BucketY(inverter.mInsertPt.Y);
                    long key = BucketKey(bx, by);
                    List<Inverter> bucket;
                    if (!_buckets.TryGetValue(key, out bucket))
                    {
                        bucket = new List<Inverter>();
                        _buckets[key] = bucket;
                    }
                    bucket.Add(inverter);
                }
            }

            /// <summary>
            /// Returns the inverter with the smallest Euclidean distance to point among those whose
            /// capacity entry (keyed by mNumber) is above zero and that pass predicate, or null if
            /// none qualifies. Points outside the bounding box start from the nearest edge cell.
            /// </summary>
            public Inverter NearestWithCapacity(Point2d point, Dictionary<int, int> capacityRemaining, Func<Inverter, bool> predicate = null)
            {
                // A null or empty capacity map means no inverter can qualify, so the scan is
                // skipped.
                if (_inverters.Count == 0 || capacityRemaining == null || capacityRemaining.Count == 0)
                {
                    return null;
                }

                int centerBx = BucketX(point.X);
                int centerBy = BucketY(point.Y);
                Inverter best = null;
                double bestDist = double.MaxValue;
                // From any cell, a ring of radius gridSize-1 reaches the far corner, so if the
                // loop never breaks early every cell is visited once.
                int maxRadius = Math.Max(_gridSize - 1, 0);

                for (int radius = 0; radius <= maxRadius; radius++)
                {
                    int minBx = Math.Max(0, centerBx - radius);
                    int maxBx = Math.Min(_gridSize - 1, centerBx + radius);
                    int minBy = Math.Max(0, centerBy - radius);
                    int maxBy = Math.Min(_gridSize - 1, centerBy + radius);

                    for (int bx = minBx; bx <= maxBx; bx++)
                    {
                        for (int by = minBy; by <= maxBy; by++)
                        {
                            // Only cells on the ring's edge, at Chebyshev distance equal to
                            // radius, are examined because inner cells were covered by smaller
                            // radii. For example, radius 1 around cell (2,2) visits its 8
                            // neighbours and skips (2,2). Ring cells that fall outside the grid
                            // are trimmed by the clamped bounds.
                            if (Math.Max(Math.Abs(bx - centerBx), Math.Abs(by - centerBy)) != radius)
                            {
                                continue;
                            }

                            List<Inverter> bucket;
                            if (!_buckets.TryGetValue(BucketKey(bx, by), out bucket))
                            {
                                continue;
                            }

                            foreach (var inverter in bucket)
                            {
                                if (!HasCapacity(inverter, capacityRemaining))
                                {
                                    continue;
                                }
                                if (predicate != null && !predicate(inverter))
                                {
                                    continue;
                                }

                                double dx = inverter.mInsertPt.X - point.X;
                                double dy = inverter.mInsertPt.Y - point.Y;
                                // Squared distance is compared directly because the square root
                                // would not change the order.
                                double dist = dx * dx + dy * dy;
                                // The strict comparison means that when two inverters are equally
                                // close, the first one found is kept.
                                if (dist < bestDist)
                                {
                                    bestDist = dist;
                                    best = inverter;
                                }
                            }
                        }
                    }

                    // If even the nearest edge of any cell in the next ring is no closer than the
                    // current best, no inverter there can beat it, so the search stops. With no
                    // best yet it keeps expanding, because nearby cells may be empty or hold only
                    // full inverters. If the next ring lies wholly outside the grid, the lower
                    // bound is double.MaxValue, which also ends the search.
                    if (best != null && radius < maxRadius &&
                        MinRingDistanceSq(point, centerBx, centerBy, radius + 1) >= bestDist)
                    {
                        break;
                    }
                }

                return best;
            }

            /// <summary>
            /// An inverter with no entry in the capacity map counts as having no capacity.
            /// </summary>
            private bool HasCapacity(Inverter inv, Dictionary<int, int> capacityRemaining)
            {
                return inv != null &&
                    capacityRemaining.TryGetValue(inv.mNumber, out int remaining) &&
                    remaining > 0;
            }

            /// <summary>
            /// Gives a lower bound on the squared distance from point to any cell in the ring at
            /// this radius. Radius 0 returns 0 because the centre cell may contain the point.
            /// </summary>
            private double MinRingDistanceSq(Point2d point, int cx, int cy, int radius)
            {
                if (radius <= 0)
                {
                    return 0.0;
                }

                double best = double.MaxValue;
                int minBx = Math.Max(0, cx - radius);
                int maxBx = Math.Min(_gridSize - 1, cx + radius);
                int minBy = Math.Max(0, cy - radius);
                int maxBy = Math.Min(_gridSize - 1, cy + radius);

                for (int bx = minBx; bx <= maxBx; bx++)
                {
                    for (int by = minBy; by <= maxBy; by++)
                    {
                        if (Math.Max(Math.Abs(bx - cx), Math.Abs(by - cy)) != radius)
                        {
                            continue;
                        }

                        double dist = CellDistanceSq(point, bx, by);
                        if (dist < best)
                        {
                            best = dist;
                        }
                    }
                }

                return best;
            }

            /// <summary>
            /// Squared distance from point to the cell's rectangle, which is 0 when the point lies
            /// inside it. For a cell spanning X 25..50 and a point at X=10, dx=15. The real cell
            /// bounds are used, so the bound still holds for points that were clamped into an edge
            /// cell.
            /// </summary>
            private double CellDistanceSq(Point2d point, int bx, int by)
            {
                double minX = _minX + bx * _cellWidth;
                double maxX = minX + _cellWidth;
                double minY = _minY + by * _cellHeight;
                double maxY = minY + _cellHeight;
                double dx = 0.0;
                double dy = 0.0;

                if (point.X < minX)
                {
                    dx = minX - point.X;
                }
                else if (point.X > maxX)
                {
                    dx = point.X - maxX;
                }

                if (point.Y < minY)
                {
                    dy = minY - point.Y;
                }
                else if (point.Y > maxY)
                {
                    dy = point.Y - maxY;
                }

                return dx * dx + dy * dy;
            }

            private int BucketX(double x)
            {
                // For inverters spanning X 0..100 on a 4-cell grid the width is 25. X=60 falls in
                // cell 2. X=100 gives floor(4)=4, which is clamped to 3, so the maximum edge lands
                // in the last cell and outside points land in edge cells.
                return Clamp((int)Math.Floor((x - _minX) / _cellWidth), 0, _gridSize - 1);
            }

            private int BucketY(double y)
            {
                return Clamp((int)Math.Floor((y - _minY) / _cellHeight), 0, _gridSize - 1);
            }

            private static int Clamp(int value, int min, int max)
            {
                if (value < min)
                {
                    return min;
                }
                if (value > max)
                {
                    return max;
                }
                return value;
            }

            private static long BucketKey(int bx, int by)
            {
                // Puts bx in the high 32 bits and by in the low 32 bits. Casting by to uint stops
                // sign extension from overwriting bx. For example, (1,2) gives 4294967298.
                return ((long)bx << 32) | (uint)by;
            }
        }

        private sealed class InverterPlacementBatchResult
        {
            public int BatchIndex { get; set; }
            public List<InverterPlacementPoint> Points { get; set; } = new List<InverterPlacementPoint>();
        }

        private sealed class PanelAssignmentContext
        {
            /// <summary>
            /// Panel-ref roots are matched case-insensitively, so keys that differ only in letter
            /// case refer to the same group.
            /// </summary>
            public Dictionary<string, PanelGroupData> GroupsByPanelRefRoot { get; } =
                new Dictionary<string, PanelGroupData>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Maps a panel handle, compared case-insensitively, to both its owning group and its
            /// panel entry, so one lookup gives both.
            /// </summary>
            public Dictionary<string, Tuple<PanelGroupData, PanelJson>> MatrixPanelsByHandle { get; } =
                new Dictionary<string, Tuple<PanelGroupData, PanelJson>>(StringComparer.OrdinalIgnoreCase);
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

        private class RetryState
        {
            public int OriginalIndex { get; set; }
            public int CurrentJogs { get; set; }
            public int CurrentDepth { get; set; }
            public bool Exhausted { get; set; }
        }

        private class CornerPanel
        {
            public string Id { get; set; }
            public int RowIndex { get; set; }
            public int ColIndex { get; set; }
        }

        private class EdgePanelInfo
        {
            public string Id { get; set; }
            public int RowIndex { get; set; }
            public int ColIndex { get; set; }
        }

        private sealed class SolarEdgePdfParseResult
        {
            public List<MatrixJson> PdfJsons;
            public int TotalPanels;
            public int TotalOptimizers;
            public string RatioType;
            public int Frequency;
            public int PanelsWith2to1;
            public int PanelsWith1to1;
            public bool HasPositionKeywords;
            public Dictionary<int, List<PdfStringInfo>> InverterStrings;
            public List<PdfStringInfo> AllStringInfos;
            public Dictionary<int, RgbColor> InverterPdfColors;
        }

        /// <summary>
        /// The constructor takes its arguments by ref but only copies their values into fields.
        /// Later changes to these fields do not reach the caller's variables.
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
        private sealed class PanelSearchIndex
        {
            public double CellSize;
            public Dictionary<Tuple<int, int>, List<Panel>> Buckets;
        }

        private sealed class PanelRefOverlayCacheEntry
        {
            public Dictionary<int, ObteVio.Panels.PanelRef> PanelsBySubIndex =
                new Dictionary<int, ObteVio.Panels.PanelRef>();
            public double RowAngle;
            public double Width;
            public double Height;
        }

        private void WriteCommandMessage(string msg)
        {
            mWriter.WriteMessage(msg);
        }

        /// <summary>
        /// Opens the session on mDb and copies the region's shared start and end block ids into it,
        /// so every string drawn in the batch uses the same endpoint blocks.
        /// </summary>
        private BatchStringingSession BeginBatchStringingSession(ref PerRegionCtx a)
        {
            BatchStringingSession session = BatchStringingSession.Begin(mDb);
            session.StartBlockId = a.sharedStartBlockId;
            session.EndBlockId = a.sharedEndBlockId;
            return session;
        }

        /// <summary>
        /// Does nothing when no session is open. Otherwise it commits the session and adds the
        /// commit time and pending group count to the region's totals. It then disposes the session
        /// and clears both drawSession and the group count, so the next batch opens a fresh session
        /// and groups are never counted twice. Passing the context by ref makes these updates
        /// visible to the caller.
        /// </summary>
        private static void CommitBatchDrawSession(ref PerRegionCtx a)
        {
            if (a.drawSession != null)
            {
                var sw = Stopwatch.StartNew();
                a.drawSession.Commit();
                sw.Stop();
                a.drawSessionCommitMs += sw.ElapsedMilliseconds;
                a.drawSessionCommittedGroups += a.drawSessionGroupCount;
                a.drawSessionCommitCount++;
                a.drawSession.Dispose();
                a.drawSession = null;
                a.drawSessionGroupCount = 0;
            }
        }

        /// <summary>
        /// Same sequence as CommitBatchDrawSession but for a zone's AutoFillCtx: commit, record
        /// time and groups, dispose, then clear the session and pending count.
        /// </summary>
        private static void CommitZoneDrawSession(ref AutoFillCtx a)
        {
            if (a.drawSession != null)
            {
                var sw = Stopwatch.StartNew();
                a.drawSession.Commit();
                sw.Stop();
                a.drawSessionCommitMs += sw.ElapsedMilliseconds;
                a.drawSessionCommittedGroups += a.drawSessionGroupCount;
                a.drawSessionCommitCount++;
                a.drawSession.Dispose();
                a.drawSession = null;
                a.drawSessionGroupCount = 0;
            }
        }

        /// <summary>
        /// Checks the same set as IsAcceptedNoAnswerPiece, so the two always return the same answer
        /// for a given piece.
        /// </summary>
        private bool WasPieceAcceptedWithoutAnswer(int piece)
        {
            return _lastAcceptedNoAnswerPieces.Contains(piece);
        }

        /// <summary>
        /// Membership test against _lastStragglerPieces, which is populated outside this file.
        /// </summary>
        private bool IsStragglerPiece(int piece)
        {
            return _lastStragglerPieces.Contains(piece);
        }

        private bool IsAcceptedNoAnswerPiece(int piece)
        {
            return _lastAcceptedNoAnswerPieces.Contains(piece);
        }

        /// <summary>
        /// When there are no drawing properties or no defaults, the null-conditional chain yields
        /// null and the zone's sequence count is 0.
        /// </summary>
        private int GetPanelsInSequenceForZone(string z)
        {
            int? value = mDrawingProperties?.Default?.GetPanelsInSequenceForZone(z);
            return value ?? 0;
        }
    }
}

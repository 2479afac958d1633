/*
 * Finds, builds and tags AC feeder polylines that link each L1 inverter to its assigned L2
 * collector, with the pairs given as a dictionary from L1 number to L2 number. Existing
 * model-space polylines are scanned first. Ones that already carry feeder XData, or utility-layer
 * lines whose endpoints fit an assigned pair, are reported back as circuit strings such as "F3/1".
 * The drawing methods use that same string format, so they can skip those circuits and draw only
 * the rest, either as straight lines or as comb paths through vertical corridor lanes. Lane
 * derivation, hub prompting and a clustering check support the router that chooses between these
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    public partial class OptiHomerunCmd : AcadCommandBase
             {
        /// <summary>
        /// Reuses existing EU AC feeder polylines only when they match an optimized pair.
        /// This deliberately does not adopt arbitrary E-Electric, E-Utility, or E-Ug lines.
        /// </summary>
        private HashSet<string> AdoptExistingElectricalUtilityFeeders(
            Dictionary<int, int> assignments,
            double modulePmaxW,
            ObteVio.CableSizing.ProjectCableSizingService sizingService)
        {
            // Keys are circuit strings in the "F{l1}/{l2}" form that skipCircuits in the drawing
            // methods is checked against, compared case-insensitively.
            var adopted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (assignments == null || assignments.Count == 0)
                return adopted;

            int adoptedCount = 0;
            int unmatchedCount = 0;
            // taggedFeeders holds circuits that were already tagged before this run, and
            // newlyAdopted holds circuits tagged during this run. The catch block uses the two
            // sets to rebuild the result after a failure.
            var taggedFeeders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var newlyAdopted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The app name must be registered before XData is written to any polyline below.
                RegisterApp(mDb);
                using (mDoc.LockDocument())
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    // Model space is opened for read only. Each matched polyline is upgraded to
                    // write on its own.
                    BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    if (ms == null)
                    {
                        tr.Commit();
                        return adopted;
                    }

                    foreach (ObjectId oid in ms)
                    {
                        Polyline pl = tr.GetObject(oid, OpenMode.ForRead, false) as Polyline;
                        if (pl == null || pl.NumberOfVertices < 2)
                            continue;

                        // A polyline with valid LEAF data is never re-tagged. If that data names a
                        // feeder circuit, the circuit is counted as already drawn. Any other valid
                        // data, such as string cables, just excludes the polyline.
                        CableXData xd = TryReadCableXData(pl);
                        if (xd != null && xd.mValid)
                        {
                            if (string.Equals(xd.mWhich, AppConstants.Feeder, StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(xd.mCircuit))
                            {
                                adopted.Add(xd.mCircuit);
                                taggedFeeders.Add(xd.mCircuit);
                            }
                            continue;
                        }

                        // Only untagged polylines on a utility-style layer go on to endpoint
                        // matching.
                        if (!IsElectricalUtilityCableLayer(pl.Layer))
                            continue;

                        if (!TryMatchAssignedFeederPolyline(pl, assignments, out int l1Number, out int l2Number))
                        {
                            unmatchedCount++;
                            continue;
                        }

                        // Both the L1 and the L2 must still be in the global lists. Otherwise the
                        // candidate counts as unmatched even though its geometry fit.
                        Inverter l1 = App.gInverterList?.FirstOrDefault(i => i != null && i.mNumber == l1Number);
                        Inverter l2 = App.gL2CollectorList?.FirstOrDefault(i => i != null && i.mNumber == l2Number);
                        if (l1 == null || l2 == null)
                        {
                            unmatchedCount++;
                            continue;
                        }

                        string circuit = $"F{l1Number}/{l2Number}";
                        // This value is the polyline length divided by
                        // UtilityPreviewMergeEndpointToleranceDu. The same value goes to the sizer
                        // and into the XData.
                        double capacityFt = pl.Length / UtilityPreviewMergeEndpointToleranceDu;
                        int stringCount = LookupL1StringCount(l1Number);
                        // If the string count or panels-per-string setting is missing or not
                        // positive, it falls back to 16. With both defaults and a 400 W module,
                        // the feeder power is 16 × 16 × 400 = 102,400 W.
                        if (stringCount <= 0)
                            stringCount = 16;
                        int panelsPerString = ObteVio.Properties.Settings.Default.NumPanelsInSequence;
                        if (panelsPerString <= 0)
                            panelsPerString = 16;
                        double acVoltage = ResolveAcFeederVoltage(l2Number, DefaultAcFeederVoltageV);
                        double acCurrent = CalculateThreePhaseCurrentA(
                            stringCount * panelsPerString * modulePmaxW,
                            acVoltage,
                            DefaultAcFeederPowerFactor);
                        // Sizing is skipped when there is no service or CableSizingRefused() is
                        // true. The XData is then written with no gauge.
                        ObteVio.CableSizing.CableSizingPick pick = (sizingService == null || CableSizingRefused())
                            ? null
                            : sizingService.SizeAcFeeder(
                                capacityFt,
                                acCurrent,
                                acVoltage,
                                3,
                                DefaultAcFeederPowerFactor);
                        var adoptedData = new CableXData(AppConstants.Feeder, circuit, l1.mHandle, l2.mHandle, "");
                        if (pick != null && pick.Success)
                            adoptedData.SetSizing(pick.GaugeLabel, capacityFt);

                        // Upgrading to write is needed because the polyline was opened for read.
                        pl.UpgradeOpen();
                        pl.XData = adoptedData.BuildResultBuffer();
                        adopted.Add(circuit);
                        newlyAdopted.Add(circuit);
                        adoptedCount++;
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                mDoc.Editor.WriteMessage("\nExisting EU feeder adoption skipped: " + ex.Message);
                // An exception means the transaction is disposed without Commit, so it aborts and
                // any XData written here is undone. The result therefore drops this run's
                // adoptions and keeps only the circuits that were already tagged. The drawing
                // methods will then draw the dropped circuits.
                adopted.ExceptWith(newlyAdopted);
                adopted.UnionWith(taggedFeeders);
                Test1.Telemetry.Telemetry.TrackException(ex, "OptiHomerunCmd.AdoptExistingElectricalUtilityFeeders");
            }

            // The summary is printed only when at least one candidate was adopted or rejected.
            // Pre-tagged feeders alone print nothing.
            if (adoptedCount > 0 || unmatchedCount > 0)
            {
                mDoc.Editor.WriteMessage(
                    $"\nExisting EU feeders: adopted {adoptedCount} AC feeder(s), skipped {unmatchedCount} unmatched candidate(s).");
            }
            return adopted;
        }

        /// <summary>
        /// Loads electrical utility lines and trench paths from model space
        /// as preferred routing corridors.
        /// </summary>
        private int LoadPreferredElectricalCorridors(TrunkRouter router, Transaction tr)
        {
            // The caller's transaction is used and is not committed here, so the caller controls
            // its lifetime.
            if (router == null || tr == null)
                return 0;

            int loaded = 0;
            BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
            BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
            if (ms == null)
                return 0;

            foreach (ObjectId oid in ms)
            {
                Polyline pl = tr.GetObject(oid, OpenMode.ForRead, false) as Polyline;
                if (pl == null || pl.NumberOfVertices < 2)
                    continue;

                // A polyline qualifies if it is on a utility-style layer or if it carries
                // LEAF_TRENCH XData of any content.
                if (!IsElectricalUtilityCableLayer(pl.Layer) && !HasTrenchXData(pl))
                    continue;

                // Only the vertex positions are passed on, so arc bulges between vertices are
                // flattened to straight segments in the corridor.
                var points = new List<Point2d>(pl.NumberOfVertices);
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    points.Add(pl.GetPoint2dAt(i));
                }

                router.AddPreferredRoutingCorridor(points, preferenceWeight: 0.25, layerName: pl.Layer);
                loaded++;
            }

            return loaded;
        }

        /// <summary>
        /// Returns null if there is no LEAF XData or if reading or parsing it throws. Callers must
        /// still check mValid on any non-null result.
        /// </summary>
        private static CableXData TryReadCableXData(Entity ent)
        {
            if (ent == null)
                return null;
            try
            {
                using (ResultBuffer rb = ent.GetXDataForApplication("LEAF"))
                {
                    if (rb == null)
                        return null;
                    return new CableXData(rb);
                }
            }
            catch
            {
                return null;
            }
        }

        private static bool HasTrenchXData(Entity ent)
        {
            if (ent == null)
                return false;
            try
            {
                // Only the presence of LEAF_TRENCH XData is checked. Its contents are ignored.
                using (ResultBuffer rb = ent.GetXDataForApplication("LEAF_TRENCH"))
                {
                    return rb != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Source EU drawings may use em-dash separators (for example "E—Ug").
        /// Normalize punctuation to whitespace before token matching.
        /// </summary>
        private static bool IsElectricalUtilityCableLayer(string layer)
        {
            if (string.IsNullOrWhiteSpace(layer))
                return false;

            // Every character that is not a letter or digit becomes a space, and letters are
            // upper-cased. So "e-elec_ug" gives the tokens E, ELEC, UG. Whole tokens are then
            // matched, so "EU" inside "EUROPE" does not count.
            char[] normalized = layer
                .Select(c => char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ')
                .ToArray();
            List<string> tokens = new string(normalized)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .ToList();

            // A standalone EU token is enough on its own. For example, "EU-AC" gives the tokens EU
            // and AC and returns true.
            if (tokens.Contains("EU"))
                return true;

            // ELEC needs a companion token. "E-ELEC-UG" matches, but "E-ELEC" alone does not.
            if (tokens.Contains("ELEC")
                && (tokens.Contains("UG") || tokens.Contains("UNDERGROUND")
                    || tokens.Contains("UTILITY") || tokens.Contains("UTIL")))
            {
                return true;
            }

            // ELECTRICAL likewise needs UNDERGROUND, UTILITY or UTIL. A layer token of ELECTRIC is
            // not one of the accepted tokens.
            return tokens.Contains("ELECTRICAL")
                && (tokens.Contains("UNDERGROUND") || tokens.Contains("UTILITY")
                    || tokens.Contains("UTIL"));
        }

        /// <summary>
        /// Picks the assigned pair whose L1 and L2 insert points lie closest to the polyline's two
        /// ends. It then accepts that pair only if the farther of those two end gaps is within a
        /// length-based tolerance.
        /// </summary>
        private static bool TryMatchAssignedFeederPolyline(
            Polyline pl,
            Dictionary<int, int> assignments,
            out int l1Number,
            out int l2Number)
        {
            // The outputs are set even when the method returns false for exceeding the distance
            // tolerance. Callers must go by the return value.
            l1Number = 0;
            l2Number = 0;
            if (pl == null || pl.NumberOfVertices < 2 || assignments == null || assignments.Count == 0)
                return false;

            Point2d start = pl.GetPoint2dAt(0);
            Point2d end = pl.GetPoint2dAt(pl.NumberOfVertices - 1);
            double bestScore = double.MaxValue;
            double bestMaxDistance = double.MaxValue;

            foreach (var kvp in assignments)
            {
                Inverter l1 = App.gInverterList?.FirstOrDefault(i => i != null && i.mNumber == kvp.Key);
                Inverter l2 = App.gL2CollectorList?.FirstOrDefault(i => i != null && i.mNumber == kvp.Value);
                if (l1 == null || l2 == null)
                    continue;

                // The forward orientation scores the start point against the L1 and the end point
                // against the L2. The score is the sum of both gaps, and the larger single gap is
                // kept for the final check.
                double forward = start.GetDistanceTo(l1.mInsertPt) + end.GetDistanceTo(l2.mInsertPt);
                double forwardMax = Math.Max(start.GetDistanceTo(l1.mInsertPt), end.GetDistanceTo(l2.mInsertPt));
                if (forward < bestScore)
                {
                    bestScore = forward;
                    bestMaxDistance = forwardMax;
                    l1Number = kvp.Key;
                    l2Number = kvp.Value;
                }

                // The reverse orientation lets a polyline drawn from L2 to L1 match the same pair.
                // Both orientations report the pair as key → value.
                double reverse = start.GetDistanceTo(l2.mInsertPt) + end.GetDistanceTo(l1.mInsertPt);
                double reverseMax = Math.Max(start.GetDistanceTo(l2.mInsertPt), end.GetDistanceTo(l1.mInsertPt));
                // Only a strictly lower sum replaces the best, so on ties the earlier dictionary
                // entry and the forward orientation win.
                if (reverse < bestScore)
                {
                    bestScore = reverse;
                    bestMaxDistance = reverseMax;
                    l1Number = kvp.Key;
                    l2Number = kvp.Value;
                }
            }

            // The numbers stay 0 when no pair had both devices in the global lists, and the match
            // fails.
            if (l1Number <= 0 || l2Number <= 0)
                return false;

            // The tolerance is 5% of the polyline length, capped at 1000 and raised to at least
            // UtilityPreviewGuideMinLengthDu. For a length of 10000 the 5% figure is 500. For
            // 40000 it is 2000, which is capped to 1000.
            double maxDistance = Math.Max(UtilityPreviewGuideMinLengthDu, Math.Min(1000, pl.Length * 0.05));
            return bestMaxDistance <= maxDistance;
        }

        /// <summary>
        /// Draws a straight-line feeder polyline from each assigned L1 to its L2
        /// and tags it with AC feeder cable data. Circuits listed in
        /// skipCircuits are not drawn.
        /// </summary>
        private void DrawStraightLineFeeders(Dictionary<int, int> assignments,
                                              HashSet<string> skipCircuits = null)
        {
            StoredDefaultsResult defaultsResult = ResolveStoredCableSizingDefaults();
            RegisterApp(mDb);
            ObjectId feederLayer = GetLayer(mDb, "Feeder", 6);
            double modulePmaxW = ResolveProjectModulePowerWatts(400.0);
            // When the stored defaults are refused, the sizing service is null. Feeders are still
            // drawn, and BuildAcFeederCableXData receives the null service.
            ObteVio.CableSizing.ProjectCableSizingService sizingService = defaultsResult.Refusal == null
                ? new ObteVio.CableSizing.ProjectCableSizingService(defaultsResult.Defaults)
                : null;
            int created = 0;
            using (mDoc.LockDocument())
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                // Circuits already adopted from existing geometry are skipped by their
                // "F{l1}/{l2}" string, so they are not drawn twice.
                foreach (var kvp in assignments)
                {
                    string circuit = $"F{kvp.Key}/{kvp.Value}";
                    if (skipCircuits != null && skipCircuits.Contains(circuit))
                        continue;

                    // List.Find is used without null checks here, so both global lists and their
                    // entries must be populated before this runs.
                    Inverter l1 = App.gInverterList.Find(i => i.mNumber == kvp.Key);
                    Inverter l2 = App.gL2CollectorList.Find(i => i.mNumber == kvp.Value);
                    if (l1 == null || l2 == null) continue;

                    Polyline pl = new Polyline();
                    pl.SetDatabaseDefaults();
                    pl.AddVertexAt(0, l1.mInsertPt, 0, 0, 0);
                    pl.AddVertexAt(1, l2.mInsertPt, 0, 0, 0);
                    pl.LayerId = feederLayer;
                    pl.ColorIndex = 6;
                    pl.ConstantWidth = VisualSize(ModuleVisualElement.CableLine);
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);

                    double capacityFt = pl.Length / UtilityPreviewMergeEndpointToleranceDu;

                    CableXData cd = BuildAcFeederCableXData(
                        kvp.Key, kvp.Value, l1.mHandle, l2.mHandle, circuit, capacityFt,
                        modulePmaxW, sizingService);
                    // The polyline stays in the drawing even when the cable data is not valid. It
                    // is then left untagged but still counted as created.
                    if (cd.mValid) pl.XData = cd.BuildResultBuffer();
                    created++;
                }
                tr.Commit();
            }
            mDoc.Editor.WriteMessage($"\n{created} straight-line feeder(s) drawn (fallback).");
        }

        /// <summary>
        /// Draws each feeder from L1 to L2 through the vertical lane nearest to
        /// the L1 position, then tags it with AC feeder cable data.
        /// </summary>
        private void DrawNearestLaneCombFeeders(Dictionary<int, int> assignments,
                                                 List<double> lanes,
                                                 HashSet<string> skipCircuits = null)
        {
            StoredDefaultsResult defaultsResult = ResolveStoredCableSizingDefaults();
            RegisterApp(mDb);
            ObjectId feederLayer = GetLayer(mDb, "Feeder", 6);
            double modulePmaxW = ResolveProjectModulePowerWatts(400.0);
            ObteVio.CableSizing.ProjectCableSizingService sizingService = defaultsResult.Refusal == null
                ? new ObteVio.CableSizing.ProjectCableSizingService(defaultsResult.Defaults)
                : null;
            int created = 0;
            using (mDoc.LockDocument())
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                foreach (var kvp in assignments)
                {
                    string circuit = $"F{kvp.Key}/{kvp.Value}";
                    if (skipCircuits != null && skipCircuits.Contains(circuit))
                        continue;

                    Inverter l1 = App.gInverterList.Find(i => i.mNumber == kvp.Key);
                    Inverter l2 = App.gL2CollectorList.Find(i => i.mNumber == kvp.Value);
                    if (l1 == null || l2 == null) continue;

                    var start = l1.mInsertPt;
                    var end = l2.mInsertPt;
                    // The lane choice depends only on the L1 X coordinate. With no lanes, the lane
                    // is the L2 X, which turns the comb into an L shape: across at the L1 Y level,
                    // then straight to the L2.
                    double lane = NearestLaneX(lanes, start.X, end.X);
                    // The path runs horizontally from the L1 to the lane, along the lane to the L2
                    // Y level, then horizontally to the L2. For example, start (100,50), end
                    // (400,300) and lane 225 give (100,50), (225,50), (225,300), (400,300).
                    var coords = DedupePathPoints(new List<Point2d>
                    {
                        start,
                        new Point2d(lane, start.Y),
                        new Point2d(lane, end.Y),
                        end
                    });
                    // Fewer than two points remain only when the L1 and L2 coincide. No
                    // zero-length feeder is drawn in that case.
                    if (coords.Count < 2) continue;

                    Polyline pl = new Polyline();
                    pl.SetDatabaseDefaults();
                    for (int i = 0; i < coords.Count; i++)
                        pl.AddVertexAt(i, coords[i], 0, 0, 0);
                    pl.LayerId = feederLayer;
                    pl.ColorIndex = 6;
                    pl.ConstantWidth = VisualSize(ModuleVisualElement.CableLine);
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);

                    // Capacity is measured on the routed path, so comb feeders carry a longer
                    // length than the straight-line fallback would.
                    double capacityFt = pl.Length / UtilityPreviewMergeEndpointToleranceDu;

                    CableXData cd = BuildAcFeederCableXData(
                        kvp.Key, kvp.Value, l1.mHandle, l2.mHandle, circuit, capacityFt,
                        modulePmaxW, sizingService);
                    if (cd.mValid) pl.XData = cd.BuildResultBuffer();
                    created++;
                }
                tr.Commit();
            }
            mDoc.Editor.WriteMessage($"\n{created} nearest-lane comb feeder(s) drawn.");
        }

        /// <summary>
        /// Derives vertical corridor lane X positions from the midpoints of gaps
        /// between consecutive panel block X-ranges.
        /// Within a block, panels are on vertical rows. Feeders must travel
        /// through the corridor between rows — this method finds those corridors.
        /// </summary>
        private List<double> DeriveVerticalLaneXs(Transaction tr)
        {
            var lanes = new List<double>();
            try
            {
                // Panel-group outlines come from BranchCmd. Each outline with at least three
                // vertices adds its X extent, and zero-width extents are dropped.
                var bc = new BranchCmd(false);
                var panelGroups = bc.GetPanelGroupData(tr);
                var blockXRanges = new List<double[]>();
                foreach (var pg in panelGroups)
                {
                    if (pg == null) continue;
                    var outlines = pg.GetPolylineOutlines(tr);
                    foreach (var outline in outlines)
                    {
                        if (outline == null || outline.NumberOfVertices < 3) continue;
                        double minX = double.MaxValue, maxX = double.MinValue;
                        for (int i = 0; i < outline.NumberOfVertices; i++)
                        {
                            double x = outline.GetPoint2dAt(i).X;
                            if (x < minX) minX = x;
                            if (x > maxX) maxX = x;
                        }
                        if (maxX > minX) blockXRanges.Add(new[] { minX, maxX });
                    }
                }
                // After sorting by start X, overlapping or touching ranges are merged. Ranges
                // [0,100], [50,150] and [300,400] become [0,150] and [300,400].
                blockXRanges.Sort((a, b) => a[0].CompareTo(b[0]));
                var merged = new List<double[]>();
                foreach (var r in blockXRanges)
                {
                    if (merged.Count == 0 || r[0] > merged[merged.Count - 1][1])
                        merged.Add(new[] { r[0], r[1] });
                    else if (r[1] > merged[merged.Count - 1][1])
                        merged[merged.Count - 1][1] = r[1];
                }
                // Use midpoint of each gap between adjacent panel blocks as a corridor
                for (int i = 1; i < merged.Count; i++)
                    lanes.Add((merged[i - 1][1] + merged[i][0]) / 2.0);
                // Add margins beyond the outermost blocks
                if (merged.Count > 0)
                {
                    // The outer margin is a quarter of the first merged range's width. Continuing
                    // the example, the margin is 150 × 0.25 = 37.5, and the lanes are -37.5, 225
                    // and 437.5.
                    double span = merged[0][1] - merged[0][0];
                    double margin = (span > 0 ? span : 1000.0) * 0.25;
                    lanes.Insert(0, merged[0][0] - margin);
                    lanes.Add(merged[merged.Count - 1][1] + margin);
                }
            }
            catch (Exception ex)
            {
                // On failure the lanes found so far are returned, which may be none. The comb
                // drawer then falls back to the L-shaped path.
                mDoc.Editor.WriteMessage($"\n  Warning: could not derive vertical lanes: {ex.Message}");
            }
            return lanes;
        }

        /// <summary>Finds the lane X closest to combinerX; returns inverterX when there are no lanes.</summary>
        private static double NearestLaneX(List<double> lanes, double combinerX, double inverterX)
        {
            // When lanes exist, the second X argument plays no part in the choice.
            if (lanes == null || lanes.Count == 0) return inverterX;
            double bestLane = lanes[0];
            double bestDist = double.MaxValue;
            foreach (double lane in lanes)
            {
                double dist = Math.Abs(lane - combinerX); // distance from combiner is the metric
                // Only a strictly smaller distance replaces the best, so when two lanes are
                // equally near, the one listed first wins.
                if (dist < bestDist) { bestDist = dist; bestLane = lane; }
            }
            return bestLane;
        }

        /// <summary>Remove adjacent duplicate points and collinear triples.</summary>
        private static List<Point2d> DedupePathPoints(List<Point2d> raw)
        {
            var p = new List<Point2d>();
            foreach (var pt in raw)
            {
                // Points closer than 1e-6 to the previously kept point are dropped. A lane that
                // equals the start X therefore collapses the first two points into one.
                if (p.Count == 0 || p[p.Count - 1].GetDistanceTo(pt) > 1e-6)
                    p.Add(pt);
            }
            for (int i = 1; i < p.Count - 1; i++)
            {
                var a = p[i - 1];
                var b = p[i];
                var c = p[i + 1];
                // This is the cross product of a→b and a→c. Near zero means b lies on the line
                // through a and c. Note that a point lying beyond c on that line also counts.
                double cross = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
                if (Math.Abs(cross) < 1e-6)
                {
                    p.RemoveAt(i);
                    // Stepping back one index rechecks the new triple formed after the removal, so
                    // runs of several collinear points are all reduced.
                    i--;
                }
            }
            return p;
        }

        /// <summary>
        /// A null result means the hub is computed automatically. Only a successful point pick
        /// returns a location.
        /// </summary>
        private Point2d? PromptForHubLocation()
        {
            PromptKeywordOptions kwOpts = new PromptKeywordOptions(
                "\nHub location for trunk convergence [Auto/Pick]: ");
            kwOpts.Keywords.Add("Auto");
            kwOpts.Keywords.Add("Pick");
            kwOpts.Keywords.Default = "Auto";
            kwOpts.AllowNone = true;

            PromptResult kwResult = mDoc.Editor.GetKeywords(kwOpts);
            // Pressing Enter gives the None status and takes the Auto default.
            if (kwResult.Status == PromptStatus.None || kwResult.StringResult == "Auto")
            {
                mDoc.Editor.WriteMessage("\nUsing auto-computed hub location (center of inverters).");
                return null;
            }

            if (kwResult.StringResult == "Pick")
            {
                PromptPointOptions ppo = new PromptPointOptions("\nPick hub location: ");
                ppo.AllowNone = false;
                PromptPointResult ppResult = mDoc.Editor.GetPoint(ppo);
                if (ppResult.Status == PromptStatus.OK)
                {
                    var hubPt = new Point2d(ppResult.Value.X, ppResult.Value.Y);
                    mDoc.Editor.WriteMessage(
                        $"\nHub location set to ({hubPt.X:F1}, {hubPt.Y:F1})");
                    return hubPt;
                }
            }

            // This is reached when the point pick is cancelled or when the keyword prompt ends
            // with any other status. Both fall back to automatic placement.
            mDoc.Editor.WriteMessage("\nUsing auto-computed hub location (center of inverters).");
            return null;
        }

        /// <summary>
        /// Measures the average distance in feet between each selected string's
        /// start point and its inverter. Returns true when no distance could be
        /// measured or when that average exceeds 100 ft.
        /// </summary>
        private bool AreInvertersClustered()
        {
            double totalDist = 0;
            int count = 0;
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                // Strings whose inverter number is not in the dictionary, or whose start point
                // cannot be resolved, are left out of the average.
                foreach (Cable c in mSelectedStrings)
                {
                    int invNum = c.mInverterNumber;
                    if (mInverterDictionary.ContainsKey(invNum))
                    {
                        // Only the first inverter listed under each number is used as the distance
                        // reference.
                        Inverter inv = mInverterDictionary[invNum][0];
                        Point2d invPos = GetCurrentInverterPosition(tr, inv);
                        Point2d? strEnd = GetStringEndpoint(tr, c.mCableData.mFromHandle);
                        if (strEnd.HasValue)
                        {
                            totalDist += invPos.GetDistanceTo(strEnd.Value);
                            count++;
                        }
                    }
                }
                // The transaction only reads. It is committed rather than left to abort on
                // dispose.
                tr.Commit();
            }

            // If nothing could be measured, the inverters are treated as clustered.
            if (count == 0) return true;

            double avgDist = totalDist / count / UtilityPreviewMergeEndpointToleranceDu; // convert du → ft
            mDoc.Editor.WriteMessage($"\n  Avg inverter-to-string distance: {avgDist:F1} ft");
            // The average, after division by UtilityPreviewMergeEndpointToleranceDu, is compared
            // against UtilityPreviewGuideMinLengthDu.
            return avgDist > UtilityPreviewGuideMinLengthDu;
        }
    }
}

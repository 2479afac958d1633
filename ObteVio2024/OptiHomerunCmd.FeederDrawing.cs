/*
 * Adds AC feeder polylines to model space for the homerun command and collects the drawing data
 * that feeder routing uses. The assignments dictionary maps inverter numbers to L2 collector
 * numbers, and each pair becomes a circuit named F{inverter}/{collector}.
 * AdoptExistingElectricalUtilityFeeders tags matching lines already in the drawing and returns a
 * set of circuit names. The two drawing fallbacks take that set as skipCircuits, so an adopted
 * pair is not drawn a second time. The lane-following fallback needs the X list from
 * DeriveVerticalLaneXs first. Other helpers register existing lines as routing corridors, ask the
 * user for a hub point, and measure average inverter-to-string distance.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Test1;

namespace ObteVio
{
    public partial class OptiHomerunCmd : AcadCommandBase
    {
        /// <summary>
        /// Tags existing electrical/utility polylines that match an assigned
        /// inverter-to-collector pair as AC feeders and returns the circuit
        /// names of all feeders already present in the drawing, so the new
        /// feeders added on top don't reuse the same name and don't redraw
        /// over geometry that already exists.
        /// </summary>
        private HashSet<string> AdoptExistingElectricalUtilityFeeders(
            Dictionary<int, int> assignments,
            double modulePmaxW,
            ObteVio.CableSizing.ProjectCableSizingService sizingService)
        {
            // The set ignores case, so "f3/2" and "F3/2" count as one circuit. With no assignments
            // it is returned empty, and no existing feeder is treated as present.
            HashSet<string> adopted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (assignments == null || assignments.Count == 0)
            {
                return adopted;
            }

            // adoptedCount counts lines tagged in this call. skippedCount counts EU-layer lines
            // that matched no assigned pair or whose inverter or collector lookup failed.
            // taggedFeeders keeps only names read from lines that already had feeder XData, which
            // the catch block uses to rebuild the result.
            int adoptedCount = 0;
            int skippedCount = 0;
            var taggedFeeders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The XData application name must be registered in the database before the loop
                // below assigns XData to polylines.
                RegisterApp(mDb);
                using (DocumentLock docLock = mDoc.LockDocument())
                using (Transaction trans = mDb.TransactionManager.StartTransaction())
                {
                    BlockTable bt = trans.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord ms = trans.GetObject(bt[BlockTableRecord.ModelSpace],
                        OpenMode.ForRead) as BlockTableRecord;
                    // Without a model space record there is nothing to scan, so the empty set is
                    // returned.
                    if (ms == null)
                    {
                        trans.Commit();
                        return adopted;
                    }

                    // Each polyline with at least two vertices is checked in order: existing cable
                    // XData first, then the layer name, then a pair match.
                    foreach (ObjectId id in ms)
                    {
                        Polyline pl = trans.GetObject(id, OpenMode.ForRead, false) as Polyline;
                        if (pl == null || pl.NumberOfVertices < 2)
                        {
                            continue;
                        }

                        CableXData xd = TryReadCableXData(pl);
                        // A polyline with valid cable XData is never retagged, whatever cable kind
                        // it is. Only feeder-typed lines that carry a circuit name add that name
                        // to the result.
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

                        if (!IsElectricalUtilityCableLayer(pl.Layer))
                        {
                            continue;
                        }
                        // Only EU-layer lines reach this point. A line whose endpoints fit no
                        // assigned pair is counted as skipped and left unchanged.
                        if (!TryMatchAssignedFeederPolyline(pl, assignments,
                                out int l1Number, out int l2Number))
                        {
                            skippedCount++;
                            continue;
                        }

                        // The match only gives numbers. The Inverter objects are fetched again
                        // because their handles go into the new XData, and either lookup can still
                        // fail.
                        Inverter l1 = App.gInverterList?.FirstOrDefault(
                            i => i != null && i.mNumber == l1Number);
                        Inverter l2 = App.gL2CollectorList?.FirstOrDefault(
                            i => i != null && i.mNumber == l2Number);
                        if (l1 == null || l2 == null)
                        {
                            skippedCount++;
                            continue;
                        }

                        // The name uses the same format as the drawing methods, so the skip check
                        // there finds it. For example, inverter 3 and collector 2 give "F3/2".
                        string circuit = $"F{l1Number}/{l2Number}";
                        // Drawing length is divided by UtilityPreviewMergeEndpointToleranceDu, the
                        // same conversion the drawing methods use, so adopted and newly drawn
                        // feeders are sized on the same basis.
                        double realLengthFt = pl.Length / UtilityPreviewMergeEndpointToleranceDu;
                        int strings = LookupL1StringCount(l1Number);
                        // A missing or zero string count, or panel count, falls back to 16. With
                        // both at 16 and a 400 W module, 16 × 16 × 400 = 102,400 W is the power
                        // passed to the three-phase current calculation.
                        if (strings <= 0)
                        {
                            strings = 16;
                        }
                        int panels = ObteVio.Properties.Settings.Default.NumPanelsInSequence;
                        if (panels <= 0)
                        {
                            panels = 16;
                        }
                        double acVoltage = ResolveAcFeederVoltage(l2Number, DefaultAcFeederVoltageV);
                        double amps = CalculateThreePhaseCurrentA(
                            strings * panels * modulePmaxW,
                            acVoltage,
                            DefaultAcFeederPowerFactor);
                        // Sizing runs only when a service is supplied and CableSizingRefused is
                        // false. Otherwise picked is null and the feeder is tagged without a
                        // gauge.
                        var picked = sizingService != null && !CableSizingRefused()
                            ? sizingService.SizeAcFeeder(realLengthFt, amps, acVoltage, 3,
                                DefaultAcFeederPowerFactor)
                            : null;

                        CableXData newXd = new CableXData(
                            AppConstants.Feeder,
                            circuit,
                            l1.mHandle,
                            l2.mHandle,
                            "");
                        // A failed sizing result still tags the line as a feeder, just without
                        // gauge and length.
                        if (picked != null && picked.Success)
                        {
                            newXd.SetSizing(picked.GaugeLabel, realLengthFt);
                        }

                        // The polyline was opened for read in the loop, so it must be upgraded
                        // before XData is assigned.
                        pl.UpgradeOpen();
                        pl.XData = newXd.BuildResultBuffer();
                        adopted.Add(circuit);
                        adoptedCount++;
                    }

                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                // An exception disposes the transaction uncommitted, so none of this call's XData
                // changes remain. The names of lines adopted in this call are dropped again, so
                // those feeders are still drawn; the counts collected before the failure are
                // reported.
                mDoc.Editor.WriteMessage("\nExisting EU feeder adoption skipped: " + ex.Message);
                adopted.Clear();
                adopted.UnionWith(taggedFeeders);
                Test1.Telemetry.Telemetry.TrackException(ex, "OptiHomerunCmd.AdoptExistingElectricalUtilityFeeders");
            }

            // The summary is printed only when at least one EU candidate was adopted or skipped,
            // including after a caught failure.
            if (adoptedCount > 0 || skippedCount > 0)
            {
                mDoc.Editor.WriteMessage(
                    $"\nExisting EU feeders: adopted {adoptedCount} AC feeder(s), skipped {skippedCount} unmatched candidate(s).");
            }

            return adopted;
        }

        /// <summary>
        /// Reads existing electrical/utility polylines and trench polylines
        /// and registers them with TrunkRouter as preferred routing corridors.
        /// Returns the number of corridors registered.
        /// </summary>
        private int LoadPreferredElectricalCorridors(TrunkRouter router, Transaction tr)
        {
            // The caller's transaction is used and is neither committed nor disposed here. A null
            // router or transaction, or a missing model space, registers nothing and returns 0.
            if (router == null || tr == null)
            {
                return 0;
            }

            int count = 0;
            BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
            BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace],
                OpenMode.ForRead) as BlockTableRecord;
            if (ms == null)
            {
                return 0;
            }

            foreach (ObjectId id in ms)
            {
                Polyline pl = tr.GetObject(id, OpenMode.ForRead, false) as Polyline;
                if (pl == null || pl.NumberOfVertices < 2)
                {
                    continue;
                }
                // A line qualifies if its layer name passes the EU token test, or if it carries
                // LEAF_TRENCH XData on any layer. Feeders already on EU layers are included too.
                if (!IsElectricalUtilityCableLayer(pl.Layer) && !HasTrenchXData(pl))
                {
                    continue;
                }

                // Only vertex positions are passed. Arc bulges are not, so a curved segment is
                // registered as its straight chord.
                var points = new List<Point2d>(pl.NumberOfVertices);
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    points.Add(pl.GetPoint2dAt(i));
                }
                // Every corridor is registered with the same 0.25 cost multiplier and tagged with
                // its source layer.
                router.AddPreferredRoutingCorridor(points, 0.25, pl.Layer);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Builds a CableXData from the entity's "LEAF" XData. It returns null when the entity is
        /// null, has no such XData, or reading or parsing throws, and callers then treat the entity
        /// as untagged. Whether the record is usable is left to the caller's mValid check.
        /// </summary>
        private static CableXData TryReadCableXData(Entity ent)
        {
            if (ent == null)
            {
                return null;
            }
            try
            {
                using (ResultBuffer rb = ent.GetXDataForApplication("LEAF"))
                {
                    return rb == null ? null : new CableXData(rb);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks only whether "LEAF_TRENCH" XData is present; its content is not read. A read that
        /// throws counts as absent.
        /// </summary>
        private static bool HasTrenchXData(Entity ent)
        {
            if (ent == null)
            {
                return false;
            }
            try
            {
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
        /// Every character that is not a letter, digit or space becomes a space, and the rest is
        /// upper-cased. The name is then split into whole-word tokens, so "EUROPE" does not match
        /// "EU".
        /// </summary>
        private static bool IsElectricalUtilityCableLayer(string layer)
        {
            if (string.IsNullOrWhiteSpace(layer))
            {
                return false;
            }

            // For example, "E-Elec_UG" becomes "E ELEC UG", with tokens E, ELEC and UG, and
            // matches the ELEC rule. "ELEC-POWER" gives ELEC and POWER and does not match.
            string norm = new string(layer.Select(ch =>
                char.IsLetterOrDigit(ch) || ch == ' ' ? char.ToUpperInvariant(ch) : ' ').ToArray());
            var tokens = norm.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (tokens.Contains("EU")) return true;
            // ELEC needs one of UG, UNDERGROUND, UTILITY or UTIL. ELECTRICAL accepts the same
            // words except UG, so "ELECTRICAL UG" returns false.
            if (tokens.Contains("ELEC") && (tokens.Contains("UG") || tokens.Contains("UNDERGROUND")
                || tokens.Contains("UTILITY") || tokens.Contains("UTIL"))) return true;
            if (tokens.Contains("ELECTRICAL") && (tokens.Contains("UNDERGROUND")
                || tokens.Contains("UTILITY") || tokens.Contains("UTIL"))) return true;
            return false;
        }

        /// <summary>
        /// Compares the polyline's two end vertices with every assigned pair, in both directions.
        /// It keeps the pair with the smallest summed endpoint distance, then accepts it only if
        /// that pair's farther endpoint is within tolerance. The out numbers are 0 when no pair
        /// could be evaluated.
        /// </summary>
        private static bool TryMatchAssignedFeederPolyline(
            Polyline pl,
            Dictionary<int, int> assignments,
            out int l1Number,
            out int l2Number)
        {
            l1Number = 0;
            l2Number = 0;
            if (pl == null || pl.NumberOfVertices < 2 || assignments == null || assignments.Count == 0)
            {
                return false;
            }

            // Only the first and last vertex are used, so the path between them has no effect on
            // matching.
            Point2d a = pl.GetPoint2dAt(0);
            Point2d b = pl.GetPoint2dAt(pl.NumberOfVertices - 1);
            double bestForward = double.MaxValue;
            double bestForwardWorst = double.MaxValue;
            foreach (var kvp in assignments)
            {
                Inverter l1 = App.gInverterList?.FirstOrDefault(i => i != null && i.mNumber == kvp.Key);
                Inverter l2 = App.gL2CollectorList?.FirstOrDefault(i => i != null && i.mNumber == kvp.Value);
                if (l1 == null || l2 == null)
                {
                    continue;
                }

                // Forward means the line starts at the inverter and ends at the collector.
                double forward = a.GetDistanceTo(l1.mInsertPt) + b.GetDistanceTo(l2.mInsertPt);
                double forwardWorst = Math.Max(a.GetDistanceTo(l1.mInsertPt), b.GetDistanceTo(l2.mInsertPt));
                if (forward < bestForward)
                {
                    bestForward = forward;
                    // The worst gap is stored with the best sum. Acceptance therefore judges the
                    // chosen orientation, not whichever orientation had the smallest worst gap.
                    bestForwardWorst = forwardWorst;
                    l1Number = kvp.Key;
                    l2Number = kvp.Value;
                }

                double reverse = a.GetDistanceTo(l2.mInsertPt) + b.GetDistanceTo(l1.mInsertPt);
                double reverseWorst = Math.Max(a.GetDistanceTo(l2.mInsertPt), b.GetDistanceTo(l1.mInsertPt));
                // The reverse orientation is compared against the same running best, so a line
                // drawn from collector to inverter still matches. Both directions record the same
                // key and value. Ties keep the earlier candidate.
                if (reverse < bestForward)
                {
                    bestForward = reverse;
                    bestForwardWorst = reverseWorst;
                    l1Number = kvp.Key;
                    l2Number = kvp.Value;
                }
            }

            // The numbers stay 0 when no pair had both objects found. Pairs numbered 0 or below
            // are never accepted.
            if (l1Number <= 0 || l2Number <= 0)
            {
                return false;
            }

            // The tolerance is 5% of the line length, capped at 1,000 and never below
            // UtilityPreviewGuideMinLengthDu. A 4,000-long line gets min(1000, 200) = 200, and a
            // 40,000-long line gets 2,000 capped to 1,000, each then raised to the minimum if
            // smaller.
            double maxAllowed = Math.Max(UtilityPreviewGuideMinLengthDu,
                Math.Min(1000.0, pl.Length * 0.05));
            return bestForwardWorst <= maxAllowed;
        }

        /// <summary>
        /// Draw a single straight-line Feeder polyline per inverter-to-combiner
        /// pair. Fallback used when TrunkRouter returns nothing (zero trunks).
        /// XData is populated so per-feeder AC size labels still appear.
        /// Circuits listed in skipCircuits are not drawn.
        /// </summary>
        private void DrawStraightLineFeeders(Dictionary<int, int> assignments,
            HashSet<string> skipCircuits = null)
        {
            // Sizing defaults are resolved once per call. A refusal means no sizing service, so
            // every feeder here is drawn without a gauge, but the lines are still drawn.
            var sizingDefaults = ResolveStoredCableSizingDefaults();
            RegisterApp(mDb);
            ObjectId layer = GetLayer(mDb, "Feeder", 6);
            double modulePmax = ResolveProjectModulePowerWatts(400.0);
            ObteVio.CableSizing.ProjectCableSizingService sizingService =
                sizingDefaults.Refusal != null
                    ? null
                    : new ObteVio.CableSizing.ProjectCableSizingService(
                        sizingDefaults.Defaults);

            int count = 0;

            using (DocumentLock docLock = mDoc.LockDocument())
            using (Transaction trans = mDb.TransactionManager.StartTransaction())
            {
                BlockTable bt = trans.GetObject(mDb.BlockTableId,
                    OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = trans.GetObject(bt[BlockTableRecord.ModelSpace],
                    OpenMode.ForWrite) as BlockTableRecord;

                foreach (var kvp in assignments)
                {
                    string circuit = $"F{kvp.Key}/{kvp.Value}";
                    // Circuits already present, such as those returned by adoption, are not drawn
                    // again.
                    if (skipCircuits != null && skipCircuits.Contains(circuit))
                    {
                        continue;
                    }
                    Inverter combiner = App.gInverterList.Find(i => i.mNumber == kvp.Key);
                    Inverter l2 = App.gL2CollectorList.Find(i => i.mNumber == kvp.Value);
                    if (combiner == null || l2 == null) continue;

                    Polyline pl = new Polyline();
                    pl.SetDatabaseDefaults();
                    // The feeder is a single segment between the two insertion points.
                    pl.AddVertexAt(0, combiner.mInsertPt, 0, 0, 0);
                    pl.AddVertexAt(1, l2.mInsertPt, 0, 0, 0);
                    pl.LayerId = layer;
                    pl.ColorIndex = 6;
                    pl.ConstantWidth = VisualSize(ModuleVisualElement.HomerunCableWidth);
                    ms.AppendEntity(pl);
                    trans.AddNewlyCreatedDBObject(pl, true);

                    // Length is read from the finished polyline and converted the same way as in
                    // adoption.
                    double realLengthFt = pl.Length / UtilityPreviewMergeEndpointToleranceDu;
                    CableXData xd = BuildAcFeederCableXData(
                        kvp.Key, kvp.Value,
                        combiner.mHandle, l2.mHandle, circuit,
                        realLengthFt, modulePmax, sizingService);
                    // XData is written only when the builder returns a valid record. Otherwise the
                    // feeder stays untagged but is still counted.
                    if (xd.mValid)
                    {
                        pl.XData = xd.BuildResultBuffer();
                    }

                    count++;
                }

                // There is a single commit. An exception before it discards every feeder added in
                // this call.
                trans.Commit();
            }

            mDoc.Editor.WriteMessage($"\n{count} straight-line feeder(s) drawn (fallback).");
        }

        /// <summary>
        /// Fallback for when TrunkRouter finds no trunks but assignments exist.
        /// Each inverter→L2 feeder is drawn as
        /// (inverter) → (horizontally to the lane nearest the inverter)
        /// → (along lane) → (horizontally to L2).
        /// CableXData is populated so per-feeder AC size labels still appear.
        /// Circuits listed in skipCircuits are not drawn.
        /// </summary>
        private void DrawNearestLaneCombFeeders(Dictionary<int, int> assignments,
            List<double> lanes, HashSet<string> skipCircuits = null)
        {
            // Setup mirrors DrawStraightLineFeeders: a sizing refusal disables gauges, and the
            // Feeder layer and the application name are prepared before the transaction.
            var sizingDefaults = ResolveStoredCableSizingDefaults();
            RegisterApp(mDb);
            ObjectId layer = GetLayer(mDb, "Feeder", 6);
            double modulePmax = ResolveProjectModulePowerWatts(400.0);
            ObteVio.CableSizing.ProjectCableSizingService sizingService =
                sizingDefaults.Refusal != null
                    ? null
                    : new ObteVio.CableSizing.ProjectCableSizingService(
                        sizingDefaults.Defaults);

            int count = 0;

            using (DocumentLock docLock = mDoc.LockDocument())
            using (Transaction trans = mDb.TransactionManager.StartTransaction())
            {
                BlockTable bt = trans.GetObject(mDb.BlockTableId,
                    OpenMode.ForRead) as BlockTable;
                BlockTableRecord ms = trans.GetObject(bt[BlockTableRecord.ModelSpace],
                    OpenMode.ForWrite) as BlockTableRecord;

                foreach (var kvp in assignments)
                {
                    string circuit = $"F{kvp.Key}/{kvp.Value}";
                    if (skipCircuits != null && skipCircuits.Contains(circuit))
                    {
                        continue;
                    }
                    Inverter combiner = App.gInverterList.Find(i => i.mNumber == kvp.Key);
                    Inverter l2 = App.gL2CollectorList.Find(i => i.mNumber == kvp.Value);
                    if (combiner == null || l2 == null) continue;

                    // A is the inverter end and B the collector end. The path runs horizontally at
                    // A's Y, vertically along the lane, then horizontally at B's Y.
                    Point2d A = combiner.mInsertPt;
                    Point2d B = l2.mInsertPt;

                    // Pick the lane nearest the combiner.
                    double lane = NearestLaneX(lanes, A.X, B.X);

                    // Exits the combiner horizontally, runs along the lane,
                    // and enters the L2 horizontally. Collapse duplicate or
                    // collinear vertices (e.g. a combiner already on the
                    // lane) so the Feeder stays rectilinear.
                    List<Point2d> path = DedupePathPoints(new List<Point2d>
                    {
                        A,
                        new Point2d(lane, A.Y),
                        new Point2d(lane, B.Y),
                        B,
                    });
                    // When no lanes exist, the lane equals B.X. The raw path A, (B.X, A.Y), B, B
                    // then dedupes to a three-point L shape. If A and B coincide, only one point
                    // remains, and the pair is skipped without being counted.
                    if (path.Count < 2)
                    {
                        continue;
                    }

                    Polyline pl = new Polyline();
                    pl.SetDatabaseDefaults();
                    // Each vertex gets zero bulge and width, so every segment is straight.
                    for (int vi = 0; vi < path.Count; vi++)
                    {
                        pl.AddVertexAt(vi, path[vi], 0, 0, 0);
                    }
                    pl.LayerId = layer;
                    pl.ColorIndex = 6;
                    pl.ConstantWidth = VisualSize(ModuleVisualElement.HomerunCableWidth);
                    ms.AppendEntity(pl);
                    trans.AddNewlyCreatedDBObject(pl, true);

                    // Same length conversion and conditional XData as the straight-line fallback.
                    double realLengthFt = pl.Length / UtilityPreviewMergeEndpointToleranceDu;
                    CableXData xd = BuildAcFeederCableXData(
                        kvp.Key, kvp.Value,
                        combiner.mHandle, l2.mHandle, circuit,
                        realLengthFt, modulePmax, sizingService);
                    if (xd.mValid)
                    {
                        pl.XData = xd.BuildResultBuffer();
                    }

                    count++;
                }

                trans.Commit();
            }

            mDoc.Editor.WriteMessage(
                $"\n{count} nearest-lane comb feeder(s) drawn.");
        }

        /// <summary>
        /// Derive vertical-lane X coordinates: N/S corridors between PV block
        /// extents. Each inner lane is the midpoint of an inter-block gap; one
        /// outer lane is added on each side, offset by a quarter of the first
        /// block's width.
        /// </summary>
        private List<double> DeriveVerticalLaneXs(Transaction tr)
        {
            // Any failure leaves lanes empty, and NearestLaneX then falls back to the collector X.
            var lanes = new List<double>();
            try
            {
                var branchCmd = new BranchCmd(false);
                var panelGroups = branchCmd.GetPanelGroupData(tr);
                var extents = new List<double[]>(); // {xMin, xMax}
                foreach (var pg in panelGroups)
                {
                    if (pg == null)
                    {
                        continue;
                    }
                    foreach (var pl in pg.GetPolylineOutlines(tr))
                    {
                        // Outlines with fewer than three vertices are ignored, and so are those
                        // with zero X width.
                        if (pl == null || pl.NumberOfVertices < 3)
                        {
                            continue;
                        }
                        double minX = double.MaxValue, maxX = double.MinValue;
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                        {
                            double x = pl.GetPoint2dAt(i).X;
                            if (x < minX) minX = x;
                            if (x > maxX) maxX = x;
                        }
                        if (maxX > minX)
                        {
                            extents.Add(new[] { minX, maxX });
                        }
                    }
                }

                // Merge overlapping extents then midpoint each inter-block gap.
                // Lanes are distinct corridors between blocks, not block-local X values.
                extents.Sort((a, b) => a[0].CompareTo(b[0]));
                var merged = new List<double[]>();
                foreach (var e in extents)
                {
                    // The strict comparison means extents that only touch are merged, so no lane
                    // sits on a shared edge. For example, [0,100], [50,150] and [300,400] merge to
                    // [0,150] and [300,400].
                    if (merged.Count == 0 || e[0] > merged[merged.Count - 1][1])
                    {
                        merged.Add(new[] { e[0], e[1] });
                    }
                    else if (e[1] > merged[merged.Count - 1][1])
                    {
                        merged[merged.Count - 1][1] = e[1];
                    }
                }
                for (int i = 1; i < merged.Count; i++)
                {
                    // Continuing that example, the inner lane is (150 + 300) / 2 = 225.
                    lanes.Add((merged[i - 1][1] + merged[i][0]) * 0.5);
                }
                if (merged.Count > 0)
                {
                    // The padding uses the first merged extent's width on both sides. In the
                    // example the width is 150 and the pad 37.5, giving lanes −37.5, 225 and 437.5
                    // in ascending order.
                    double width = merged[0][1] - merged[0][0];
                    double pad = (width > 0 ? width : 1000.0) * 0.25;
                    lanes.Insert(0, merged[0][0] - pad);
                    lanes.Add(merged[merged.Count - 1][1] + pad);
                }
            }
            catch (Exception ex)
            {
                mDoc.Editor.WriteMessage("\n  Warning: could not derive vertical lanes: " + ex.Message);
            }
            return lanes;
        }

        /// <summary>
        /// Choose the vertical lane X whose distance to combinerX is smallest.
        /// On a tie the first such lane wins.
        /// </summary>
        private static double NearestLaneX(List<double> lanes,
            double combinerX, double inverterX)
        {
            // With lanes present, only combinerX is used and inverterX is ignored. The callers
            // pass the collector X as inverterX.
            if (lanes == null || lanes.Count == 0)
            {
                return inverterX; // no lanes to pick from; caller handles degenerate path
            }
            double best = lanes[0];
            double bestDist = Math.Abs(lanes[0] - combinerX);
            for (int i = 1; i < lanes.Count; i++)
            {
                double d = Math.Abs(lanes[i] - combinerX);
                // The strict comparison keeps the earliest lane on a tie.
                if (d < bestDist)
                {
                    bestDist = d;
                    best = lanes[i];
                }
            }
            return best;
        }

        /// <summary>
        /// Collapse consecutive points closer than a micrometre and drop
        /// interior points that are colinear with their two neighbours.
        /// </summary>
        private static List<Point2d> DedupePathPoints(List<Point2d> raw)
        {
            var clean = new List<Point2d>();
            foreach (Point2d p in raw)
            {
                // Points within 1e-6 drawing units of the previous kept point are dropped, so a
                // combiner already on its lane loses the duplicate corner.
                if (clean.Count == 0 || clean[clean.Count - 1].GetDistanceTo(p) > 1e-6)
                {
                    clean.Add(p);
                }
            }
            // Drop interior points that are colinear with neighbours.
            int k = 1;
            while (k < clean.Count - 1)
            {
                Point2d prev = clean[k - 1];
                Point2d curr = clean[k];
                Point2d next = clean[k + 1];
                // This is the cross product of prev→curr and prev→next, and near zero means the
                // three points lie on one line. After a removal k is not advanced, so the new
                // triple at k is checked again.
                double cross = (curr.X - prev.X) * (next.Y - prev.Y)
                             - (curr.Y - prev.Y) * (next.X - prev.X);
                if (Math.Abs(cross) < 1e-6)
                {
                    clean.RemoveAt(k);
                }
                else
                {
                    k++;
                }
            }
            return clean;
        }

        /// <summary>Prompt user: Auto (center of inverters) or Pick a custom point.</summary>
        private Point2d? PromptForHubLocation()
        {
            // A null result means the hub is computed automatically. A point is returned only when
            // Pick is chosen and a point is given.
            PromptKeywordOptions pko = new PromptKeywordOptions(
                "\nHub location for trunk convergence [Auto/Pick]: ");
            pko.Keywords.Add("Auto");
            pko.Keywords.Add("Pick");
            pko.Keywords.Default = "Auto";
            pko.AllowNone = true;

            var kwResult = mDoc.Editor.GetKeywords(pko);
            // Pressing Enter returns None and is treated like the Auto default.
            if (kwResult.Status == PromptStatus.None
                || kwResult.StringResult == "Auto")
            {
                mDoc.Editor.WriteMessage("\nUsing auto-computed hub location (center of inverters).");
                return null;
            }

            if (kwResult.StringResult == "Pick")
            {
                PromptPointOptions ppo = new PromptPointOptions("\nPick hub location: ");
                ppo.AllowNone = false;
                PromptPointResult ppr = mDoc.Editor.GetPoint(ppo);
                if (ppr.Status == PromptStatus.OK)
                {
                    var hub = new Point2d(ppr.Value.X, ppr.Value.Y);
                    mDoc.Editor.WriteMessage($"\nHub location set to ({hub.X:F1}, {hub.Y:F1})");
                    return hub;
                }
            }

            // A cancelled keyword prompt, or a cancelled or failed point pick, falls through to
            // automatic placement.
            mDoc.Editor.WriteMessage("\nUsing auto-computed hub location (center of inverters).");
            return null;
        }

        /// <summary>
        /// True when the average inverter-to-string distance (in feet) exceeds
        /// the threshold, or when no distance could be measured.
        /// </summary>
        private bool AreInvertersClustered()
        {
            double totalDist = 0;
            int count = 0;

            // The transaction is used only for reads and is committed empty.
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                foreach (Cable cable in mSelectedStrings)
                {
                    // Strings whose inverter number is not in mInverterDictionary are left out of
                    // the average.
                    int invNum = cable.mInverterNumber;
                    if (!mInverterDictionary.ContainsKey(invNum))
                    {
                        continue;
                    }

                    // Only the first inverter listed under that number is measured.
                    Inverter inv = mInverterDictionary[invNum][0];
                    Point2d invPos = GetCurrentInverterPosition(tr, inv);
                    // A string whose endpoint cannot be resolved from its from-handle adds nothing
                    // to the total or the count.
                    Point2d? endpoint = GetStringEndpoint(tr, cable.mCableData.mFromHandle);

                    if (endpoint.HasValue)
                    {
                        totalDist += invPos.GetDistanceTo(endpoint.Value);
                        count++;
                    }
                }
                tr.Commit();
            }

            // When nothing could be measured the method returns true.
            if (count == 0)
            {
                return true;
            }

            // The average is converted with the same divisor used for feeder lengths, then
            // compared with UtilityPreviewGuideMinLengthDu.
            double avgDist = totalDist / count / UtilityPreviewMergeEndpointToleranceDu;
            mDoc.Editor.WriteMessage($"\n  Avg inverter-to-string distance: {avgDist:F1} ft");
            return avgDist > UtilityPreviewGuideMinLengthDu;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.LightweightCabling;
using ObteVio.Palette;
using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// LIGHTWEIGHT CABLING ENGINE - LIVE CABLING PARALLEL PATH.
    ///
    ///   LEAFLITEPLACE    opens the studio with inverters bound in place
    ///   LEAFLITEFREE     opens the studio with free inverters pre-selected
    ///   LEAFLITEFEEDERS  reroutes the feeders from the placed L1/L2 plant
    ///
    /// Simulate reads the drawing and runs LightweightCablingEngine without
    /// drawing anything; CommitResult writes a simulated result to the
    /// drawing, replacing the previously committed combiners and cables.
    ///
    /// Combiner and inverter blocks are placed with
    /// StringHomeRunCmd.PlaceNewInverterBlock.
    /// </summary>
    public class LightweightCablingCommands
    {
        private const string HOMERUN_LAYER = "Homerun";
        private const short HOMERUN_COLOR = 7;
        private const string FEEDER_LAYER = "Feeder";
        private const short FEEDER_COLOR = 6;

        /// <summary>
        /// Studio hand-off: options set by the studio for the next run.
        /// Consumed on first use.
        /// </summary>
        public static LightweightCablingOptions PendingOptions { get; set; }

        /// <summary>
        /// Studio live hand-off: supplies the studio's CURRENT options when no
        /// pending hand-off exists. Null falls back to the default options.
        /// </summary>
        public static Func<LightweightCablingOptions> LiveOptionsProvider { get; set; }

        private static LightweightCablingOptions ResolveOptions()
        {
            var o = PendingOptions;
            // The pending options are cleared before they are tested. Even when the caller throws
            // later, the next command never reuses them.
            PendingOptions = null; // one run, one hand-off - never leak into a later run
            if (o != null) return o;
            // A failing live provider is treated like a missing one, and the command falls back to
            // the default options.
            try { o = LiveOptionsProvider?.Invoke(); } catch { o = null; }
            return o ?? LightweightCablingOptions.CreateDefault();
        }

        // ------------------------------------------------------------------
        // Commands
        // ------------------------------------------------------------------

        // STUDIO: opens the cabling studio and reports its status.
        [CommandMethod("LEAFLITEPLACE")]
        public void LeafLitePlace()
        {
            OpenStudio(freeInverters: false, cmdName: "LEAFLITEPLACE");
        }

        // Same studio, free-inverter mode pre-selected.
        [CommandMethod("LEAFLITEFREE")]
        public void LeafLiteFree()
        {
            OpenStudio(freeInverters: true, cmdName: "LEAFLITEFREE");
        }

        private static void OpenStudio(bool freeInverters, string cmdName)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            // ed is null-checked later as well. Without a document there is nothing to open.
            if (doc == null) return;
            using (Telemetry.BeginCommandScope(cmdName))
            {
                try
                {
                    // The message returned by the studio is shown as its status line.
                    string msg = CablingViewPaletteSet.ShowStudio(freeInverters);
                    ed?.WriteMessage("\n" + cmdName + ": " + msg);
                    Telemetry.TrackEvent(cmdName, new Dictionary<string, string> { ["command_status"] = "Succeeded" });
                }
                catch (System.Exception ex)
                {
                    ed?.WriteMessage("\n" + cmdName + " failed: " + ex.Message);
                    Telemetry.TrackEvent(cmdName, new Dictionary<string, string> { ["command_status"] = "Failed" });
                    Telemetry.TrackException(ex, "LightweightCablingCommands." + cmdName);
                }
            }
        }

        // PLANT-ONLY REROUTE: re-engineer the FEEDERS from the CURRENT L1
        // combiners and L2 inverters. Combiners and inverters do not move;
        // only the L1 to L2 feeder shape is recomputed and redrawn.
        [CommandMethod("LEAFLITEFEEDERS")]
        public void LeafLiteFeeders()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            if (doc == null) return;
            using (Telemetry.BeginCommandScope("LEAFLITEFEEDERS"))
            {
                try
                {
                    var opt = ResolveOptions();
                    string msg = RerouteFeeders(doc, opt);
                    ed?.WriteMessage("\nLEAFLITEFEEDERS: " + msg);
                    Telemetry.TrackEvent("LEAFLITEFEEDERS", new Dictionary<string, string> { ["command_status"] = "Succeeded" });
                }
                catch (System.Exception ex)
                {
                    ed?.WriteMessage("\nLEAFLITEFEEDERS failed: " + ex.Message);
                    Telemetry.TrackEvent("LEAFLITEFEEDERS", new Dictionary<string, string> { ["command_status"] = "Failed" });
                    Telemetry.TrackException(ex, "LightweightCablingCommands.LeafLiteFeeders");
                }
            }
        }

        /// <summary>
        /// Erase the feeder run and redraw it from the CURRENT L1/L2 plant.
        ///
        /// Only the feeders layer is touched. The combiners, inverters, and the
        /// string homeruns are left exactly where they are - by design.
        ///
        ///   - ROUTE : CablingSolver.AssignFeeders assigns each combiner to an
        ///     inverter, honouring the per-inverter cap and the tail bias.
        ///   - DRAW  : orthogonal comb feeders on the derived lanes, or one
        ///     straight line per combiner when DirectFeeders is set.
        /// </summary>
        public static string RerouteFeeders(Document doc, LightweightCablingOptions opt)
        {
            // The global lists are refilled from the drawing, so moves made since the last read
            // are picked up.
            App.gDocumentEventHandler?.GetAllInverters(doc);
            var l1 = App.gInverterList        ?? new List<Inverter>();
            var l2 = App.gL2CollectorList     ?? new List<Inverter>();
            // Feeders need at least one combiner and one inverter, and routing is refused
            // otherwise.
            if (l1.Count == 0 || l2.Count == 0)
                return "need placed combiners (L1) and inverters (L2). Run LEAFLITEPLACE first.";

            var cbs = l1.Select(i => new LightweightCabling.CbNode
            {
                Num = i.mNumber,
                Pos = new CombinerPlacement.XY(i.mInsertPt.X, i.mInsertPt.Y),
                Weight = 1,
            }).ToList();
            var invs = l2.Select(i => new LightweightCabling.InvNode
            {
                Num = i.mNumber,
                Pos = new CombinerPlacement.XY(i.mInsertPt.X, i.mInsertPt.Y),
            }).ToList();

            int cap = opt.CapPerInverter;
            bool bias = opt.FeederTailBias;

            // The total comes back through an out parameter and is not used here.
            double _unusedAssigned;
            // Balanced per-lane forcing is off (0): this command holds the L1
            // set fixed and only assigns feeders.
            var assignment = CablingSolver.AssignFeeders(
                cbs, invs, out _unusedAssigned,
                cap,
                0,
                bias);

            // An empty lane list is passed through unchanged when the drawing has no rack extents.
            var lanes = DeriveLanes(doc.Database, opt);

            var cbXys = cbs.ToDictionary(n => n.Num, n => n.Pos);
            var invXys = invs.ToDictionary(n => n.Num, n => n.Pos);
            var paths = LightweightCablingEngine.BuildFeederPaths(
                assignment, cbXys, invXys, lanes, opt.DirectFeeders);

            // Erase and draw each run in their own transaction under one document lock. If drawing
            // throws, the erase is already committed.
            using (doc.LockDocument())
            {
                // The erase happens after routing. If the solver or path building throws, the old
                // feeders are left in place.
                int erased = EraseCablePolylines(doc, FEEDER_LAYER);
                int drawn = DrawFeederPaths(doc, paths);
                string shape = opt.DirectFeeders
                    ? $"{drawn} direct feeder(s) drawn"
                    : $"{drawn} orthogonal comb feeder(s) drawn over {lanes.Count} lanes";
                return shape + (erased > 0 ? $" (replaced {erased})." : ".");
            }
        }

        /// <summary>
        /// Commit the feeders from an ALREADY-SIMULATED result, without
        /// re-reading or re-running the engine: the same assignment the
        /// preview rendered is drawn, so the geometry cannot differ.
        /// </summary>
        public static string CommitFeedersFromResult(
            Document doc, LightweightCabling.LightweightCablingResult res,
            LightweightCablingOptions opt)
        {
            // Two or more lane centres are needed for comb routing. With fewer, the lanes are
            // derived again from the rack extents, which can be empty when the drawing has none.
            var lanes = res.LaneCentersX != null && res.LaneCentersX.Count >= 2
                ? res.LaneCentersX : DeriveLanes(doc.Database, opt);
            // ToDictionary throws if the result holds two combiners with the same Number, and the
            // command then fails before anything is erased.
            var cbXys = res.Combiners.ToDictionary(c => c.Number, c => c.Location);
            var invXys = res.Inverters.ToDictionary(i => i.Number, i => i.Location);
            var paths = LightweightCablingEngine.BuildFeederPaths(
                res.L1ToL2Assignments, cbXys, invXys, lanes, opt.DirectFeeders);
            using (doc.LockDocument())
            {
                int erased = EraseCablePolylines(doc, FEEDER_LAYER);
                int drawn = DrawFeederPaths(doc, paths);
                return $"{drawn} {(opt.DirectFeeders ? "direct" : "comb")} feeder(s) " +
                       "committed from the preview" +
                       (erased > 0 ? $" (replaced {erased})." : ".");
            }
        }

        /// <summary>Erase every cable polyline (tagged LEAF xdata) on a layer.</summary>
        private static int EraseCablePolylines(Document doc, string layer)
        {
            var db = doc.Database;
            int n = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                foreach (ObjectId id in ms)
                {
                    var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    if (pl == null || pl.IsErased) continue;
                    if (!string.Equals(pl.Layer, layer, StringComparison.OrdinalIgnoreCase)) continue;
                    // Only polylines that carry LEAF xdata count as committed cables. A hand-drawn
                    // polyline on the same layer has no LEAF xdata and is kept.
                    using (var rb = pl.GetXDataForApplication("LEAF")) { if (rb == null) continue; }
                    // The entity is opened for read while the model space is walked and is
                    // upgraded only once it is known to be a match. Erasing marks the object and
                    // leaves it in the model space, so the walk is not disturbed.
                    pl.UpgradeOpen();
                    pl.Erase();
                    n++;
                }
                tr.Commit();
            }
            return n;
        }

        // ------------------------------------------------------------------
        // Reader (fresh every click)
        // ------------------------------------------------------------------

        /// <summary>
        /// Read the drawing fresh: the placed L2s come from App.gL2CollectorList
        /// (rebuilt by GetAllInverters) and the strings from the drawn cables.
        /// </summary>
        public static LightweightCabling.LightweightCablingRequest ReadEnvironment(
            Document doc, LightweightCablingOptions opt)
        {
            App.gDocumentEventHandler?.GetAllInverters(doc);
            return BuildRequest(doc, opt);
        }

        /// <summary>
        /// Read + simulate, NO drawing. Findings and warnings are reported to
        /// the command line.
        /// </summary>
        public static LightweightCabling.LightweightCablingResult Simulate(
            Document doc, LightweightCablingOptions opt, out string status)
        {
            App.gDocumentEventHandler?.GetAllInverters(doc);
            // The L1 count is taken before the simulation, so the findings can warn that Commit
            // will replace these blocks.
            int preexistingL1 = App.gInverterList?.Count ?? 0;
            var req = BuildRequest(doc, opt);
            // With no strings the result is an empty one and it is returned without running the
            // engine. CommitResult then refuses it unless Success is set.
            if (req.Strings.Count == 0)
            {
                status = "no strings found in the drawing.";
                return new LightweightCabling.LightweightCablingResult();
            }
            var res = LightweightCablingEngine.Place(req);
            if (!res.Success)
            {
                status = "engine: " + string.Join("; ", res.Warnings);
                return res;
            }
            if (preexistingL1 > 0)
                res.Findings.Add($"{preexistingL1} pre-existing L1 combiner block(s) in the drawing - Commit will REPLACE them.");
            // res.LaneCentersX is dereferenced without a null check here, unlike the commit paths.
            status = $"simulated: {res.Combiners.Count} combiners, {res.Inverters.Count} inverters, {res.LaneCentersX.Count} lanes - nothing drawn yet.";
            ReportFindings(doc, res);
            return res;
        }

        /// <summary>
        /// Commit a simulated result to the drawing.
        ///
        /// ERASE-THEN-DRAW: the committed homeruns, feeders and L1 combiner
        /// blocks are erased and redrawn on every commit, free or bound.
        /// </summary>
        public static string CommitResult(
            Document doc, LightweightCabling.LightweightCablingResult res,
            LightweightCablingOptions opt)
        {
            if (res == null || !res.Success) return "nothing to commit - simulate first.";
            var db = doc.Database;
            string msg;
            // The whole commit runs under one lock, but the erase and draw steps each use their
            // own transaction.
            using (var dl = doc.LockDocument()) // all our edits are one undo unit
            {
                // Refreshes the cached lists before erasing, so EraseL1CombinerBlocks removes the
                // combiner blocks that exist now and not the ones cached by an earlier read.
                App.gDocumentEventHandler?.GetAllInverters(doc); // fresh ordinals for adopt-vs-create

                // Homeruns and feeders are erased while the cached handles still point at the old
                // combiners. The new feeders later read handles from the refreshed lists.
                int erasedHomeruns = EraseCablePolylines(doc, HOMERUN_LAYER); // old committed homeruns
                int erasedFeeders = EraseCablePolylines(doc, FEEDER_LAYER);   // old committed feeders
                // Combiners: erase the PREVIOUS run's block instances so a
                // re-run REPLACES instead of stacking a second pass on top.
                // App.gInverterList holds the combiner blocks only, so this
                // cannot touch L2/inverters.
                int erasedCombiners = EraseL1CombinerBlocks(doc);

                // Re-read the inverters first - erasing mutated the drawing,
                // so the caches MUST be fresh.
                App.gDocumentEventHandler?.GetAllInverters(doc);
                var hr = new StringHomeRunCmd(false);
                int placedCbs = 0;
                foreach (var c in res.Combiners)
                {
                    try
                    {
                        // A combiner that fails to place is skipped without a message. placedCbs
                        // then ends up below res.Combiners.Count.
                        var cb = hr.PlaceNewInverterBlock(
                            c.Number.ToString(CultureInfo.InvariantCulture),
                            true,
                            new Point3d(c.Location.X, c.Location.Y, 0),
                            false, false, 'A');
                        if (cb != null && !cb.mId.IsNull) placedCbs++;
                    }
                    catch { }
                }
                // In bound mode the inverters are adopted as they stand, so the count is just the
                // number in the result.
                int placedInvs = res.Inverters.Count;
                if (opt.FreeInverters) placedInvs = RealizeFreeInverters(doc, hr, res);

                // The cache is read again so the feeder xdata can look up the handles of the
                // combiner and inverter blocks just created or moved.
                App.gDocumentEventHandler?.GetAllInverters(doc); // adoption above added blocks
                int homeruns = DrawHomeruns(doc, res);
                // Feeders come from the engine's assignment: orthogonal comb
                // paths over the lanes, or direct lines when requested.
                var lanesFallback = (res.LaneCentersX != null && res.LaneCentersX.Count >= 2)
                    ? res.LaneCentersX : DeriveLanes(db, opt);
                var cbXys = res.Combiners.ToDictionary(c => c.Number, c => c.Location);
                var invXys = res.Inverters.ToDictionary(i => i.Number, i => i.Location);
                var paths = LightweightCablingEngine.BuildFeederPaths(
                    res.L1ToL2Assignments, cbXys, invXys, lanesFallback, opt.DirectFeeders);
                int feeders = DrawFeederPaths(doc, paths);
                msg = $"committed: {placedCbs} combiners, {placedInvs} inverters" +
                      (opt.FreeInverters ? " (free, road-snapped)" : " (adopted, not moved)") +
                      $", {homeruns} homeruns, {feeders} {(opt.DirectFeeders ? "direct" : "comb")} feeders";
                if (erasedCombiners + erasedHomeruns + erasedFeeders > 0)
                    msg += $" - replaced {erasedCombiners} combiners / {erasedHomeruns + erasedFeeders} cables.";
                else msg += ".";
            }
            // This runs after the lock is released. The warnings and findings are printed even
            // when parts of the commit were skipped by the catch blocks.
            ReportFindings(doc, res); // reconciliation must accompany the COMMITTED plant too
            return msg;
        }

        private static int EraseL1CombinerBlocks(Document doc)
        {
            var db = doc.Database;
            int n = 0;
            // combiners = gInverterList ONLY; a copy, as each erase removes its entry from the list
            foreach (var inv in (App.gInverterList ?? new List<Inverter>()).ToList())
            {
                // A cached entry with no object id has no block to erase and is not counted.
                if (inv.mId.IsNull) continue;
                try
                {
                    // Each block gets its own transaction so that one failure does not roll back
                    // the others. The count goes up even when the id is not a BlockReference.
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        if (tr.GetObject(inv.mId, OpenMode.ForWrite, false) is BlockReference br)
                            br.Erase(true);
                        tr.Commit();
                        n++;
                    }
                }
                catch { }
            }
            return n;
        }

        private static void ReportFindings(Document doc, LightweightCabling.LightweightCablingResult res)
        {
            var ed = doc?.Editor;
            if (ed == null) return;
            foreach (var w in res.Warnings) ed.WriteMessage($"\n  ! {w}");
            if (res.Findings.Count > 0)
            {
                ed.WriteMessage("\n  --- findings ---");
                // Findings tagged "WARN:" are shown with the "!" marker;
                // all others as "- " advisories.
                foreach (var f in res.Findings)
                    ed.WriteMessage("\n  " + (f.StartsWith("WARN:")
                        ? "! " + f.Substring("WARN:".Length).TrimStart()
                        : "- " + f));
            }
        }

        // ------------------------------------------------------------------
        // Reader
        // ------------------------------------------------------------------

        private static LightweightCabling.LightweightCablingRequest BuildRequest(
            Document doc, LightweightCablingOptions opt)
        {
            // This expects GetAllInverters to have run just before, as ReadEnvironment and
            // Simulate both do.
            var l2s = App.gL2CollectorList ?? new List<Inverter>();
            var l2Snaps = l2s.Select(i => new CombinerPlacement.L2Snapshot(
                i.mNumber, new CombinerPlacement.XY(i.mInsertPt.X, i.mInsertPt.Y), i.mHandle)).ToList();

            List<CombinerPlacement.StringSummary> summaries;
            try
            {
                // A failure while reading the cables gives zero strings instead of an error.
                // Simulate then reports that no strings were found.
                summaries = new CombinerAutoCmd().BuildStringSummariesFromCables(l2Snaps)
                            ?? new List<CombinerPlacement.StringSummary>();
            }
            catch
            {
                summaries = new List<CombinerPlacement.StringSummary>();
            }
            var strings = new List<LightweightCabling.StringInput>(summaries.Count);
            // The string Ids are positions in the summary order, 0 to n-1. They are only stable
            // while the cable order in the drawing stays the same.
            int sid = 0;
            foreach (var ss in summaries)
            {
                strings.Add(new LightweightCabling.StringInput
                {
                    Id = sid++,
                    A = ss.EndpointA,
                    B = ss.EndpointB,
                });
            }

            return new LightweightCabling.LightweightCablingRequest
            {
                Strings = strings,
                ExistingInverters = l2s.Select(i => new LightweightCabling.InverterInput
                {
                    Number = i.mNumber,
                    Pos = new CombinerPlacement.XY(i.mInsertPt.X, i.mInsertPt.Y)
                }).ToList(),
                RackExtents = SwitchgearReader.ReadRackExtents(doc.Database),
                // MV-bus tie: the collector is only read when MvWeight is ON.
                Switchgear = opt.MvWeight > 0 ? SwitchgearReader.ReadCollector(doc.Database) : null,
                Options = opt,
            };
        }

        // ------------------------------------------------------------------
        // Free-inverter realization
        // ------------------------------------------------------------------

        /// <summary>
        /// Move or create L2 blocks: reuse the existing block at the parent's
        /// ordinal, else create a new block; erase the L2 blocks no inverter
        /// uses. Returns the count of live L2 blocks.
        /// </summary>
        private static int RealizeFreeInverters(
            Document doc, StringHomeRunCmd hr, LightweightCabling.LightweightCablingResult res)
        {
            var db = doc.Database;
            // When two L2 blocks share an ordinal, only the first one is kept for reuse. The other
            // is neither moved nor erased by this method.
            var byOrdinal = (App.gL2CollectorList ?? new List<Inverter>())
                .GroupBy(i => i.mNumber)
                .ToDictionary(g => g.Key, g => g.First());
            var used = new HashSet<int>();
            int count = 0;
            foreach (var pi in res.Inverters)
            {
                try
                {
                    // An inverter the engine did not mark as new stays where it is. Its ordinal is
                    // marked as used so that the cleanup loop does not erase it.
                    if (!pi.IsNew)
                    {
                        used.Add(pi.Number);   // untouched - leave it AT its baseline spot
                        count++;
                        continue;
                    }
                    // A new inverter whose parent ordinal still has a block moves that block,
                    // which keeps its handle. Otherwise a new block is created.
                    if (pi.FromNumber > 0 && byOrdinal.TryGetValue(pi.FromNumber, out var src)
                        && !src.mId.IsNull)
                    {
                        used.Add(pi.FromNumber);
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            var br = tr.GetObject(src.mId, OpenMode.ForWrite) as BlockReference;
                            if (br != null) br.Position = new Point3d(pi.Location.X, pi.Location.Y, 0);
                            tr.Commit();
                            // The count is raised after the commit, so it includes only blocks
                            // that were actually moved.
                            if (br != null) count++;
                        }
                    }
                    else
                    {
                        var cb = hr.PlaceNewInverterBlock(
                            pi.Number.ToString(CultureInfo.InvariantCulture),
                            true,
                            new Point3d(pi.Location.X, pi.Location.Y, 0),
                            false, true, 'A');
                        if (cb != null && !cb.mId.IsNull) count++;
                    }
                }
                catch { }
            }
            // Every L2 block whose ordinal is not used by any inverter in the result is erased.
            // The count returned does not include these blocks.
            foreach (var kv in byOrdinal)
            {
                if (used.Contains(kv.Key)) continue;
                if (kv.Value.mId.IsNull) continue;
                try
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        if (tr.GetObject(kv.Value.mId, OpenMode.ForWrite, false) is BlockReference br)
                            br.Erase(true);
                        tr.Commit();
                    }
                }
                catch { }
            }
            return count;
        }

        // ------------------------------------------------------------------
        // Homeruns + feeders (committed layers, mirroring the engine paths)
        // ------------------------------------------------------------------

        private static int DrawHomeruns(Document doc, LightweightCabling.LightweightCablingResult res)
        {
            var db = doc.Database;
            int count = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                RegisterLeafApp(db, tr);
                var layerId = AcadCommandBaseCore.GetLayer(db, HOMERUN_LAYER, HOMERUN_COLOR);
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                void Emit(IList<Point2d> pts, int cbNum)
                {
                    // A path with fewer than two points cannot form a polyline and is skipped
                    // without being counted.
                    if (pts.Count < 2) return;
                    var pl = new Polyline();
                    pl.SetDatabaseDefaults();
                    for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, pts[i], 0, 0, 0); // open
                    pl.LayerId = layerId;
                    pl.ColorIndex = HOMERUN_COLOR;
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    // The xdata ties each homerun to its combiner number. Without it, the next
                    // commit's erase would not recognise the polyline.
                    var xd = new CableXData("Start Homerun", cbNum.ToString(CultureInfo.InvariantCulture), "", "", "");
                    try { if (xd.mValid) pl.XData = xd.BuildResultBuffer(); } catch { }
                    count++;
                }
                // The engine's homerun paths are drawn as given when present.
                if (res.HomerunPaths != null && res.HomerunPaths.Count > 0)
                {
                    foreach (var hp in res.HomerunPaths)
                    {
                        var pts = hp.Points.Select(p => new Point2d(p.X, p.Y)).ToList();
                        Emit(pts, hp.CbNumber);
                    }
                }
                else
                {
                    // Fallback: one straight homerun per string, from the
                    // A terminal the engine recorded to its combiner.
                    var aTerms = res.StringATerminals ?? new Dictionary<int, CombinerPlacement.XY>();
                    foreach (var cb in res.Combiners)
                    {
                        foreach (int sid in cb.StringIds)
                        {
                            CombinerPlacement.XY pA;
                            // A string with no recorded A terminal gets no homerun in this
                            // fallback.
                            if (!aTerms.TryGetValue(sid, out pA)) continue;
                            Emit(new[]
                            {
                                new Point2d(pA.X, pA.Y),
                                new Point2d(cb.Location.X, cb.Location.Y),
                            }, cb.Number);
                        }
                    }
                }
                tr.Commit();
            }
            return count;
        }

        private static int DrawFeederPaths(Document doc, List<LightweightCabling.FeederPath> paths)
        {
            var db = doc.Database;
            var allInvs = App.gInverterList    ?? new List<Inverter>();
            var allL2s  = App.gL2CollectorList ?? new List<Inverter>();
            int count = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                RegisterLeafApp(db, tr);
                var layerId = AcadCommandBaseCore.GetLayer(db, FEEDER_LAYER, FEEDER_COLOR);
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                foreach (var fp in paths)
                {
                    if (fp.Points == null || fp.Points.Length < 2) continue;
                    var pl = new Polyline();
                    pl.SetDatabaseDefaults();
                    for (int i = 0; i < fp.Points.Length; i++)
                        pl.AddVertexAt(i, new Point2d(fp.Points[i].X, fp.Points[i].Y), 0, 0, 0); // open
                    pl.LayerId = layerId;
                    pl.ColorIndex = FEEDER_COLOR;
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    // A number with no match in the cache stores an empty handle, and the feeder
                    // is still drawn.
                    string hCb = allInvs.Find(cb => cb.mNumber == fp.CbNumber)?.mHandle ?? "";
                    string hL2 = allL2s.Find(l => l.mNumber == fp.InvNumber)?.mHandle ?? "";
                    // The label has the form F{combiner}/{inverter}, so combiner 3 feeding
                    // inverter 12 gives "F3/12".
                    var xd = new CableXData(FEEDER_LAYER, $"F{fp.CbNumber}/{fp.InvNumber}", hCb, hL2, "");
                    try { if (xd.mValid) pl.XData = xd.BuildResultBuffer(); } catch { }
                    count++;
                }
                tr.Commit();
            }
            return count;
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        /// <summary>
        /// Vertical-lane derivation - DELEGATES to the Core LaneDeriver over
        /// the rack extents, using the lane bucket and minimum lane width
        /// options. Empty list when the drawing has no rack extents.
        /// </summary>
        internal static List<double> DeriveLanes(Database db, LightweightCablingOptions opt)
        {
            var extents = SwitchgearReader.ReadRackExtents(db);
            if (extents.Count == 0) return new List<double>();
            return LightweightCabling.LaneDeriver.DeriveVerticalLaneXs(
                extents, opt.LaneBucketFt, opt.MinLaneWidthFt);
        }

        private static void RegisterLeafApp(Database db, Transaction tr)
        {
            var appTable = tr.GetObject(db.RegAppTableId, OpenMode.ForRead) as RegAppTable;
            // The LEAF app has to be registered before any XData that names it is set. It is added
            // once per drawing and skipped when already present.
            if (appTable == null || appTable.Has("LEAF")) return;
            appTable.UpgradeOpen();
            var rec = new RegAppTableRecord { Name = "LEAF" };
            appTable.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }
    }
}

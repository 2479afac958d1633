using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CombinerPlacement;
using ObteVio.LightweightCabling;

namespace ObteVio
{
    /// <summary>
    /// HOST SHELL for the LEAF-Lite auto cabling surface (lightweight profile).
    /// Reads inverter/combiner/rack/switchgear geometry from the live drawing,
    /// calls the <see cref="CablingSolver"/> / engine, then either draws
    /// (commit) or stays in memory (simulate). All geometry/assignment math
    /// lives in the engine - this file is plumbing only.
    /// </summary>
    public class LightweightCablingCommands
    {
        // ---- Commands ----------------------------------------------------
        // LEAFLITEPLACE / LEAFLITEFREE open the Studio in
        // <see cref="ObteVio.Palette.CablingViewPaletteSet"/>;
        // LEAFLITEFEEDERS re-routes the feeders directly.

        private const string HOMERUN_LAYER = "Homerun";
        private const short HOMERUN_COLOR = 7; // White
        private const string FEEDER_LAYER = "Feeder";
        private const short FEEDER_COLOR = 6; // Magenta

        /// <summary>OBS-6: options for the next Reroute-Feeders run, set by the Studio before invoking the command (one-shot; cleared after use).</summary>
        public static LightweightCablingOptions PendingOptions { get; set; }
        /// <summary>OBS-6: called when a command is launched WITHOUT pending options (command-line / palette) so the Reroute uses the live Cabling-View tunings.</summary>
        public static System.Func<LightweightCablingOptions> LiveOptionsProvider { get; set; }

        /// <summary>OBS-6 resolution order: one-shot pending options -> live Cabling-View provider -> defaults.</summary>
        private static LightweightCablingOptions ResolveOptions()
        {
            // The pending options are taken and cleared before anything can throw, so a failed run
            // never leaves stale one-shot options for the next command.
            var o = PendingOptions;
            PendingOptions = null;
            if (o != null) return o;
            // A throwing live provider is treated like a missing one and falls through to the
            // defaults, so a broken palette cannot stop the command.
            try { o = LiveOptionsProvider?.Invoke(); } catch { o = null; }
            return o ?? LightweightCablingOptions.CreateDefault();
        }

        // ---- LEAF-Lite Studio -------------------------------------------

        [CommandMethod("LEAFLITEPLACE", CommandFlags.Modal)]
        public void LeafLitePlace() { OpenStudio(false, "LEAFLITEPLACE"); }

        [CommandMethod("LEAFLITEFREE", CommandFlags.Modal)]
        public void LeafLiteFree() { OpenStudio(true, "LEAFLITEFREE"); }

        private static void OpenStudio(bool freeInverters, string cmdName)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            // Without an active document there is no editor to report to, so the command returns
            // silently.
            if (doc == null) return;
            using (Test1.Telemetry.Telemetry.BeginCommandScope(cmdName))
            try
            {
                string msg = ObteVio.Palette.CablingViewPaletteSet.ShowStudio(freeInverters);
                ed?.WriteMessage($"\n{cmdName}: {msg}");
                Test1.Telemetry.Telemetry.TrackEvent(cmdName, new Dictionary<string, string> { ["command_status"] = "Succeeded" });
            }
            catch (Exception ex) { ed?.WriteMessage($"\n{cmdName} failed: {ex.Message}"); Test1.Telemetry.Telemetry.TrackEvent(cmdName, new Dictionary<string, string> { ["command_status"] = "Failed" }); Test1.Telemetry.Telemetry.TrackException(ex, "LightweightCablingCommands." + cmdName); }
        }

        [CommandMethod("LEAFLITEFEEDERS", CommandFlags.Modal)]
        public void LeafLiteFeeders()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            if (doc == null) return;
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFLITEFEEDERS"))
            try
            {
                var opt = ResolveOptions();
                string r = RerouteFeeders(doc, opt);
                ed?.WriteMessage($"\nLEAFLITEFEEDERS: {r}");
                Test1.Telemetry.Telemetry.TrackEvent("LEAFLITEFEEDERS", new Dictionary<string, string> { ["command_status"] = "Succeeded" });
            }
            catch (Exception ex) { ed?.WriteMessage($"\nLEAFLITEFEEDERS failed: {ex.Message}"); Test1.Telemetry.Telemetry.TrackEvent("LEAFLITEFEEDERS", new Dictionary<string, string> { ["command_status"] = "Failed" }); Test1.Telemetry.Telemetry.TrackException(ex, "LightweightCablingCommands.LeafLiteFeeders"); }
        }

        /// <summary>
        /// LEAFLITEFEEDERS - redraw ONLY the feeders from the blocks as they
        /// sit in the drawing. Re-derives the L1 -&gt; L2 assignment from the
        /// CURRENT block positions and re-routes the feeders so the plot
        /// tracks the edited layout. Every input is live geometry.
        /// </summary>
        public static string RerouteFeeders(Document doc, LightweightCablingOptions opt)
        {
            App.gDocumentEventHandler?.GetAllInverters(doc);
            var inverters = App.gInverterList ?? new List<Inverter>();
            var collectors = App.gL2CollectorList ?? new List<Inverter>();
            if (inverters.Count == 0 || collectors.Count == 0)
                return "need placed combiners (L1) and inverters (L2). Run LEAFLITEPLACE first.";

            // Every L1 combiner gets Weight 1, so the assignment balances by count rather than by
            // string load.
            var cbs = inverters.Select(i => new CbNode { Num = i.mNumber, Pos = new XY(i.mInsertPt.X, i.mInsertPt.Y), Weight = 1 }).ToList();
            var invs = collectors.Select(i => new InvNode { Num = i.mNumber, Pos = new XY(i.mInsertPt.X, i.mInsertPt.Y) }).ToList();

            // The integer before the tail bias is passed as 0 here; meanD comes back as an out
            // value and is not used below.
            var assign = CablingSolver.AssignFeeders(cbs, invs, out double meanD, opt.CapPerInverter, 0, opt.FeederTailBias);
            var lanes = DeriveLanes(doc.Database, opt);

            // ToDictionary throws on a repeated block number, so two L1 or two L2 blocks sharing a
            // number abort the command before anything is erased.
            var posOf = cbs.ToDictionary(n => n.Num, n => n.Pos);
            var collPos = invs.ToDictionary(n => n.Num, n => n.Pos);
            var paths = LightweightCablingEngine.BuildFeederPaths(assign, posOf, collPos, lanes, opt.DirectFeeders);

            // Erase and draw run under the document lock because the command may be invoked from
            // the Studio palette as well as the command line.
            using (doc.LockDocument())
            {
                // Old feeders are erased first so a rerun replaces them; only LEAF-tagged
                // polylines on the feeder layer go, and user-drawn lines on that layer survive.
                int replaced = EraseCablePolylines(doc, FEEDER_LAYER);
                int drawn = DrawFeederPaths(doc, paths);
                return (opt.DirectFeeders ? $"{drawn} direct feeder(s) drawn" : $"{drawn} orthogonal comb feeder(s) drawn over {lanes.Count} lanes")
                       + (replaced > 0 ? $" (replaced {replaced})." : ".");
            }
        }

        /// <summary>
        /// COMMIT path when the Studio keeps a live (unplaced) solve: feeder
        /// polylines only - the blocks were already placed.
        /// </summary>
        public static string CommitFeedersFromResult(Document doc, LightweightCablingResult res, LightweightCablingOptions opt)
        {
            // Fewer than two stored lane centers are treated as no usable lanes, and the lanes are
            // derived again from the racks in the drawing.
            var lanes = (res.LaneCentersX != null && res.LaneCentersX.Count >= 2) ? res.LaneCentersX : DeriveLanes(doc.Database, opt);
            var cbPos = res.Combiners.ToDictionary(c => c.Number, c => c.Location);
            var invPos = res.Inverters.ToDictionary(i => i.Number, i => i.Location);
            var paths = LightweightCablingEngine.BuildFeederPaths(res.L1ToL2Assignments, cbPos, invPos, lanes, opt.DirectFeeders);
            using (doc.LockDocument())
            {
                int replaced = EraseCablePolylines(doc, FEEDER_LAYER);
                int drawn = DrawFeederPaths(doc, paths);
                return $"{drawn} {(opt.DirectFeeders ? "direct" : "comb")} feeder(s) committed from the preview" + (replaced > 0 ? $" (replaced {replaced})." : ".");
            }
        }

        /// <summary>Erase every LEAF polyline cable on a cable layer (homerun/feeder).</summary>
        private static int EraseCablePolylines(Document doc, string layer)
        {
            var db = doc.Database;
            int erased = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                foreach (ObjectId id in ms)
                {
                    // The cast filters model space to lightweight polylines; any other entity type
                    // on the layer is left in place.
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    if (ent == null || ent.IsErased) continue;
                    if (!string.Equals(ent.Layer, layer, StringComparison.OrdinalIgnoreCase)) continue;
                    // Only polylines carrying LEAF XData are erased; the result buffer is disposed
                    // on every path, including the skip.
                    using (var xd = ent.GetXDataForApplication("LEAF")) if (xd == null) continue;
                    ent.UpgradeOpen(); ent.Erase(); erased++;
                }
                tr.Commit();
            }
            return erased;
        }

        // ====================================================================
        // environment reader: real geometry from the LIVE drawing
        // ====================================================================

        /// <summary>Builds the request (read-only) so tests can inspect the reader too.</summary>
        public static LightweightCablingRequest ReadEnvironment(Document doc, LightweightCablingOptions opt)
        {
            App.gDocumentEventHandler?.GetAllInverters(doc);
            return BuildRequest(doc, opt);
        }

        public static LightweightCablingResult Simulate(Document doc, LightweightCablingOptions opt, out string status)
        {
            // Refresh the cached block lists from the LIVE drawing so the solver
            // sees THIS document's state, and count the pre-existing L1 blocks
            // (Commit replaces them with the generated combiners).
            App.gDocumentEventHandler?.GetAllInverters(doc);
            // Counted before BuildRequest so the warning reflects L1 blocks that Commit will
            // erase.
            int existingL1 = App.gInverterList?.Count ?? 0;

            var req = BuildRequest(doc, opt);
            // With no strings an empty result is returned, which CommitResult then refuses.
            if (req.Strings.Count == 0) { status = "no strings found in the drawing."; return new LightweightCablingResult(); }

            var result = LightweightCablingEngine.Place(req);
            if (!result.Success) { status = "engine: " + string.Join("; ", result.Warnings); return result; }

            if (existingL1 > 0)
                result.Findings.Add($"{existingL1} pre-existing L1 combiner block(s) in the drawing - Commit will REPLACE them.");

            status = $"simulated: {result.Combiners.Count} combiners, {result.Inverters.Count} inverters, {result.LaneCentersX.Count} lanes - nothing drawn yet.";
            ReportFindings(doc, result);
            return result;
        }

        // ====================================================================
        // commit: draw blocks (reusing the CORE path) + homeruns + feeders
        // ====================================================================

        public static string CommitResult(Document doc, LightweightCablingResult res, LightweightCablingOptions opt)
        {
            if (res == null || !res.Success) return "nothing to commit - simulate first.";
            var db = doc.Database;
            string summary;
            using (doc.LockDocument())
            {
                // The cache is refreshed before erasing so EraseL1CombinerBlocks works on this
                // drawing's current L1 blocks.
                App.gDocumentEventHandler?.GetAllInverters(doc);
                // The generated layout is the TRUTH: erase the previous LEAF
                // cables (homerun + feeder) and the existing L1 combiner blocks
                // so a re-commit replaces rather than duplicates.
                int erasedHr = EraseCablePolylines(doc, HOMERUN_LAYER);
                int erasedFd = EraseCablePolylines(doc, FEEDER_LAYER);
                // L1 blocks go after the cables and before placement, so the new combiners do not
                // collide with the old numbers.
                int erasedBlocks = EraseL1CombinerBlocks(doc);
                // A second refresh drops the erased blocks from the cache before new ones are
                // placed.
                App.gDocumentEventHandler?.GetAllInverters(doc);
                var hr = new StringHomeRunCmd(isTesting: false);

                // --- L1 combiners at the engine's optimized positions (fresh) ---
                int cbDrawn = 0;
                foreach (var c in res.Combiners)
                {
                    try
                    {
                        var b = hr.PlaceNewInverterBlock(
                            c.Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            updateExisting: true, pos: new Point3d(c.Location.X, c.Location.Y, 0),
                            isTestingBlock: false,
                            false, 'A');
                        if (b != null && !b.mId.IsNull) cbDrawn++;
                    }
                    catch { /* one failed block must not abort the rest */ }
                }

                // --- L2 Collector_N ---
                // Existing blocks are adopted in place by default; Free mode
                // moves adopted blocks to the solver's positions and places
                // new ones where needed.
                int invDrawn = res.Inverters.Count;
                // Without Free mode the count is simply the number of solved inverters, since
                // adopted blocks are neither moved nor placed.
                if (opt.FreeInverters) invDrawn = RealizeFreeInverters(doc, hr, res);

                // Refreshed again so homerun and feeder XData can look up the handles of the
                // blocks just placed or moved.
                App.gDocumentEventHandler?.GetAllInverters(doc);
                int homerun = DrawHomeruns(doc, res);

                // --- feeders over the drawn (adaptive) lanes: comb or direct ---
                var lanes = (res.LaneCentersX != null && res.LaneCentersX.Count >= 2) ? res.LaneCentersX : DeriveLanes(db, opt);
                var cbPos = res.Combiners.ToDictionary(c => c.Number, c => c.Location);
                var invPos = res.Inverters.ToDictionary(i => i.Number, i => i.Location);
                var paths = LightweightCablingEngine.BuildFeederPaths(res.L1ToL2Assignments, cbPos, invPos, lanes, opt.DirectFeeders);
                int feeders = DrawFeederPaths(doc, paths);

                summary = $"committed: {cbDrawn} combiners, {invDrawn} inverters" + (opt.FreeInverters ? " (free, road-snapped)" : " (adopted, not moved)")
                          + $", {homerun} homeruns, {feeders} {(opt.DirectFeeders ? "direct" : "comb")} feeders"
                          + ((erasedBlocks + erasedHr + erasedFd) > 0 ? $" - replaced {erasedBlocks} combiners / {erasedHr + erasedFd} cables." : ".");
            }
            // Findings are printed after the lock is released, once the drawing work has finished.
            ReportFindings(doc, res);
            return summary;
        }

        // ====================================================================
        // helpers
        // ====================================================================

        /// <summary>Erases every L1 combiner block currently in the cached inverter list.</summary>
        private static int EraseL1CombinerBlocks(Document doc)
        {
            var db = doc.Database;

            var existing = App.gInverterList ?? new List<Inverter>();
            int erased = 0;
            foreach (var inv in existing)
            {
                if (inv.mId.IsNull) continue;
                try
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // Each erase runs in its own transaction, so one stale or already-erased
                        // id only fails its own entry and the others still go.
                        var brObj = tr.GetObject(inv.mId, OpenMode.ForWrite, false) as BlockReference;
                        brObj?.Erase(true);
                        tr.Commit();
                        // The count rises even when the id is not a block reference and nothing
                        // was erased.
                        erased++;
                    }
                }
                catch { /* stale id after others' erases */ }
            }
            return erased;
        }

        private static void ReportFindings(Document doc, LightweightCablingResult res)
        {
            var ed = doc?.Editor;
            if (ed == null) return;
            foreach (var w in res.Warnings) ed.WriteMessage($"\n  ! {w}");
            if (res.Findings.Count > 0)
            {
                ed.WriteMessage("\n  --- findings ---");
                foreach (var f in res.Findings)
                    ed.WriteMessage("\n  " + (f.StartsWith("WARN:") ? "! " + f.Substring(5).TrimStart() : "- " + f));
            }
        }

        /// <summary>
        /// Strings come from the cable summary of the existing L2 collectors;
        /// existing inverters are the L2 collectors; racks come from
        /// SwitchgearReader; the switchgear position is read only when the
        /// MV weight is enabled.
        /// </summary>
        private static LightweightCablingRequest BuildRequest(Document doc, LightweightCablingOptions opt)
        {
            // String endpoints = the combiner-style cable summary built from
            // the collectors already in the drawing.
            var collectors = App.gL2CollectorList ?? new List<Inverter>();
            var snaps = collectors.Select(i => new L2Snapshot(i.mNumber, new XY(i.mInsertPt.X, i.mInsertPt.Y), i.mHandle)).ToList();
            List<StringSummary> summaries;
            // A failing cable-summary build yields no strings, and Simulate then reports that no
            // strings were found instead of throwing.
            try { summaries = new CombinerAutoCmd().BuildStringSummariesFromCables(snaps) ?? new List<StringSummary>(); }
            catch { summaries = new List<StringSummary>(); }

            var strings = new List<StringInput>(summaries.Count);
            int sid = 0;
            // String ids are 0-based positions in the summary order; homerun fallback looks up A
            // terminals by these ids.
            foreach (var s in summaries) { strings.Add(new StringInput { Id = sid, A = s.EndpointA, B = s.EndpointB }); sid++; }

            var req = new LightweightCablingRequest
            {
                Strings = strings,
                ExistingInverters = collectors.Select(i => new InverterInput { Number = i.mNumber, Pos = new XY(i.mInsertPt.X, i.mInsertPt.Y) }).ToList(),
                RackExtents = SwitchgearReader.ReadRackExtents(doc.Database),
                // Switchgear collector position is ONLY needed for the optional
                // MV proximity tie-break; skip the drawing scan when MvWeight=0.
                Switchgear = opt.MvWeight > 0 ? SwitchgearReader.ReadCollector(doc.Database) : null,
                Options = opt,
            };
            return req;
        }

        /// <summary>
        /// FREE mode realization: adopted (not new) inverters stay as they are;
        /// a new inverter that replaces an existing block MOVES that block to
        /// its solved position; otherwise a new Collector_N is placed. Existing
        /// blocks that end up without a slot are erased.
        /// </summary>
        private static int RealizeFreeInverters(Document doc, StringHomeRunCmd hr, LightweightCablingResult res)
        {
            var db = doc.Database;
            var existingLists = App.gL2CollectorList ?? new List<Inverter>();
            // A duplicated Collector_N number must not throw and abort the
            // whole COMMIT - the first instance wins it.
            var existing = new Dictionary<int, Inverter>();
            // Grouping by number keeps the first block for each repeated number; later duplicates
            // are never moved or erased here.
            foreach (var g in existingLists.GroupBy(i => i.mNumber))
                existing[g.Key] = g.First();
            var assigned = new HashSet<int>();
            int adopted = 0;
            foreach (var pi in res.Inverters)
            {
                try
                {
                    // Adopted entries keep the user's block as it is.
                    if (!pi.IsNew) { assigned.Add(pi.Number); adopted++; continue; }
                    // Move the existing block that this generated slot replaces.
                    if (pi.FromNumber > 0 && existing.TryGetValue(pi.FromNumber, out var ex))
                    {
                        var oid = ex.mId;
                        if (!oid.IsNull)
                        {
                            // The replaced number is marked assigned before the move, so the block
                            // survives the cleanup even if the move fails.
                            assigned.Add(pi.FromNumber);
                            using (var tr = db.TransactionManager.StartTransaction())
                            {
                                var br = tr.GetObject(ex.mId, OpenMode.ForWrite, false) as BlockReference;
                                if (br != null) br.Position = new Point3d(pi.Location.X, pi.Location.Y, 0);
                                tr.Commit();
                                // The count covers adopted, moved and newly placed blocks
                                // together.
                                if (br != null) adopted++;
                            }
                            continue;
                        }
                    }
                    // Genuinely new Collector_N.
                    {
                        var inv = hr.PlaceNewInverterBlock(pi.Number.ToString(System.Globalization.CultureInfo.InvariantCulture), updateExisting: true, pos: new Point3d(pi.Location.X, pi.Location.Y, 0), isTestingBlock: false, true, 'A');
                        if (inv != null && !inv.mId.IsNull) adopted++;
                    }
                }
                catch { /* one failed block must not abort the run */ }
            }
            // Existing blocks that lost their slot are removed so the drawing
            // never carries a stale duplicate.
            foreach (var kv in existing)
            {
                if (assigned.Contains(kv.Key)) continue;
                var oid = kv.Value.mId;
                if (oid.IsNull) continue;
                try
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var brObj = tr.GetObject(kv.Value.mId, OpenMode.ForWrite, false) as BlockReference;
                        brObj?.Erase(true);
                        tr.Commit();
                    }
                }
                catch { }
            }
            return adopted;
        }

        private static int DrawHomeruns(Document doc, LightweightCablingResult res)
        {
            var db = doc.Database;
            int n = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                RegisterLeafApp(db, tr);
                // GetLayer is given the homerun color too, and each polyline sets the same color
                // explicitly.
                var layerId = AcadCommandBaseCore.GetLayer(db, HOMERUN_LAYER, HOMERUN_COLOR);
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                void Emit(IList<Point2d> pts, int cbNum)
                {
                    // Paths with fewer than two points would make a degenerate polyline and are
                    // skipped.
                    if (pts.Count < 2) return;
                    var pl = new Polyline();
                    pl.SetDatabaseDefaults();
                    for (int k = 0; k < pts.Count; k++) pl.AddVertexAt(k, pts[k], 0, 0, 0);
                    pl.LayerId = layerId;
                    pl.ColorIndex = HOMERUN_COLOR;
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    var cx = new CableXData("Start Homerun", cbNum.ToString(CultureInfo.InvariantCulture), "", "", "");
                    // XData is attached only for a valid CableXData; a failure leaves the polyline
                    // drawn without it, and so EraseCablePolylines will not remove it on a later
                    // run.
                    try { if (cx.mValid) pl.XData = cx.BuildResultBuffer(); } catch { }
                    n++;
                }
                if (res.HomerunPaths != null && res.HomerunPaths.Count > 0)
                {
                    // Routed homerun paths from the engine; fallback = a straight
                    // line from each string's A terminal to its combiner.
                    foreach (var hp in res.HomerunPaths)
                        Emit(hp.Points.Select(p => new Point2d(p.X, p.Y)).ToList(), hp.CbNumber);
                }
                else
                {
                    var stringAt = res.StringATerminals ?? new Dictionary<int, XY>();
                    foreach (var cb in res.Combiners)
                        foreach (int sid in cb.StringIds)
                        {
                            // Strings without a recorded A terminal get no fallback homerun.
                            if (!stringAt.TryGetValue(sid, out var a)) continue;
                            Emit(new[] { new Point2d(a.X, a.Y), new Point2d(cb.Location.X, cb.Location.Y) }, cb.Number);
                        }
                }
                tr.Commit();
            }
            return n;
        }

        private static int DrawFeederPaths(Document doc, List<FeederPath> paths)
        {
            var db = doc.Database;
            var inverters = App.gInverterList ?? new List<Inverter>();
            var collectors = App.gL2CollectorList ?? new List<Inverter>();
            int n = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The LEAF regapp must exist before XData naming it can be set on the new
                // polylines.
                RegisterLeafApp(db, tr);
                var layerId = AcadCommandBaseCore.GetLayer(db, FEEDER_LAYER, FEEDER_COLOR);
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                foreach (var fp in paths)
                {
                    if (fp.Points == null || fp.Points.Length < 2) continue;
                    var pl = new Polyline();
                    pl.SetDatabaseDefaults();
                    for (int k = 0; k < fp.Points.Length; k++)
                        pl.AddVertexAt(k, new Point2d(fp.Points[k].X, fp.Points[k].Y), 0, 0, 0);
                    pl.LayerId = layerId;
                    pl.ColorIndex = FEEDER_COLOR;
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    // Cache lookups give the feeder's end handles; a block not found gives an
                    // empty handle rather than skipping the feeder.
                    var a = inverters.Find(i => i.mNumber == fp.CbNumber);
                    var b = collectors.Find(i => i.mNumber == fp.InvNumber);
                    var cx = new CableXData(FEEDER_LAYER, $"F{fp.CbNumber}/{fp.InvNumber}",
                        a?.mHandle ?? "", b?.mHandle ?? "", "");
                    try { if (cx.mValid) pl.XData = cx.BuildResultBuffer(); } catch { }
                    n++;
                }
                tr.Commit();
            }
            return n;
        }


        // ====================================================================
        // adaptive lanes from the real block geometry
        // ====================================================================

        internal static List<double> DeriveLanes(Database db, LightweightCablingOptions opt)
        {
            var racks = SwitchgearReader.ReadRackExtents(db);
            // With no racks, no lanes are returned.
            if (racks.Count == 0) return new List<double>();
            // Bucket distinct rack-center lines and collapse any lane gap
            // narrower than the floor. See LaneDeriver.
            return LaneDeriver.DeriveVerticalLaneXs(racks, opt.LaneBucketFt, opt.MinLaneWidthFt);
        }

        // ====================================================================
        // XData regapp
        // ====================================================================

        private static void RegisterLeafApp(Database db, Transaction tr)
        {
            var rat = tr.GetObject(db.RegAppTableId, OpenMode.ForRead) as RegAppTable;
            // A missing table or an existing LEAF entry leaves the table unchanged, so repeated
            // calls within a session are harmless.
            if (rat == null || rat.Has("LEAF")) return;
            rat.UpgradeOpen();
            var rec = new RegAppTableRecord { Name = "LEAF" };
            rat.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }
    }
}

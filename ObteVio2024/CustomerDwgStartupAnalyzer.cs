/*
 * Builds a welcome-banner context for an opened drawing and governs related startup dialog
 * settings. Analyze fills fields derived from the file name, then hands a scan of the database to
 * a cache, together with a stamp made from handseed, approximate object count, path and flow flag.
 * The scan counts unresolved xrefs, proxy objects grouped by application descriptor, PV area
 * boundaries, PVcase tracker blocks, tagged tracker polylines and panel-group blocks, and it sums
 * module capacity. Per-call fields are then overwritten, project flags are reread and a workflow
 * is inferred. CustomerDwgStartupDialogPolicy turns PROXYNOTICE off at most once per latch cycle
 * and may restore XLOADCTL to 2.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Palette;

namespace ObteVio
{
    internal static class CustomerDwgStartupAnalyzer
    {
        /// <summary>
        /// The delegate clones a context. ScanRuns and ScanReuses expose this cache's counters.
        /// </summary>
        private static readonly StartupScanCache<Database, CustomerDwgWelcomeContext> Cache =
            new StartupScanCache<Database, CustomerDwgWelcomeContext>(c => c.Clone());
        /// <summary>
        /// Written only when the scan delegate actually runs, so a reused result leaves the
        /// previous timing in place.
        /// </summary>
        internal static long LastScanMilliseconds;
        internal static int ScanRuns { get { return Cache.ScanRuns; } }
        internal static int ScanReuses { get { return Cache.ScanReuses; } }

        public static CustomerDwgWelcomeContext Analyze(Autodesk.AutoCAD.ApplicationServices.Document doc, bool openedViaBranchCustomerFlow)
        {
            var ctx = new CustomerDwgWelcomeContext
            {
                OpenedViaBranchCustomerFlow = openedViaBranchCustomerFlow,
                DrawingPath = SafeFilename(doc)
            };
            // An empty path yields "Drawing", which SuggestProjectName keeps as "Drawing".
            ctx.DrawingName = string.IsNullOrWhiteSpace(ctx.DrawingPath) ? "Drawing" : Path.GetFileName(ctx.DrawingPath);
            ctx.SuggestedProjectName = SuggestProjectName(ctx.DrawingName);
            ctx.IsTutorialFixture = IsTutorialFixture(ctx.DrawingPath);

            // Without a usable database, the context returns with only the name fields set: no
            // scan, no project flags and no inferred flow.
            if (doc == null || doc.IsDisposed || doc.Database == null) return ctx;
            Database db = doc.Database;
            StartupScanStamp? stamp = null;
            // If reading the database counters throws, the stamp stays null and is still passed to
            // the cache.
            try { stamp = new StartupScanStamp(db.Handseed.Value, db.ApproxNumObjects, ctx.DrawingPath, openedViaBranchCustomerFlow); } catch { }
            bool reusedScan;
            // The delegate scans into this call's ctx and returns that same object as the result.
            var result = Cache.GetOrScan(db, stamp, DateTime.UtcNow, delegate
            {
                var swScan = Stopwatch.StartNew();
                try { ScanDrawing(db, ctx); }
                finally { swScan.Stop(); Interlocked.Exchange(ref LastScanMilliseconds, swScan.ElapsedMilliseconds); }
                return ctx;
            }, out reusedScan);
            // Fields tied to this call overwrite whatever the cache returned, and the project
            // flags are reset before being reread, so a reused result never keeps these values
            // from an earlier call.
            result.OpenedViaBranchCustomerFlow = ctx.OpenedViaBranchCustomerFlow;
            result.DrawingPath = ctx.DrawingPath;
            result.DrawingName = ctx.DrawingName;
            result.SuggestedProjectName = ctx.SuggestedProjectName;
            result.IsTutorialFixture = ctx.IsTutorialFixture;
            result.HasLeafProject = false;
            result.ProjectSetupCanceled = false;
            result.WelcomeDismissed = false;
            ReadLeafProjectFlags(result);
            InferFlow(result);
            return result;
        }

        public static string FormatDetectedSummary(CustomerDwgWelcomeContext context)
        {
            if (context == null) return "Drawing ready.";
            // The total counts both tracker kinds, even in the PVcase wording.
            int total = context.PvcaseTrackerCount + context.BranchTrackerCount;
            // Checks run in priority order: PVcase evidence, then Branch trackers, then tutorial
            // path, then panel groups.
            if (context.HasPvcaseEvidence)
            {
                var parts = new List<string>
                {
                    "PVcase ground-mount project",
                    total.ToString("N0", CultureInfo.InvariantCulture) + " trackers"
                };
                // N0 rounds to whole megawatts, so 12.4 shows as "~12 MWdc" and 0.3 shows as "~0
                // MWdc".
                if (context.TotalDcMw > 0) parts.Add("~" + context.TotalDcMw.ToString("N0", CultureInfo.InvariantCulture) + " MWdc");
                if (context.PvAreaCount > 0) parts.Add("across " + context.PvAreaCount.ToString(CultureInfo.InvariantCulture) + " PV areas");
                return string.Join(", ", parts);
            }
            if (context.HasBranchTrackerEvidence)
                return "Branch ground-mount tracker project, " + total.ToString("N0", CultureInfo.InvariantCulture) + " trackers";
            if (context.IsTutorialFixture)
            {
                string flow = FlowDisplayName(context.InferredFlow);
                return "Branch tutorial drawing, inferred " + flow + " workflow";
            }
            if (context.PanelGroupCount > 0)
                return "Branch electrical design drawing, " + context.PanelGroupCount.ToString("N0", CultureInfo.InvariantCulture) + " panel groups";
            return "Customer DWG opened for review";
        }

        public static string FlowDisplayName(FlowType flow)
        {
            switch (flow)
            {
                case FlowType.GroundMount: return "Ground Mount";
                case FlowType.GroundMountPhysical: return "Ground Mount - Physical";
                case FlowType.SolarEdge: return "SolarEdge";
                case FlowType.PvcaseParity: return "PVcase Parity";
                default: return "Rooftop";
            }
        }

        private static string SafeFilename(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            // Prefers the database file name, then the document name. Any exception yields "".
            try { return doc?.Database?.Filename ?? doc?.Name ?? ""; }
            catch { return ""; }
        }

        private static string SuggestProjectName(string drawingName)
        {
            if (string.IsNullOrWhiteSpace(drawingName)) return "Customer DWG";
            string stem = Path.GetFileNameWithoutExtension(drawingName);
            if (string.IsNullOrWhiteSpace(stem)) return "Customer DWG";
            // Underscores and hyphens become word breaks, so "north_field-site.dwg" becomes "North
            // Field Site". Lowercasing first matters because ToTitleCase leaves all-capital words
            // unchanged.
            var parts = stem.Replace('_', ' ').Replace('-', ' ')
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts.Select(t => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(t.ToLowerInvariant())));
        }

        private static bool IsTutorialFixture(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Forward slashes are normalised, so "C:/x/res/drawings/a.dwg" also matches.
            string norm = path.Replace('/', '\\');
            return norm.IndexOf("\\res\\drawings\\", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void ReadLeafProjectFlags(CustomerDwgWelcomeContext context)
        {
            try
            {
                // Any failure leaves the three flags at the false values Analyze set just before.
                var props = new DrawingProperties();
                context.HasLeafProject =
                    !string.IsNullOrWhiteSpace(props.Default.ProjectName) ||
                    !string.IsNullOrWhiteSpace(props.Default.ProjectZipCode) ||
                    !string.IsNullOrWhiteSpace(props.Default.InstallationDesign);
                context.ProjectSetupCanceled = props.Default.LeafProjectCanceled;
                context.WelcomeDismissed = props.Default.CustomerWelcomeDismissed;
            }
            catch { }
        }

        /// <summary>
        /// Xrefs are counted first in their own transaction. Then every block table record,
        /// including block definitions, is walked for entities.
        /// </summary>
        private static void ScanDrawing(Database db, CustomerDwgWelcomeContext context)
        {
            CountXrefs(db, context);

            var proxyApps = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    if (bt == null) { tr.Commit(); return; }

                    foreach (ObjectId btrId in bt)
                    {
                        var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                        if (btr == null) continue;
                        foreach (ObjectId entId in btr)
                        {
                            DBObject obj = null;
                            // Erased objects are not opened, and objects that fail to open are
                            // skipped individually.
                            try { obj = tr.GetObject(entId, OpenMode.ForRead, false); }
                            catch { continue; }
                            if (obj == null) continue;

                            // Proxies are counted before the Entity filter, so a proxy is tallied
                            // whether or not it is an entity.
                            CountProxy(obj, proxyApps, context);

                            var ent = obj as Entity;
                            if (ent == null) continue;

                            // An entity on the PV area layer is counted only as an area, never
                            // also as a block or polyline tracker.
                            if (IsPvcaseAreaBoundary(ent))
                            {
                                context.PvAreaCount++;
                                context.HasPvcaseEvidence = true;
                                continue;
                            }

                            var block = ent as BlockReference;
                            if (block != null)
                            {
                                CountBlockReference(block, tr, context);
                                continue;
                            }

                            var poly = ent as Polyline;
                            if (poly != null) CountPolyline(poly, context);
                        }
                    }
                }
                catch { }
                // An exception mid-walk stops the scan but keeps the counts gathered so far, and
                // the read-only transaction is still committed.
                tr.Commit();
            }

            // Counts every distinct descriptor, but lists only the 20 with the most proxies.
            context.MissingProxyApplicationCount = proxyApps.Count;
            foreach (var kv in proxyApps.OrderByDescending(p => p.Value).Take(20))
                context.ProxyDetails.Add(kv.Value.ToString("N0", CultureInfo.InvariantCulture) + " proxy entities from " + kv.Key);
        }

        private static void CountBlockReference(BlockReference block, Transaction tr, CustomerDwgWelcomeContext context)
        {
            try
            {
                TrackerRow row;
                // On success it returns early, so a recognised PVcase tracker is not also tested
                // for XData or panel layer.
                if (TrackerRowReader.TryReadPvcaseTracker(block, 1.0, context.PvcaseTrackerCount, out row))
                {
                    context.PvcaseTrackerCount++;
                    context.HasPvcaseEvidence = true;
                    AddRowCapacity(row, context);
                    return;
                }
            }
            catch { }

            // A block that is not read as a tracker but carries any of these XData applications
            // marks PVcase evidence without adding to the tracker count.
            if (HasAnyXData(block, "PVCaseSubAreaId", "PVCaseColumns", "PVCaseModulePower"))
                context.HasPvcaseEvidence = true;

            try
            {
                // An empty setting disables panel-group counting.
                string panelLayer = Properties.Settings.Default.PanelGroupLayer ?? "";
                if (!string.IsNullOrWhiteSpace(panelLayer) &&
                    string.Equals(block.Layer, panelLayer, StringComparison.OrdinalIgnoreCase))
                {
                    context.PanelGroupCount++;
                }
            }
            catch { }
        }

        private static void CountPolyline(Polyline poly, CustomerDwgWelcomeContext context)
        {
            try
            {
                // The polyline must be on LEAF-TRACKERS and carry LEAFTRACKERROW XData. The buffer
                // is disposed at once because only its presence matters.
                if (!string.Equals(poly.Layer, "LEAF-TRACKERS", StringComparison.OrdinalIgnoreCase))
                    return;
                using (ResultBuffer rb = poly.GetXDataForApplication("LEAFTRACKERROW"))
                {
                    if (rb == null) return;
                }
                var row = TrackerRowReader.PolylineToTrackerRow(poly, 1.0);
                if (row == null) return;
                context.BranchTrackerCount++;
                context.HasBranchTrackerEvidence = true;
                AddRowCapacity(row, context);
            }
            catch { }
        }

        private static void AddRowCapacity(TrackerRow row, CustomerDwgWelcomeContext context)
        {
            if (row == null) return;
            // Negative slot counts add nothing to the module count.
            context.ModuleCount += Math.Max(0, row.ModuleSlots);
            if (row.ModuleSlots > 0 && row.ModulePowerWatts > 0)
                context.TotalDcMw += (row.ModuleSlots * row.ModulePowerWatts) / 1000000.0;
        }

        private static bool IsPvcaseAreaBoundary(Entity ent)
        {
            return string.Equals(ent.Layer, "PVcase PV Area", StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasAnyXData(DBObject obj, params string[] appNames)
        {
            foreach (string app in appNames)
            {
                try
                {
                    using (ResultBuffer rb = obj.GetXDataForApplication(app))
                    {
                        if (rb != null) return true;
                    }
                }
                catch { }
            }
            return false;
        }

        private static void CountProxy(DBObject obj, Dictionary<string, int> proxyApps, CustomerDwgWelcomeContext context)
        {
            // Any type whose short or full name contains "Proxy", in any case, counts as a proxy.
            if (!IsProxyObject(obj)) return;
            context.ProxyEntityCount++;
            string descriptor = ReadProxyDescriptor(obj);
            // Blank descriptors are grouped under one placeholder key.
            if (string.IsNullOrWhiteSpace(descriptor)) descriptor = "unknown missing application";
            int existing;
            proxyApps.TryGetValue(descriptor, out existing);
            proxyApps[descriptor] = existing + 1;
        }

        private static bool IsProxyObject(DBObject obj)
        {
            if (obj == null) return false;
            Type type = obj.GetType();
            string name = type.Name ?? "";
            string full = type.FullName ?? "";
            return name.IndexOf("Proxy", StringComparison.OrdinalIgnoreCase) >= 0
                || full.IndexOf("Proxy", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string ReadProxyDescriptor(DBObject obj)
        {
            // Reads these properties by reflection, so types without them are skipped. The first
            // non-blank value wins, otherwise the type name is used.
            foreach (string propName in new[] { "ApplicationDescription", "OriginalClassName", "OriginalDxfName" })
            {
                try
                {
                    var prop = obj.GetType().GetProperty(propName);
                    if (prop == null) continue;
                    var value = prop.GetValue(obj, null) as string;
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
                catch { }
            }
            return obj.GetType().Name;
        }

        private static void CountXrefs(Database db, CustomerDwgWelcomeContext context)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    if (bt == null) { tr.Commit(); return; }
                    foreach (ObjectId id in bt)
                    {
                        var btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                        // Xref detection also uses reflection, and a missing property counts as
                        // false.
                        if (btr == null || !IsXrefRecord(btr)) continue;
                        string status = SafeXrefStatus(btr);
                        // Missing if the status text contains any marker. For example,
                        // "FileNotFound" matches both the first and third.
                        bool missing = status.IndexOf("FileNotFound", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       status.IndexOf("Unresolved", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       status.IndexOf("NotFound", StringComparison.OrdinalIgnoreCase) >= 0;
                        string path = SafeStringProperty(btr, "PathName");
                        // When the status looks fine, the file is checked on disk, with relative
                        // paths resolved against the drawing's folder.
                        if (!missing && !string.IsNullOrWhiteSpace(path))
                            missing = !File.Exists(ResolveXrefPath(db, path));
                        if (!missing) continue;
                        context.MissingXrefCount++;
                        string name = string.IsNullOrWhiteSpace(btr.Name) ? "(unnamed xref)" : btr.Name;
                        string pathLabel = string.IsNullOrWhiteSpace(path) ? "(no path)" : path;
                        context.MissingXrefDetails.Add(name + " - " + pathLabel + " [" + status + "]");
                    }
                }
                catch
                {
                    // Any failure discards partial xref results, so the banner then reports zero
                    // missing xrefs.
                    context.MissingXrefDetails.Clear();
                    context.MissingXrefCount = 0;
                }
                tr.Commit();
            }
        }

        private static bool IsXrefRecord(BlockTableRecord btr)
        {
            return SafeBoolProperty(btr, "IsFromExternalReference") || SafeBoolProperty(btr, "IsFromOverlayReference");
        }

        private static string SafeXrefStatus(BlockTableRecord btr)
        {
            try
            {
                var value = btr.GetType().GetProperty("XrefStatus")?.GetValue(btr, null);
                // With no such property the status is "Unknown", which matches none of the missing
                // markers above.
                return value?.ToString() ?? "Unknown";
            }
            catch { return "Unknown"; }
        }

        private static bool SafeBoolProperty(object target, string name)
        {
            try
            {
                var value = target?.GetType().GetProperty(name)?.GetValue(target, null);
                if (value is bool) return (bool)value;
            }
            catch { }
            return false;
        }

        private static string SafeStringProperty(object target, string name)
        {
            try
            {
                var value = target?.GetType().GetProperty(name)?.GetValue(target, null);
                return value as string ?? "";
            }
            catch { return ""; }
        }

        private static string ResolveXrefPath(Database db, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;
            // Rooted paths are returned unchanged. For example, "..\x.dwg" with the drawing at
            // C:\a\b\d.dwg resolves to C:\a\x.dwg.
            if (Path.IsPathRooted(path)) return path;
            try
            {
                string drawingPath = db.Filename;
                if (!string.IsNullOrWhiteSpace(drawingPath))
                {
                    string dir = Path.GetDirectoryName(drawingPath);
                    if (!string.IsNullOrWhiteSpace(dir))
                        return Path.GetFullPath(Path.Combine(dir, path));
                }
            }
            catch { }
            return path;
        }

        /// <summary>
        /// Scan evidence outranks the file name. "groundmountphysical" is tested before
        /// "groundmount", which it contains, so "Site_GroundMountPhysical.dwg" gives
        /// GroundMountPhysical.
        /// </summary>
        private static void InferFlow(CustomerDwgWelcomeContext context)
        {
            string stem = Path.GetFileName(context.DrawingPath ?? "") ?? "";
            if (context.HasPvcaseEvidence)
                context.InferredFlow = FlowType.PvcaseParity;
            else if (context.HasBranchTrackerEvidence || stem.IndexOf("groundmountphysical", StringComparison.OrdinalIgnoreCase) >= 0)
                context.InferredFlow = FlowType.GroundMountPhysical;
            else if (stem.IndexOf("groundmount", StringComparison.OrdinalIgnoreCase) >= 0)
                context.InferredFlow = FlowType.GroundMount;
            else if (stem.IndexOf("solaredge", StringComparison.OrdinalIgnoreCase) >= 0)
                context.InferredFlow = FlowType.SolarEdge;
            else
                context.InferredFlow = FlowType.Rooftop;
        }
    }
    internal static class CustomerDwgStartupDialogPolicy
    {
        public const string ConfigureCommand = "LEAFCUSTOMERDWGWARNINGS";
        /// <summary>
        /// Separate latches, so applying suppression and attempting the XLOADCTL restore are gated
        /// independently.
        /// </summary>
        private static readonly OncePerSessionLatch AppliedThisSession = new OncePerSessionLatch();
        private static readonly OncePerSessionLatch RestoreAttemptedThisSession = new OncePerSessionLatch();

        public static bool SuppressionEnabled
        {
            get
            {
                try { return Properties.Settings.Default.SuppressProxyForCustomerDwgs; }
                catch { return false; }
            }
        }

        /// <summary>
        /// The restore attempt happens first, even when suppression is off.
        /// </summary>
        public static bool ApplyConfiguredStartupSuppression()
        {
            RestoreXloadctlOnce();
            if (App.IsHeadless || !SuppressionEnabled) return false;
            // The latch is released when setting PROXYNOTICE fails, so a later call can try again.
            if (!AppliedThisSession.TryEnter()) return false;

            bool success = AcadSystemVariableScope.TrySet("PROXYNOTICE", 0);
            if (success)
                ShowFirstRunNoticeIfNeeded();
            else
                AppliedThisSession.Release();
            return success;
        }

        public static void RestoreXloadctlOnce()
        {
            try
            {
                // No Release follows on this path, so an early return after the latch is entered
                // still uses up the attempt.
                if (App.IsHeadless || !RestoreAttemptedThisSession.TryEnter()) return;
                bool suppressionWasUsed = Properties.Settings.Default.SuppressProxyForCustomerDwgs ||
                    Properties.Settings.Default.SuppressProxyForCustomerDwgsNoticeShown;
                bool restoredPreviously = Properties.Settings.Default.XloadctlRestored;
                // Nothing happens unless suppression was ever enabled, its notice was shown, or a
                // restore was recorded earlier.
                if (!(suppressionWasUsed | restoredPreviously)) return;

                object current = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("XLOADCTL");
                if (!XloadctlRestorePolicy.ShouldRestore(suppressionWasUsed, restoredPreviously, current)) return;

                // On success the restore is persisted in settings and a message is written to the
                // active document's editor, if one exists.
                if (AcadSystemVariableScope.TrySet("XLOADCTL", 2))
                {
                    Properties.Settings.Default.XloadctlRestored = true;
                    Properties.Settings.Default.Save();
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                        .WriteMessage("\nBranch restored AutoCAD xref demand loading (XLOADCTL 2), which an earlier version had turned off.");
                }
            }
            catch { }
        }

        public static void SetSuppressionEnabled(bool enabled)
        {
            Properties.Settings.Default.SuppressProxyForCustomerDwgs = enabled;
            Properties.Settings.Default.Save();
            // Rearmed so that enabling applies PROXYNOTICE 0 immediately. Disabling sets it back
            // to 1 directly.
            AppliedThisSession.Rearm();
            if (enabled)
            {
                ApplyConfiguredStartupSuppression();
            }
            else
            {
                AcadSystemVariableScope.TrySet("PROXYNOTICE", 1);
            }
        }

        private static void ShowFirstRunNoticeIfNeeded()
        {
            try
            {
                // The shown flag is saved before the outcome is displayed, so a failure while
                // displaying it does not bring the notice back later.
                if (Properties.Settings.Default.SuppressProxyForCustomerDwgsNoticeShown) return;
                Properties.Settings.Default.SuppressProxyForCustomerDwgsNoticeShown = true;
                Properties.Settings.Default.Save();
                var outcome = CommandOutcome.Success(
                    "BRANCHSTARTUP",
                    "Customer DWG warnings batched",
                    "Proxy warnings are now batched into the customer-DWG welcome banner. Run LEAFCUSTOMERDWGWARNINGS Off to re-enable AutoCAD dialogs.");
                outcome.SuggestedNextCommand = "LEAFCUSTOMERDWGWARNINGS Off";
                CommandOutcomeReporter.ShowAndTrack(outcome);
            }
            catch { }
        }
    }
}

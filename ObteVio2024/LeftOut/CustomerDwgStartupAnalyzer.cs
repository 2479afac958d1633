/*
 * Builds the welcome context for a customer drawing when it opens. File-derived facts come first:
 * path, display name, suggested project name and tutorial flag. Next, a scan walks every object in
 * every block table record, counting PVcase and branch tracker rows, PV areas, panel groups and
 * proxy objects, after a separate pass over missing xrefs. The scan runs through a cache keyed by
 * Database and a stamp of handseed, object count, path and flow flag; the cache is given a
 * delegate that clones a context. Whatever context comes back is overwritten with this open's file
 * facts, fresh project flags and an inferred flow. FormatDetectedSummary and FlowDisplayName turn
 * a context into text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using ApplicationCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcadDocument = Autodesk.AutoCAD.ApplicationServices.Document;
using ObteVio.Palette;

namespace ObteVio
{
    internal static class CustomerDwgStartupAnalyzer
    {
        /// <summary>
        /// Shared by all opens in the process, and its counters back ScanRuns and ScanReuses.
        /// </summary>
        private static readonly StartupScanCache<Database, CustomerDwgWelcomeContext> Cache =
            new StartupScanCache<Database, CustomerDwgWelcomeContext>(c => c.Clone());

        /// <summary>Wall time of the most recent real (uncached) scan, for #465 diagnostics.</summary>
        internal static long LastScanMilliseconds;

        /// <summary>Real, uncached scans and cache reuses since process start (#465).</summary>
        internal static int ScanRuns => Cache.ScanRuns;

        /// <summary>Scans skipped because an unchanged drawing was already analyzed (#465).</summary>
        internal static int ScanReuses => Cache.ScanReuses;

        public static CustomerDwgWelcomeContext Analyze(AcadDocument doc, bool openedViaBranchCustomerFlow)
        {
            var context = new CustomerDwgWelcomeContext
            {
                OpenedViaBranchCustomerFlow = openedViaBranchCustomerFlow,
                DrawingPath = SafeFilename(doc)
            };
            context.DrawingName = string.IsNullOrWhiteSpace(context.DrawingPath)
                ? "Drawing"
                : Path.GetFileName(context.DrawingPath);
            context.SuggestedProjectName = SuggestProjectName(context.DrawingName);
            context.IsTutorialFixture = IsTutorialFixture(context.DrawingPath);

            if (doc == null || doc.IsDisposed || doc.Database == null)
            {
                return context;
            }

            var db = doc.Database;
            StartupScanStamp? stamp = null;
            // The stamp combines the handle seed and approximate object count with the path and
            // flow flag, so an edited drawing or a different open mode yields a different stamp.
            try { stamp = new StartupScanStamp(db.Handseed.Value, db.ApproxNumObjects, context.DrawingPath, openedViaBranchCustomerFlow); }
            catch { /* AutoCAD stamp read failed: this open is simply never reused */ }
            // The lambda fills this open's context and returns it; Analyze uses whatever context
            // the cache hands back from here on.
            var analyzed = Cache.GetOrScan(db, stamp, DateTime.UtcNow, () =>
            {
                var sw = Stopwatch.StartNew();
                try { ScanDrawing(db, context); }
                finally
                {
                    sw.Stop();
                    // Interlocked.Exchange keeps the 64-bit write whole for readers on other
                    // threads.
                    Interlocked.Exchange(ref LastScanMilliseconds, sw.ElapsedMilliseconds);
                }
                return context;
            }, out _);

            // Every open of this drawing (tracked or not) presents the welcome from THIS open's
            // file facts, so the one cached scan serves them all identically.
            analyzed.OpenedViaBranchCustomerFlow = context.OpenedViaBranchCustomerFlow;
            analyzed.DrawingPath = context.DrawingPath;
            analyzed.DrawingName = context.DrawingName;
            analyzed.SuggestedProjectName = context.SuggestedProjectName;
            analyzed.IsTutorialFixture = context.IsTutorialFixture;
            // Cleared before ReadLeafProjectFlags because that method swallows failures and would
            // otherwise leave values from an earlier open.
            analyzed.HasLeafProject = false;
            analyzed.ProjectSetupCanceled = false;
            analyzed.WelcomeDismissed = false;
            ReadLeafProjectFlags(analyzed);
            // Runs last because it reads both the scan evidence and the path set above.
            InferFlow(analyzed);
            return analyzed;
        }

        /// <summary>
        /// Checks are ordered PVcase evidence, branch trackers, tutorial, panel groups, then a
        /// generic line. Example: PVcase evidence with 1,150 PVcase and 50 branch trackers, 45.6 MW
        /// and 3 areas gives "PVcase ground-mount project, 1,200 trackers, ~46 MWdc, across 3 PV
        /// areas".
        /// </summary>
        public static string FormatDetectedSummary(CustomerDwgWelcomeContext context)
        {
            if (context == null) return "Drawing ready.";
            // Both tracker kinds are summed in either tracker branch below.
            int trackers = context.PvcaseTrackerCount + context.BranchTrackerCount;
            if (context.HasPvcaseEvidence)
            {
                var bits = new List<string>
                {
                    "PVcase ground-mount project",
                    trackers.ToString("N0", CultureInfo.InvariantCulture) + " trackers"
                };
                if (context.TotalDcMw > 0)
                {
                    bits.Add("~" + context.TotalDcMw.ToString("N0", CultureInfo.InvariantCulture) + " MWdc");
                }
                if (context.PvAreaCount > 0)
                {
                    bits.Add("across " + context.PvAreaCount.ToString(CultureInfo.InvariantCulture) + " PV areas");
                }
                return string.Join(", ", bits);
            }
            if (context.HasBranchTrackerEvidence)
            {
                return "Branch ground-mount tracker project, " + trackers.ToString("N0", CultureInfo.InvariantCulture) + " trackers";
            }
            if (context.IsTutorialFixture)
            {
                string flowLabel = FlowDisplayName(context.InferredFlow);
                return "Branch tutorial drawing, inferred " + flowLabel + " workflow";
            }
            if (context.PanelGroupCount > 0)
            {
                return "Branch electrical design drawing, " + context.PanelGroupCount.ToString("N0", CultureInfo.InvariantCulture) + " panel groups";
            }
            return "Customer DWG opened for review";
        }

        public static string FlowDisplayName(FlowType flow)
        {
            switch (flow)
            {
                case FlowType.GroundMount:         return "Ground Mount";
                case FlowType.GroundMountPhysical: return "Ground Mount - Physical";
                case FlowType.SolarEdge:           return "SolarEdge";
                case FlowType.PvcaseParity:        return "PVcase Parity";
                // Rooftop and any other value share this label.
                default:                           return "Rooftop";
            }
        }

        private static string SafeFilename(AcadDocument doc)
        {
            // Prefers the database filename, then the document name, and returns empty on null or
            // on any exception.
            try { return doc?.Database?.Filename ?? doc?.Name ?? ""; } catch { return ""; }
        }

        private static string SuggestProjectName(string drawingName)
        {
            if (string.IsNullOrWhiteSpace(drawingName))
            {
                return "Customer DWG";
            }

            string stem = Path.GetFileNameWithoutExtension(drawingName);
            if (string.IsNullOrWhiteSpace(stem))
            {
                return "Customer DWG";
            }

            // Example: "north_field-PLAN v2.dwg" has the stem "north_field-PLAN v2", which splits
            // into four tokens and becomes "North Field Plan V2". Casing follows the current
            // culture.
            var parts = stem.Replace('_', ' ').Replace('-', ' ')
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(t.ToLowerInvariant()));
            return string.Join(" ", parts);
        }

        private static bool IsTutorialFixture(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Slashes are normalized first, so "C:/x/Res/Drawings/a.dwg" also matches.
            return path.Replace('/', '\\').IndexOf(@"\res\drawings\", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void ReadLeafProjectFlags(CustomerDwgWelcomeContext context)
        {
            try
            {
                var props = new DrawingProperties();
                // A project counts as present if any one of name, zip code or installation design
                // is non-blank.
                context.HasLeafProject =
                    !string.IsNullOrWhiteSpace(props.Default.ProjectName) ||
                    !string.IsNullOrWhiteSpace(props.Default.ProjectZipCode) ||
                    (!string.IsNullOrWhiteSpace(props.Default.InstallationDesign));
                context.ProjectSetupCanceled = props.Default.LeafProjectCanceled;
                context.WelcomeDismissed = props.Default.CustomerWelcomeDismissed;
            }
            catch { }
        }

        /// <summary>
        /// Missing xrefs are counted in their own transaction first. The main pass then visits
        /// every block table record, layouts and block definitions alike, and tests each object for
        /// proxy status before the entity-only checks, so non-entity proxies are counted too.
        /// </summary>
        private static void ScanDrawing(Database db, CustomerDwgWelcomeContext context)
        {
            CountXrefs(db, context);

            var proxyApps = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    if (blockTable == null)
                    {
                        tr.Commit();
                        return;
                    }

                    foreach (ObjectId recordId in blockTable)
                    {
                        var record = tr.GetObject(recordId, OpenMode.ForRead) as BlockTableRecord;
                        if (record == null)
                        {
                            continue;
                        }

                        foreach (ObjectId objId in record)
                        {
                            DBObject obj = null;
                            // Unreadable objects are skipped one at a time instead of ending the
                            // whole scan.
                            try { obj = tr.GetObject(objId, OpenMode.ForRead, false); } catch { continue; }
                            if (obj == null)
                            {
                                continue;
                            }

                            CountProxy(obj, proxyApps, context);

                            var entity = obj as Entity;
                            if (entity == null)
                            {
                                continue;
                            }

                            if (IsPvcaseAreaBoundary(entity))
                            {
                                context.PvAreaCount++;
                                context.HasPvcaseEvidence = true;
                                // PV area boundaries are not examined further as blocks or
                                // polylines.
                                continue;
                            }

                            var blockRef = entity as BlockReference;
                            if (blockRef != null)
                            {
                                CountBlockReference(blockRef, tr, context);
                            }
                            else if (entity is Polyline polyline)
                            {
                                CountPolyline(polyline, context);
                            }
                        }
                    }
                }
                catch { /* Startup analysis must never block drawing load. */ }

                // Reached even after the catch above, so counts gathered before a failure are
                // kept.
                tr.Commit();
            }

            // The count is the number of distinct descriptors, while the details keep only the 20
            // largest by entity count.
            context.MissingProxyApplicationCount = proxyApps.Count;
            foreach (var item in proxyApps.OrderByDescending(p => p.Value).Take(20))
            {
                context.ProxyDetails.Add(item.Value.ToString("N0", CultureInfo.InvariantCulture) + " proxy entities from " + item.Key);
            }
        }

        /// <summary>
        /// A successful PVcase tracker read returns early, so that block is never also counted as a
        /// panel group. The XData check only marks evidence and adds no tracker.
        /// </summary>
        private static void CountBlockReference(BlockReference block, Transaction tr, CustomerDwgWelcomeContext context)
        {
            try
            {
                if (TrackerRowReader.TryReadPvcaseTracker(block, 1.0, context.PvcaseTrackerCount, out TrackerRow row))
                {
                    context.PvcaseTrackerCount++;
                    context.HasPvcaseEvidence = true;
                    AddRowCapacity(row, context);
                    return;
                }
            }
            catch { }

            if (HasAnyXData(block, "PVCaseSubAreaId", "PVCaseColumns", "PVCaseModulePower"))
            {
                context.HasPvcaseEvidence = true;
            }

            try
            {
                string panelLayer = ObteVio.Properties.Settings.Default.PanelGroupLayer ?? "";
                // A blank PanelGroupLayer setting turns panel-group counting off.
                if (!string.IsNullOrWhiteSpace(panelLayer) &&
                    string.Equals(block.Layer, panelLayer, StringComparison.OrdinalIgnoreCase))
                {
                    context.PanelGroupCount++;
                }
            }
            catch { }
        }

        /// <summary>
        /// A polyline counts as a branch tracker only if it is on LEAF-TRACKERS, carries
        /// LEAFTRACKERROW xdata and converts to a row; the xdata buffer is read only to test that
        /// it exists.
        /// </summary>
        private static void CountPolyline(Polyline poly, CustomerDwgWelcomeContext context)
        {
            try
            {
                if (!string.Equals(poly.Layer, "LEAF-TRACKERS", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                using (ResultBuffer xdata = poly.GetXDataForApplication("LEAFTRACKERROW"))
                {
                    if (xdata == null)
                    {
                        return;
                    }
                }

                TrackerRow row = TrackerRowReader.PolylineToTrackerRow(poly, 1.0);
                if (row == null)
                {
                    return;
                }

                context.BranchTrackerCount++;
                context.HasBranchTrackerEvidence = true;
                AddRowCapacity(row, context);
            }
            catch { }
        }

        /// <summary>
        /// Negative slot counts add nothing to ModuleCount. Example: 84 slots at 550 W add 46,200
        /// W, which is 0.0462 MW.
        /// </summary>
        private static void AddRowCapacity(TrackerRow row, CustomerDwgWelcomeContext context)
        {
            if (row == null)
            {
                return;
            }
            context.ModuleCount += Math.Max(0, row.ModuleSlots);
            if (row.ModuleSlots > 0 && row.ModulePowerWatts > 0)
            {
                context.TotalDcMw += (row.ModuleSlots * row.ModulePowerWatts) / 1000000.0;
            }
        }

        private static bool IsPvcaseAreaBoundary(Entity ent)
        {
            return string.Equals(ent.Layer, "PVcase PV Area", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns on the first application that has xdata, and an exception for one name just
        /// moves on to the next.
        /// </summary>
        private static bool HasAnyXData(DBObject obj, params string[] appNames)
        {
            foreach (string app in appNames)
            {
                try
                {
                    using (ResultBuffer data = obj.GetXDataForApplication(app))
                    {
                        if (data != null)
                        {
                            return true;
                        }
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Counts are keyed case-insensitively by descriptor, and a blank descriptor is grouped
        /// under a placeholder; TryGetValue leaves count at 0 for a new key.
        /// </summary>
        private static void CountProxy(DBObject obj, Dictionary<string, int> proxyApps, CustomerDwgWelcomeContext context)
        {
            if (!IsProxyObject(obj))
            {
                return;
            }

            context.ProxyEntityCount++;
            string desc = ReadProxyDescriptor(obj);
            if (string.IsNullOrWhiteSpace(desc))
            {
                desc = "unknown missing application";
            }

            proxyApps.TryGetValue(desc, out int count);
            proxyApps[desc] = count + 1;
        }

        /// <summary>
        /// Proxy status is judged only by whether the runtime type's short or full name contains
        /// "Proxy", in any case.
        /// </summary>
        private static bool IsProxyObject(DBObject obj)
        {
            if (obj == null)
            {
                return false;
            }
            Type type = obj.GetType();
            string name = type.Name ?? "";
            string full = type.FullName ?? "";
            return name.IndexOf("Proxy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   full.IndexOf("Proxy", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Probes the three properties by reflection in order and returns the first non-blank
        /// string, otherwise the runtime type name.
        /// </summary>
        private static string ReadProxyDescriptor(DBObject obj)
        {
            string[] names = { "ApplicationDescription", "OriginalClassName", "OriginalDxfName" };
            foreach (string name in names)
            {
                try
                {
                    var prop = obj.GetType().GetProperty(name);
                    string value = prop?.GetValue(obj, null) as string;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
                catch { }
            }
            return obj.GetType().Name;
        }

        /// <summary>
        /// An xref is missing when its status text names a not-found or unresolved state, or when
        /// its stored path resolves to no existing file. Any exception clears all xref findings, so
        /// a partial list is never reported.
        /// </summary>
        private static void CountXrefs(Database db, CustomerDwgWelcomeContext context)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    if (blockTable == null)
                    {
                        tr.Commit();
                        return;
                    }

                    foreach (ObjectId id in blockTable)
                    {
                        var record = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                        if (record == null || !IsXrefRecord(record))
                        {
                            continue;
                        }

                        string status = SafeXrefStatus(record);
                        bool missing = status.IndexOf("FileNotFound", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       status.IndexOf("Unresolved", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       status.IndexOf("NotFound", StringComparison.OrdinalIgnoreCase) >= 0;
                        string path = SafeStringProperty(record, "PathName");
                        if (!missing && !string.IsNullOrWhiteSpace(path))
                        {
                            missing = !File.Exists(ResolveXrefPath(db, path));
                        }

                        if (!missing)
                        {
                            continue;
                        }

                        context.MissingXrefCount++;
                        string name = string.IsNullOrWhiteSpace(record.Name) ? "(unnamed xref)" : record.Name;
                        string display = string.IsNullOrWhiteSpace(path) ? "(no path)" : path;
                        // Each detail reads "name - path [status]", with placeholders for a blank
                        // name or path.
                        context.MissingXrefDetails.Add(name + " - " + display + " [" + status + "]");
                    }
                }
                catch
                {
                    context.MissingXrefDetails.Clear();
                    context.MissingXrefCount = 0;
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Both flags are read by reflection, and an absent property or a failed read counts as
        /// false.
        /// </summary>
        private static bool IsXrefRecord(BlockTableRecord btr)
        {
            return SafeBoolProperty(btr, "IsFromExternalReference") ||
                   SafeBoolProperty(btr, "IsFromOverlayReference");
        }

        /// <summary>
        /// Returns the status value's ToString(), or "Unknown" when it cannot be read.
        /// </summary>
        private static string SafeXrefStatus(BlockTableRecord btr)
        {
            try
            {
                var prop = btr.GetType().GetProperty("XrefStatus");
                return prop?.GetValue(btr, null)?.ToString() ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }

        private static bool SafeBoolProperty(object target, string name)
        {
            try
            {
                var prop = target?.GetType().GetProperty(name);
                object value = prop?.GetValue(target, null);
                return value is bool && (bool)value;
            }
            catch
            {
                return false;
            }
        }

        private static string SafeStringProperty(object target, string name)
        {
            try
            {
                var prop = target?.GetType().GetProperty(name);
                return prop?.GetValue(target, null) as string ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Relative paths are resolved against the owning drawing's folder. Example: with
        /// C:\jobs\site.dwg, "..\xrefs\a.dwg" becomes C:\xrefs\a.dwg. An unsaved drawing returns
        /// the path unchanged.
        /// </summary>
        private static string ResolveXrefPath(Database db, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            if (Path.IsPathRooted(path))
            {
                return path;
            }

            try
            {
                string owner = db.Filename;
                if (!string.IsNullOrWhiteSpace(owner))
                {
                    string dir = Path.GetDirectoryName(owner);
                    return Path.GetFullPath(Path.Combine(dir, path));
                }
            }
            catch { }

            return path;
        }

        /// <summary>
        /// PVcase evidence wins over everything else. "groundmountphysical" is tested before
        /// "groundmount" because the latter is contained in it, so "GroundMountPhysical_01.dwg"
        /// maps to GroundMountPhysical and "site_groundmount.dwg" maps to GroundMount.
        /// </summary>
        private static void InferFlow(CustomerDwgWelcomeContext context)
        {
            string file = Path.GetFileName(context.DrawingPath ?? "") ?? "";
            if (context.HasPvcaseEvidence)
            {
                context.InferredFlow = FlowType.PvcaseParity;
                return;
            }
            if (context.HasBranchTrackerEvidence || file.IndexOf("groundmountphysical", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                context.InferredFlow = FlowType.GroundMountPhysical;
                return;
            }
            if (file.IndexOf("groundmount", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                context.InferredFlow = FlowType.GroundMount;
                return;
            }
            if (file.IndexOf("solaredge", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                context.InferredFlow = FlowType.SolarEdge;
                return;
            }
            // Rooftop or unclear drawings default to Rooftop: safest non-parity flow.
            context.InferredFlow = FlowType.Rooftop;
        }
    }
}

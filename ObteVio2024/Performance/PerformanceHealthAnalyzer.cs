/*
 * Runs a read-only performance check on an open AutoCAD drawing and returns a report of raw counts
 * plus a list of issues. Analyze first records facts about the environment: the path, the OneDrive
 * location, free disk space, the fast-mode flag and the sysvar baseline diffs. ScanDatabase then
 * reads regapps, xref block records and modelspace entities in one open-close transaction, and
 * adds to counters on the shared report. AddFindings must run after the scan, because it builds
 * issues only from those counters and fixed thresholds. Most failures are swallowed and leave
 * zero, false or empty values rather than throwing.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ObteVio.Performance
{
    /// <summary>
    /// Stateless; every call builds and fills its own PerformanceHealthReport, so concurrent calls
    /// share nothing in this class.
    /// </summary>
    internal static class PerformanceHealthAnalyzer
    {
        /// <summary>
        /// Caps the modelspace loop. The counter rises before the check, so the scan stops right
        /// after the 100,000th entity, and every count reflects at most that many entities.
        /// </summary>
        private const int ScanLimit = 100000;
        private const int HeavyEntityThreshold = 5000;
        /// <summary>
        /// Compared with the weighted sum from GetEntityWeight. For example, 1,250 hatches at
        /// weight 12 reach exactly 15,000 on their own.
        /// </summary>
        private const int HeavyWeightedThreshold = 15000;
        private const int HatchWarningThreshold = 250;
        private const int RegAppWarningThreshold = 250;
        /// <summary>
        /// Checked per axis against the absolute value of each extents corner, so large negative
        /// coordinates count too.
        /// </summary>
        private const double HighCoordinateThreshold = 1000000.0;
        /// <summary>
        /// Equals 50 GiB, or 53,687,091,200 bytes. Free-space values of zero are treated as unknown
        /// and never compared with it.
        /// </summary>
        private const long LowFreeSpaceBytes = 50L * 1024L * 1024L * 1024L;

        /// <summary>
        /// A null document or database yields a report with a single High issue and no scan.
        /// Otherwise the environment facts are filled in, then the scan runs, then the findings are
        /// built, in that order.
        /// </summary>
        public static PerformanceHealthReport Analyze(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            var report = new PerformanceHealthReport();
            if (doc == null || doc.Database == null)
            {
                report.Issues.Add(new PerformanceHealthIssue
                {
                    Severity = PerformanceIssueSeverity.High,
                    Title = "No active drawing",
                    Detail = "Open a DWG before running the performance health check."
                });
                return report;
            }

            Database db = doc.Database;
            // SafeDrawingPath may return doc.Name when the database has no filename. DrawingName
            // falls back to doc.Name only when no path text is available at all.
            report.DrawingPath = SafeDrawingPath(doc);
            report.DrawingName = string.IsNullOrWhiteSpace(report.DrawingPath)
                ? doc.Name
                : Path.GetFileName(report.DrawingPath);
            report.FastModeActive = DrawingPerformanceOptimizer.IsFastMode(doc);
            report.IsOneDrivePath = IsOneDrivePath(report.DrawingPath);
            // TryGetFreeBytes returns 0 on any failure, and AddFindings reads 0 as "unknown"
            // rather than "disk full".
            report.DrawingDriveFreeBytes = TryGetFreeBytes(report.DrawingPath);
            report.TempDriveFreeBytes = TryGetFreeBytes(Path.GetTempPath());
            // Diffs are always copied into the report for display, but AddFindings only turns them
            // into issues when baseline targets exist.
            report.SystemVariableDiffs.AddRange(PerformanceBaselineService.Diff());

            // AddFindings reads only the counters that ScanDatabase sets, so the two calls must
            // stay in this order.
            ScanDatabase(db, report);
            AddFindings(report);
            return report;
        }

        private static void ScanDatabase(Database db, PerformanceHealthReport report)
        {
            // All reads in the scan share this one transaction, and it is committed at the end on
            // every path, including after a caught failure.
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Any exception from here on adds a single "partial" warning. Counts gathered
                // before the failure are kept, not reset.
                try
                {
                    // Regapps and xrefs are counted first. Each has its own try/catch, so a
                    // failure there does not stop the entity loop.
                    CountRegApps(db, tr, report);
                    CountMissingXrefs(db, tr, report);

                    BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    // A missing block table or model space ends the scan quietly, with counters
                    // left at zero and no partial-scan warning.
                    if (bt == null)
                    {
                        tr.Commit();
                        return;
                    }

                    BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    if (ms == null)
                    {
                        tr.Commit();
                        return;
                    }

                    foreach (ObjectId id in ms)
                    {
                        // The count rises before the entity is opened. An entity that fails to
                        // open is still counted and weighted as 1, but it matches no category in
                        // CountEntity.
                        report.ModelSpaceEntityCount++;
                        Entity entity = null;
                        // Opening with openErased set to false can throw for erased ids. The
                        // exception is swallowed, and the entity stays null so the loop carries
                        // on.
                        try { entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity; } catch { }

                        report.WeightedEntityCount += GetEntityWeight(entity);
                        CountEntity(entity, report);

                        // Checked after the entity is counted and weighted, so the entity that
                        // reaches the limit is fully included.
                        if (report.ModelSpaceEntityCount >= ScanLimit)
                            break;
                    }
                }
                catch
                {
                    report.Issues.Add(new PerformanceHealthIssue
                    {
                        Severity = PerformanceIssueSeverity.Warning,
                        Title = "Drawing scan was partial",
                        Detail = "AutoCAD blocked part of the read-only scan. Results may be incomplete."
                    });
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// The category checks are independent rather than exclusive. An entity can raise several
        /// counters, such as a proxy type that is also far from the origin. A null entity raises
        /// none.
        /// </summary>
        private static void CountEntity(Entity entity, PerformanceHealthReport report)
        {
            if (entity == null)
                return;

            if (entity is Hatch)
                report.HatchCount++;
            if (entity is BlockReference)
                report.BlockReferenceCount++;
            // Lightweight, 2D and 3D polylines all go into one counter, even though
            // GetEntityWeight weights them differently.
            if (entity is Polyline || entity is Polyline2d || entity is Polyline3d)
                report.PolylineCount++;
            if (IsProxyObject(entity))
                report.ProxyEntityCount++;
            if (HasHighCoordinates(entity))
                report.HighCoordinateEntityCount++;
        }

        /// <summary>
        /// Only the first matching type applies. Lightweight polylines weigh half their vertex
        /// count, with a minimum of 1: 9 vertices give 9/2 = 4, and 1 vertex gives max(1, 0) = 1.
        /// Block references weigh 1 whatever their content, and unlisted types weigh 2.
        /// </summary>
        private static int GetEntityWeight(Entity entity)
        {
            if (entity == null)
                return 1;
            if (entity is BlockReference)
                return 1;
            if (entity is Hatch)
                return 12;
            if (entity is MText || entity is DBText)
                return 4;
            Polyline lwPoly = entity as Polyline;
            if (lwPoly != null)
                return Math.Max(1, lwPoly.NumberOfVertices / 2);
            if (entity is Polyline2d)
                return 8;
            if (entity is Polyline3d)
                return 10;
            return 2;
        }

        /// <summary>
        /// Every record in the RegApp table is counted, including built-in ones. An exception
        /// partway through leaves the count at whatever was reached.
        /// </summary>
        private static void CountRegApps(Database db, Transaction tr, PerformanceHealthReport report)
        {
            try
            {
                RegAppTable rat = tr.GetObject(db.RegAppTableId, OpenMode.ForRead) as RegAppTable;
                if (rat == null)
                    return;

                foreach (ObjectId id in rat)
                    report.RegAppCount++;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Visits every block table record but counts only xrefs. A record counts as missing when
        /// its status text contains any of the three markers, or, failing that, when its PathName
        /// is not blank and no file exists at the resolved path. An exception stops the loop and
        /// keeps the count so far.
        /// </summary>
        private static void CountMissingXrefs(Database db, Transaction tr, PerformanceHealthReport report)
        {
            try
            {
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (bt == null)
                    return;

                foreach (ObjectId id in bt)
                {
                    BlockTableRecord record = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    if (record == null || !IsXrefRecord(record))
                        continue;

                    // Read by reflection and compared as text, so the check depends only on the
                    // status value's ToString output. A missing property gives "" and matches no
                    // marker.
                    string status = SafePropertyString(record, "XrefStatus");
                    bool missing = status.IndexOf("FileNotFound", StringComparison.OrdinalIgnoreCase) >= 0
                        || status.IndexOf("Unresolved", StringComparison.OrdinalIgnoreCase) >= 0
                        || status.IndexOf("NotFound", StringComparison.OrdinalIgnoreCase) >= 0;

                    string path = SafePropertyString(record, "PathName");
                    // The file check runs only when the status did not already mark the record as
                    // missing. It still runs when the status text is empty.
                    if (!missing && !string.IsNullOrWhiteSpace(path))
                        missing = !File.Exists(ResolveXrefPath(db, path));

                    if (missing)
                        report.MissingXrefCount++;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both flags are read by reflection, so a property that is absent or not a bool makes the
        /// record not count as an xref.
        /// </summary>
        private static bool IsXrefRecord(BlockTableRecord btr)
        {
            return SafePropertyBool(btr, "IsFromExternalReference")
                || SafePropertyBool(btr, "IsFromOverlayReference");
        }

        /// <summary>
        /// True only when the property exists, reads without error and holds a boxed true. Every
        /// other outcome gives false.
        /// </summary>
        private static bool SafePropertyBool(object target, string name)
        {
            try
            {
                object value = target?.GetType().GetProperty(name)?.GetValue(target, null);
                return value is bool && (bool)value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Never returns null. Callers can therefore call IndexOf and IsNullOrWhiteSpace without
        /// guarding.
        /// </summary>
        private static string SafePropertyString(object target, string name)
        {
            try
            {
                object value = target?.GetType().GetProperty(name)?.GetValue(target, null);
                return value == null ? "" : value.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Blank or rooted paths come back unchanged. A relative path is joined to the drawing
        /// file's folder and normalized: drawing C:\Jobs\A\plan.dwg with ..\xref\site.dwg becomes
        /// C:\Jobs\xref\site.dwg. Without a drawing filename, or on failure, the relative path
        /// comes back as is, and File.Exists then resolves it against the process's current
        /// directory.
        /// </summary>
        private static string ResolveXrefPath(Database db, string path)
        {
            if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path))
                return path;

            try
            {
                string drawingFile = db.Filename;
                if (!string.IsNullOrWhiteSpace(drawingFile))
                    return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(drawingFile), path));
            }
            catch
            {
            }

            return path;
        }

        /// <summary>
        /// A purely textual test. Any runtime type whose short or full name contains "Proxy", in
        /// any case, counts.
        /// </summary>
        private static bool IsProxyObject(DBObject obj)
        {
            if (obj == null)
                return false;

            Type type = obj.GetType();
            string name = type.Name ?? "";
            string full = type.FullName ?? "";
            return name.IndexOf("Proxy", StringComparison.OrdinalIgnoreCase) >= 0
                || full.IndexOf("Proxy", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Entities whose extents cannot be computed throw here, and they are treated as not far
        /// from the origin.
        /// </summary>
        private static bool HasHighCoordinates(Entity entity)
        {
            try
            {
                Extents3d ext = entity.GeometricExtents;
                return IsHigh(ext.MinPoint) || IsHigh(ext.MaxPoint);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Inclusive per axis: a corner at (1,000,000, 0, 0) counts as high, while one at
        /// (999,999.9, 0, 0) does not.
        /// </summary>
        private static bool IsHigh(Point3d point)
        {
            return Math.Abs(point.X) >= HighCoordinateThreshold
                || Math.Abs(point.Y) >= HighCoordinateThreshold
                || Math.Abs(point.Z) >= HighCoordinateThreshold;
        }

        /// <summary>
        /// Each check is independent and appends in a fixed order: size, OneDrive, drawing drive,
        /// temp drive, hatches, regapps, proxies, xrefs, coordinates, then sysvar diffs. Only
        /// OneDrive and far-from-origin issues are High, and diffs are Info.
        /// </summary>
        private static void AddFindings(PerformanceHealthReport report)
        {
            // Either limit triggers the issue. For example, 4,000 entities including 1,300 hatches
            // give 15,600 from hatches alone and are flagged despite the low raw count.
            if (report.ModelSpaceEntityCount >= HeavyEntityThreshold || report.WeightedEntityCount >= HeavyWeightedThreshold)
            {
                report.Issues.Add(new PerformanceHealthIssue
                {
                    Severity = PerformanceIssueSeverity.Warning,
                    Title = "Heavy modelspace drawing",
                    Detail = report.ModelSpaceEntityCount.ToString("N0", CultureInfo.InvariantCulture)
                        + " entities, weighted score "
                        + report.WeightedEntityCount.ToString("N0", CultureInfo.InvariantCulture) + ".",
                    SuggestedAction = "Run LEAFOPTIMIZESAFE and freeze unused layers while editing."
                });
            }

            if (report.IsOneDrivePath)
            {
                report.Issues.Add(new PerformanceHealthIssue
                {
                    Severity = PerformanceIssueSeverity.High,
                    Title = "Drawing is in OneDrive",
                    Detail = "OneDrive can sync, scan, or lock DWG/autosave changes while AutoCAD is working.",
                    SuggestedAction = "Move active CAD work to a local non-OneDrive folder, then archive back to OneDrive."
                });
            }

            // The greater-than-zero guard skips drives whose free space could not be read.
            if (report.DrawingDriveFreeBytes > 0L && report.DrawingDriveFreeBytes < LowFreeSpaceBytes)
            {
                report.Issues.Add(new PerformanceHealthIssue
                {
                    Severity = PerformanceIssueSeverity.Warning,
                    Title = "Low free space on drawing drive",
                    Detail = FormatBytes(report.DrawingDriveFreeBytes) + " free.",
                    SuggestedAction = "Keep active CAD/temp drives comfortably above 50 GB free."
                });
            }

            // The message reads the temp path again instead of using the value measured in
            // Analyze.
            if (report.TempDriveFreeBytes > 0L && report.TempDriveFreeBytes < LowFreeSpaceBytes)
            {
                report.Issues.Add(new PerformanceHealthIssue
                {
                    Severity = PerformanceIssueSeverity.Warning,
                    Title = "Low free space on temp drive",
                    Detail = FormatBytes(report.TempDriveFreeBytes) + " free at " + Path.GetTempPath() + ".",
                    SuggestedAction = "Move AutoCAD temp/autosave paths to a roomier local SSD."
                });
            }

            if (report.HatchCount >= HatchWarningThreshold)
            {
                report.Issues.Add(new PerformanceHealthIssue
                {
                    Severity = PerformanceIssueSeverity.Warning,
                    Title = "Large hatch workload",
                    Detail = report.HatchCount.ToString("N0", CultureInfo.InvariantCulture) + " hatches in modelspace.",
                    SuggestedAction = "Freeze hatch layers while editing; leave AutoCAD display sysvars on your preferred defaults."
                });
            }

            if (report.RegAppCount >= RegAppWarningThreshold)
            {
                report.Issues.Add(new PerformanceHealthIssue
                {
                    Severity = PerformanceIssueSeverity.Warning,
                    Title = "High RegApp table count",
                    Detail = report.RegAppCount.ToString("N0", CultureInfo.InvariantCulture) + " registered applications.",
                    SuggestedAction = "Use AutoCAD -PURGE Regapps after saving a backup."
                });
            }

            if (report.ProxyEntityCount > 0)
            {
                report.Issues.Add(new PerformanceHealthIssue
                {
                    Severity = PerformanceIssueSeverity.Warning,
                    Title = "Proxy entities detected",
                    Detail = report.ProxyEntityCount.ToString("N0", CultureInfo.InvariantCulture) + " proxy entities.",
                    SuggestedAction = "Install the needed object enabler or export to plain AutoCAD before heavy editing."
                });
            }

            if (report.MissingXrefCount > 0)
            {
                report.Issues.Add(new PerformanceHealthIssue
                {
                    Severity = PerformanceIssueSeverity.Warning,
                    Title = "Missing xrefs detected",
                    Detail = report.MissingXrefCount.ToString("N0", CultureInfo.InvariantCulture) + " unresolved references.",
                    SuggestedAction = "Resolve, detach, or unload missing xrefs."
                });
            }

            if (report.HighCoordinateEntityCount > 0)
            {
                report.Issues.Add(new PerformanceHealthIssue
                {
                    Severity = PerformanceIssueSeverity.High,
                    Title = "Entities far from origin",
                    Detail = report.HighCoordinateEntityCount.ToString("N0", CultureInfo.InvariantCulture)
                        + " entities have extents beyond " + HighCoordinateThreshold.ToString("N0", CultureInfo.InvariantCulture) + ".",
                    SuggestedAction = "Consider a controlled origin-shift workflow after confirming survey coordinates."
                });
            }

            // With no targets configured, diff issues are skipped. This return is the last step,
            // so no later finding is lost.
            if (PerformanceBaselineService.Targets.Count == 0)
                return;

            foreach (PerformanceSystemVariableDiff diff in report.SystemVariableDiffs)
            {
                // Variables that could not be read, or that already match, produce no issue. Each
                // remaining diff adds one Info issue.
                if (!diff.IsAvailable || diff.MatchesTarget)
                    continue;

                report.Issues.Add(new PerformanceHealthIssue
                {
                    Severity = PerformanceIssueSeverity.Info,
                    Title = diff.Name + " differs from Leaf performance baseline",
                    Detail = "Current=" + (diff.CurrentValue ?? "null") + ", target=" + (diff.TargetValue ?? "null") + ".",
                    SuggestedAction = "Review configured baseline targets before enabling any sysvar tuning."
                });
            }
        }

        /// <summary>
        /// Prefers the database filename, then the document name, then "". Any exception from
        /// either property also gives "".
        /// </summary>
        private static string SafeDrawingPath(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            try { return doc.Database?.Filename ?? doc.Name ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Slashes are normalized, then the path is tested for a folder segment named exactly
        /// OneDrive. Otherwise it is compared with each OneDrive root from the environment, which
        /// also catches roots named like "OneDrive - Org" that the text test misses.
        /// </summary>
        internal static bool IsOneDrivePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            string normalized = path.Replace('/', '\\');
            if (normalized.IndexOf("\\OneDrive\\", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            string[] envVars = { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" };
            foreach (string env in envVars)
            {
                string root = Environment.GetEnvironmentVariable(env);
                if (string.IsNullOrWhiteSpace(root))
                    continue;

                try
                {
                    string rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
                    string full = Path.GetFullPath(path);
                    if (full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Measures free space on the root of the given path. It returns 0 for a blank path, a path
        /// with no root, or any exception from resolving the drive.
        /// </summary>
        private static long TryGetFreeBytes(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return 0L;
                string root = Path.GetPathRoot(path);
                if (string.IsNullOrWhiteSpace(root))
                    return 0L;
                var drive = new DriveInfo(root);
                return drive.AvailableFreeSpace;
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Divides by 1024 three times and shows one decimal with invariant grouping:
        /// 53,687,091,200 bytes gives "50.0 GB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            return (bytes / 1024d / 1024d / 1024d).ToString("N1", CultureInfo.InvariantCulture) + " GB";
        }
    }

    /// <summary>
    /// Title is always set by the analyzer. Detail and SuggestedAction may be left unset, and
    /// ToCommandLineText skips them when blank.
    /// </summary>
    internal sealed class PerformanceHealthIssue
    {
        public PerformanceIssueSeverity Severity { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string SuggestedAction { get; set; }
    }

    /// <summary>
    /// A mutable result filled in place by PerformanceHealthIssue's analyzer. Counters start at
    /// zero, and the two lists are created empty and never replaced.
    /// </summary>
    internal sealed class PerformanceHealthReport
    {
        public string DrawingName { get; set; }
        public string DrawingPath { get; set; }
        public int ModelSpaceEntityCount { get; set; }
        /// <summary>
        /// The sum of GetEntityWeight over the scanned entities, not a count, so it can far exceed
        /// ModelSpaceEntityCount.
        /// </summary>
        public int WeightedEntityCount { get; set; }
        public int HatchCount { get; set; }
        public int BlockReferenceCount { get; set; }
        public int PolylineCount { get; set; }
        public int ProxyEntityCount { get; set; }
        public int MissingXrefCount { get; set; }
        public int RegAppCount { get; set; }
        public int HighCoordinateEntityCount { get; set; }
        public bool IsOneDrivePath { get; set; }
        public bool FastModeActive { get; set; }
        /// <summary>
        /// Zero means the free space could not be determined, not that the drive is full.
        /// </summary>
        public long DrawingDriveFreeBytes { get; set; }
        public long TempDriveFreeBytes { get; set; }
        public List<PerformanceSystemVariableDiff> SystemVariableDiffs { get; } = new List<PerformanceSystemVariableDiff>();
        public List<PerformanceHealthIssue> Issues { get; } = new List<PerformanceHealthIssue>();
        /// <summary>
        /// Recomputed on every read. It counts Warning and High issues but not Info, so baseline
        /// diffs never add to it.
        /// </summary>
        public int WarningCount
        {
            get
            {
                int n = 0;
                foreach (PerformanceHealthIssue issue in Issues)
                {
                    if (issue.Severity == PerformanceIssueSeverity.Warning || issue.Severity == PerformanceIssueSeverity.High)
                        n++;
                }
                return n;
            }
        }

        /// <summary>
        /// Lays out the counts, the sysvar diffs and then the issues in a fixed order. The counts
        /// here use the current culture's digit grouping, whereas issue details were formatted with
        /// the invariant culture.
        /// </summary>
        public string ToCommandLineText()
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("Leaf Performance Health Check");
            sb.AppendLine("-----------------------------");
            sb.AppendLine("Drawing: " + (DrawingName ?? "(unnamed)"));
            if (!string.IsNullOrWhiteSpace(DrawingPath))
                sb.AppendLine("Path: " + DrawingPath);
            sb.AppendLine("Modelspace entities: " + ModelSpaceEntityCount.ToString("N0"));
            sb.AppendLine("Weighted entity score: " + WeightedEntityCount.ToString("N0"));
            sb.AppendLine("Hatches: " + HatchCount.ToString("N0"));
            sb.AppendLine("Polylines: " + PolylineCount.ToString("N0"));
            sb.AppendLine("Block references: " + BlockReferenceCount.ToString("N0"));
            sb.AppendLine("Proxy entities: " + ProxyEntityCount.ToString("N0"));
            sb.AppendLine("Missing xrefs: " + MissingXrefCount.ToString("N0"));
            sb.AppendLine("RegApps: " + RegAppCount.ToString("N0"));
            sb.AppendLine("High-coordinate entities: " + HighCoordinateEntityCount.ToString("N0"));
            sb.AppendLine("Fast drawing mode: " + (FastModeActive ? "active" : "not active"));
            sb.AppendLine();
            sb.AppendLine("Performance baseline sysvars:");
            // An empty diff list prints a fixed note instead of per-variable lines.
            if (SystemVariableDiffs.Count == 0)
            {
                sb.AppendLine("  AutoCAD defaults/current user settings preserved; no Leaf sysvar overrides configured.");
            }
            else
            {
                foreach (PerformanceSystemVariableDiff diff in SystemVariableDiffs)
                {
                    // Availability is checked first, so a variable that cannot be read shows as
                    // "unavailable" whatever its match flag says.
                    string status = !diff.IsAvailable ? "unavailable" : (diff.MatchesTarget ? "ok" : "differs");
                    sb.AppendLine("  " + diff.Name + ": " + status + " (current=" + (diff.CurrentValue ?? "null") + ", target=" + (diff.TargetValue ?? "null") + ")");
                }
            }
            sb.AppendLine();

            // With no issues, the text ends with a single all-clear line and no findings header.
            if (Issues.Count == 0)
            {
                sb.AppendLine("No performance issues found by this scan.");
                return sb.ToString();
            }

            sb.AppendLine("Findings:");
            foreach (PerformanceHealthIssue issue in Issues)
            {
                // The severity is printed by its enum member name, and issues keep the order
                // AddFindings added them in.
                sb.AppendLine("[" + issue.Severity.ToString() + "] " + issue.Title);
                if (!string.IsNullOrWhiteSpace(issue.Detail))
                    sb.AppendLine("  " + issue.Detail);
                if (!string.IsNullOrWhiteSpace(issue.SuggestedAction))
                    sb.AppendLine("  Suggested: " + issue.SuggestedAction);
            }
            return sb.ToString();
        }
    }
}

/*
 * Runs a one-off drawing cleanup. It refuses an unsaved drawing and first copies the saved file to
 * a timestamped backup beside it. Only then, under a document lock, does it apply the optimizer
 * and baseline settings, purge unused symbol-table records and, when asked, detach xrefs whose
 * files cannot be found. Purging has two phases: candidate ids are gathered per table with a
 * category tag, the database's Purge drops the referenced ones, and the rest are erased in the
 * same transaction. Every outcome, including early refusals, is reported through a
 * PerformanceCleanupResult whose counters each step increments as it goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Test1.Telemetry;

namespace ObteVio.Performance
{
    internal static class PerformanceCleanupService
    {
        /// <summary>
        /// Returns early with Warning set and Succeeded left false when there is no drawing, the
        /// file is unsaved or missing, or the backup fails, so the drawing is changed only after a
        /// backup path exists. Succeeded becomes true once all steps have run, even if some records
        /// or xrefs were skipped, so callers should also read the skip counters.
        /// </summary>
        public static PerformanceCleanupResult Run(Document doc, bool detachMissingXrefs)
        {
            var result = new PerformanceCleanupResult();

            if (doc == null || doc.Database == null)
            {
                result.Warning = "No active drawing.";
                return result;
            }

            string drawingPath = SafeDrawingPath(doc);
            // The file must exist on disk because the backup is a file copy of it; a drawing that
            // was never saved has no usable path.
            if (string.IsNullOrWhiteSpace(drawingPath) || !File.Exists(drawingPath))
            {
                result.Warning = "Save the drawing before running LEAFOPTIMIZE so a backup can be created.";
                return result;
            }

            result.BackupPath = CreateBackup(drawingPath);
            if (string.IsNullOrWhiteSpace(result.BackupPath))
            {
                result.Warning = "Could not create a backup copy. Cleanup was not run.";
                return result;
            }

            // All database changes happen inside this lock; the regen below runs after the lock is
            // released.
            using (doc.LockDocument())
            {
                DrawingPerformanceOptimizer.ApplyIfNeeded(doc);

                var baseline = PerformanceBaselineService.Apply();
                result.BaselineChangedCount = baseline.ChangedCount;
                result.BaselineUnavailableCount = baseline.UnavailableCount;

                PurgeUnreferencedSymbolRecords(doc.Database, result);

                if (detachMissingXrefs)
                {
                    DetachMissingXrefs(doc.Database, result);
                }
            }

            // A failed regen is only reported to telemetry and does not turn the result into a
            // failure.
            try { doc.Editor?.Regen(); } catch (Exception ex) { try { Telemetry.TrackException(ex, "PerformanceCleanupService.Regen"); } catch { } }
            result.Succeeded = true;
            return result;
        }

        /// <summary>
        /// Collects records from the regapp, block, layer, linetype, text style and dim style
        /// tables, lets Purge filter them, then erases and counts what is left per category. One
        /// transaction covers collecting and erasing, so nothing is committed if an exception
        /// escapes before Commit.
        /// </summary>
        private static void PurgeUnreferencedSymbolRecords(Database db, PerformanceCleanupResult result)
        {
            var ids = new ObjectIdCollection();
            // Maps each collected id to its table label so the erase loop can tally
            // PurgedByCategory.
            var categories = new Dictionary<ObjectId, string>();

            using (var tr = db.TransactionManager.StartTransaction())
            {
                AddSymbolTableIds(tr, db.RegAppTableId, "regapp", ids, categories);
                AddSymbolTableIds(tr, db.BlockTableId, "block", ids, categories, IsPurgeCandidateBlock);
                AddSymbolTableIds(tr, db.LayerTableId, "layer", ids, categories);
                AddSymbolTableIds(tr, db.LinetypeTableId, "linetype", ids, categories);
                AddSymbolTableIds(tr, db.TextStyleTableId, "textstyle", ids, categories);
                AddSymbolTableIds(tr, db.DimStyleTableId, "dimstyle", ids, categories);

                // Purge is called only with a non-empty collection; when nothing was collected,
                // the erase loop below has nothing to do.
                if (ids.Count > 0)
                {
                    // Drops referenced symbols from the collection so the follow-up erase pass only removes unused records.
                    db.Purge(ids);
                }

                foreach (ObjectId id in ids)
                {
                    try
                    {
                        var obj = tr.GetObject(id, OpenMode.ForWrite, false);
                        // Records that are already erased are neither erased again nor counted.
                        if (obj == null || obj.IsErased)
                            continue;

                        obj.Erase();
                        result.PurgedObjectCount++;
                        string category;
                        // An id with no recorded label is tallied as "other"; AddSymbolTableIds
                        // records a label for every id it adds, so this is only a fallback.
                        if (!categories.TryGetValue(id, out category)) category = "other";
                        result.IncrementCategory(category);
                    }
                    catch (Exception ex)
                    {
                        // Purge candidates can still be referenced from states this command can't edit; skip those safely.
                        result.SkippedObjectCount++;
                        try { Telemetry.TrackException(ex, "PerformanceCleanupService.PurgeErase"); } catch { }
                    }
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Adds each readable, non-erased record of one symbol table to ids and tags it with
        /// category. The optional include filter lets a caller exclude records, as the block table
        /// does with IsPurgeCandidateBlock. A table that is missing or is not a SymbolTable adds
        /// nothing. Because categories is assigned by key, an id seen twice keeps the last label.
        /// </summary>
        private static void AddSymbolTableIds(
            Transaction tr,
            ObjectId tableId,
            string category,
            ObjectIdCollection ids,
            Dictionary<ObjectId, string> categories,
            Func<DBObject, bool> include = null)
        {
            var table = tr.GetObject(tableId, OpenMode.ForRead, false) as SymbolTable;
            if (table == null)
                return;

            foreach (ObjectId id in table)
            {
                try
                {
                    var obj = tr.GetObject(id, OpenMode.ForRead, false);
                    if (obj == null || obj.IsErased)
                        continue;

                    if (include != null && !include(obj))
                        continue;

                    ids.Add(id);
                    categories[id] = category;
                }
                catch
                {
                    // Skip inaccessible symbol records rather than halting the full purge run.
                }
            }
        }

        /// <summary>
        /// Decides which block definitions may be offered to Purge.
        /// </summary>
        private static bool IsPurgeCandidateBlock(DBObject obj)
        {
            var btr = obj as BlockTableRecord;
            // Anything that is not a block record is let through unchanged.
            if (btr == null)
                return true;

            try
            {
                // Model/layout spaces and XREF/overlay definitions must never be purged or erased.
                return !btr.IsLayout && !btr.IsFromExternalReference && !btr.IsFromOverlayReference;
            }
            catch
            {
                // If the flags cannot be read, the block stays a candidate and the Purge call
                // decides whether it is referenced.
                return true;
            }
        }

        /// <summary>
        /// Finds xref definitions whose files are missing, then detaches them one at a time,
        /// counting successes and failures.
        /// </summary>
        private static void DetachMissingXrefs(Database db, PerformanceCleanupResult result)
        {
            var candidates = new List<ObjectId>();
            // Candidates are gathered and the transaction committed before any detach, so the
            // block table is not being enumerated while detaching changes it.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var table = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;
                if (table != null)
                {
                    foreach (ObjectId id in table)
                    {
                        var btr = tr.GetObject(id, OpenMode.ForRead, false) as BlockTableRecord;
                        if (btr == null || !IsExternalReference(btr))
                            continue;

                        if (IsMissingXref(db, btr))
                            candidates.Add(id);
                    }
                }

                tr.Commit();
            }

            // Each xref is tried on its own; a failure only raises SkippedMissingXrefCount.
            foreach (ObjectId id in candidates)
            {
                if (TryDetachXref(db, id))
                    result.DetachedMissingXrefCount++;
                else
                    result.SkippedMissingXrefCount++;
            }
        }

        /// <summary>
        /// Treats both attached and overlay xrefs as external; if the flags cannot be read, the
        /// record is treated as not an xref and left alone.
        /// </summary>
        private static bool IsExternalReference(BlockTableRecord btr)
        {
            try
            {
                return btr.IsFromExternalReference || btr.IsFromOverlayReference;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsMissingXref(Database db, BlockTableRecord btr)
        {
            // Only clearly missing references are detached; when the check is inconclusive the xref is kept,
            // preventing accidental removal of a legitimate project xref.
            string status = SafePropertyString(btr, "XrefStatus");
            // Decision order: a status of exactly Resolved keeps the xref; a status containing
            // FileNotFound, Unresolved or NotFound marks it missing; any other status, including
            // an empty one, falls through to a file-existence check on the stored path.
            if (string.Equals(status, "Resolved", StringComparison.OrdinalIgnoreCase))
                return false;
            if (status.IndexOf("FileNotFound", StringComparison.OrdinalIgnoreCase) >= 0 ||
                status.IndexOf("Unresolved", StringComparison.OrdinalIgnoreCase) >= 0 ||
                status.IndexOf("NotFound", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            string path = SafePropertyString(btr, "PathName");
            // With no stored path there is nothing to check, so the xref is kept.
            if (string.IsNullOrWhiteSpace(path))
                return false;

            string resolved = path;
            try
            {
                // A relative path such as ..\xref\base.dwg is resolved against the host drawing's
                // folder; if resolving throws, the raw path is tested as it is.
                if (!Path.IsPathRooted(path) && !string.IsNullOrWhiteSpace(db.Filename))
                    resolved = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(db.Filename), path));
            }
            catch { }

            return !File.Exists(resolved);
        }

        private static bool TryDetachXref(Database db, ObjectId id)
        {
            try
            {
                // Database.DetachXref(ObjectId) is resolved reflectively so the detach is skipped
                // where the managed wrapper doesn't expose it.
                var method = typeof(Database).GetMethod(
                    "DetachXref",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new[] { typeof(ObjectId) },
                    null);

                // Returning false here counts the xref as skipped rather than detached.
                if (method == null)
                    return false;

                // Reflection wraps any exception the detach throws, and the catch below records it
                // and returns false.
                method.Invoke(db, new object[] { id });
                return true;
            }
            catch (Exception ex)
            {
                try { Telemetry.TrackException(ex, "PerformanceCleanupService.DetachXref"); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Reads a public property by name through reflection and returns its text. It returns an
        /// empty string when the target is null, the property does not exist, its value is null or
        /// reading throws, so callers can use string methods on the result without null checks.
        /// </summary>
        private static string SafePropertyString(object target, string name)
        {
            try
            {
                var value = target?.GetType().GetProperty(name)?.GetValue(target, null);
                return value == null ? "" : value.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// An empty string means there is no usable file name, which Run treats like an unsaved
        /// drawing.
        /// </summary>
        private static string SafeDrawingPath(Document doc)
        {
            try { return doc.Database?.Filename ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Copies the drawing next to itself as
        /// &lt;name&gt;.leafperf-&lt;yyyyMMdd-HHmmss&gt;&lt;ext&gt; in local time and returns the
        /// new path. Any failure goes to telemetry and returns an empty string, which makes Run
        /// stop before changing anything.
        /// </summary>
        private static string CreateBackup(string drawingPath)
        {
            try
            {
                string dir = Path.GetDirectoryName(drawingPath);
                string fileBase = Path.GetFileNameWithoutExtension(drawingPath);
                string ext = Path.GetExtension(drawingPath);
                string backupName = string.Concat(
                    fileBase,
                    ".leafperf-",
                    DateTime.Now.ToString("yyyyMMdd-HHmmss"),
                    ext);

                string backupPath = Path.Combine(dir, backupName);
                // Never overwrite an existing backup — a same-second collision fails instead of clobbering a prior one.
                File.Copy(drawingPath, backupPath, false);
                return backupPath;
            }
            catch (Exception ex)
            {
                try { Telemetry.TrackException(ex, "PerformanceCleanupService.CreateBackup"); } catch { }
                return "";
            }
        }
    }

    /// <summary>
    /// Outcome of one Run call: Warning is set only on early exits, BackupPath once the copy
    /// succeeds, and the counters are filled by the purge and xref steps.
    /// </summary>
    internal sealed class PerformanceCleanupResult
    {
        public bool Succeeded { get; set; }
        public string BackupPath { get; set; }
        public string Warning { get; set; }
        public int BaselineChangedCount { get; set; }
        public int BaselineUnavailableCount { get; set; }
        public int PurgedObjectCount { get; set; }
        public int SkippedObjectCount { get; set; }
        public int DetachedMissingXrefCount { get; set; }
        public int SkippedMissingXrefCount { get; set; }

        /// <summary>
        /// Adds one to the tally for category; TryGetValue leaves current at 0 when the key is new,
        /// so the first call stores 1.
        /// </summary>
        public void IncrementCategory(string category)
        {
            int current;
            PurgedByCategory.TryGetValue(category, out current);
            PurgedByCategory[category] = current + 1;
        }

        /// <summary>
        /// Keys compare case-insensitively, so "Layer" and "layer" share one count.
        /// </summary>
        public Dictionary<string, int> PurgedByCategory { get; } =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }
}

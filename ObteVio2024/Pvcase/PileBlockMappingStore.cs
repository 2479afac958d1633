/*
 * Keeps per-drawing pile-template mappings as indented JSON in an Xrecord under the named objects
 * dictionary, and finds the distinct racking sources in model space that such mappings can key on.
 * Read and Write round-trip the JSON through Xrecord text chunks. DetectSources walks model space
 * and groups block references into summaries by a signature string. Each summary is matched to
 * saved mappings with that same signature, and a second group is added for tracker polylines. The
 * block-local frame helpers measure a block definition's extents for frame packing, and
 * BlockLocalFrameCache reuses that result per definition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace ObteVio.Pvcase
{
    public static class PileBlockMappingStore
    {
        /// <summary>
        /// Key of the single Xrecord in the named objects dictionary. Read and Write both use it,
        /// so renaming it hides mappings that drawings already hold.
        /// </summary>
        public const string XRecordKey = "LEAF-PILE-BLOCK-MAPPINGS";
        /// <summary>
        /// Maximum characters per text entry of the Xrecord. EncodeString splits the JSON at this
        /// size and DecodeString joins the parts back together.
        /// </summary>
        private const int ChunkSize = 900;

        /// <summary>
        /// Returns an empty document rather than throwing when the database is null, the Xrecord is
        /// absent, the text is blank or the JSON fails to parse, because the catch block swallows
        /// every exception.
        /// </summary>
        public static PileBlockMappingDocument Read(Database db)
        {
            if (db == null) return new PileBlockMappingDocument();
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead, false) as DBDictionary;
                    ObjectId id;
                    if (nod == null || !TryGetAt(nod, XRecordKey, out id))
                        return new PileBlockMappingDocument();
                    var xr = tr.GetObject(id, OpenMode.ForRead, false) as Xrecord;
                    var json = DecodeString(xr?.Data);
                    tr.Commit();
                    if (string.IsNullOrWhiteSpace(json)) return new PileBlockMappingDocument();
                    // The null-coalescing fallback covers JSON that deserializes to null, such as
                    // the literal "null".
                    return JsonConvert.DeserializeObject<PileBlockMappingDocument>(json) ?? new PileBlockMappingDocument();
                }
            }
            catch
            {
                return new PileBlockMappingDocument();
            }
        }

        /// <summary>
        /// Replaces the whole stored document. Any Xrecord already under the key is reused and its
        /// data overwritten, so nothing from the earlier JSON is merged in.
        /// </summary>
        public static void Write(Database db, PileBlockMappingDocument document)
        {
            if (db == null) throw new ArgumentNullException("db");
            // A null document is stored as an empty one, so a later Read gets defaults instead of
            // an empty string.
            if (document == null) document = new PileBlockMappingDocument();
            string json = JsonConvert.SerializeObject(document, Formatting.Indented);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                Xrecord xr;
                ObjectId id;
                if (TryGetAt(nod, XRecordKey, out id))
                {
                    xr = (Xrecord)tr.GetObject(id, OpenMode.ForWrite);
                }
                else
                {
                    xr = new Xrecord();
                    // The new Xrecord must be added to the dictionary and registered with the
                    // transaction before its data is set; otherwise Commit would not persist it.
                    nod.SetAt(XRecordKey, xr);
                    tr.AddNewlyCreatedDBObject(xr, true);
                }
                xr.Data = EncodeString(json);
                tr.Commit();
            }
        }

        /// <summary>
        /// Wraps DBDictionary.GetAt so that a blank key, a null dictionary or any exception from
        /// GetAt (for example, for a missing key) all come back as false with ObjectId.Null.
        /// </summary>
        private static bool TryGetAt(DBDictionary dict, string key, out ObjectId id)
        {
            id = ObjectId.Null;
            if (dict == null || string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                id = dict.GetAt(key);
                return id != ObjectId.Null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Produces one summary per distinct signature, with InstanceCount holding how many
        /// references share it. Fields other than the count come from the first reference seen with
        /// that signature. Progress gets a message, a position and a total.
        /// </summary>
        public static IReadOnlyList<PileBlockSourceSummary> DetectSources(Database db, PileBlockMappingDocument mappings = null, Action<string, int, int> progress = null)
        {
            var found = new Dictionary<string, PileBlockSourceSummary>(StringComparer.OrdinalIgnoreCase);
            if (db == null) return found.Values.ToList();
            // Mappings are read once here so each new signature can be looked up without reopening
            // the Xrecord.
            mappings = mappings ?? Read(db);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var msId = bt[BlockTableRecord.ModelSpace];
                var btr = (BlockTableRecord)tr.GetObject(msId, OpenMode.ForRead);
                // Block names are cached by definition id and sizes by the reference's own record
                // id, so repeated references to one block are resolved only once per scan.
                var blockNameCache = new Dictionary<ObjectId, string>();
                var localSizeCache = new Dictionary<ObjectId, Tuple<double, double>>();
                // A full counting pass runs first so that the scan's progress calls have a real
                // total.
                int totalObjects = CountObjectIds(btr, progress);
                int scanned = 0;
                int pumpSliceCount = 0;
                long pumpSinceMs = AutoCadUiPump.Timestamp();
                if (progress != null) progress("Scanning drawing objects for racking block sources...", 0, totalObjects);
                int trackerPolylines = 0;
                foreach (ObjectId id in btr)
                {
                    // PumpIfDue receives this loop's own slice counter and timestamp, so each long
                    // loop in this class paces itself separately.
                    AutoCadUiPump.PumpIfDue(ref pumpSliceCount, ref pumpSinceMs, 128, 150);
                    scanned++;
                    // Reports on the first object, every 250th and the last. For 1000 objects the
                    // positions are 1, 250, 500, 750 and 1000.
                    if (scanned == 1 || (scanned % 250) == 0 || scanned == totalObjects)
                    {
                        if (progress != null)
                            progress("Scanning drawing objects for racking block sources...", scanned, totalObjects);
                    }
                    var ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (ent == null) continue;

                    // Polylines on the tracker layer are only counted. After the loop they become
                    // a single native summary instead of being treated as block sources.
                    if (string.Equals(ent.Layer, "LEAF-TRACKERS", StringComparison.OrdinalIgnoreCase)
                        && ent is Polyline)
                    {
                        trackerPolylines++;
                        continue;
                    }

                    var br = ent as BlockReference;
                    if (br == null) continue;
                    PileTemplate pvcase;
                    bool hasPvcase = TryReadPvcasePileTemplate(br, out pvcase);
                    bool legacyPvcaseLayer = string.Equals(br.Layer, "PVcase PV Modules (full frames)", StringComparison.OrdinalIgnoreCase);
                    string blockName = ReadBlockNameCached(br, tr, blockNameCache);
                    // A reference is kept if it carries pile-template XData, sits on the legacy
                    // module layer, or its name and layer pass the LooksLikeRacking keyword test.
                    if (!hasPvcase && !legacyPvcaseLayer && !LooksLikeRacking(blockName, br.Layer)) continue;

                    double localWidth, localHeight;
                    ReadLocalSizeCached(br, tr, localSizeCache, out localWidth, out localHeight);
                    // Layer, size and template hash all go into the signature, so the same block
                    // name on two layers, or at two sizes, forms separate groups with separate
                    // mappings.
                    string signature = BuildSignature(blockName, br.Layer, hasPvcase || legacyPvcaseLayer, pvcase, localWidth, localHeight);
                    PileBlockSourceSummary summary;
                    if (!found.TryGetValue(signature, out summary))
                    {
                        // TemplateSource ranks a saved mapping above XData above Unmapped. A
                        // legacy-layer reference with no XData is therefore kind "PVcase" yet
                        // "Unmapped".
                        var map = mappings.Find(signature);
                        // Templates are cloned so that editing a summary does not change the
                        // mappings document or the parsed XData template.
                        summary = new PileBlockSourceSummary
                        {
                            Signature = signature,
                            DisplayName = hasPvcase || legacyPvcaseLayer ? "PVcase tracker - " + blockName : blockName,
                            SourceKind = hasPvcase || legacyPvcaseLayer ? "PVcase" : "Block",
                            BlockName = blockName,
                            Layer = br.Layer,
                            InstanceCount = 0,
                            HasMapping = map != null,
                            HasPvcasePiling = hasPvcase,
                            TemplateSource = map != null ? "Saved mapping" : hasPvcase ? "PVcase XData" : "Unmapped",
                            MappingTemplate = map?.Template?.Clone(),
                            PvcaseTemplate = pvcase?.Clone(),
                            LocalWidth = localWidth,
                            LocalHeight = localHeight,
                        };
                        found[signature] = summary;
                    }
                    summary.InstanceCount++;
                }
                if (trackerPolylines > 0)
                {
                    const string nativeSignature = "NATIVE|LEAF-TRACKERS|ACTIVE-PRESET";
                    var nativeMap = mappings.Find(nativeSignature);
                    double nw = 0, nh = 0;
                    // The native group has no block definition to measure, so its size comes from
                    // the active frame preset converted into drawing units. If that fails, it
                    // stays 0 by 0.
                    TryReadActiveFrameFootprint(out nw, out nh);
                    found[nativeSignature] = new PileBlockSourceSummary
                    {
                        Signature = nativeSignature,
                        DisplayName = "Native LEAF-TRACKERS",
                        SourceKind = "Native",
                        BlockName = "LEAF-TRACKERS",
                        Layer = "LEAF-TRACKERS",
                        InstanceCount = trackerPolylines,
                        HasMapping = nativeMap != null,
                        HasPvcasePiling = false,
                        TemplateSource = nativeMap != null ? "Saved mapping" : "Active preset",
                        MappingTemplate = nativeMap?.Template?.Clone(),
                        LocalWidth = nw,
                        LocalHeight = nh,
                    };
                }
                tr.Commit();
            }
            if (progress != null)
                progress(string.Format("Found {0} pile source type(s).", found.Count), found.Count, found.Count);
            // Ordinal case-insensitive ordering puts Block first, then Native, then PVcase, and
            // within each kind sorts by display name.
            return found.Values
                .OrderBy(s => s.SourceKind, StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Only counts the entries of the record. While counting it reports a position and total of
        /// 0, which marks the total as not yet known.
        /// </summary>
        private static int CountObjectIds(BlockTableRecord btr, Action<string, int, int> progress = null)
        {
            int count = 0;
            if (btr == null) return count;
            int pumpSliceCount = 0;
            long pumpSinceMs = AutoCadUiPump.Timestamp();
            foreach (ObjectId _ in btr)
            {
                count++;
                if (count == 1 || (count % 1000) == 0)
                {
                    if (progress != null)
                        progress(string.Format("Counting {0:N0} drawing object(s) before pile source scan...", count), 0, 0);
                }
                AutoCadUiPump.PumpIfDue(ref pumpSliceCount, ref pumpSinceMs, 256, 250);
            }
            return count;
        }

        /// <summary>
        /// Public overload for callers that hold a reference and not its name. It reapplies the
        /// legacy-layer test, so a signature built here matches the one DetectSources built for the
        /// same reference.
        /// </summary>
        public static string BuildSignature(
            BlockReference br,
            Transaction tr,
            bool hasPvcase,
            PileTemplate pvcaseTemplate,
            double localWidth,
            double localHeight)
        {
            string blockName = ReadBlockName(br, tr);
            bool isPvcase = hasPvcase || string.Equals(br.Layer, "PVcase PV Modules (full frames)", StringComparison.OrdinalIgnoreCase);
            return BuildSignature(blockName, br?.Layer, isPvcase, pvcaseTemplate, localWidth, localHeight);
        }

        /// <summary>
        /// The signature is kind, block name, layer, rounded width, rounded height and template
        /// hash, joined by "|". For example, a plain block "RACK-A" on layer "PV" of size 12.5 by 2
        /// gives "BLOCK|RACK-A|PV|12.5|2|", with an empty last field because there is no template.
        /// </summary>
        internal static string BuildSignature(
            string blockName,
            string layer,
            bool isPvcase,
            PileTemplate pvcaseTemplate,
            double localWidth,
            double localHeight)
        {
            string kind = isPvcase ? "PVCASE" : "BLOCK";
            // Only the template's name, placement mode and piles per frame feed the hash.
            // Templates that differ only in station offsets share a signature.
            string templateKey = pvcaseTemplate == null
                ? ""
                : string.Format("{0}|{1}|{2}", pvcaseTemplate.Name, pvcaseTemplate.PlacementMode, pvcaseTemplate.PilesPerFrame);
            return string.Join("|", new[]
            {
                kind,
                blockName ?? "",
                layer ?? "",
                Round(localWidth),
                Round(localHeight),
                Hash(templateKey),
            });
        }

        /// <summary>
        /// Lays out pileCount stations spread evenly between the start margin and the tracker
        /// length minus the end margin. With length 60, 5 piles, margins 2 and 3, the span is 2 to
        /// 57 and the offsets are 2, 15.75, 29.5, 43.25 and 57.
        /// </summary>
        public static PileTemplate BuildEvenStationTemplate(
            string name,
            double trackerLengthM,
            int pileCount,
            double startMarginM,
            double endMarginM,
            PileStationAxis axis,
            bool reverse)
        {
            // Counts below 1 become 1, and negative length or margins become 0, so the loop always
            // emits at least one station.
            pileCount = Math.Max(1, pileCount);
            double length = Math.Max(0.0, trackerLengthM);
            double start = Math.Max(0.0, startMarginM);
            // Clamping end to no less than start keeps the span from going negative. When the
            // margins exceed the length, every station falls on the start margin.
            double end = Math.Max(start, length - Math.Max(0.0, endMarginM));
            var stations = new List<PileStation>();
            for (int i = 0; i < pileCount; i++)
            {
                // A single pile is centred between start and end. For example, start 2 and end 57
                // put it at 29.5, and it is labelled an End pile because it is both first and
                // last.
                double f = pileCount == 1 ? 0.5 : i / (double)(pileCount - 1);
                double offset = pileCount == 1 ? (start + end) * 0.5 : start + (end - start) * f;
                stations.Add(new PileStation
                {
                    OffsetM = offset,
                    Kind = i == 0 || i == pileCount - 1 ? PileStationKind.End : PileStationKind.Bearing,
                    Label = (i + 1).ToString(CultureInfo.InvariantCulture),
                });
            }
            return new PileTemplate
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Mapped" : name,
                PlacementMode = PilePlacementMode.AxisStations,
                StationAxis = axis,
                ReverseStationStart = reverse,
                HorizontalPoleCount = Math.Max(1, pileCount),
                VerticalPoleCount = 1,
                Stations = stations,
            };
        }

        /// <summary>
        /// Returns false, with a null template, both when the XData text is missing and when
        /// parsing throws or yields null.
        /// </summary>
        internal static bool TryReadPvcasePileTemplate(DBObject obj, out PileTemplate template)
        {
            template = null;
            string json = TrackerRowReader.ReadXDataText(obj, "PVCasePiling", "");
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                template = PileTemplate.ParsePvcasePilingJson(json);
                return template != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A dynamic block's reference points to an anonymous record. The dynamic definition is
        /// preferred so that every variant reports the definition's name. If that lookup fails or
        /// gives a blank name, the reference's own Name is used, and "" if even that throws.
        /// </summary>
        internal static string ReadBlockName(BlockReference br, Transaction tr)
        {
            if (br == null) return "";
            try
            {
                var id = br.IsDynamicBlock && br.DynamicBlockTableRecord != ObjectId.Null
                    ? br.DynamicBlockTableRecord
                    : br.BlockTableRecord;
                var r = tr.GetObject(id, OpenMode.ForRead, false) as BlockTableRecord;
                if (!string.IsNullOrWhiteSpace(r?.Name)) return r.Name;
            }
            catch
            {
            }
            try { return br.Name ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Only non-null keys are cached. A reference whose key cannot be read is looked up again
        /// on every call.
        /// </summary>
        private static string ReadBlockNameCached(BlockReference br, Transaction tr, IDictionary<ObjectId, string> cache)
        {
            var key = BlockNameCacheKey(br);
            string cached;
            if (key != ObjectId.Null && cache != null && cache.TryGetValue(key, out cached))
                return cached;

            string value = ReadBlockName(br, tr);
            if (key != ObjectId.Null && cache != null)
                cache[key] = value;
            return value;
        }

        /// <summary>
        /// Caches the size pair under the reference's own record id. Anonymous dynamic variants
        /// with different geometry are therefore measured separately even though they share a name.
        /// </summary>
        private static void ReadLocalSizeCached(
            BlockReference br,
            Transaction tr,
            IDictionary<ObjectId, Tuple<double, double>> cache,
            out double width,
            out double height)
        {
            var key = LocalSizeCacheKey(br);
            Tuple<double, double> cached;
            if (key != ObjectId.Null && cache != null && cache.TryGetValue(key, out cached))
            {
                width = cached.Item1;
                height = cached.Item2;
                return;
            }

            ReadLocalSize(br, tr, out width, out height);
            if (key != ObjectId.Null && cache != null)
                cache[key] = Tuple.Create(width, height);
        }

        /// <summary>
        /// Must choose the same record that ReadBlockName reads, so that the cache keys match the
        /// names stored under them.
        /// </summary>
        private static ObjectId BlockNameCacheKey(BlockReference br)
        {
            if (br == null) return ObjectId.Null;
            try
            {
                return br.IsDynamicBlock && br.DynamicBlockTableRecord != ObjectId.Null
                    ? br.DynamicBlockTableRecord
                    : br.BlockTableRecord;
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        private static ObjectId LocalSizeCacheKey(BlockReference br)
        {
            if (br == null) return ObjectId.Null;
            try { return br.BlockTableRecord; }
            catch { return ObjectId.Null; }
        }

        /// <summary>
        /// Uses the per-definition cache when one is supplied; otherwise measures the definition on
        /// every call.
        /// </summary>
        internal static bool TryBuildBlockLocalFrame(
            BlockReference br,
            Transaction tr,
            int rowIndex,
            BlockLocalFrameCache cache,
            out FramePacker.PackedFrame frame,
            out double width,
            out double height)
        {
            if (cache != null)
                return cache.TryBuildBlockLocalFrame(br, tr, rowIndex, out frame, out width, out height);
            return TryBuildBlockLocalFrame(br, tr, rowIndex, out frame, out width, out height);
        }

        /// <summary>
        /// The preferred frame is the definition's extents rectangle in block coordinates, whose
        /// corners need not be centred on the origin. The fallback is a rectangle centred on the
        /// origin, sized by ReadLocalSize. Vertices run counter-clockwise from the minimum corner.
        /// </summary>
        internal static bool TryBuildBlockLocalFrame(
            BlockReference br,
            Transaction tr,
            int rowIndex,
            out FramePacker.PackedFrame frame,
            out double width,
            out double height)
        {
            frame = null;
            width = 0.0;
            height = 0.0;
            try
            {
                var btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                Point3d min, max;
                if (btr != null && TryReadDefinitionExtents(btr, tr, out min, out max))
                {
                    width = Math.Abs(max.X - min.X);
                    height = Math.Abs(max.Y - min.Y);
                    // Extents thinner than 1e-9 in either axis give no usable frame, and this
                    // returns false without trying the fallback.
                    if (width <= 1e-9 || height <= 1e-9) return false;
                    frame = new FramePacker.PackedFrame
                    {
                        RowIndex = rowIndex,
                        ColIndex = 0,
                        Vertices = new List<(double x, double y)>
                        {
                            (min.X, min.Y),
                            (max.X, min.Y),
                            (max.X, max.Y),
                            (min.X, max.Y),
                        },
                    };
                    return true;
                }
            }
            catch
            {
            }

            // Reached when the definition extents throw or are empty. ReadLocalSize may then use
            // the reference's world extents, which include its scale and rotation.
            ReadLocalSize(br, tr, out width, out height);
            if (width <= 1e-9 || height <= 1e-9) return false;
            double hw = width * 0.5;
            double hh = height * 0.5;
            frame = new FramePacker.PackedFrame
            {
                RowIndex = rowIndex,
                ColIndex = 0,
                Vertices = new List<(double x, double y)>
                {
                    (-hw, -hh),
                    (hw, -hh),
                    (hw, hh),
                    (-hw, hh),
                },
            };
            return true;
        }

        /// <summary>
        /// Builds the value that BlockLocalFrameCache stores. It has no fallback, so it fails
        /// wherever definition extents are unavailable or degenerate.
        /// </summary>
        private static bool TryReadDefinitionFrame(BlockReference br, Transaction tr, out CachedLocalFrame frame)
        {
            frame = null;
            if (br == null) return false;
            try
            {
                var btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                Point3d min, max;
                if (btr == null || !TryReadDefinitionExtents(btr, tr, out min, out max)) return false;
                double w = Math.Abs(max.X - min.X);
                double h = Math.Abs(max.Y - min.Y);
                if (w <= 1e-9 || h <= 1e-9) return false;
                frame = new CachedLocalFrame
                {
                    Width = w,
                    Height = h,
                    Vertices = new List<(double x, double y)>
                    {
                        (min.X, min.Y),
                        (max.X, min.Y),
                        (max.X, max.Y),
                        (min.X, max.Y),
                    },
                };
                return true;
            }
            catch
            {
                frame = null;
                return false;
            }
        }

        /// <summary>
        /// A lower-case substring test on name and layer together. Short hints such as "pv" or
        /// "table" match inside longer words; for example, "Table-01" on layer "0" matches.
        /// </summary>
        internal static bool LooksLikeRacking(string blockName, string layer)
        {
            string s = ((blockName ?? "") + " " + (layer ?? "")).ToLowerInvariant();
            string[] hints = { "rack", "tracker", "module", "pv", "panel", "array", "table", "solar" };
            return hints.Any(s.Contains);
        }

        /// <summary>
        /// FrameFootprint is in metres, and dividing by metres per unit gives drawing units. For
        /// example, 2.4 m at 0.001 m per unit is 2400. A non-positive scale is treated as 1.
        /// </summary>
        private static bool TryReadActiveFrameFootprint(out double width, out double height)
        {
            width = 0.0;
            height = 0.0;
            try
            {
                var store = new FramePresetStore();
                var dims = FramePacker.FrameFootprint(store.GetActive());
                double mpu = TrackerSlopeDrawing.ActiveMetersPerUnit();
                if (mpu <= 1e-12) mpu = 1.0;
                width = dims.WidthM / mpu;
                height = dims.HeightM / mpu;
                return width > 1e-9 && height > 1e-9;
            }
            catch
            {
                width = 0.0;
                height = 0.0;
                return false;
            }
        }

        /// <summary>
        /// Measures the definition's extents first. If that fails, it falls back to the reference's
        /// geometric extents, and it leaves 0 by 0 when both throw.
        /// </summary>
        private static void ReadLocalSize(BlockReference br, Transaction tr, out double width, out double height)
        {
            width = 0.0;
            height = 0.0;
            try
            {
                var btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                Point3d min, max;
                if (btr != null && TryReadDefinitionExtents(btr, tr, out min, out max))
                {
                    width = Math.Abs(max.X - min.X);
                    height = Math.Abs(max.Y - min.Y);
                    return;
                }
            }
            catch
            {
            }

            try
            {
                var ext = br.GeometricExtents;
                width = Math.Abs(ext.MaxPoint.X - ext.MinPoint.X);
                height = Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Merges the extents of every entity in the definition into a single box. Entities whose
        /// extents throw are skipped, and the method returns false only when no entity yields
        /// extents.
        /// </summary>
        private static bool TryReadDefinitionExtents(BlockTableRecord btr, Transaction tr, out Point3d min, out Point3d max)
        {
            min = Point3d.Origin;
            max = Point3d.Origin;
            bool any = false;
            int pumpSliceCount = 0;
            long pumpSinceMs = AutoCadUiPump.Timestamp();
            foreach (ObjectId id in btr)
            {
                AutoCadUiPump.PumpIfDue(ref pumpSliceCount, ref pumpSinceMs, 128, 200);
                var ent = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (ent == null) continue;
                try
                {
                    var ext = ent.GeometricExtents;
                    if (!any)
                    {
                        min = ext.MinPoint;
                        max = ext.MaxPoint;
                        any = true;
                    }
                    else
                    {
                        min = new Point3d(Math.Min(min.X, ext.MinPoint.X), Math.Min(min.Y, ext.MinPoint.Y), Math.Min(min.Z, ext.MinPoint.Z));
                        max = new Point3d(Math.Max(max.X, ext.MaxPoint.X), Math.Max(max.Y, ext.MaxPoint.Y), Math.Max(max.Z, ext.MaxPoint.Z));
                    }
                }
                catch
                {
                }
            }
            return any;
        }

        private static ResultBuffer EncodeString(string value)
        {
            var rb = new ResultBuffer();
            string text = value ?? "";
            // Splits the text into chunks. With 2000 characters the chunks are 900, 900 and 200.
            for (int i = 0; i < text.Length; i += ChunkSize)
            {
                int len = Math.Min(ChunkSize, text.Length - i);
                rb.Add(new TypedValue((int)DxfCode.Text, text.Substring(i, len)));
            }
            // Empty input still gets one empty text entry, so the Xrecord never ends up with empty
            // data.
            if (text.Length == 0) rb.Add(new TypedValue((int)DxfCode.Text, ""));
            return rb;
        }

        /// <summary>
        /// Concatenates every string-valued entry in order and ignores the rest, which reverses
        /// EncodeString.
        /// </summary>
        private static string DecodeString(ResultBuffer rb)
        {
            if (rb == null) return "";
            var sb = new StringBuilder();
            foreach (TypedValue tv in rb.AsArray())
            {
                if (tv.Value is string s) sb.Append(s);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keeps at most three decimals with invariant separators, so 12.34567 becomes "12.346" and
        /// 3.0 becomes "3". Sizes that differ by less than that therefore share a signature.
        /// </summary>
        private static string Round(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lower-case SHA-1 hex of the UTF-8 text, cut to its first 12 characters. Empty input
        /// gives "" instead of a hash.
        /// </summary>
        private static string Hash(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            using (var sha = SHA1.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder(bytes.Length * 2);
                foreach (byte b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString().Substring(0, 12);
            }
        }

        /// <summary>
        /// Caches only successful definition frames, keyed by the reference's record id. Failures
        /// fall back to the uncached path and are measured again on each call.
        /// </summary>
        internal sealed class BlockLocalFrameCache
        {
            private readonly Dictionary<ObjectId, CachedLocalFrame> _definitions =
                new Dictionary<ObjectId, CachedLocalFrame>();

            public bool TryBuildBlockLocalFrame(
                BlockReference br,
                Transaction tr,
                int rowIndex,
                out FramePacker.PackedFrame frame,
                out double width,
                out double height)
            {
                frame = null;
                width = 0.0;
                height = 0.0;
                var key = LocalSizeCacheKey(br);
                // A null key cannot be cached, so this goes straight to the uncached measurement.
                if (key == ObjectId.Null)
                    return PileBlockMappingStore.TryBuildBlockLocalFrame(br, tr, rowIndex, out frame, out width, out height);

                CachedLocalFrame cached;
                if (_definitions.TryGetValue(key, out cached))
                {
                    frame = cached.ToFrame(rowIndex);
                    width = cached.Width;
                    height = cached.Height;
                    return true;
                }
                if (TryReadDefinitionFrame(br, tr, out cached))
                {
                    _definitions[key] = cached;
                    frame = cached.ToFrame(rowIndex);
                    width = cached.Width;
                    height = cached.Height;
                    return true;
                }
                return PileBlockMappingStore.TryBuildBlockLocalFrame(br, tr, rowIndex, out frame, out width, out height);
            }
        }

        /// <summary>
        /// Holds one definition's size and corner list. The row index is added only when a frame is
        /// produced.
        /// </summary>
        private sealed class CachedLocalFrame
        {
            public double Width { get; set; }
            public double Height { get; set; }
            public List<(double x, double y)> Vertices { get; set; } = new List<(double x, double y)>();

            /// <summary>
            /// Copies the vertex list, so changing a returned frame does not change the cached
            /// corners.
            /// </summary>
            public FramePacker.PackedFrame ToFrame(int rowIndex)
            {
                return new FramePacker.PackedFrame
                {
                    RowIndex = rowIndex,
                    ColIndex = 0,
                    Vertices = Vertices.ToList(),
                };
            }
        }
    }
}

/*
 * Keeps the project's PV areas in the drawing across sessions and reads their boundary polylines
 * for geometry. Save turns each area's object ids into hex handle strings, serializes the list to
 * JSON and writes it to a named-objects Xrecord as a count followed by fixed-size text pieces.
 * Load reads those pieces back through ReadJson, deserializes them and maps each handle back to a
 * live object id. LoadForDisplay drops areas whose boundary no longer reads as a closed polyline
 * and refreshes their bounds through TryGetBoundarySnapshot. PointInPolygon is a standalone test
 * over vertex lists such as a snapshot's.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// The project's PV areas (LEAFAREAS), kept in the drawing as JSON in the named-object
    /// Xrecord LEAF-PVAREAS; boundary and exclusion objects are stored by handle. Also reads an
    /// area's boundary polyline for the layout metrics. (Written for the build: the PV area
    /// manager and LayoutMetricsAggregator use it and no file defines it.)
    /// </summary>
    public static class PvAreaStore
    {
        public const string RecordName = "LEAF-PVAREAS";
        /// <summary>
        /// Maximum length of each text entry: a 500-character JSON string is written as pieces of
        /// 240, 240 and 20.
        /// </summary>
        private const int ChunkLength = 240;
        /// <summary>
        /// Compared case-insensitively against the polyline's layer to set UsesPvcaseUnits.
        /// </summary>
        private const string PvcaseBoundaryLayer = "PVcase PV Area";

        /// <summary>An area boundary as read from the drawing (drawing units).</summary>
        public sealed class BoundarySnapshot
        {
            public List<(double X, double Y)> Vertices { get; set; } = new List<(double X, double Y)>();
            public Aabb2d Bounds { get; set; }
            public double AreaDrawingSq { get; set; }
            /// <summary>True for a boundary on PVcase's area layer, whose area is measured in PVcase units.</summary>
            public bool UsesPvcaseUnits { get; set; }
        }

        /// <summary>
        /// Serialized form of a PvArea, holding handle strings in place of ObjectIds because
        /// ObjectIds are only valid within one session and handles persist in the drawing.
        /// </summary>
        private sealed class StoredArea
        {
            public string Name { get; set; }
            public string BoundaryHandle { get; set; }
            public List<string> ExclusionHandles { get; set; } = new List<string>();
            public string SubAreaId { get; set; }
            public string FramePresetName { get; set; }
            public double PitchOverrideM { get; set; }
            public Aabb2d CachedBounds { get; set; }
        }

        /// <summary>The stored areas; boundaries or exclusions no longer in the drawing come back as null ids.</summary>
        public static List<PvArea> Load(Database db)
        {
            var areas = new List<PvArea>();
            if (db == null) return areas;
            string json = ReadJson(db);
            if (string.IsNullOrWhiteSpace(json)) return areas;
            List<StoredArea> stored;
            // Malformed JSON yields an empty list instead of an exception; JSON of "null" gives a
            // null list, which the loop below treats as empty.
            try { stored = JsonConvert.DeserializeObject<List<StoredArea>>(json); }
            catch { return areas; }
            foreach (var s in stored ?? new List<StoredArea>())
            {
                if (s == null) continue;
                areas.Add(new PvArea
                {
                    Name = string.IsNullOrWhiteSpace(s.Name) ? "Area " + (areas.Count + 1).ToString(CultureInfo.InvariantCulture) : s.Name,
                    BoundaryId = IdFromHandle(db, s.BoundaryHandle),
                    ExclusionZoneIds = (s.ExclusionHandles ?? new List<string>())
                        .Select(h => IdFromHandle(db, h)).Where(id => !id.IsNull).ToList(),
                    SubAreaId = s.SubAreaId,
                    FramePresetName = s.FramePresetName,
                    PitchOverrideM = s.PitchOverrideM,
                    CachedBounds = s.CachedBounds,
                });
            }
            return areas;
        }

        /// <summary>The stored areas whose boundary is still a closed polyline, with bounds read afresh.</summary>
        public static IReadOnlyList<PvArea> LoadForDisplay(Database db)
        {
            var shown = new List<PvArea>();
            foreach (var area in Load(db))
            {
                // Areas whose boundary is null, erased, not a lightweight polyline, open or under
                // three vertices are left out, and the stored CachedBounds is replaced by bounds
                // read now.
                if (!TryGetBoundaryBounds(db, area.BoundaryId, out Aabb2d bounds)) continue;
                area.CachedBounds = bounds;
                shown.Add(area);
            }
            return shown;
        }

        /// <summary>Replaces the stored areas with these.</summary>
        public static void Save(Database db, IEnumerable<PvArea> areas)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));
            // Null areas are skipped, a null boundary is stored as a null handle and null
            // exclusion ids are dropped; Handle.ToString gives the hex form that IdFromHandle
            // parses.
            var stored = (areas ?? Enumerable.Empty<PvArea>()).Where(a => a != null).Select(a => new StoredArea
            {
                Name = a.Name,
                BoundaryHandle = a.BoundaryId.IsNull ? null : a.BoundaryId.Handle.ToString(),
                ExclusionHandles = (a.ExclusionZoneIds ?? new List<ObjectId>()).Where(id => !id.IsNull).Select(id => id.Handle.ToString()).ToList(),
                SubAreaId = a.SubAreaId,
                FramePresetName = a.FramePresetName,
                PitchOverrideM = a.PitchOverrideM,
                CachedBounds = a.CachedBounds,
            }).ToList();
            string json = JsonConvert.SerializeObject(stored);

            // First entry holds the piece count by ceiling division, e.g. 481 characters gives
            // (481 + 239) / 240 = 3; ReadJson skips this entry without checking it.
            var values = new List<TypedValue> { new TypedValue((int)DxfCode.Int32, (json.Length + ChunkLength - 1) / ChunkLength) };
            for (int i = 0; i < json.Length; i += ChunkLength)
                values.Add(new TypedValue((int)DxfCode.Text, json.Substring(i, Math.Min(ChunkLength, json.Length - i))));
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Opened for read and upgraded only when a new entry has to be added.
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                Xrecord xr;
                if (nod.Contains(RecordName))
                {
                    xr = (Xrecord)tr.GetObject(nod.GetAt(RecordName), OpenMode.ForWrite);
                }
                else
                {
                    nod.UpgradeOpen();
                    xr = new Xrecord();
                    nod.SetAt(RecordName, xr);
                    tr.AddNewlyCreatedDBObject(xr, true);
                }
                // Replacing Data discards all earlier pieces, so a shorter JSON string leaves no
                // stale text behind.
                xr.Data = new ResultBuffer(values.ToArray());
                tr.Commit();
            }
        }

        /// <summary>Bounds of a closed polyline of at least three vertices; false for anything else.</summary>
        public static bool TryGetBoundaryBounds(Database db, ObjectId boundaryId, out Aabb2d bounds)
        {
            bounds = null;
            if (!TryGetBoundarySnapshot(db, boundaryId, out BoundarySnapshot snapshot)) return false;
            bounds = snapshot.Bounds;
            return true;
        }

        public static bool TryGetBoundarySnapshot(Database db, ObjectId boundaryId, out BoundarySnapshot snapshot)
        {
            snapshot = null;
            // Erased ids are rejected before opening, and GetObject below is also told not to open
            // erased objects.
            if (db == null || boundaryId.IsNull || boundaryId.IsErased) return false;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The cast accepts only lightweight polylines; any other entity type makes the
                    // method return false.
                    var pl = tr.GetObject(boundaryId, OpenMode.ForRead, false) as Polyline;
                    if (pl == null || !pl.Closed || pl.NumberOfVertices < 3)
                    {
                        tr.Commit();
                        return false;
                    }
                    var s = new BoundarySnapshot
                    {
                        AreaDrawingSq = Math.Abs(pl.Area),
                        UsesPvcaseUnits = string.Equals(pl.Layer, PvcaseBoundaryLayer, StringComparison.OrdinalIgnoreCase),
                        Bounds = new Aabb2d { MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue },
                    };
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        // Only vertex positions are read, so bulged arc segments do not widen the
                        // bounds or add points to Vertices.
                        var p = pl.GetPoint2dAt(i);
                        s.Vertices.Add((p.X, p.Y));
                        s.Bounds.MinX = Math.Min(s.Bounds.MinX, p.X);
                        s.Bounds.MinY = Math.Min(s.Bounds.MinY, p.Y);
                        s.Bounds.MaxX = Math.Max(s.Bounds.MaxX, p.X);
                        s.Bounds.MaxY = Math.Max(s.Bounds.MaxY, p.Y);
                    }
                    tr.Commit();
                    snapshot = s;
                    return true;
                }
            }
            catch
            {
                // Any exception while opening or reading the object is reported as false with a
                // null snapshot.
                return false;
            }
        }

        /// <summary>Even-odd point-in-polygon test (points on an edge may fall either way).</summary>
        public static bool PointInPolygon((double X, double Y) p, IReadOnlyList<(double X, double Y)> polygon)
        {
            if (polygon == null || polygon.Count < 3) return false;
            bool inside = false;
            // j trails i, so each vertex is paired with the previous one and the first with the
            // last, closing the ring.
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                var a = polygon[i];
                var b = polygon[j];
                // The straddle test guarantees b.Y differs from a.Y, so the division is safe; it
                // toggles when the edge crosses the horizontal line through p to the right of p.
                // For square (0,0),(2,0),(2,2),(0,2) and p=(1,1), only edges x=0 and x=2 straddle,
                // and only x=2 lies right, so one toggle gives inside.
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        private static string ReadJson(Database db)
        {
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    string json = null;
                    var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    // The pattern match yields null JSON when the entry exists but is not an
                    // Xrecord.
                    if (nod.Contains(RecordName) && tr.GetObject(nod.GetAt(RecordName), OpenMode.ForRead) is Xrecord xr)
                    {
                        TypedValue[] v = xr.Data?.AsArray();
                        if (v != null && v.Length > 0)
                        {
                            var sb = new StringBuilder();
                            // Index 0 holds the count and is skipped; a non-string value appends
                            // nothing.
                            for (int i = 1; i < v.Length; i++) sb.Append(v[i].Value as string);
                            json = sb.ToString();
                        }
                    }
                    tr.Commit();
                    return json;
                }
            }
            catch
            {
                return null;
            }
        }

        private static ObjectId IdFromHandle(Database db, string handle)
        {
            if (string.IsNullOrWhiteSpace(handle)) return ObjectId.Null;
            // Handles are stored as hex, so they are parsed as hex; unparseable text gives
            // ObjectId.Null.
            if (!long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value)) return ObjectId.Null;
            // TryGetObjectId fails for handles not in this database, and erased objects also map
            // to ObjectId.Null.
            return db.TryGetObjectId(new Handle(value), out ObjectId id) && !id.IsErased ? id : ObjectId.Null;
        }
    }
}

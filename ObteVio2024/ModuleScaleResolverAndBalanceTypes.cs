/*
 * Works out a PV module's width and length in drawing units, and a single scale value derived from
 * them. It also declares plain data holders for MPPT, inverter, DC/AC balance, finding and
 * string-swap results. ResolveModuleDimensions tries four sources in a fixed order and stops at
 * the first that succeeds: module-size XData on a model-space entity; a measurement of panel
 * outlines on the layer that ModuleLayerDetector picks; the active frame preset in meters; and
 * built-in defaults in meters. The last two are converted with a meters-per-unit factor that comes
 * from PVCase units XData, then DrawingScaleResolver, then the LEAF properties record, and
 * otherwise 1.0. Each database read opens its own open-close transaction and commits it before
 * returning, so no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LeafTelemetry;
using Newtonsoft.Json.Linq;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio
{
    /// <summary>Resolves PV module dimensions and scale for a drawing.</summary>
    public static class ModuleScaleResolver
    {
        /// <summary>
        /// Fallback module size in meters. It is converted to drawing units only on the default
        /// path.
        /// </summary>
        private const double DefaultModuleWidthM = 1.3;
        private const double DefaultModuleLengthM = 2.4;
        /// <summary>
        /// Lower bound that a meters-per-unit factor must exceed to count as found. Zero and
        /// negative values fall through to the next source.
        /// </summary>
        private const double Epsilon = 1e-12;
        /// <summary>
        /// Key of the Xrecord in the named objects dictionary's extension dictionary that holds the
        /// LEAF properties JSON.
        /// </summary>
        private const string LeafPropertiesKey = "LEAF-PROPERTIES";

        /// <summary>
        /// Same resolution as the overload below, with the source tag discarded.
        /// </summary>
        public static (double Width, double Length) ResolveModuleDimensions(Database db)
            => ResolveModuleDimensions(db, out _);

        /// <summary>
        /// Sets source to "pvcase", "measured:&lt;layer&gt;:&lt;sample count&gt;", "preset" or
        /// "default" to match the branch that produced the result. PVCase and measured values are
        /// already in drawing units, so they skip unit conversion.
        /// </summary>
        public static (double Width, double Length) ResolveModuleDimensions(Database db, out string source)
        {
            if (TryResolvePvcaseModuleDimensions(db, out double pvcaseWidthDU, out double pvcaseLengthDU, out source))
            {
                return NormalizeDimensions(pvcaseWidthDU, pvcaseLengthDU);
            }

            // Resolved only after the drawing-based sources fail, because only meter-based sizes
            // need it.
            double metersPerUnit = ResolveMetersPerDrawingUnit(db);
            if (TryResolveFramePresetMeters(out double presetWidthM, out double presetLengthM))
            {
                source = "preset";
                return NormalizeDimensions(
                    MetersToDrawingUnits(presetWidthM, metersPerUnit),
                    MetersToDrawingUnits(presetLengthM, metersPerUnit));
            }

            source = "default";
            return NormalizeDimensions(
                MetersToDrawingUnits(DefaultModuleWidthM, metersPerUnit),
                MetersToDrawingUnits(DefaultModuleLengthM, metersPerUnit));
        }

        /// <summary>
        /// Combines dimension resolution with the geometric-mean scale.
        /// </summary>
        public static double ResolveModuleScale(Database db)
            => ScaleFromDimensions(ResolveModuleDimensions(db));

        /// <summary>
        /// Geometric mean of the two sides. For example, 1.3 × 2.4 = 3.12 and its square root is
        /// about 1.766. A product that is zero, negative, NaN or infinite gives 1.0.
        /// </summary>
        public static double ScaleFromDimensions((double Width, double Length) dims)
            => NormalizeScale(Math.Sqrt(dims.Width * dims.Length));

        /// <summary>
        /// Replaces any value that fails IsUsable with 1.0, so callers can divide or multiply by
        /// the result without further checks.
        /// </summary>
        internal static double NormalizeScale(double value)
            => IsUsable(value) ? value : 1.0;

        /// <summary>
        /// Accepts only finite, strictly positive numbers.
        /// </summary>
        internal static bool IsUsable(double value)
            => !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;

        /// <summary>
        /// Returns false when there is no active preset, when either side is not usable, or when
        /// the preset store throws. The outputs stay at zero in every failing case.
        /// </summary>
        private static bool TryResolveFramePresetMeters(out double widthM, out double lengthM)
        {
            widthM = 0;
            lengthM = 0;
            try
            {
                FramePreset active = new FramePresetStore().GetActive();
                if (active == null)
                    return false;
                if (!IsUsable(active.ModuleWidthM) || !IsUsable(active.ModuleLengthM))
                    return false;
                widthM = active.ModuleWidthM;
                lengthM = active.ModuleLengthM;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true with sizes already in drawing units. Two sources are tried inside one
        /// transaction: XData size values on any model-space entity, then sides measured from block
        /// references or closed four-vertex polylines on the detected module layer. Any exception
        /// abandons both and returns false with zero outputs.
        /// </summary>
        private static bool TryResolvePvcaseModuleDimensions(Database db,
            out double widthDU,
            out double lengthDU,
            out string source)
        {
            widthDU = 0;
            lengthDU = 0;
            source = null;
            if (db == null)
                return false;

            try
            {
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord ms = tr.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    var moduleLayers = new List<string>();
                    // Keys are layer names compared ordinally, so layers that differ only by case
                    // are kept as separate groups.
                    var olderBlockRefsByLayer = new Dictionary<string, List<ObjectId>>(StringComparer.Ordinal);
                    // Caps on the work done per drawing: entities visited, distinct candidate
                    // layers and stored ids per layer. Together they bound the memory and time
                    // spent on very large drawings.
                    const int layerScanBudget = 200000;
                    const int maxOlderLayers = 256;
                    const int maxIdsPerLayer = 5000;
                    int visited = 0;
                    foreach (ObjectId id in ms)
                    {
                        // The counter is incremented after the comparison, so exactly the first
                        // 200000 entities are examined.
                        if (visited++ >= layerScanBudget)
                            break;

                        DBObject dbObj = tr.GetObject(id, OpenMode.ForRead, false);
                        if (dbObj == null)
                            continue;

                        // Each side prefers its PVCaseModule* XData value and falls back to
                        // PVCaseSize* when the first read is zero or less.
                        double width = TrackerRowReader.ReadXDataDouble(
                            dbObj, "PVCaseModuleWidth", 0.0);
                        if (width <= 0.0)
                            width = TrackerRowReader.ReadXDataDouble(dbObj, "PVCaseSizeX", 0.0);

                        double length = TrackerRowReader.ReadXDataDouble(
                            dbObj, "PVCaseModuleLength", 0.0);
                        if (length <= 0.0)
                            length = TrackerRowReader.ReadXDataDouble(dbObj, "PVCaseSizeY", 0.0);

                        // The first entity with both sides usable decides the result, and the rest
                        // of model space is not scanned.
                        if (IsUsable(width) && IsUsable(length))
                        {
                            widthDU = width;
                            lengthDU = length;
                            source = "pvcase";
                            tr.Commit();
                            return true;
                        }

                        // Candidates for measurement are block references, or closed polylines
                        // with exactly four vertices.
                        if (dbObj is Entity measuredEntity
                            && (measuredEntity is BlockReference
                                || measuredEntity is Polyline measuredClosed && measuredClosed.Closed
                                    && measuredClosed.NumberOfVertices == 4))
                        {
                            string layer = measuredEntity.Layer;
                            if (!olderBlockRefsByLayer.TryGetValue(layer, out var layerPanelIds))
                            {
                                // Once 256 layers are tracked, candidates on any new layer are
                                // dropped entirely. They are neither counted for layer choice nor
                                // stored.
                                if (olderBlockRefsByLayer.Count >= maxOlderLayers)
                                    continue;
                                layerPanelIds = new List<ObjectId>();
                                olderBlockRefsByLayer.Add(layer, layerPanelIds);
                            }

                            // Appended once per candidate, so the list carries repeats. Every
                            // layer in it also has a dictionary entry.
                            moduleLayers.Add(layer);
                            if (layerPanelIds.Count < maxIdsPerLayer)
                                layerPanelIds.Add(id);
                        }
                    }

                    // The measuring stage runs only when a layer is chosen from these per-entity
                    // entries.
                    string moduleLayer = ModuleLayerDetector.Choose(moduleLayers);
                    if (moduleLayer != null)
                    {
                        var sideALengths = new List<double>();
                        var sideBLengths = new List<double>();
                        // Both caches are keyed by block definition, so references sharing a
                        // definition read its geometry once.
                        var blockExtentCache = new Dictionary<ObjectId, Extents3d?>();
                        var blockSidesCache = new Dictionary<ObjectId, (int Converged, double Min, double Max)>();

                        foreach (ObjectId measuredId in olderBlockRefsByLayer[moduleLayer])
                        {
                            try
                            {
                                Entity measuredEntity = tr.GetObject(measuredId, OpenMode.ForRead, false) as Entity;
                                // A polyline contributes its fitted rectangle width and height,
                                // but only if it passes the near-rectangle test.
                                if (measuredEntity is Polyline measuredPolyline)
                                {
                                    if (!measuredPolyline.IsNearRectangular(out NearRectangleFit fit, out _))
                                        continue;
                                    sideALengths.Add(fit.Width);
                                    sideBLengths.Add(fit.Height);
                                    continue;
                                }

                                if (!(measuredEntity is BlockReference measuredBlockRef))
                                    continue;

                                if (!blockExtentCache.TryGetValue(
                                        measuredBlockRef.BlockTableRecord, out Extents3d? blockExtents))
                                {
                                    // After 256 distinct definitions are cached, references to any
                                    // new definition are skipped.
                                    if (blockExtentCache.Count >= 256)
                                        continue;
                                    blockExtents = ReadBlockExtents(tr, measuredBlockRef.BlockTableRecord);
                                    blockExtentCache[measuredBlockRef.BlockTableRecord] = blockExtents;
                                    blockSidesCache[measuredBlockRef.BlockTableRecord] = blockExtents.HasValue
                                        ? ReadBlockPanelSides(
                                            tr,
                                            measuredBlockRef.BlockTableRecord,
                                            (blockExtents.Value.MaxPoint.X - blockExtents.Value.MinPoint.X)
                                                * (blockExtents.Value.MaxPoint.Y - blockExtents.Value.MinPoint.Y))
                                        : (0, 0.0, 0.0);
                                }
                                if (!blockExtents.HasValue)
                                    continue;

                                var blockSides = blockSidesCache[measuredBlockRef.BlockTableRecord];
                                double blockWidth = blockExtents.Value.MaxPoint.X - blockExtents.Value.MinPoint.X;
                                double blockHeight = blockExtents.Value.MaxPoint.Y - blockExtents.Value.MinPoint.Y;
                                double scaleX = Math.Abs(measuredBlockRef.ScaleFactors.X);
                                double scaleY = Math.Abs(measuredBlockRef.ScaleFactors.Y);
                                (double sideA, double sideB) = Math.Abs(scaleX - scaleY)
                                    <= 1e-9 * Math.Max(scaleX, scaleY)
                                    ? ModuleSizeEstimator.BlockModuleSides(
                                        blockSides.Converged, blockSides.Min, blockSides.Max,
                                        blockWidth, blockHeight)
                                    : (blockWidth, blockHeight);
                                // Absolute scale factors keep mirrored references positive. A zero
                                // scale gives zero, which IsUsable rejects.
                                double measuredWidth = sideA * scaleX;
                                double measuredHeight = sideB * scaleY;
                                // Rejects shapes more than four times longer than wide. For
                                // example, 1.1 × 4.8 has a ratio of about 4.36 and is skipped,
                                // while 1.0 × 2.0 (ratio 2) is kept.
                                if (!IsUsable(measuredWidth) || !IsUsable(measuredHeight)
                                    || Math.Max(measuredWidth, measuredHeight)
                                        / Math.Min(measuredWidth, measuredHeight) > 4.0)
                                    continue;
                                sideALengths.Add(measuredWidth);
                                sideBLengths.Add(measuredHeight);
                            }
                            catch
                            {
                                // Skip an unreadable entity without aborting the fallback.
                            }
                        }

                        // The source string records the chosen layer and how many samples fed the
                        // estimate.
                        if (ModuleSizeEstimator.TryEstimate(sideALengths, sideBLengths,
                            out double measuredWidthDU, out double measuredLengthDU))
                        {
                            widthDU = measuredWidthDU;
                            lengthDU = measuredLengthDU;
                            source = "measured:" + moduleLayer + ":" + sideALengths.Count;
                            tr.Commit();
                            return true;
                        }
                    }

                    // Reached when neither source produced sizes. The transaction is still
                    // committed and false is returned with zero outputs.
                    tr.Commit();
                }
            }
            catch
            {
                // Unreadable drawing metadata or geometry falls through to the next source.
            }

            return false;
        }

        /// <summary>Dominant panel sides found inside a block definition, or zeros
        /// when none can be read.</summary>
        private static (int Converged, double Min, double Max) ReadBlockPanelSides(
            Transaction tr, ObjectId definitionId, double blockArea)
        {
            // Any exception, an aborted collection, or no dominant pair found gives the zero
            // triple. Sides gathered before an abort are discarded.
            try
            {
                var rings = new List<(double SideA, double SideB)>();
                int scanned = 0;
                if (CollectBlockPanelSides(
                    tr, definitionId, Matrix3d.Identity, 0, ref scanned, rings)
                    && ModuleSizeEstimator.TryDominantSides(
                        rings, blockArea,
                        out int converged, out double minSide, out double maxSide))
                {
                    return (converged, minSide, maxSide);
                }
            }
            catch
            {
            }
            return (0, 0.0, 0.0);
        }

        /// <summary>
        /// Walks a block definition and its nested references, adding the side pair of every
        /// four-cornered closed outline. Each nested level composes its BlockTransform onto the
        /// parent's transform, so points land in the outermost definition's space. Returns false
        /// when more than four nesting levels are reached or the shared scan count passes 10000.
        /// The false result propagates up the recursion unchanged.
        /// </summary>
        private static bool CollectBlockPanelSides(
            Transaction tr, ObjectId definitionId, Matrix3d transform,
            int depth, ref int scanned,
            List<(double SideA, double SideB)> sides)
        {
            if (depth > 4)
                return false;
            var definition = tr.GetObject(definitionId, OpenMode.ForRead) as BlockTableRecord;
            if (definition == null)
                return false;
            foreach (ObjectId id in definition)
            {
                // scanned is passed by ref, so one budget covers every nesting level, including
                // the vertices of 3D polylines.
                if (++scanned > 10000)
                    return false;
                var entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (entity is BlockReference nested)
                {
                    if (!CollectBlockPanelSides(
                        tr, nested.BlockTableRecord, transform * nested.BlockTransform,
                        depth + 1, ref scanned, sides))
                        return false;
                    continue;
                }

                // Only X and Y are kept, so outlines are measured as their plan-view projection.
                var ring = new List<(double X, double Y)>();
                if (entity is Polyline pline && pline.Closed && pline.NumberOfVertices == 4)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        // A nonzero bulge marks an arc segment. Stopping early leaves fewer than
                        // four points, and the outline is skipped.
                        if (pline.GetBulgeAt(i) != 0.0)
                            break;
                        Point3d point = pline.GetPoint3dAt(i).TransformBy(transform);
                        ring.Add((point.X, point.Y));
                    }
                    if (ring.Count != 4)
                        continue;
                }
                else if (entity is Polyline3d pline3d && pline3d.Closed)
                {
                    // Up to five vertices are read. Stopping at the fifth lets the count check
                    // reject anything other than exactly four vertices.
                    foreach (ObjectId vertexId in pline3d)
                    {
                        if (++scanned > 10000)
                            return false;
                        PolylineVertex3d vertex = tr.GetObject(
                            vertexId, OpenMode.ForRead) as PolylineVertex3d;
                        Point3d point = vertex.Position.TransformBy(transform);
                        ring.Add((point.X, point.Y));
                        if (ring.Count > 4)
                            break;
                    }
                    if (ring.Count != 4)
                        continue;
                }
                else
                    continue;

                // Adds a pair only when the estimator accepts the four points as a rectangle.
                if (ModuleSizeEstimator.TryRectangleSides(ring, out double sideA, out double sideB))
                    sides.Add((sideA, sideB));
            }
            return true;
        }

        /// <summary>
        /// Union of the geometric extents of all direct children of a definition. Returns null for
        /// a missing definition, for a definition with no readable child, or for one with more than
        /// 10000 children.
        /// </summary>
        private static Extents3d? ReadBlockExtents(
            Transaction tr, ObjectId definitionId)
        {
            try
            {
                var definition = tr.GetObject(
                    definitionId, OpenMode.ForRead) as BlockTableRecord;
                if (definition == null)
                    return null;

                Extents3d? combined = null;
                int scanned = 0;
                foreach (ObjectId childId in definition)
                {
                    if (++scanned > 10000)
                        return null;
                    try
                    {
                        Entity child = tr.GetObject(
                            childId, OpenMode.ForRead, false) as Entity;
                        if (child == null)
                            continue;
                        // GeometricExtents can throw for entities without extents. The inner catch
                        // skips that child and keeps the union of the rest.
                        Extents3d childExtents = child.GeometricExtents;
                        if (combined.HasValue)
                        {
                            // Nullable.Value returns a copy of the struct, so the merged copy must
                            // be stored back or AddExtents would be lost.
                            var merged = combined.Value;
                            merged.AddExtents(childExtents);
                            combined = merged;
                        }
                        else
                        {
                            combined = childExtents;
                        }
                    }
                    catch
                    {
                        // A child without readable extents is skipped.
                    }
                }

                return combined;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Each source counts only when it returns more than Epsilon. If none does, one drawing
        /// unit is taken as one meter.
        /// </summary>
        private static double ResolveMetersPerDrawingUnit(Database db)
        {
            double pvcaseScale = TryReadPvcaseUnits(db);
            if (pvcaseScale > Epsilon)
                return pvcaseScale;

            double drawingScale = DrawingScaleResolver.ResolveMetersPerUnit(db);
            if (drawingScale > Epsilon)
                return drawingScale;

            double leafScale = TryReadLeafDrawingUnits(db);
            if (leafScale > Epsilon)
                return leafScale;

            return 1.0;
        }

        /// <summary>
        /// The first model-space entity whose PVCaseUnits XData converts to a positive meter factor
        /// decides the result. This scan has no entity budget. Returns 0 when nothing converts or
        /// on any exception.
        /// </summary>
        private static double TryReadPvcaseUnits(Database db)
        {
            if (db == null)
                return 0;
            try
            {
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    var ms = tr.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    foreach (ObjectId id in ms)
                    {
                        DBObject dbObj = tr.GetObject(id, OpenMode.ForRead, false);
                        if (dbObj == null)
                            continue;
                        string rawUnits = TrackerRowReader.ReadXDataString(
                            dbObj, "PVCaseUnits", "");
                        if (string.IsNullOrWhiteSpace(rawUnits))
                            continue;
                        double meters = TrackerRowReader.PvcaseUnitsToMeters(rawUnits, 0.0);
                        if (meters > Epsilon)
                        {
                            tr.Commit();
                            return meters;
                        }
                    }
                    tr.Commit();
                }
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// When the LEAF record exists, a true DrawingUnitIsFeet gives 0.3048 m per unit, and a
        /// missing or false flag gives 1.0. No record, unparsable JSON or a non-boolean flag gives
        /// 0, letting the caller fall back.
        /// </summary>
        private static double TryReadLeafDrawingUnits(Database db)
        {
            try
            {
                var props = ReadLeafProperties(db);
                if (props == null)
                    return 0;

                var unitToken = props["DrawingUnitIsFeet"];
                if (unitToken != null && unitToken.Value<bool>())
                    return 0.3048;

                return 1.0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns null when the dictionary, key or text is absent. Invalid JSON makes
        /// JObject.Parse throw to the caller.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject ReadLeafProperties(Database db)
        {
            if (db == null)
                return null;

            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                if (nod == null || nod.ExtensionDictionary == ObjectId.Null)
                {
                    tr.Commit();
                    return null;
                }

                var extDict = tr.GetObject(nod.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                if (extDict == null || !extDict.Contains(LeafPropertiesKey))
                {
                    tr.Commit();
                    return null;
                }

                var xrec = tr.GetObject(extDict.GetAt(LeafPropertiesKey), OpenMode.ForRead) as Xrecord;
                string json = DecodeJson(xrec?.Data);
                tr.Commit();

                if (string.IsNullOrWhiteSpace(json))
                    return null;
                return Newtonsoft.Json.Linq.JObject.Parse(json);
            }
        }

        /// <summary>
        /// Accepts two layouts. The first is an Int32 count followed by string chunks, which are
        /// concatenated. The second is a single ASCII string. For example, [Int32 3, "a", "b"]
        /// yields "ab": the loop stops when the array runs out before the count, and non-string
        /// chunks add nothing. Any other first value, or a lone Int32, yields null.
        /// </summary>
        private static string DecodeJson(ResultBuffer rb)
        {
            if (rb == null)
                return null;
            var arr = rb.AsArray();
            if (arr == null || arr.Length == 0)
                return null;

            if (arr[0].TypeCode == (short)DxfCode.Int32 && arr.Length >= 2)
            {
                int total = Convert.ToInt32(arr[0].Value);
                var sb = new StringBuilder(total * 240);
                for (int i = 0; i < total && i + 1 < arr.Length; i++)
                    sb.Append(arr[i + 1].Value as string ?? "");
                return sb.ToString();
            }
            if (arr[0].TypeCode == (short)DxfCode.ExtendedDataAsciiString)
                return arr[0].Value as string;
            return null;
        }

        /// <summary>
        /// Converts meters to drawing units. An unusable meter value becomes 0, which
        /// NormalizeDimensions later rejects. A factor that is not above Epsilon, including NaN,
        /// leaves meters unchanged. For example, 2.4 m at 0.3048 m per foot gives about 7.874
        /// units.
        /// </summary>
        private static double MetersToDrawingUnits(double meters, double metersPerUnit)
        {
            if (!IsUsable(meters))
                return 0;
            if (!(metersPerUnit > Epsilon))
                return meters;
            return meters / metersPerUnit;
        }

        /// <summary>
        /// If either side fails IsUsable, the default constants 1.3 and 2.4 are returned as they
        /// stand, with no unit conversion.
        /// </summary>
        private static (double Width, double Length) NormalizeDimensions(double widthDU, double lengthDU)
        {
            if (!IsUsable(widthDU) || !IsUsable(lengthDU))
                return (DefaultModuleWidthM, DefaultModuleLengthM);
            return (widthDU, lengthDU);
        }
    }

    /// <summary>MPPT group info: strings assigned to one MPPT input.</summary>
    public class MpptInfo
    {
        public char MpptLetter { get; set; }
        /// <summary>
        /// Strings and PanelCounts start as null until a caller assigns them.
        /// </summary>
        public List<Cable> Strings { get; set; }
        public List<int> PanelCounts { get; set; }
        public int TotalPanels { get; set; }
        public int MinPanelCount { get; set; }
        public int ModePanelCount { get; set; }
        public int WastedPanels { get; set; }
        public double Efficiency { get; set; }
        public bool IsBalanced { get; set; }
        public string NeedsLabel { get; set; }
        public double DcPowerKw { get; set; }
    }

    /// <summary>
    /// Per-unit DC-to-AC balance: how this unit's collector DC power compares
    /// to its nameplate.
    /// </summary>
    public class UnitDcAcInfo
    {
        /// <summary>
        /// StringIndices starts as an empty list, so callers can append to it without a null check.
        /// </summary>
        public int UnitIndex { get; set; }
        public int StringCount { get; set; }
        public double DcKw { get; set; }
        public double AcKw { get; set; }
        public double DcAcRatio { get; set; }
        public List<int> StringIndices { get; set; } = new List<int>();
    }

    /// <summary>
    /// User-facing design-outcome finding.
    /// </summary>
    public class BalanceFinding
    {
        /// <summary>
        /// Plain carrier for one finding. UnitIndex stays null when no single unit is involved.
        /// </summary>
        public BalanceFindingSeverity Severity { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }
        public string Citation { get; set; }
        public string CitationUrl { get; set; }
        /// <summary>Optional context — which unit triggered this finding.</summary>
        public int? UnitIndex { get; set; }
        public string CableHandle { get; set; }
    }

    /// <summary>Inverter balance analysis summary.</summary>
    public class InverterBalanceSummary
    {
        public Inverter Inverter { get; set; }
        /// <summary>
        /// Mppts and HomerunLengthsByCircuit start as null, unlike UnitInfos and Findings, which
        /// start empty. Units defaults to 1.
        /// </summary>
        public List<MpptInfo> Mppts { get; set; }
        public int Units { get; set; } = 1;
        public int TotalStrings { get; set; }
        public int TotalPanels { get; set; }
        public int TotalWastedPanels { get; set; }
        public double OverallEfficiency { get; set; }
        public Dictionary<string, double> HomerunLengthsByCircuit { get; set; }
        public double TotalDcPowerKw { get; set; }
        public double DcAcRatio { get; set; }
        /// <summary>One entry per inverter unit.</summary>
        public List<UnitDcAcInfo> UnitInfos { get; set; } = new List<UnitDcAcInfo>();
        /// <summary>
        /// Every detected design-outcome finding for this inverter.
        /// </summary>
        public List<BalanceFinding> Findings { get; set; } = new List<BalanceFinding>();
        /// <summary>True for SolarEdge inverters.</summary>
        public bool IsSolarEdge { get; set; }
        /// <summary>For SolarEdge: number of DC input pairs per unit.</summary>
        public int DcInputPairsPerUnit { get; set; }

        /// <summary>True for a solar combiner box.</summary>
        public bool IsCombinerBox { get; set; }

        /// <summary>Input capacity of a combiner box.</summary>
        public int CombinerInputCapacity { get; set; }
    }

    /// <summary>
    /// Describes exchanging two strings between MPPT inputs, with efficiencies before and after for
    /// both sides.
    /// </summary>
    public class SwapSuggestion
    {
        public Cable StringA { get; set; }
        public Cable StringB { get; set; }
        public int PanelsA { get; set; }
        public int PanelsB { get; set; }
        public char MpptA { get; set; }
        public char MpptB { get; set; }
        public int InverterA { get; set; }
        public int InverterB { get; set; }
        public double EfficiencyBeforeA { get; set; }
        public double EfficiencyAfterA { get; set; }
        public double EfficiencyBeforeB { get; set; }
        public double EfficiencyAfterB { get; set; }
        public double HomerunDeltaFt { get; set; }
        public bool IsCrossInverter { get; set; }
        public string Description { get; set; }
        public string ImpactDescription { get; set; }

        /// <summary>
        /// Sum of both sides' efficiency changes. For example, A going 0.90→0.95 and B going
        /// 0.92→0.91 gives 0.05 − 0.01 = 0.04. A negative result means the swap lowers the combined
        /// efficiency.
        /// </summary>
        public double NetImprovement =>
            (EfficiencyAfterA - EfficiencyBeforeA) + (EfficiencyAfterB - EfficiencyBeforeB);
    }

    /// <summary>
    /// Holds data in public fields rather than properties, so reflection or binding that lists only
    /// properties will not see these values.
    /// </summary>
    public class SwapHistoryEntry
    {
        public int StepNumber;
        public string HandleA, HandleB;
        public string CircuitA, CircuitB;
        public int PanelsA, PanelsB;
        public string Description;
        public double NetEfficiencyImprovement;
        public double HomerunDeltaFt;
        public double CumulativeEfficiencyGain;
        public double CumulativeHomerunDeltaFt;
        public bool IsCrossInverter;
        public bool IsBatchEntry;
        public int BatchId;
    }
}

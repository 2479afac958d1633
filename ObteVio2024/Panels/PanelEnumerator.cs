/*
 * Turns a block reference whose definition holds Solid3d panels into an ordered list of panel
 * references plus the row geometry of the array. TryEnumeratePanels resolves the definition and
 * takes its template from an optional PanelDefinitionCache, or builds one. Building reads every
 * solid's extents, bins the centres into rows and orders them. BuildResult then maps the
 * template's local points into world space with the reference's BlockTransform. The template holds
 * only definition-local data, so one cached template serves every reference to the same
 * definition, and a slot's position in the ordered list becomes the panel's SubIndex.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio.Panels
{
    /// <summary>
    /// Enumerates the in-block panels of an array block reference.
    ///
    /// Each Solid3d in the block definition is one panel, at the centre of
    /// its own extents. The inventory is derived from those extents alone.
    /// </summary>
    public static class PanelEnumerator
    {
        /// <summary>
        /// Per-reference output: panels in world coordinates, plus counts, median sizes and axis
        /// data describing the definition's row layout.
        /// </summary>
        public sealed class PanelEnumerationResult
        {
            public IReadOnlyList<PanelRef> Panels { get; internal set; }
            public int RowCount { get; internal set; }
            /// <summary>
            /// Length of the longest row; other rows may hold fewer panels.
            /// </summary>
            public int ColumnCount { get; internal set; }
            /// <summary>
            /// Median solid width and height come from local extents, so the reference's scale is
            /// not applied to them.
            /// </summary>
            public double WidthAlongRow { get; internal set; }
            public double HeightAcrossRow { get; internal set; }
            public double RowAngleRad { get; internal set; }

            /// <summary>
            /// Along-row axis in world coordinates: from the minimum to the
            /// maximum local X of the definition extents, at mid height.
            /// </summary>
            public Point2d AxisStart { get; internal set; }
            public Point2d AxisEnd { get; internal set; }

            /// <summary>Half the cross-axis vector spanning the definition extents from minimum to maximum local Y.</summary>
            public Vector2d HalfCrossAxis { get; internal set; }
        }

        /// <summary>
        /// One solid of the definition: its extents and centre in block-local coordinates and its
        /// local X and Y spans.
        /// </summary>
        internal sealed class SolidSlot
        {
            public Point3d LocalCenter;
            public Extents3d LocalExtents;
            public double Width;
            public double Height;
        }

        /// <summary>
        /// Definition-local layout that every reference to one block definition shares;
        /// OrderedSlots runs row by row from the top and left to right, and the Min/Max fields
        /// bound all slots' extents.
        /// </summary>
        internal sealed class PanelDefinitionTemplate
        {
            public List<SolidSlot> OrderedSlots;
            public int RowCount;
            public int ColumnCount;
            public double WidthAlongRow;
            public double HeightAcrossRow;
            public double MinX;
            public double MaxX;
            public double MinY;
            public double MaxY;
        }

        /// <summary>
        /// Memo for TryGetTemplate keyed by block table record id; a caller enumerating many
        /// references passes one instance so each definition is scanned once.
        /// </summary>
        internal sealed class PanelDefinitionCache
        {
            internal readonly Dictionary<ObjectId, PanelDefinitionTemplate> Templates =
                new Dictionary<ObjectId, PanelDefinitionTemplate>();
            /// <summary>
            /// Definitions that opened but yielded no readable solid, remembered so they are not
            /// rescanned.
            /// </summary>
            internal readonly HashSet<ObjectId> EmptyDefinitions = new HashSet<ObjectId>();
            /// <summary>
            /// Hits counts lookups answered from either collection; Built and Empty count fresh
            /// scans by outcome.
            /// </summary>
            public int Hits { get; internal set; }
            public int Built { get; internal set; }
            public int Empty { get; internal set; }
        }

        /// <summary>
        /// Yields every in-block panel of the given array block reference,
        /// row by row from the top and left to right within a row.
        /// </summary>
        public static IEnumerable<PanelRef> EnumeratePanels(BlockReference br, Transaction tr)
        {
            // As an iterator this runs nothing until the first MoveNext, so the transaction must
            // still be open when the sequence is consumed.
            if (!TryEnumeratePanels(br, tr, out var result)) yield break;
            foreach (var pr in result.Panels) yield return pr;
        }

        /// <summary>
        /// True when the definition of <paramref name="br"/> holds at least
        /// one solid with readable extents.
        /// </summary>
        public static bool HasInBlockPanels(BlockReference br, Transaction tr)
        {
            return TryEnumeratePanels(br, tr, out var result) && result.Panels.Count > 0;
        }

        public static bool TryEnumeratePanels(
            BlockReference br,
            Transaction tr,
            out PanelEnumerationResult result)
        {
            return TryEnumeratePanels(br, tr, null, out result);
        }

        internal static bool TryEnumeratePanels(
            BlockReference br,
            Transaction tr,
            PanelDefinitionCache cache,
            out PanelEnumerationResult result,
            Action pump = null)
        {
            result = null;
            // A reference with no definition id cannot hold panels.
            if (br == null || tr == null || br.BlockTableRecord.IsNull)
                return false;

            if (!TryGetTemplate(br.BlockTableRecord, tr, cache, pump, out var template))
                return false;

            result = BuildResult(br, template);
            return true;
        }

        private static bool TryGetTemplate(
            ObjectId blockTableRecordId,
            Transaction tr,
            PanelDefinitionCache cache,
            Action pump,
            out PanelDefinitionTemplate template)
        {
            template = null;
            if (blockTableRecordId.IsNull || tr == null)
                return false;

            if (cache != null)
            {
                // A cached template is returned as the same object for every reference to the
                // definition; BuildResult only reads it.
                if (cache.Templates.TryGetValue(blockTableRecordId, out template))
                {
                    cache.Hits++;
                    return true;
                }
                if (cache.EmptyDefinitions.Contains(blockTableRecordId))
                {
                    cache.Hits++;
                    return false;
                }
            }

            // An id that does not open as a BlockTableRecord fails without being cached, so it is
            // tried again on the next call.
            if (!(tr.GetObject(blockTableRecordId, OpenMode.ForRead) is BlockTableRecord btr))
                return false;

            if (!TryBuildTemplate(btr, tr, pump, out template))
            {
                if (cache != null)
                {
                    // Only a definition that opened but held no usable solid is recorded as empty.
                    cache.EmptyDefinitions.Add(blockTableRecordId);
                    cache.Empty++;
                }
                return false;
            }

            if (cache != null)
            {
                cache.Templates[blockTableRecordId] = template;
                cache.Built++;
            }
            return true;
        }

        private static bool TryBuildTemplate(
            BlockTableRecord btr,
            Transaction tr,
            Action pump,
            out PanelDefinitionTemplate template)
        {
            template = null;
            var slots = new List<SolidSlot>();
            // Counts every entity id visited, solid or not, so pump runs just before the 256th,
            // 512th and later opens.
            int opensSincePump = 0;

            foreach (ObjectId entityId in btr)
            {
                // Let the caller pump once every 256 opens.
                if (pump != null && ++opensSincePump >= 256)
                {
                    opensSincePump = 0;
                    pump();
                }
                if (!(tr.GetObject(entityId, OpenMode.ForRead, false) is Solid3d solid)) continue;
                if (solid.IsErased) continue;

                Extents3d ext;
                // Solids whose extents cannot be computed throw here and are skipped rather than
                // failing the whole definition.
                try { ext = solid.GeometricExtents; }
                catch { continue; }

                Point3d center = CenterOf(ext);
                slots.Add(new SolidSlot
                {
                    LocalCenter = center,
                    LocalExtents = ext,
                    Width  = Math.Abs(ext.MaxPoint.X - ext.MinPoint.X),
                    Height = Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y)
                });
            }

            // No usable solid means no template; TryGetTemplate then records the definition as
            // empty.
            if (slots.Count == 0) return false;

            // Row tolerance is half the median panel height, ignoring near-zero heights; with
            // heights of 1.0 it is 0.5, so a centre within 0.5 of a row's mean Y joins that row.
            double tol = Median(slots.Select(s => s.Height).Where(v => v > 1e-9).ToList()) * 0.5;
            // When every height is near zero the median is 0, so the tolerance falls back to a
            // quarter of the average Y spacing, at least 1e-6: centres spanning 4 units over 4
            // slots give 4 / 4 * 0.25 = 0.25.
            if (tol <= 1e-9) tol = Math.Max(1e-6, LocalRange(slots, s => s.LocalCenter.Y) / Math.Max(1, slots.Count) * 0.25);

            var rows = new List<List<SolidSlot>>();
            // Slots are taken from the highest centre down, and each joins the first existing row
            // whose current mean Y is within tolerance; with centres 10.0, 9.9 and 8.9 and
            // tolerance 0.5, 9.9 joins the 10.0 row (mean 9.95) and 8.9, 1.05 away, starts a new
            // row.
            foreach (var s in slots.OrderByDescending(s => s.LocalCenter.Y))
            {
                List<SolidSlot> matchBin = null;
                for (int i = 0; i < rows.Count; i++)
                {
                    // The mean is recomputed on every test, so a row's reference height moves as
                    // members join.
                    double mean = rows[i].Average(x => x.LocalCenter.Y);
                    if (Math.Abs(mean - s.LocalCenter.Y) <= tol)
                    {
                        matchBin = rows[i];
                        break;
                    }
                }
                if (matchBin == null)
                {
                    matchBin = new List<SolidSlot>();
                    rows.Add(matchBin);
                }
                matchBin.Add(s);
            }

            // Sorting by final mean Y, highest first, fixes top-to-bottom row order however the
            // rows were opened.
            rows.Sort((a, b) => b.Average(s => s.LocalCenter.Y)
                                .CompareTo(a.Average(s => s.LocalCenter.Y)));

            // Within a row, panels go left to right by local X; together with the row order this
            // defines each panel's SubIndex.
            foreach (var r in rows)
                r.Sort((a, b) => a.LocalCenter.X.CompareTo(b.LocalCenter.X));

            var orderedSlots = new List<SolidSlot>(slots.Count);
            foreach (var r in rows) orderedSlots.AddRange(r);

            // The overall bounds use the solids' extents, not their centres, so the axis later
            // reaches the outer edges of the array.
            double gxmin = slots.Min(s => s.LocalExtents.MinPoint.X);
            double gxmax = slots.Max(s => s.LocalExtents.MaxPoint.X);
            double gymin = slots.Min(s => s.LocalExtents.MinPoint.Y);
            double gymax = slots.Max(s => s.LocalExtents.MaxPoint.Y);

            template = new PanelDefinitionTemplate
            {
                OrderedSlots = orderedSlots,
                RowCount = rows.Count,
                ColumnCount = rows.Count == 0 ? orderedSlots.Count : rows.Max(r => r.Count),
                WidthAlongRow  = Median(slots.Select(s => s.Width).Where(v => v > 1e-9).ToList()),
                HeightAcrossRow = Median(slots.Select(s => s.Height).Where(v => v > 1e-9).ToList()),
                MinX = gxmin,
                MaxX = gxmax,
                MinY = gymin,
                MaxY = gymax
            };
            return true;
        }

        private static PanelEnumerationResult BuildResult(BlockReference br, PanelDefinitionTemplate template)
        {
            var orderedSlots = template.OrderedSlots;

            var panels = new List<PanelRef>(orderedSlots.Count);
            // Each panel keeps its slot index as SubIndex, and only its centre is transformed.
            for (int i = 0; i < orderedSlots.Count; i++)
                panels.Add(new PanelRef(br.Id, i,
                    orderedSlots[i].LocalCenter.TransformBy(br.BlockTransform)));

            // The axis runs across the definition extents at mid height; the
            // cross-axis half vector spans them at mid width.
            double cx = (template.MinX + template.MaxX) * 0.5;
            double cy = (template.MinY + template.MaxY) * 0.5;
            // The axis and cross-axis endpoints are built in local space and then transformed, so
            // rotation, scale and mirroring of the reference carry into AxisStart, AxisEnd and
            // HalfCrossAxis.
            Point3d first = new Point3d(template.MinX, cy, 0).TransformBy(br.BlockTransform);
            Point3d last  = new Point3d(template.MaxX, cy, 0).TransformBy(br.BlockTransform);
            Point3d h1 = new Point3d(cx, template.MinY, 0).TransformBy(br.BlockTransform);
            Point3d h2 = new Point3d(cx, template.MaxY, 0).TransformBy(br.BlockTransform);
            Point2d p1 = first.as2d();
            Point2d p2 = last.as2d();
            // Added to or subtracted from the transformed local centre of the extents, this vector
            // reaches the points built from MinY and MaxY.
            Vector2d half = new Vector2d((h2.X - h1.X) * 0.5, (h2.Y - h1.Y) * 0.5);
            double angle = DoubleExtensions.AngleRationalise(
                Math.Atan2(p2.Y - p1.Y, p2.X - p1.X));
            // Angles at or above π are reduced by π, so the row angle treats the axis as
            // undirected.
            if (angle >= Math.PI) angle -= Math.PI;

            return new PanelEnumerationResult
            {
                Panels = panels,
                RowCount = template.RowCount,
                ColumnCount = template.ColumnCount,
                WidthAlongRow = template.WidthAlongRow,
                HeightAcrossRow = template.HeightAcrossRow,
                RowAngleRad = angle,
                AxisStart = p1,
                AxisEnd = p2,
                HalfCrossAxis = half,
            };
        }

        private static Point3d CenterOf(Extents3d ext)
        {
            return new Point3d(
                (ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
                (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5,
                (ext.MinPoint.Z + ext.MaxPoint.Z) * 0.5);
        }

        /// <summary>
        /// Sorts the given list in place, and every caller passes a freshly built list; values 3,
        /// 1, 2, 5 sort to 1, 2, 3, 5 and give (2 + 3) / 2 = 2.5. An empty list returns 0, which
        /// the tolerance fallback in TryBuildTemplate checks for.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values == null || values.Count == 0) return 0;
            values.Sort();
            int n = values.Count;
            int mid = n / 2;
            return n % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) * 0.5;
        }

        private static double LocalRange(List<SolidSlot> slots, Func<SolidSlot, double> selector)
        {
            if (slots == null || slots.Count == 0) return 0;
            double min = double.MaxValue, max = double.MinValue;
            foreach (var s in slots)
            {
                double v = selector(s);
                if (v < min) min = v;
                if (v > max) max = v;
            }
            // A single slot or all-equal values give 0 rather than a negative span.
            return max > min ? (max - min) : 0;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ObteVio
{
    // Where the inverters may sit when the design's edge banding is read.
    // Pure functions only: no AutoCAD types, so the geometry can be tested against a model.
    public static class InverterRoofEdge
    {
        // The reach, in module lengths, an inverter may sit outside the array when a roof edge is found.
        public const double RoofMarginL = 1.0;
        /// <summary>
        /// Clearance from a found roof edge, in module lengths.
        /// </summary>
        public const double RoofEdgeClearanceL = 1.0;
        /// <summary>
        /// Furthest an outline box may reach past the array box on any side, in module lengths, and
        /// still count as hugging it.
        /// </summary>
        public const double MaxHugL = 4.0;

        /// <summary>
        /// Outlines with more vertices than this are skipped before any box or containment work,
        /// which bounds the cost of each outline.
        /// </summary>
        public const int MaxRoofVertices = 500;
        // Only this many outlines, smallest bounding box first, get the exact containment test.
        public const int MaxPolygonTests = 16;
        /// <summary>
        /// Default cap on how many outline candidates OutlineCandidates keeps, smallest boxes
        /// first.
        /// </summary>
        public const int MaxOutlineCandidates = 64;

        // An outline box hugs the array when it encloses the array box and extends no further than
        // MaxHugL module lengths beyond it on any side.
        public static bool BoxHugsArray(
            double outlineMinX, double outlineMinY, double outlineMaxX, double outlineMaxY,
            double arrayMinX, double arrayMinY, double arrayMaxX, double arrayMaxY,
            double moduleLongSide)
        {
            // Any non-finite input, a non-positive module length or an inverted array box means no
            // hug, so callers never compare against NaN.
            if (!Finite(outlineMinX) || !Finite(outlineMinY) || !Finite(outlineMaxX) || !Finite(outlineMaxY)
                || !Finite(arrayMinX) || !Finite(arrayMinY) || !Finite(arrayMaxX) || !Finite(arrayMaxY)
                || !Finite(moduleLongSide) || moduleLongSide <= 0 || arrayMinX > arrayMaxX || arrayMinY > arrayMaxY)
                return false;
            // For example, a 2 m module side gives an 8 m hug limit.
            double hug = MaxHugL * moduleLongSide;
            return outlineMinX <= arrayMinX && outlineMinY <= arrayMinY
                && outlineMaxX >= arrayMaxX && outlineMaxY >= arrayMaxY
                && arrayMinX - outlineMinX <= hug && arrayMinY - outlineMinY <= hug
                && outlineMaxX - arrayMaxX <= hug && outlineMaxY - arrayMaxY <= hug;
        }

        // Index of the smallest outline that encloses every module centre, or -1.
        public static int FindRoofOutline(
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> outlines,
            IReadOnlyList<(double X, double Y)> moduleCentres,
            double moduleLongSide)
            => FindOutline(outlines, moduleCentres, moduleLongSide, false);

        // Index of the smallest outline that encloses every module centre and also hugs the array
        // (BoxHugsArray), or -1. Reported only in diagnostics.
        public static int FindCandidateOutline(
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> outlines,
            IReadOnlyList<(double X, double Y)> moduleCentres,
            double moduleLongSide)
            => FindOutline(outlines, moduleCentres, moduleLongSide, true);

        /// <summary>
        /// Shared search: box filter first, optional hug filter, then an exact containment test on
        /// at most MaxPolygonTests of the smallest boxes.
        /// </summary>
        static int FindOutline(
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> outlines,
            IReadOnlyList<(double X, double Y)> moduleCentres,
            double moduleLongSide, bool requireHug)
        {
            // Empty or missing inputs and a bad module length give -1 rather than an exception.
            if (outlines == null || outlines.Count == 0 || moduleCentres == null || moduleCentres.Count == 0
                || !Finite(moduleLongSide) || moduleLongSide <= 0) return -1;
            double arrayMinX = double.PositiveInfinity, arrayMinY = double.PositiveInfinity;
            double arrayMaxX = double.NegativeInfinity, arrayMaxY = double.NegativeInfinity;
            foreach (var centre in moduleCentres)
            {
                // A single non-finite centre aborts the search, because the array box could not be
                // trusted.
                if (!Finite(centre.X) || !Finite(centre.Y)) return -1;
                if (centre.X < arrayMinX) arrayMinX = centre.X;
                if (centre.Y < arrayMinY) arrayMinY = centre.Y;
                if (centre.X > arrayMaxX) arrayMaxX = centre.X;
                if (centre.Y > arrayMaxY) arrayMaxY = centre.Y;
            }
            var keptAreas = new List<(int Index, double Area, ModuleClearanceIndex.KeepOut Outline)>();
            for (int outline = 0; outline < outlines.Count; outline++)
            {
                var vertices = outlines[outline];
                // Fewer than three vertices cannot enclose an area.
                if (vertices == null || vertices.Count < 3 || vertices.Count > MaxRoofVertices) continue;
                var box = new ModuleClearanceIndex.KeepOut { MinX = double.PositiveInfinity, MinY = double.PositiveInfinity,
                    MaxX = double.NegativeInfinity, MaxY = double.NegativeInfinity };
                bool finite = true;
                foreach (var vertex in vertices)
                {
                    // A non-finite vertex discards only this outline, not the whole search.
                    if (!Finite(vertex.X) || !Finite(vertex.Y)) { finite = false; break; }
                    if (vertex.X < box.MinX) box.MinX = vertex.X;
                    if (vertex.Y < box.MinY) box.MinY = vertex.Y;
                    if (vertex.X > box.MaxX) box.MaxX = vertex.X;
                    if (vertex.Y > box.MaxY) box.MaxY = vertex.Y;
                }
                // The outline box must cover the array box. This is a cheap reject before the
                // polygon test.
                if (!finite || box.MinX > arrayMinX || box.MinY > arrayMinY || box.MaxX < arrayMaxX || box.MaxY < arrayMaxY) continue;
                if (requireHug && !BoxHugsArray(box.MinX, box.MinY, box.MaxX, box.MaxY,
                        arrayMinX, arrayMinY, arrayMaxX, arrayMaxY, moduleLongSide)) continue;
                // Keep the MaxPolygonTests smallest boxes, ordered by box area.
                double boxArea = (box.MaxX - box.MinX) * (box.MaxY - box.MinY);
                // Areas can overflow to infinity on huge coordinates, and such boxes could not be
                // ranked.
                if (!Finite(boxArea)) continue;
                int insertAt = 0;
                while (insertAt < keptAreas.Count && keptAreas[insertAt].Area <= boxArea) insertAt++;
                // Equal areas insert after existing ones, so the earlier outline stays ahead. A
                // slot past the cap means the box is too large to keep.
                if (insertAt >= MaxPolygonTests) continue;
                // The vertices are copied into an array so that Contains and the area loop see a
                // fixed snapshot.
                box.Points = new (double X, double Y)[vertices.Count];
                for (int index = 0; index < vertices.Count; index++) box.Points[index] = vertices[index];
                keptAreas.Insert(insertAt, (outline, boxArea, box));
                // The list never grows past MaxPolygonTests. The entry pushed out is the largest
                // box.
                if (keptAreas.Count > MaxPolygonTests) keptAreas.RemoveAt(MaxPolygonTests);
            }
            int best = -1;
            double bestArea = double.PositiveInfinity;
            foreach (var candidate in keptAreas)
            {
                // Every module centre must be inside. A single one outside rejects the outline.
                bool inside = true;
                foreach (var centre in moduleCentres)
                    if (!candidate.Outline.Contains(centre.X, centre.Y)) { inside = false; break; }
                if (!inside) continue;
                var polygon = candidate.Outline.Points;
                var first = polygon[0];
                // Shoelace sum taken relative to the first vertex to limit rounding on large
                // drawing coordinates. For example, the square (0,0),(2,0),(2,2),(0,2) gives a
                // twice-area of 8 and an area of 4.
                double polygonTwiceArea = 0;
                for (int index = 0, previous = polygon.Length - 1; index < polygon.Length; previous = index++)
                    polygonTwiceArea += (polygon[previous].X - first.X) * (polygon[index].Y - first.Y)
                                      - (polygon[index].X - first.X) * (polygon[previous].Y - first.Y);
                double area = Math.Abs(polygonTwiceArea) / 2;
                // Degenerate outlines with zero area, such as collinear points, are never chosen.
                if (!Finite(area) || area <= 0) continue;
                // The true polygon area picks the winner, not the box area. On a tie the lower
                // outline index wins, so the result is stable.
                if (area < bestArea || (area == bestArea && candidate.Index < best)) { best = candidate.Index; bestArea = area; }
            }
            return best;
        }

        static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        // Decide where inverters may sit.
        //
        // - RoofIndex >= 0 when a roof-layer outline encloses every module centre.
        // - CandidateIndex >= 0 when no roof outline does, but some other outline encloses the array and hugs it.
        // - A candidate outline is reported as not used rather than treated as a roof edge. It never has an
        //   edge margin.
        // - A missing, unreadable, or invalid outline therefore never changes placement and never
        //   errors out.
        public static RoofEdgeDecision Decide(
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> roofOutlines,
            IReadOnlyList<string> roofLayers,
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> otherOutlines,
            IReadOnlyList<string> otherLayers,
            IReadOnlyList<(double X, double Y)> moduleCentres,
            double moduleLongSide)
        {
            // Any unexpected failure falls back to the no-edge decision, so placement never fails
            // here.
            try
            {
                int roof = FindRoofOutline(roofOutlines, moduleCentres, moduleLongSide);
                if (roof >= 0)
                {
                    // A missing or short layer list gives an empty layer name rather than an index
                    // error.
                    string layer = roofLayers != null && roof < roofLayers.Count ? roofLayers[roof] : "";
                    return new RoofEdgeDecision(
                        roof, -1,
                        "roof edge found on layer \"" + layer
                        + "\"; inverters may sit up to 1 module length outside the array, inside that edge.",
                        null);
                }
                // Other outlines are searched only when no roof outline is found, and a match is
                // only reported.
                int candidate = FindCandidateOutline(otherOutlines, moduleCentres, moduleLongSide);
                string candidateMessage = null;
                if (candidate >= 0)
                {
                    string layer = otherLayers != null && candidate < otherLayers.Count ? otherLayers[candidate] : "";
                    candidateMessage = "candidate roof outline found, not used (layer \"" + layer + "\")."
                    ;
                }
                return new RoofEdgeDecision(
                    -1, candidate,
                    "no roof edge outline encloses the array; inverters stay within the array.",
                    candidateMessage);
            }
            catch (Exception)
            {
                return new RoofEdgeDecision(-1, -1,
                    "no roof edge outline encloses the array; inverters stay within the array.", null);
            }
        }

        // True when the layer name marks a roof surface. Program (LEAF-) and keep-out layers are rejected first and a
        // word-boundary token is required, so a module layer such as LEAF-ROOFTOP-ARRAY-MODULES is not a
        // roof layer, and neither is a plan, border, viewport, or text layer.
        public static bool IsRoofLayer(string layer)
        {
            // Program and keep-out layers are rejected before any token is checked, so no word in
            // their name can make them roof layers.
            if (string.IsNullOrEmpty(layer) || layer.StartsWith("LEAF-", StringComparison.OrdinalIgnoreCase)
                || InverterPathwayKeepOuts.IsKeepOutLayer(layer, null)) return false;
            bool roof = false;
            // The name is split on runs of non-letter, non-digit characters, so ROOF must stand as
            // a whole token. Any excluded token rejects the layer, even when ROOF also appears.
            foreach (string part in Regex.Split(layer.ToUpperInvariant(), @"[^\p{L}\p{Nd}]+"))
            {
                switch (part)
                {
                    case "PLAN": case "NOTE": case "TEXT": case "DIMS": case "NOTES": case "TITLE":
                    case "SHEET": case "DIM": case "BORDER": case "VIEWPORT": return false;
                    case "ROOF": case "ROOFLINE": case "ROOFEDGE": case "ROOFOUTLINE": roof = true; break;
                }
            }
            return roof;
        }

        /// <summary>
        /// A null counts object reports zeros.
        /// </summary>
        public static string InactiveMessage(OutlineScanCounts counts)
            => string.Format(CultureInfo.InvariantCulture,
                "roof margin inactive: no closed outline on a roof-named layer encloses the array "
                + "(roof-named polylines {0}, enclosing the array box {1}, open {2}, curved {3}; "
                + "open outlines hugging the array on other layers {4}).",
                counts?.RoofNamed ?? 0, counts?.RoofEnclosing ?? 0, counts?.RoofOpen ?? 0,
                counts?.RoofCurved ?? 0, counts?.OtherOpen ?? 0);

        /// <summary>
        /// Counters gathered while scanning the drawing. They feed only InactiveMessage.
        /// </summary>
        public sealed class OutlineScanCounts
        {
            public int RoofNamed { get; private set; }
            public int RoofEnclosing { get; private set; }
            public int RoofOpen { get; private set; }
            public int RoofCurved { get; private set; }
            public int OtherOpen { get; private set; }
            public void NoteRoofNamed() => RoofNamed++;
            public void NoteRoofEnclosing() => RoofEnclosing++;
            public void NoteRoofOpen() => RoofOpen++;
            public void NoteRoofCurved() => RoofCurved++;
            public void NoteOtherOpen() => OtherOpen++;
        }

        /// <summary>
        /// Keeps at most cap outlines by smallest box area. Callers Reserve a slot, then Commit to
        /// that same slot.
        /// </summary>
        public sealed class OutlineCandidates
        {
            readonly int cap;
            readonly List<IReadOnlyList<(double X, double Y)>> outlines
                = new List<IReadOnlyList<(double X, double Y)>>();
            readonly List<string> layers = new List<string>();
            readonly List<double> areas = new List<double>();
            public OutlineCandidates(int cap = InverterRoofEdge.MaxOutlineCandidates)
            {
                // A zero cap could never hold an outline.
                if (cap <= 0) throw new ArgumentOutOfRangeException(nameof(cap));
                this.cap = cap;
                Outlines = outlines.AsReadOnly();
                Layers = layers.AsReadOnly();
            }
            public IReadOnlyList<IReadOnlyList<(double X, double Y)>> Outlines { get; }
            public IReadOnlyList<string> Layers { get; }
            // Counts outlines refused or evicted because the cap was full.
            public int SetAside { get; private set; }
            // Returns the slot to fill, or -1 (counted) when the cap is full of smaller boxes.
            public int Reserve(double boxArea)
            {
                int slot = InverterRoofEdge.CapSlot(areas, boxArea, cap);
                if (slot < 0) SetAside++;
                return slot;
            }
            public void Commit(int slot, IReadOnlyList<(double X, double Y)> outline, string layer, double boxArea)
            {
                if (outline == null) throw new ArgumentNullException(nameof(outline));
                // The slot may be an existing index or exactly the next append position, and must
                // stay below the cap.
                if (slot < 0 || slot > outlines.Count || slot >= cap) throw new ArgumentOutOfRangeException(nameof(slot));
                if (slot == outlines.Count)
                {
                    outlines.Add(outline); layers.Add(layer); areas.Add(boxArea);
                    return;
                }
                outlines[slot] = outline; layers[slot] = layer; areas[slot] = boxArea;
                // Overwriting an existing slot replaces a larger box.
                SetAside++; // The evicted larger outline counts as set aside.
            }
        }

        // The slot for a new box area: the next free slot, else the slot of the largest kept box when the
        // new one is smaller, else -1.
        // Equal areas keep the older candidate, matching stable full-set ordering.
        public static int CapSlot(IReadOnlyList<double> keptBoxAreas, double candidateBoxArea, int cap)
        {
            // A negative or non-finite area is never kept.
            if (keptBoxAreas == null || cap <= 0 || !Finite(candidateBoxArea) || candidateBoxArea < 0) return -1;
            // While there is room, the next free slot is always used.
            if (keptBoxAreas.Count < cap) return keptBoxAreas.Count;
            int largest = 0;
            // A strict greater-than picks the first of equal largest areas.
            for (int index = 1; index < keptBoxAreas.Count; index++)
                if (keptBoxAreas[index] > keptBoxAreas[largest]) largest = index;
            // An equal area returns -1, so the older candidate stays.
            return candidateBoxArea < keptBoxAreas[largest] ? largest : -1;
        }

        // The outcome of Decide; RoofMarginL is the reach in module lengths when a roof edge was found, else 0.
        public sealed class RoofEdgeDecision
        {
            public int RoofIndex { get; }
            public double RoofMarginL { get; }
            public int CandidateIndex { get; }
            public string Message { get; }
            public string CandidateMessage { get; }
            internal RoofEdgeDecision(int roofIndex, int candidateIndex, string message, string candidateMessage)
            {
                RoofIndex = roofIndex;
                // The margin is always tied to a found roof, so it can never be non-zero without
                // one.
                RoofMarginL = roofIndex >= 0 ? InverterRoofEdge.RoofMarginL : 0.0;
                CandidateIndex = candidateIndex;
                Message = message;
                CandidateMessage = candidateMessage;
            }
        }
    }
}

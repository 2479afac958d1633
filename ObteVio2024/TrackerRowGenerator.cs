using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Generates N–S axis-of-rotation rows for solar tracker layouts.
    ///
    /// <para>
    /// Rows are parallel lines perpendicular to the E–W axis (i.e. running North–South).
    /// Each row spans the site's N–S extent; gaps between rows are the tracker road corridor.
    /// The axis (torque tube centre) is positioned so the panel deck spans equally on both sides.
    /// </para>
    ///
    /// <para>
    /// <b>Coordinate convention</b>: x = East (positive), y = North (positive).
    /// For an azimuth-rotated layout (see the <c>azimuthDeg</c> parameter) the coords are temporarily
    /// transformed into the rotated frame before scan-line clipping, then back-rotated.
    /// </para>
    ///
    /// <para>
    /// <b>Pitch</b>: when a terrain query is supplied, the step to the next row is scaled by
    /// <c>cos(EW slope)</c> at the current row's position.
    /// </para>
    /// </summary>
    public static class TrackerRowGenerator
    {
        /// <summary>
        /// Generate tracker rows within the given parcel boundary.
        /// </summary>
        /// <param name="boundaryPts">Ordered boundary polygon in coordinate units (x=E, y=N).</param>
        /// <param name="pitchM">Centre-to-centre spacing between adjacent row axes, in metres. Must be &gt; 0.</param>
        /// <param name="module">Tracker module geometry spec.</param>
        /// <param name="metersPerUnit">Scale factor: how many metres per coordinate unit. Default 1 (coordinates in metres).</param>
        /// <param name="azimuthDeg">
        /// Rotation to apply to the layout axes (0 = north-up N–S rows, 90 = east-up rows).
        /// The boundary polygon is rotated into the layout frame before clipping.
        /// </param>
        /// <param name="terrain">Optional terrain query used to correct the pitch for E–W slope.</param>
        public static List<TrackerRow> Generate(
            IReadOnlyList<(double, double)> boundaryPts,
            double pitchM,
            TrackerModuleSpec module,
            double metersPerUnit = 1.0,
            double azimuthDeg = 0.0,
            TerrainSlopeQuery terrain = null)
        {
            if (boundaryPts == null) throw new ArgumentNullException(nameof(boundaryPts));
            if (boundaryPts.Count < 3) throw new ArgumentException("Boundary must have at least 3 vertices.", nameof(boundaryPts));
            // Pitch must be positive, because the scan loop advances xi by a step derived from it.
            if (pitchM <= 0.0) throw new ArgumentException("pitchM must be > 0.", nameof(pitchM));
            if (module == null) throw new ArgumentNullException(nameof(module));
            module.Validate();
            if (metersPerUnit <= 0.0) throw new ArgumentException("metersPerUnit must be > 0.", nameof(metersPerUnit));

            // Coordinate-unit equivalent of the pitch. Example: a 6 m pitch at 0.5 m per unit is
            // 12 units.
            double pitchUnits = pitchM / metersPerUnit;

            // Rotate boundary into the layout (axis) frame.
            // Rows step East–West (xi) and each column spans the N–S extent of the parcel.
            // For azimuthDeg=0 this is the identity transform (plain N–S axis orientation).
            double azRad  = azimuthDeg * Math.PI / 180.0;
            double cosAz  = Math.Cos(azRad);
            double sinAz  = Math.Sin(azRad);
            double cosBack = Math.Cos(-azRad);
            double sinBack = Math.Sin(-azRad);

            // Transform boundary into rotated coords
            var poly = new List<(double, double)>(boundaryPts.Count);
            foreach (var (x, y) in boundaryPts)
                poly.Add(Rotate((x, y), cosAz, sinAz));

            // Find xi span (rotated X range) = range of columns / E–W extent in rotated frame
            double xiMin = double.MaxValue, xiMax = double.MinValue;
            foreach (var (x, y) in poly)
            {
                if (x < xiMin) xiMin = x;
                if (x > xiMax) xiMax = x;
            }

            var rows = new List<TrackerRow>();
            int rowIndex = 0;

            // Start at xiMin + half-pitch, then step by pitch each row
            double xi = xiMin + pitchUnits * 0.5;
            // Rows start half a pitch inside the western edge, so a span narrower than half a
            // pitch yields no rows. Example: xiMin 0, xiMax 10, pitch 6 gives one row at xi 3, and
            // the next step to 9 gives a second row because 9 < 10.
            while (xi < xiMax)
            {
                // Clip the polygon to the vertical scan line at this xi.
                // Get the N–S (y) spans where this column passes through the parcel.
                var columnSpans = ClipColumnToPolygon(poly, xi);

                foreach (var (rotYMin, rotYMax) in columnSpans)
                {
                    double lengthRot = rotYMax - rotYMin;
                    // Slot counts and corridor fits are computed in metres. Positions stay in
                    // coordinate units.
                    double lengthM = lengthRot * metersPerUnit;

                    // How many slots fit in this column span
                    int slots = (int)(lengthM / module.SlotM);
                    // A span shorter than one slot produces no row at all, even when corridor
                    // settings are present.
                    if (slots < 1) continue;

                    // Row covers the entire spanned column span with the requested structural gaps
                    double rowYMid = (rotYMin + rotYMax) * 0.5;

                    // This is the rail overhang converted to coordinate units. It is added once at
                    // each outer end of the row.
                    double railOverhangI = module.RailOverhangM / metersPerUnit;

                    // --- Multi-gap secondary corridors ---
                    bool gapsApplied = false;

                    if (module.CorridorGapM > 0.0 && module.SecondaryCorridorGapM > 0.0)
                    {
                        // Each of the three columns gets an equal share of what remains after both
                        // corridors. Example: a 100 m span with 6 m and 4 m gaps and a 2 m slot
                        // gives (100 - 10) / 3 / 2 = 15 slots per column.
                        int maxCols = (int)((lengthM - module.CorridorGapM - module.SecondaryCorridorGapM) / 3.0 / module.SlotM);
                        if (maxCols >= 1)
                        {
                            gapsApplied = true;
                            // Column length comes from the module spec rather than from maxCols *
                            // SlotM, so any structural gaps it includes count toward the length.
                            // Overall centring below uses this value, not the clipped span.
                            double colLenM = module.RowLengthWithStructuralGapsMeters(maxCols);
                            double colLenI = colLenM / metersPerUnit;
                            double mainGapI = module.CorridorGapM / metersPerUnit;
                            double secGapI = module.SecondaryCorridorGapM / metersPerUnit;
                            double totalColI = (colLenI * 3.0) + mainGapI + secGapI;

                            // The three columns and two gaps are centred on the span midpoint, so
                            // any leftover length is split evenly between the two ends.
                            double overallMinY = rowYMid - totalColI * 0.5;

                            double colMin1 = overallMinY;
                            double colMax1 = overallMinY + colLenI;

                            double colMin2 = colMax1 + mainGapI;
                            double colMax2 = colMin2 + colLenI;

                            double colMin3 = colMax2 + secGapI;
                            double colMax3 = colMin3 + colLenI;

                            // Rail overhang is added only to the outer ends of the first and third
                            // columns. The ends that face a corridor stay at the column edge.
                            double ovhStart1 = colMin1 - railOverhangI;
                            double ovhEnd3 = colMax3 + railOverhangI;

                            // Back-rotation by -azimuth returns each endpoint to world
                            // coordinates. Every piece shares the same xi, so all pieces of one
                            // scan line stay collinear.
                            var ps1 = Rotate((xi, ovhStart1), cosBack, sinBack);
                            var pe1 = Rotate((xi, colMax1), cosBack, sinBack);
                            var ps2 = Rotate((xi, colMin2), cosBack, sinBack);
                            var pe2 = Rotate((xi, colMax2), cosBack, sinBack);
                            var ps3 = Rotate((xi, colMin3), cosBack, sinBack);
                            var pe3 = Rotate((xi, ovhEnd3), cosBack, sinBack);

                            // RowIndex keeps increasing across every piece and every span, so each
                            // corridor piece counts as its own row.
                            rows.Add(new TrackerRow
                            {
                                AxisStart = ps1,
                                AxisEnd = pe1,
                                ModuleSlots = maxCols,
                                LengthMeters = colLenM,
                                RailOverhangM = module.RailOverhangM,
                                TrackerPack = TrackerPack.DefaultUniform(maxCols),
                                RowIndex = rowIndex++,
                            });
                            rows.Add(new TrackerRow
                            {
                                AxisStart = ps2,
                                AxisEnd = pe2,
                                ModuleSlots = maxCols,
                                LengthMeters = colLenM,
                                RailOverhangM = module.RailOverhangM,
                                TrackerPack = TrackerPack.DefaultUniform(maxCols),
                                RowIndex = rowIndex++,
                            });
                            rows.Add(new TrackerRow
                            {
                                AxisStart = ps3,
                                AxisEnd = pe3,
                                ModuleSlots = maxCols,
                                LengthMeters = colLenM,
                                RailOverhangM = module.RailOverhangM,
                                TrackerPack = TrackerPack.DefaultUniform(maxCols),
                                RowIndex = rowIndex++,
                            });
                        }
                    }

                    // --- Standard single corridor ---
                    if (!gapsApplied && module.CorridorGapM > 0.0)
                    {
                        // This branch runs when there is no secondary gap, or when the
                        // three-column split would not fit even one slot per column. In the second
                        // case it falls back to two columns around the main corridor.
                        int maxCols2 = (int)((lengthM - module.CorridorGapM) / 2.0 / module.SlotM);
                        if (maxCols2 >= 1)
                        {
                            gapsApplied = true;
                            double corrGapI = module.CorridorGapM / metersPerUnit;
                            double colLenM2 = module.RowLengthWithStructuralGapsMeters(maxCols2);
                            double colLenI2 = colLenM2 / metersPerUnit;

                            // The main corridor is centred on the span midpoint, with one column
                            // on each side of it.
                            double colMinY = rowYMid - corrGapI * 0.5 - colLenI2;
                            double colMaxY1 = rowYMid - corrGapI * 0.5;

                            double colMinY2 = rowYMid + corrGapI * 0.5;
                            double colMaxY = rowYMid + corrGapI * 0.5 + colLenI2;

                            double ovhStart = colMinY - railOverhangI;
                            double ovhEnd = colMaxY + railOverhangI;

                            var ps1 = Rotate((xi, ovhStart), cosBack, sinBack);
                            var pe1 = Rotate((xi, colMaxY1), cosBack, sinBack);
                            var ps2 = Rotate((xi, colMinY2), cosBack, sinBack);
                            var pe2 = Rotate((xi, ovhEnd), cosBack, sinBack);

                            rows.Add(new TrackerRow
                            {
                                AxisStart = ps1,
                                AxisEnd = pe1,
                                ModuleSlots = maxCols2,
                                LengthMeters = colLenM2,
                                RailOverhangM = module.RailOverhangM,
                                TrackerPack = TrackerPack.DefaultUniform(maxCols2),
                                RowIndex = rowIndex++,
                            });
                            rows.Add(new TrackerRow
                            {
                                AxisStart = ps2,
                                AxisEnd = pe2,
                                ModuleSlots = maxCols2,
                                LengthMeters = colLenM2,
                                RailOverhangM = module.RailOverhangM,
                                TrackerPack = TrackerPack.DefaultUniform(maxCols2),
                                RowIndex = rowIndex++,
                            });
                        }
                    }

                    // --- No-gap fallback ---
                    if (!gapsApplied)
                    {
                        // Here slots comes from the raw span length. If
                        // RowLengthWithStructuralGapsMeters adds more than slots * SlotM, the row
                        // can run past the clipped span.
                        double fullRowLengthM = module.RowLengthWithStructuralGapsMeters(slots);
                        double fullRowLengthI = fullRowLengthM / metersPerUnit;
                        double rowYmin = rowYMid - fullRowLengthI * 0.5;
                        double rowYmax = rowYMid + fullRowLengthI * 0.5;

                        double ovhStart = rowYmin - railOverhangI;
                        double ovhEnd = rowYmax + railOverhangI;

                        var ps = Rotate((xi, ovhStart), cosBack, sinBack);
                        var pe = Rotate((xi, ovhEnd), cosBack, sinBack);

                        rows.Add(new TrackerRow
                        {
                            AxisStart = ps,
                            AxisEnd = pe,
                            ModuleSlots = slots,
                            LengthMeters = fullRowLengthM,
                            RailOverhangM = module.RailOverhangM,
                            TrackerPack = TrackerPack.DefaultUniform(slots),
                            RowIndex = rowIndex++,
                        });
                    }
                }

                // Apply terrain correction to pitch at this column's world position
                double rowMidY = columnSpans.Count > 0
                    ? (columnSpans[0].YMin + columnSpans[columnSpans.Count - 1].YMax) * 0.5
                    : 0.0;
                double worldX = Rotate((xi, rowMidY), cosBack, sinBack).X;
                double ewSlopeRad = terrain?.GetEWSlopeRad(worldX) ?? 0.0;
                // A NaN or infinite slope from the terrain query is treated as flat, so xi can
                // never become non-finite and stall or break the loop.
                if (!IsFinite(ewSlopeRad)) ewSlopeRad = 0.0;
                // The step is floored at a tenth of the nominal pitch, so the loop always advances
                // even when cos(slope) is near zero or negative. Example: pitch 6 m at a 20° slope
                // gives 6 * 0.94 = 5.64 m.
                double effectivePitchM = Math.Max(pitchM * Math.Cos(ewSlopeRad) / metersPerUnit, pitchUnits * 0.1);
                xi += effectivePitchM;
            }

            return rows;
        }

        /// <summary>
        /// Ground coverage ratio for a given cross-axis width and pitch.
        /// </summary>
        /// <remarks>
        /// GCR = crossAxisM / pitchM
        /// </remarks>
        public static double ComputeGcr(double crossAxisM, double pitchM)
        {
            if (pitchM <= 0.0) throw new ArgumentException("pitchM must be > 0.", nameof(pitchM));
            // crossAxisM is not checked, so a zero or negative width returns a GCR of zero or
            // below.
            return crossAxisM / pitchM;
        }

        /// <summary>Compute distance between row axes for a target GCR.</summary>
        public static double PitchFromGcr(double crossAxisM, double targetGcr)
        {
            // GCR must lie strictly between 0 and 1. Example: a 2 m cross-axis width at GCR 0.4
            // gives a 5 m pitch.
            if (targetGcr <= 0.0 || targetGcr >= 1.0) throw new ArgumentException("targetGcr must be in the open interval (0, 1).", nameof(targetGcr));
            return crossAxisM / targetGcr;
        }


        /// <summary>Rotate point by angle whose cos/sin are pre-computed.</summary>
        private static (double X, double Y) Rotate((double X, double Y) pt, double cosA, double sinA) =>
            (pt.X * cosA - pt.Y * sinA, pt.X * sinA + pt.Y * cosA);

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Find all Y-axis (north-south) intervals where a vertical line at the given X-axis
        /// (east-west) position <paramref name="xi"/> passes through the polygon's interior.
        ///
        /// Convention:
        ///   xi  = E-W position  (tracker row axes are perpendicular to this)
        ///   y   = N-S extent    (columns are clipped along this direction)
        ///
        /// If the polygon is non-convex a single vertical line can cross its boundary more than
        /// twice, so we retain ALL intervals and let the caller generate one row per interval.
        /// </summary>
        /// <returns>
        /// A list of (yMin, yMax) pairs — one per interval where the line is interior.
        /// Returns an empty list if the line misses the polygon entirely.
        /// </returns>
        private static List<(double YMin, double YMax)> ClipColumnToPolygon(List<(double X, double Y)> poly, double xi)
        {
            int n = poly.Count;
            var yCrossings = new List<double>(4);

            for (int i = 0; i < n; i++)
            {
                var (x0, y0) = poly[i];
                var (x1, y1) = poly[(i + 1) % n];

                // Does the scan line xi cross this edge (in the E-W / x direction)?
                if ((x0 <= xi && xi < x1) || (x1 <= xi && xi < x0))
                {
                    double t = (xi - x0) / (x1 - x0);
                    double yIso = y0 + t * (y1 - y0);
                    yCrossings.Add(yIso);
                }
            }

            var result = new List<(double, double)>();
            // With fewer than two crossings the line only grazed the polygon, or missed it, so
            // there is no interior interval.
            if (yCrossings.Count < 2) return result;

            // After sorting, even-odd pairing gives the interior intervals of a simple polygon,
            // including non-convex ones.
            yCrossings.Sort();

            // Pair consecutive crossings into interior intervals: [0]-[1], [2]-[3], …
            for (int i = 0; i + 1 < yCrossings.Count; i += 2)
            {
                double lo = yCrossings[i];
                double hi = yCrossings[i + 1];
                // Zero-length intervals, where two crossings coincide, are dropped.
                if (hi > lo) result.Add((lo, hi));
            }
            return result;
        }
    }
}

/*
 * Supplies terrain elevation for shade-ray occlusion and parses hourly TMY weather data. The
 * terrain is either a constant plane or bilinear interpolation over a rectangular grid.
 * ShadeTerrain.GridOrFlat picks the grid only when GridShadeTerrain.TryCreate accepts it and
 * otherwise falls back to the flat plane. TmyHourly.Parse reads latitude, longitude and time-zone
 * offset from the first two CSV lines. It then converts each later data row's local date and time
 * to UTC using that offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio.Shading
{
    /// <summary>Terrain Z at plan XY for ray occlusion (grid or flat).</summary>
    internal interface IShadeTerrain
    {
        /// <summary>
        /// Null means no height is known at this point: for the grid, outside its extents or where
        /// a surrounding cell is NaN; the flat terrain never returns null.
        /// </summary>
        double? ZAt(double x, double y);

        /// <summary>XY step for marching along the ray so terrain crossings aren't skipped between samples.</summary>
        double NormalStep();
    }

    internal sealed class FlatShadeTerrain : IShadeTerrain
    {
        /// <summary>
        /// The single elevation returned for every plan point.
        /// </summary>
        private readonly double _z;

        public FlatShadeTerrain(double z) { _z = z; }

        public double? ZAt(double x, double y) => _z;

        /// <summary>
        /// Returns 0 because a flat plane has no cell spacing to bound the march step.
        /// </summary>
        public double NormalStep() => 0;
    }

    internal sealed class GridShadeTerrain : IShadeTerrain
    {
        private readonly VegetationTerrainGrid _g;
        private readonly int _rows;
        private readonly int _cols;

        private GridShadeTerrain(VegetationTerrainGrid g, int rows, int cols)
        {
            _g = g;
            _rows = rows;
            _cols = cols;
        }

        /// <summary>
        /// Returns null unless there are at least 2 rows, every row is non-null with the same
        /// length of at least 2, and both X and Y spans exceed 1e-9. That lets ZAt index rows and
        /// columns and divide by the spans without further checks.
        /// </summary>
        public static GridShadeTerrain? TryCreate(VegetationTerrainGrid? g)
        {
            if (g?.Z == null || g.Z.Length < 2) return null;
            var cols = g.Z[0]?.Length ?? 0;
            if (cols < 2) return null;
            for (int r = 1; r < g.Z.Length; r++)
            {
                if (g.Z[r] == null || g.Z[r].Length != cols) return null;
            }
            if (g.MaxX - g.MinX <= 1e-9 || g.MaxY - g.MinY <= 1e-9) return null;
            return new GridShadeTerrain(g, g.Z.Length, cols);
        }

        public double? ZAt(double x, double y)
        {
            // Maps plan X to a fractional column index, e.g. MinX=0, MaxX=100 and 11 columns: x=35
            // gives gx=3.5.
            var gx = (x - _g.MinX) / (_g.MaxX - _g.MinX) * (_cols - 1);
            var gy = (y - _g.MinY) / (_g.MaxY - _g.MinY) * (_rows - 1);
            // Points off the grid return null rather than being clamped to the edge.
            if (gx < 0 || gy < 0 || gx > _cols - 1 || gy > _rows - 1) return null;

            int c0 = (int)Math.Floor(gx), r0 = (int)Math.Floor(gy);
            // At the exact far edge (gx = cols-1) the neighbour is clamped to the same column, and
            // tx is 0 there.
            int c1 = Math.Min(c0 + 1, _cols - 1), r1 = Math.Min(r0 + 1, _rows - 1);
            double tx = gx - c0, ty = gy - r0;
            var z00 = _g.Z[r0][c0];
            var z10 = _g.Z[r0][c1];
            var z01 = _g.Z[r1][c0];
            var z11 = _g.Z[r1][c1];
            // A NaN corner makes the whole cell unknown rather than letting NaN spread into the
            // result.
            if (double.IsNaN(z00) || double.IsNaN(z10) || double.IsNaN(z01) || double.IsNaN(z11)) return null;
            // Interpolates along X on both rows, then along Y. For example, z00=10, z10=20,
            // z01=30, z11=40, tx=0.5, ty=0.25 gives z0=15, z1=35, result 20.
            var z0 = z00 + (z10 - z00) * tx;
            var z1 = z01 + (z11 - z01) * tx;
            return z0 + (z1 - z0) * ty;
        }

        public double NormalStep()
        {
            // Pick the smaller cell dimension so the ray can't skip over a cell between samples.
            var stepX = (_g.MaxX - _g.MinX) / Math.Max(1, _cols - 1);
            var stepY = (_g.MaxY - _g.MinY) / Math.Max(1, _rows - 1);
            var m = Math.Min(stepX, stepY);
            // If the smaller dimension is near zero, the larger is used. If that still isn't above
            // 1e-9 (or is NaN), the step falls back to 1.0.
            if (m <= 1e-9) m = Math.Max(stepX, stepY);
            return !(m > 1e-9) ? 1.0 : m;
        }
    }

    internal static class ShadeTerrain
    {
        /// <summary>
        /// The cast gives both ?? operands a common interface type.
        /// </summary>
        public static IShadeTerrain GridOrFlat(VegetationTerrainGrid? grid, double flatZ) =>
            (IShadeTerrain?)GridShadeTerrain.TryCreate(grid) ?? new FlatShadeTerrain(flatZ);
    }

    /// <summary>
    /// One hourly record parsed from a TMY-style weather CSV: UTC timestamp plus DNI/GHI/DHI irradiance.
    /// </summary>
    public sealed class TmyHourlyRecord
    {
        public DateTime Utc { get; set; }
        public double DniWPerM2 { get; set; }
        public double GhiWPerM2 { get; set; }
        public double DhiWPerM2 { get; set; }
    }

    public sealed class TmyHourly
    {
        public List<TmyHourlyRecord> Hours { get; set; } = new List<TmyHourlyRecord>();
        public double LatitudeDeg { get; set; }
        public double LongitudeDeg { get; set; }
        public double TimeZoneOffsetHours { get; set; }

        // Lines 0-1 hold the metadata keys and values (matched case-insensitively), line 2 the column header.
        // Year and DNI columns are required; GHI/DHI are copied where present.
        public static TmyHourly Parse(string csvText)
        {
            // Null or empty text is rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(csvText)) throw new ArgumentNullException(nameof(csvText));

            // Lines are split on LF only; SplitCsv strips a trailing CR so CRLF files also work.
            // Fields are split on every comma, with no handling of quotes.
            var lines = csvText.Split('\n');
            // Needs two metadata lines, a header and at least one more line.
            if (lines.Length < 4) throw new FormatException("TMY CSV too short");

            var metaKeys = SplitCsv(lines[0]);
            var metaVals = SplitCsv(lines[1]);
            var meta = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            // Keys and values pair up by position up to the shorter line; a repeated key keeps its
            // last value.
            for (var i = 0; i < Math.Min(metaKeys.Length, metaVals.Length); ++i)
            {
                meta[metaKeys[i].Trim()] = metaVals[i].Trim();
            }

            // D throws FormatException if Latitude, Longitude or Time Zone is absent from the
            // metadata.
            var result = new TmyHourly
            {
                LatitudeDeg = D(meta, "Latitude"),
                LongitudeDeg = D(meta, "Longitude"),
                TimeZoneOffsetHours = D(meta, "Time Zone")
            };

            var header = SplitCsv(lines[2]);
            int yearCol = -1, monthCol = -1, dayCol = -1, hourCol = -1, minuteCol = -1, dniCol = -1, ghiCol = -1, dhiCol = -1;
            // If a header name repeats, the later column index wins.
            for (var i = 0; i < header.Length; ++i)
            {
                var key = header[i].Trim();
                if (key.Equals("Year", System.StringComparison.OrdinalIgnoreCase)) yearCol = i;
                if (key.Equals("Month", System.StringComparison.OrdinalIgnoreCase)) monthCol = i;
                if (key.Equals("Day", System.StringComparison.OrdinalIgnoreCase)) dayCol = i;
                if (key.Equals("Hour", System.StringComparison.OrdinalIgnoreCase)) hourCol = i;
                if (key.Equals("Minute", System.StringComparison.OrdinalIgnoreCase)) minuteCol = i;
                if (key.Equals("DNI", System.StringComparison.OrdinalIgnoreCase)) dniCol = i;
                if (key.Equals("GHI", System.StringComparison.OrdinalIgnoreCase)) ghiCol = i;
                if (key.Equals("DHI", System.StringComparison.OrdinalIgnoreCase)) dhiCol = i;
            }

            if (yearCol < 0 || dniCol < 0)
            {
                throw new FormatException($"TMY CSV missing required columns; Year={yearCol} DNI={dniCol}");
            }

            for (var li = 3; li < lines.Length; ++li)
            {
                var raw = lines[li];
                // Blank lines, such as a trailing newline, are skipped.
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var row = SplitCsv(raw);
                // Rows too short to reach the DNI column are skipped.
                if (row.Length <= dniCol) continue;

                var year = int.Parse(row[yearCol], System.Globalization.CultureInfo.InvariantCulture);
                var month = int.Parse(row[monthCol], System.Globalization.CultureInfo.InvariantCulture);
                var day = int.Parse(row[dayCol], System.Globalization.CultureInfo.InvariantCulture);
                var hour = int.Parse(row[hourCol], System.Globalization.CultureInfo.InvariantCulture);
                // Minute defaults to 0, and GHI/DHI to 0.0, when their column is absent or past
                // the row's end.
                var minute = (minuteCol >= 0 && minuteCol < row.Length) ? int.Parse(row[minuteCol], System.Globalization.CultureInfo.InvariantCulture) : 0;
                var dni = double.Parse(row[dniCol], System.Globalization.CultureInfo.InvariantCulture);
                var ghi = (ghiCol >= 0 && ghiCol < row.Length) ? double.Parse(row[ghiCol], System.Globalization.CultureInfo.InvariantCulture) : 0.0;
                var dhi = (dhiCol >= 0 && dhiCol < row.Length) ? double.Parse(row[dhiCol], System.Globalization.CultureInfo.InvariantCulture) : 0.0;

                var local = new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Unspecified);
                // Subtracting the offset turns local time into UTC, e.g. offset -5 and local 12:00
                // give 17:00 UTC.
                var utc = DateTime.SpecifyKind(local.AddHours(-result.TimeZoneOffsetHours), DateTimeKind.Utc);
                result.Hours.Add(new TmyHourlyRecord { Utc = utc, DniWPerM2 = dni, GhiWPerM2 = ghi, DhiWPerM2 = dhi });
            }

            return result;
        }

        private static string[] SplitCsv(string line) => line.TrimEnd('\r').Split(',');

        private static double D(Dictionary<string, string> meta, string k)
        {
            if (!meta.TryGetValue(k, out var v)) throw new FormatException($"TMY meta missing {k}");
            // Invariant culture makes '.' the decimal separator regardless of machine locale.
            return double.Parse(v, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Models one tracker as an ordered list of segments: runs of modules, joint gaps and motor gaps.
 * It derives the module count, the physical length and the gap centre positions along the axis,
 * builds a summary string, and parses a semicolon-separated text form. Length and marker positions
 * read the same width properties and the motor toggle, and walk the segments in list order, so
 * every marker offset falls between 0 and the reported length. Null segments, null lists and
 * non-positive counts are skipped throughout rather than rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    /// <summary>
    /// One run in a tracker layout: what kind of run it is, and how many modules or gaps it holds.
    /// </summary>
    public record PackSegment
    {
        public PackSegment() { }
        public PackSegment(PackSegmentKind kind, int count) { Kind = kind; Count = count; }

        /// <summary>
        /// Written to JSON as the enum name rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public PackSegmentKind Kind { get; set; } = PackSegmentKind.Modules;
        public int Count { get; set; }
    }

    /// <summary>A single gap marker along a tracker's length (in metres from start).</summary>
    public sealed class PackAxisMarker
    {
        public PackSegmentKind Kind { get; set; }
        /// <summary>
        /// Centre of the gap, in metres from the tracker start.
        /// </summary>
        public double OffsetM { get; set; }
        /// <summary>
        /// Zero for a motor gap while motor gaps are disabled.
        /// </summary>
        public double GapWidthM { get; set; }
    }

    /// <summary>Per-tracker pack layout: modules in runs separated by joint gaps / motor gaps.</summary>
    public class TrackerPack
    {
        /// <summary>
        /// List order is the physical order from the tracker start.
        /// </summary>
        public List<PackSegment> Segments { get; set; } = new List<PackSegment>();
        public double JointGapWidthM { get; set; } = 0.05;
        public double MotorGapWidthM { get; set; } = 0.30;
        /// <summary>
        /// When false, motor segments add no length and produce zero-width markers, but they still
        /// count as segments.
        /// </summary>
        public bool IsMotorGapEnabled { get; set; } = true;
        public bool PlacePilesAtJoints { get; set; } = true;

        /// <summary>
        /// A Segments list set to null, for example by deserialization, is treated as empty so no
        /// reader throws.
        /// </summary>
        private IEnumerable<PackSegment> SafeSegments() => Segments ?? Enumerable.Empty<PackSegment>();

        [JsonIgnore]
        public int ModuleCountTotal
        {
            get
            {
                int n = 0;
                // Only module runs count, with negative counts clamped to 0. Example: Modules 28,
                // JointGap 1, Modules 28 gives 56.
                foreach (PackSegment s in SafeSegments().Where(s => s != null && s.Kind == PackSegmentKind.Modules))
                    n += Math.Max(0, s.Count);
                return n;
            }
        }

        [JsonIgnore]
        public bool HasIntraTrackerSegments
        {
            get
            {
                var active = SafeSegments().Where(s => s != null && s.Count > 0).ToList();
                // With one or no active segment, the result is true only if that segment is a gap.
                // A single module run or an empty pack gives false, and any two active segments
                // give true.
                if (active.Count <= 1)
                    return active.Any(s => s.Kind != PackSegmentKind.Modules);
                return true;
            }
        }

        /// <summary>
        /// Sums count × width per segment, with negative widths clamped to 0. Example: width 1.1
        /// with Modules 28, JointGap 1, Modules 28, Motor 1 (enabled) gives 56×1.1 + 0.05 + 0.30 =
        /// 61.95.
        /// </summary>
        public double TrackerLengthM(double moduleWidthM)
        {
            double len = 0.0;
            foreach (PackSegment seg in SafeSegments())
            {
                if (seg == null) continue;
                int n = Math.Max(0, seg.Count);
                if (n == 0) continue;
                switch (seg.Kind)
                {
                    case PackSegmentKind.Modules:
                        len += n * Math.Max(0.0, moduleWidthM);
                        break;
                    case PackSegmentKind.JointGap:
                        len += n * Math.Max(0.0, JointGapWidthM);
                        break;
                    case PackSegmentKind.Motor:
                        if (IsMotorGapEnabled)
                            len += n * Math.Max(0.0, MotorGapWidthM);
                        break;
                }
            }
            return len;
        }

        public IEnumerable<double> JointOffsetsAlongAxisM(double moduleWidthM)
        {
            foreach (var marker in JointMarkersAlongAxisM(moduleWidthM))
                yield return marker.OffsetM;
        }

        /// <summary>
        /// Lazy iterator that re-reads the widths on each enumeration. A cursor advances past each
        /// segment, and each gap yields one marker at its centre. Example: width 2.0 with Modules
        /// 10, JointGap 2 yields 20.025 and 20.075 and leaves the cursor at 20.1. Motor gaps are
        /// yielded as well as joint gaps.
        /// </summary>
        public IEnumerable<PackAxisMarker> JointMarkersAlongAxisM(double moduleWidthM)
        {
            double cursor = 0.0;
            foreach (PackSegment seg in SafeSegments())
            {
                if (seg == null) continue;
                int n = Math.Max(0, seg.Count);
                if (n == 0) continue;

                switch (seg.Kind)
                {
                    case PackSegmentKind.Modules:
                        cursor += n * Math.Max(0.0, moduleWidthM);
                        break;
                    case PackSegmentKind.JointGap:
                    {
                        double w = Math.Max(0.0, JointGapWidthM);
                        for (int i = 0; i < n; i++)
                        {
                            yield return new PackAxisMarker
                            {
                                Kind = PackSegmentKind.JointGap,
                                OffsetM = cursor + w * (i + 0.5),
                                GapWidthM = w,
                            };
                        }
                        cursor += n * w;
                        break;
                    }
                    case PackSegmentKind.Motor:
                    {
                        double w = IsMotorGapEnabled ? Math.Max(0.0, MotorGapWidthM) : 0.0;
                        for (int i = 0; i < n; i++)
                        {
                            yield return new PackAxisMarker
                            {
                                Kind = PackSegmentKind.Motor,
                                OffsetM = cursor + (w > 0.0 ? w * (i + 0.5) : 0.0),
                                GapWidthM = w,
                            };
                        }
                        cursor += n * w;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Module runs are grouped by their exact count, and gaps by kind with their counts summed.
        /// GroupBy keeps first-appearance order. Example: Modules 28, JointGap 1, Modules 28, Motor
        /// 1 gives "2 Modules-28 + 1 JointGap + 1 Motor (56 modules total)".
        /// </summary>
        public string ToSummaryString(bool includeTotal = true)
        {
            var active = SafeSegments().Where(s => s != null && s.Count > 0).ToList();
            if (active.Count == 0)
                return includeTotal ? "0 modules total" : "";

            var parts = new List<string>();
            foreach (var group in active
                .GroupBy(s => s.Kind != PackSegmentKind.Modules
                    ? s.Kind.ToString()
                    : s.Kind + "-" + s.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            {
                var first = group.First();
                if (first.Kind == PackSegmentKind.Modules)
                {
                    parts.Add(group.Count().ToString(System.Globalization.CultureInfo.InvariantCulture)
                              + " " + first.Kind + "-" + first.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    int total = 0;
                    foreach (var seg in group)
                        total += Math.Max(0, seg.Count);
                    parts.Add(total.ToString(System.Globalization.CultureInfo.InvariantCulture)
                              + " " + first.Kind);
                }
            }

            string shape = string.Join(" + ", parts);
            return includeTotal
                ? shape + " (" + ModuleCountTotal.ToString(System.Globalization.CultureInfo.InvariantCulture) + " modules total)"
                : shape;
        }

        /// <summary>
        /// Expects "kind,count" chunks separated by ';', for example
        /// "Modules,28;JointGap,1;Modules,28". Quotes are stripped around the whole string and
        /// around each chunk. A chunk with an unrecognised kind is dropped, and a missing count
        /// means 1.
        /// </summary>
        public static TrackerPack ParsePvcaseTrackerPacks(string raw)
        {
            var pack = new TrackerPack();
            if (string.IsNullOrWhiteSpace(raw))
                return pack;
            string trimmed = raw.Trim().Trim('"');
            foreach (string chunk in trimmed.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string token = chunk.Trim().Trim('"');
                if (token.Length == 0) continue;
                string[] fields = token.Split(',');
                if (fields.Length == 0) continue;
                if (!TryParseKind(fields[0], out PackSegmentKind kind))
                    continue;
                int count = 1;
                if (fields.Length >= 2)
                    count = ParseCount(fields[1], 1);
                // A motor chunk always yields at least one gap, so "Motor,0" still adds one motor
                // gap. Other kinds with a count of zero or less are dropped.
                if (kind == PackSegmentKind.Motor)
                    count = Math.Max(1, count);
                if (count <= 0 && kind != PackSegmentKind.Motor)
                    continue;
                pack.Segments.Add(new PackSegment(kind, count));
            }
            return pack;
        }

        /// <summary>
        /// Negative totals clamp to 0. A zero-count segment is still stored, and every reader skips
        /// it.
        /// </summary>
        public static TrackerPack DefaultUniform(int totalModules)
        {
            return new TrackerPack
            {
                Segments = new List<PackSegment> { new PackSegment(PackSegmentKind.Modules, Math.Max(0, totalModules)) },
            };
        }

        private static bool TryParseKind(string token, out PackSegmentKind kind)
        {
            // Spaces, underscores and hyphens are removed and the text lowercased, so "Joint Gap",
            // "joint_gaps" and "Motor-Gap" all match.
            string t = (token ?? "").Trim().Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
            switch (t)
            {
                case "modules":
                case "module":
                    kind = PackSegmentKind.Modules;
                    return true;
                case "jointgap":
                case "jointgaps":
                    kind = PackSegmentKind.JointGap;
                    return true;
                case "motor":
                case "motorgap":
                    kind = PackSegmentKind.Motor;
                    return true;
                default:
                    // On failure kind is still set, as an out parameter requires, but callers must
                    // rely on the return value.
                    kind = PackSegmentKind.Modules;
                    return false;
            }
        }

        private static int ParseCount(string text, int fallback)
        {
            string t = (text ?? "").Trim().Trim('"');
            if (int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int i))
                return i;
            // A decimal count is rounded with Math.Round's default midpoint-to-even rule, so
            // "28.0" gives 28 and "2.5" gives 2. Unparseable text returns the fallback.
            if (double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d))
                return (int)Math.Round(d);
            return fallback;
        }
    }
}

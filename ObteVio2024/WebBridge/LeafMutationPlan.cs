/*
 * Parses line-based plan text into a LeafMutationPlan made of a version header (1, 2 or 3), a
 * BASE_SHA256 line, and one '|'-separated operation per line. TryParse checks the whole text for
 * allowed characters and line structure, handles ADD, ADDOPEN, ADDLINE and REMOVE itself, and
 * passes any other tag to TryExtended. For extended tags that embed geometry, TryExtended rebuilds
 * that geometry as a basic op line and sends it back through TryParse via TryGeometry, so point
 * and number rules live in one place. A failure returns false with a reason code, and success
 * returns a null reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace ObteVio.WebBridge
{
    /// <summary>Parsed mechanical mutation plan: a base digest and an ordered list of operations.</summary>
    public sealed class LeafMutationPlan
    {
        public int FormatVersion { get; }
        public string BaseSha256 { get; }
        public IReadOnlyList<LeafPlanOp> Ops { get; }

        private LeafMutationPlan(int version, string baseSha256, List<LeafPlanOp> ops)
        {
            FormatVersion = version;
            BaseSha256 = baseSha256;
            Ops = ops.AsReadOnly();
        }

        /// <summary>Strict parser for the mechanical mutation grammar, versions 1 to 3.</summary>
        public static bool TryParse(string text, out LeafMutationPlan plan, out string reason)
        {
            plan = null;
            // reason is updated before each stage, so a failure reports the stage that rejected
            // the text.
            reason = "plan_syntax";
            if (text == null)
            {
                reason = "plan_header";
                return false;
            }
            if (text.IndexOf('\r') >= 0)
            {
                return false;
            }
            string[] lines = text.Split('\n');
            int count = lines.Length;
            // A single trailing newline yields an empty last element, which is dropped. Any other
            // empty line, including wholly empty text, fails with plan_syntax.
            if (count > 1 && lines[count - 1].Length == 0)
            {
                count--;
            }
            for (int i = 0; i < count; i++)
            {
                if (lines[i].Length == 0)
                {
                    return false;
                }
            }
            reason = "plan_header";
            if (lines[0] != "LEAF_MUTATION_PLAN|1" && lines[0] != "LEAF_MUTATION_PLAN|2" && lines[0] != "LEAF_MUTATION_PLAN|3")
            {
                return false;
            }
            // The header is one of three exact strings, so its last character is a digit from 1 to
            // 3. For example, '3' - '0' gives 3.
            int version = lines[0][lines[0].Length - 1] - '0';
            reason = "plan_syntax";
            // Versions 1 and 2 must be pure ASCII. Every version rejects control characters other
            // than newline and tab, and rejects unpaired surrogates.
            if (text.Any(c => (version != 3 && c > 127) || (c < 32 && c != '\n' && c != '\t')) || !HasValidUnicode(text))
            {
                return false;
            }
            reason = "plan_base";
            // The prefix is 12 characters long, so Substring(12) is the digest, which must be
            // exactly 64 hex characters in either case.
            if (count < 2 || !lines[1].StartsWith("BASE_SHA256|", StringComparison.Ordinal) || !IsHex(lines[1].Substring(12), 64, 64))
            {
                return false;
            }
            reason = "plan_empty";
            if (count < 3)
            {
                return false;
            }
            reason = "plan_too_large";
            // count - 2 is the number of operation lines, which may be at most 20000.
            if (count - 2 > 20000)
            {
                return false;
            }
            List<LeafPlanOp> ops = new List<LeafPlanOp>();
            int pointCount = 0;
            for (int lineIndex = 2; lineIndex < count; lineIndex++)
            {
                string[] f = lines[lineIndex].Split('|');
                // Reset on every line, because a successful TryExtended call on the previous line
                // leaves reason null.
                reason = "plan_op_invalid";
                switch (f[0])
                {
                    case "ADD":
                    case "ADDOPEN":
                    {
                        // The fields are tag, layer, normal, elevation and points, and the normal
                        // needs some component above 1e-9 in magnitude. For example:
                        // ADD|0|0,0,1|0|0,0;1,0;1,1.
                        if (f.Length != 5 || !IsLayer(f[1]) || !TryVector(f[2], 3, out double[] normal) ||
                            normal.All(value => Math.Abs(value) <= 1e-9) || !TryNumber(f[3], out double elevation))
                        {
                            return false;
                        }
                        string[] pointTokens = f[4].Split(';');
                        // Caps points at 50000 per op and 500000 for the running plan total,
                        // checked before the point array is allocated.
                        if (pointTokens.Length > 50000 || pointCount + pointTokens.Length > 500000)
                        {
                            reason = "plan_too_large";
                            return false;
                        }
                        // A closed ADD needs at least three points, and an open ADDOPEN needs two.
                        if (pointTokens.Length < (f[0] == "ADD" ? 3 : 2))
                        {
                            return false;
                        }
                        double[][] points = new double[pointTokens.Length][];
                        for (int i = 0; i < points.Length; i++)
                        {
                            if (!TryVector(pointTokens[i], 2, out points[i]))
                            {
                                return false;
                            }
                        }
                        ops.Add(new LeafPlanOp(f[0] == "ADD" ? LeafPlanOpKind.Add : LeafPlanOpKind.AddOpen, f[1],
                            normal, elevation, points));
                        break;
                    }
                    case "ADDLINE":
                    {
                        // The fields are tag, layer, start and end. Endpoints that match within
                        // 1e-9 on all three axes are rejected as a zero-length line.
                        if (f.Length != 4 || !IsLayer(f[1]) || !TryVector(f[2], 3, out double[] lineStart) ||
                            !TryVector(f[3], 3, out double[] lineEnd) ||
                            Enumerable.Range(0, 3).All(axis => Math.Abs(lineStart[axis] - lineEnd[axis]) <= 1e-9))
                        {
                            return false;
                        }
                        ops.Add(new LeafPlanOp(LeafPlanOpKind.AddLine, f[1], null, 0, null, lineStart, lineEnd));
                        break;
                    }
                    case "REMOVE":
                        if (f.Length != 2 || !IsHex(f[1], 1, 16))
                        {
                            return false;
                        }
                        // Takes one handle of 1 to 16 hex digits and stores it in uppercase, so
                        // 'a1' and 'A1' give the same value.
                        ops.Add(new LeafPlanOp(LeafPlanOpKind.Remove, null, null, 0, null, null, null, f[1].ToUpperInvariant()));
                        break;
                    default:
                        if (!TryExtended(f, version, lineIndex == 2, ops, out LeafPlanOp op, out reason))
                        {
                            return false;
                        }
                        ops.Add(op);
                        break;
                }
                // Every op, including those from TryExtended, adds its PointCount to the running
                // total, which is checked against the same 500000 cap.
                pointCount += ops[ops.Count - 1].PointCount;
                if (pointCount > 500000)
                {
                    reason = "plan_too_large";
                    return false;
                }
            }
            plan = new LeafMutationPlan(version, lines[1].Substring(12), ops);
            reason = null;
            return true;
        }

        internal static bool IsHex(string value, int min, int max)
        {
            // Accepts both letter cases, so callers that need lowercase must check that
            // separately.
            return value != null && value.Length >= min && value.Length <= max &&
                value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
        }

        private static bool HasValidUnicode(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsSurrogate(text[i]))
                {
                    // A high surrogate must be followed immediately by a low one, and ++i skips
                    // past that pair. A lone low surrogate, or a high one at the end of the text,
                    // fails.
                    if (!char.IsHighSurrogate(text[i]) || i + 1 == text.Length || !char.IsLowSurrogate(text[++i]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static bool IsName(string value)
        {
            // Applies the layer rules and also refuses the names '.' and '..'.
            return IsLayer(value) && value != "." && value != "..";
        }

        private static bool IsOrdinal(string value, out int ordinal)
        {
            // NumberStyles.None allows digits only, so signs, spaces and values above int.MaxValue
            // fail.
            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out ordinal) && ordinal >= 0;
        }

        private static bool IsReference(string value, bool child = false)
        {
            // Accepts 'H:' with 1 to 16 hex digits, 'A:' with an ordinal, and 'C:' with an ordinal
            // only when child is true. Prefixes are case-sensitive.
            if (value.StartsWith("H:", StringComparison.Ordinal)) return IsHex(value.Substring(2), 1, 16);
            return (value.StartsWith("A:", StringComparison.Ordinal) || (child && value.StartsWith("C:", StringComparison.Ordinal))) &&
                IsOrdinal(value.Substring(2), out _);
        }

        private static bool IsWeight(string value, out int weight)
        {
            int[] standard = { -3, -2, -1, 0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90,
                100, 106, 120, 140, 158, 200, 211 };
            // A leading sign is allowed, but the parsed value must appear in the fixed list.
            return int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out weight) &&
                standard.Contains(weight);
        }

        private static bool IsColor(string value, out int color)
        {
            // Accepts digits only, with a value from 0 through 256 inclusive.
            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out color) &&
                color >= 0 && color <= 256;
        }

        private static bool TryGeometry(string line, int version, out LeafPlanOp op, out string reason)
        {
            op = null;
            // Wraps the single line in a header and base line so that TryParse applies its full
            // rules, then returns the one op it yields. On failure, TryParse's reason passes
            // straight to the caller.
            if (!TryParse("LEAF_MUTATION_PLAN|" + version.ToString() + "\nBASE_SHA256|" + new string('0', 64) + "\n" + line,
                out LeafMutationPlan parsed, out reason)) return false;
            op = parsed.Ops[0];
            return true;
        }

        private static bool TryExtended(string[] f, int version, bool first, List<LeafPlanOp> preceding,
            out LeafPlanOp op, out string reason)
        {
            op = null;
            reason = "plan_syntax";
            string tag = f[0];
            switch (tag)
            {
                case "CLEARMODEL":
                    // CLEARMODEL takes no fields, exists only in version 3, and must be the first
                    // op line.
                    if (f.Length != 1 || version != 3 || !first) return false;
                    op = new LeafPlanOp(LeafPlanOpKind.ClearModel);
                    break;
                case "TRANSFORM":
                case "SETPOINTS":
                {
                    bool resetPlane = tag == "SETPOINTS";
                    // TRANSFORM has a tag, a handle and three geometry fields. SETPOINTS adds a
                    // '0' or '1' closed flag after the handle.
                    if (f.Length != 5 + (resetPlane ? 1 : 0) || !IsHex(f[1], 1, 16) ||
                        (resetPlane && f[2] != "0" && f[2] != "1")) return false;
                    bool restoreClosed = !resetPlane || f[2] == "1";
                    // The geometry fields are rebuilt as an ADD or ADDOPEN line on layer 0, so the
                    // point rules come from TryParse. For example, SETPOINTS|1A|0|0,0,1|0|0,0;5,0
                    // becomes ADDOPEN|0|0,0,1|0|0,0;5,0, which needs only two points. TRANSFORM
                    // always uses the closed form.
                    if (!TryGeometry((restoreClosed ? "ADD|0|" : "ADDOPEN|0|") + string.Join("|", f.Skip(2 + (resetPlane ? 1 : 0))),
                        version, out LeafPlanOp points, out reason)) return false;
                    op = new LeafPlanOp(resetPlane ? LeafPlanOpKind.SetPoints : LeafPlanOpKind.Transform, null,
                        points.Normal, points.Elevation, points.Points.ToArray(), null, null,
                        f[1].ToUpperInvariant(), null, null, null, restoreClosed);
                    break;
                }
                case "ADDCIRCLE":
                case "SETCIRCLE":
                case "ADDARC":
                case "SETARC":
                {
                    // The tag text selects the case: ADD forms take a layer, and SET forms take a
                    // hex handle that is stored in uppercase.
                    bool arc = tag.EndsWith("ARC", StringComparison.Ordinal);
                    bool add = tag.StartsWith("ADD", StringComparison.Ordinal);
                    double start = 0;
                    double end = 0;
                    // Circles take a center and a positive radius. Arcs add start and end values,
                    // each within ±3600 and differing by more than 1e-9.
                    if (f.Length != (arc ? 6 : 4) ||
                        (add ? !IsLayer(f[1]) : !IsHex(f[1], 1, 16)) || !TryVector(f[2], 3, out double[] center) ||
                        !TryNumber(f[3], out double radius) || radius <= 0 ||
                        (arc && (!TryNumber(f[4], out start) || !TryNumber(f[5], out end) ||
                        Math.Abs(start) > 3600 || Math.Abs(end) > 3600 || Math.Abs(start - end) <= 1e-9)))
                    {
                        return false;
                    }
                    op = new LeafPlanOp(arc ? (add ? LeafPlanOpKind.AddArc : LeafPlanOpKind.SetArc) :
                        (add ? LeafPlanOpKind.AddCircle : LeafPlanOpKind.SetCircle),
                        add ? f[1] : null, null, 0, null, null, null, add ? null : f[1].ToUpperInvariant(),
                        null, null, null, false, center, radius, start, end);
                    break;
                }
                case "RELAYER":
                    if (f.Length != 3 || !IsHex(f[1], 1, 16) || !IsLayer(f[2])) return false;
                    op = new LeafPlanOp(LeafPlanOpKind.Relayer, f[2], null, 0, null, null, null, f[1].ToUpperInvariant());
                    break;
                case "ADDINSERT":
                    // The fields are layer, name, insertion point, a rotation within ±3600, and a
                    // 3D scale whose components must all exceed 1e-9 in magnitude.
                    if (f.Length != 6 || !IsLayer(f[1]) || !IsName(f[2]) || !TryVector(f[3], 3, out double[] insertion) ||
                        !TryNumber(f[4], out double rotation) || Math.Abs(rotation) > 3600 ||
                        !TryVector(f[5], 3, out double[] insertScale) || insertScale.Any(v => Math.Abs(v) <= 1e-9)) return false;
                    op = new LeafPlanOp(LeafPlanOpKind.AddInsert, f[1], null, 0, null, insertion, null, null, f[2], null, null,
                        false, null, 0, 0, 0, rotation, insertScale);
                    break;
                case "ADDMLEADER":
                case "ADDDIMLINEAR":
                case "ADDDIMALIGNED":
                {
                    bool linear = tag == "ADDDIMLINEAR";
                    if (f.Length != (linear ? 7 : 6) || !IsLayer(f[1]) || !IsName(f[2]) ||
                        !TryVector(f[3], 3, out double[] primary) || !TryVector(f[4], 3, out double[] secondary))
                    {
                        return false;
                    }
                    if (tag == "ADDMLEADER")
                    {
                        // The text field must be nonempty and at most 2000 characters, counting a
                        // surrogate pair once. It cannot contain '|', because the line was split
                        // on that character.
                        if (f[5].Length == 0 || f[5].Count(ch => !char.IsLowSurrogate(ch)) > 2000)
                        {
                            return false;
                        }
                        op = new LeafPlanOp(LeafPlanOpKind.AddMLeader, f[1], null, 0, null, primary, secondary,
                            null, null, f[2], f[5]);
                    }
                    else
                    {
                        // Aligned dimensions have no rotation field and keep 0. Linear ones read
                        // it from f[6], within ±3600.
                        double dimRotation = 0;
                        if (!TryVector(f[5], 3, out double[] dimPoint) ||
                            (linear && (!TryNumber(f[6], out dimRotation) || Math.Abs(dimRotation) > 3600)))
                        {
                            return false;
                        }
                        op = new LeafPlanOp(linear ? LeafPlanOpKind.AddDimLinear : LeafPlanOpKind.AddDimAligned,
                            f[1], null, 0, null, primary, secondary, null, null, f[2], null, false, null, 0, 0, 0,
                            dimRotation, null, dimPoint);
                    }
                    break;
                }
                case "SETLINEWEIGHT":
                case "SETCOLOR":
                case "SETLINETYPE":
                    // The target may be an 'H:' handle or an 'A:' ordinal but not a 'C:'
                    // reference, and it is stored as written, without uppercasing.
                    if (f.Length != 3 || !IsReference(f[1])) return false;
                    // Properties the tag does not set keep these values, 256 for color and -1 for
                    // weight, so every op of these kinds carries all of them.
                    int color = 256;
                    int weight = -1;
                    if ((tag == "SETCOLOR" && !IsColor(f[2], out color)) ||
                        (tag == "SETLINEWEIGHT" && !IsWeight(f[2], out weight)) ||
                        (tag == "SETLINETYPE" && !IsName(f[2]))) return false;
                    op = new LeafPlanOp(tag == "SETCOLOR" ? LeafPlanOpKind.SetColor :
                        tag == "SETLINETYPE" ? LeafPlanOpKind.SetLinetype : LeafPlanOpKind.SetLineweight,
                        null, null, 0, null, null, null, f[1], null, null, null, false, null, 0, 0, 0, 0, null, null,
                        color, tag == "SETLINETYPE" ? f[2] : null, weight);
                    break;
                case "ADDGROUP":
                case "REMOVEGROUP":
                case "ADDBLOCKDEF":
                {
                    // Field counts are 2 for REMOVEGROUP, 3 for ADDGROUP and 4 for ADDBLOCKDEF.
                    // The name is in f[1], and members, when present, are in the last field.
                    if (f.Length != (tag == "REMOVEGROUP" ? 2 : tag == "ADDGROUP" ? 3 : 4) || !IsName(f[1])) return false;
                    string[] group = null;
                    double[] basePoint = null;
                    if (tag != "REMOVEGROUP")
                    {
                        group = f[f.Length - 1].Split(';');
                        // Members must be distinct, valid references. ADDGROUP needs at least two,
                        // while ADDBLOCKDEF needs at least one and may use 'C:' members.
                        if (group.Length < (tag == "ADDGROUP" ? 2 : 1) || group.Distinct().Count() != group.Length ||
                            group.Any(m => !IsReference(m, tag == "ADDBLOCKDEF"))) return false;
                        if (tag == "ADDBLOCKDEF")
                        {
                            // Each 'C:' member must match an earlier BLOCKCHILD of the same block
                            // through the ordinal's invariant text. So 'C:2' matches ordinal 2,
                            // but 'C:02' does not.
                            if (!TryVector(f[2], 3, out basePoint) || group.Any(m =>
                                m.StartsWith("C:", StringComparison.Ordinal) && !preceding.Any(p => p.Kind == LeafPlanOpKind.BlockChild &&
                                p.Name == f[1] && p.Ordinal.ToString(CultureInfo.InvariantCulture) == m.Substring(2))))
                            {
                                return false;
                            }
                        }
                    }
                    op = new LeafPlanOp(tag == "ADDGROUP" ? LeafPlanOpKind.AddGroup :
                        tag == "REMOVEGROUP" ? LeafPlanOpKind.RemoveGroup : LeafPlanOpKind.AddBlockDef,
                        null, null, 0, null, basePoint, null, null, f[1], null, null, false, null, 0, 0, 0, 0, null, null,
                        256, null, -1, group);
                    break;
                }
                case "BLOCKCHILD":
                {
                    // The layout is name, placement, kind, layer, geometry fields, and finally
                    // color, linetype name and weight as the last three. A placement already used
                    // for the same block name is rejected.
                    if (f.Length < 10 || !IsName(f[1]) || !IsOrdinal(f[2], out int placement) || !IsLayer(f[4]) ||
                        !IsColor(f[f.Length - 3], out color) || !IsName(f[f.Length - 2]) || !IsWeight(f[f.Length - 1], out weight) ||
                        preceding.Any(p => p.Kind == LeafPlanOpKind.BlockChild && p.Name == f[1] && p.Ordinal == placement))
                    {
                        return false;
                    }
                    // LWPOLYLINE requires exactly 12 fields with a '0' or '1' closed flag in f[5].
                    // Any other kind yields null and fails.
                    string kind = f[3] == "LINE" ? "ADDLINE" : f[3] == "CIRCLE" ? "ADDCIRCLE" :
                        f[3] == "ARC" ? "ADDARC" : f[3] == "LWPOLYLINE" && f.Length == 12 && (f[5] == "0" || f[5] == "1") ? (f[5] == "1" ? "ADD" : "ADDOPEN") : null;
                    if (kind == null) return false;
                    // The geometry fields lie between the skipped prefix and the last three. For
                    // example, BLOCKCHILD|B|0|LINE|0|0,0,0|1,0,0|256|L1|-1 has 10 fields, skips 5,
                    // takes 2, and builds ADDLINE|0|0,0,0|1,0,0.
                    int geometryTokens = f[3] == "LWPOLYLINE" ? 6 : 5;
                    if (!TryGeometry(kind + "|" + f[4] + "|" + string.Join("|", f.Skip(geometryTokens).Take(f.Length - geometryTokens - 3)),
                        version, out LeafPlanOp geometry, out reason)) return false;
                    // The parsed geometry op is kept nested inside the child op, alongside the
                    // child's own color, linetype and weight.
                    op = new LeafPlanOp(LeafPlanOpKind.BlockChild, f[4], null, 0, null, null, null, null,
                        f[1], null, null, false, null, 0, 0, 0, 0, null, null, color, f[f.Length - 2], weight, null,
                        placement, geometry);
                    break;
                }
                default:
                    reason = "plan_op_not_supported";
                    return false;
            }
            reason = null;
            return true;
        }

        private static bool IsLayer(string value)
        {
            // Allows 1 to 64 ASCII letters, digits, underscores, dots, hyphens, dollar signs or
            // spaces, so none of the plan's separators '|', ';' or ',' can appear.
            return value.Length >= 1 && value.Length <= 64 && value.All(c =>
                (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || "_.-$ ".IndexOf(c) >= 0);
        }

        private static bool TryNumber(string text, out double value)
        {
            value = 0;
            // The character filter rejects spaces, commas and words such as NaN before parsing.
            // Parsed values must be finite and within ±1e9.
            if (text.Length < 1 || text.Length > 32 || !text.All(c => "0123456789+-.eE".IndexOf(c) >= 0) ||
                !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1e9)
            {
                return false;
            }
            return true;
        }

        private static bool TryVector(string text, int dimensions, out double[] vector)
        {
            vector = null;
            // Splits on commas and requires exactly the given number of parts, each a valid number
            // from TryNumber.
            string[] parts = text.Split(',');
            if (parts.Length != dimensions)
            {
                return false;
            }
            double[] parsed = new double[dimensions];
            for (int i = 0; i < dimensions; i++)
            {
                if (!TryNumber(parts[i], out parsed[i]))
                {
                    return false;
                }
            }
            vector = parsed;
            return true;
        }
    }
}

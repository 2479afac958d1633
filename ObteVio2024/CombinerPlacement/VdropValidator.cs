/*
 * Checks DC voltage drop for one combiner after placement and words the results for reporting.
 * Validate takes the group's longest string as the worst case for voltage, computes a current from
 * the options, picks string and trunk gauges (optionally through an IWireGaugeProvider), looks up
 * their resistance with WireResistivityLookup, and has NecCitation.VoltageDrop compute the
 * string-side and trunk percentages, collecting budget and hard-limit warnings along the way. The
 * other members are stateless helpers that filter drawn or placed combiners against HardLimitPct
 * and build the single-line LEAFCOMBINERAUTO messages for over-limit, within-limit and unchecked
 * cases.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using ObteVio.CableSizing;
using ObteVio.Engineering;

namespace ObteVio.CombinerPlacement
{
    /// <summary>Post-placement voltage-drop check for a combiner.</summary>
    public static class VdropValidator
    {
        /// <summary>Hard limit on total DC voltage drop, in percent — a combiner over this must be upsized or split.</summary>
        public const double HardLimitPct = 3.0;

        /// <summary>
        /// Warnings is always created; StringSide and Trunk are only assigned once their gauge
        /// resolves, so an early return leaves one or both unassigned.
        /// </summary>
        public struct Result
        {
            public NecCitation StringSide;
            public NecCitation Trunk;
            public List<string> Warnings;
        }

        /// <summary>
        /// Passes no gauge provider, so the gauges configured in options are used as they are.
        /// </summary>
        public static Result Validate(
            CombinerGroup group, int l1Number, XY combinerLocation, XY l2Location,
            CombinerPlacementOptions options)
            => Validate(group, l1Number, combinerLocation, l2Location, options, null);

        /// <summary>
        /// Passes no length overrides, so home-run and trunk lengths come from the geometric
        /// estimates.
        /// </summary>
        public static Result Validate(
            CombinerGroup group, int l1Number, XY combinerLocation, XY l2Location,
            CombinerPlacementOptions options, IWireGaugeProvider wireProvider)
            => Validate(group, l1Number, combinerLocation, l2Location, options, wireProvider, null, null);

        /// <summary>
        /// Optional overrides replace the geometric estimates with values measured from the as-drawn wire:
        /// <paramref name="worstHomeRunOverrideFt"/> is the longest per-string homerun the group actually
        /// walks, <paramref name="trunkLengthOverrideFt"/> is the actual combiner→L2 polyline length.
        /// </summary>
        public static Result Validate(
            CombinerGroup group, int l1Number, XY combinerLocation, XY l2Location,
            CombinerPlacementOptions options, IWireGaugeProvider wireProvider,
            double? worstHomeRunOverrideFt, double? trunkLengthOverrideFt)
        {
            var r = new Result { Warnings = new List<string>() };

            // A null group short-circuits before Strings is read; either case returns with one
            // CRITICAL warning and no citations.
            if (group == null || group.Strings.Count == 0)
            {
                r.Warnings.Add($"CRITICAL combiner #{l1Number}: no strings assigned.");
                return r;
            }

            // The string with the most panels sets the voltage and, on the SolarEdge path, the
            // current, as the worst case for the whole group.
            int maxPanels = 0;
            for (int i = 0; i < group.Strings.Count; i++)
            {
                int c = group.Strings[i].PanelCount;
                if (c > maxPanels) maxPanels = c;
            }

            double voltageV, currentA;
            // Both bus voltage and panel Pmax must be positive; otherwise even a SolarEdge design
            // falls to the Vmp/Isc branch. Example: 20 panels × 400 W / 400 V × 1.25 = 25 A at 400
            // V.
            if (options.IsSolarEdge && options.SolarEdgeBusVoltageV > 0 && options.PanelPmaxW > 0)
            {
                voltageV = options.SolarEdgeBusVoltageV;
                currentA = maxPanels * options.PanelPmaxW / options.SolarEdgeBusVoltageV * 1.25;
            }
            else
            {
                // Current here does not depend on panel count: Isc 10 A gives 12.5 A, while 28
                // panels at 40 V Vmp give 1120 V.
                currentA = options.PanelIscA * 1.25;
                voltageV = maxPanels * options.PanelVmpV;
            }

            // Reached when the group has zero-panel strings or Vmp is not positive on the generic
            // path; continuing would divide by a zero or negative voltage in the percentage.
            if (voltageV <= 0)
            {
                r.Warnings.Add(FormattableString.Invariant($"CRITICAL combiner #{l1Number}: cannot compute string voltage (PanelVmpV={options.PanelVmpV:F1}, panels/string={maxPanels}{(options.IsSolarEdge ? ", SE busV=" + options.SolarEdgeBusVoltageV.ToString("F1", CultureInfo.InvariantCulture) : "")})."));
                return r;
            }

            // String-side Vdrop uses the FARTHEST-OUT string's home run in THIS combiner's group.
            double worstHomeRunFt = 0;
            int worstStringNumber = 0;
            // With an override, worstStringNumber stays 0, which later selects the "row-exit
            // routed worst case" wording instead of a string number.
            if (worstHomeRunOverrideFt.HasValue && worstHomeRunOverrideFt.Value > 0)
            {
                worstHomeRunFt = worstHomeRunOverrideFt.Value;
            }
            else
            {
                for (int i = 0; i < group.Strings.Count; i++)
                {
                    double len = CombinerPositioner.HomeRunLength(group.Strings[i], combinerLocation);
                    if (len > worstHomeRunFt)
                    {
                        worstHomeRunFt = len;
                        worstStringNumber = group.Strings[i].StringNumber;
                    }
                }
            }

            // A provider's pick replaces the configured gauge only when it returns a non-empty
            // label.
            string stringGauge = options.StringWireGauge;
            if (wireProvider != null)
            {
                string picked = wireProvider.PickStringHomerunGauge(worstHomeRunFt, currentA, voltageV);
                if (!string.IsNullOrEmpty(picked)) stringGauge = picked;
            }

            // The lookup returns 0 for an unknown or malformed label, which ends validation before
            // any citation is made.
            double ohmsPerFt1000Str = WireResistivityLookup.DcOhmsPer1000Ft(stringGauge);
            if (ohmsPerFt1000Str <= 0)
            {
                r.Warnings.Add($"CRITICAL combiner #{l1Number}: unrecognized StringWireGauge '{stringGauge ?? "<null>"}'.");
                return r;
            }

            r.StringSide = NecCitation.VoltageDrop(currentA, worstHomeRunFt, ohmsPerFt1000Str, voltageV);
            string stringDesc = worstStringNumber > 0 ? $"string #{worstStringNumber}" : "row-exit routed worst case";
            r.StringSide.ShortDescription = FormattableString.Invariant(
                $"String-side Vdrop (worst case: {stringDesc}, home run {worstHomeRunFt:F1} ft on {stringGauge}) - combiner #{l1Number}");

            // The string-side budget warning is advisory; validation carries on to the trunk
            // either way.
            double stringPct = r.StringSide.Result;
            if (stringPct > options.StringMaxVdropPct)
                r.Warnings.Add(FormattableString.Invariant($"Combiner #{l1Number}: string-side Vdrop {stringPct:F2}% exceeds budget {options.StringMaxVdropPct:F2}% ({stringDesc}, {worstHomeRunFt:F0} ft)."));

            // A non-positive override is ignored and the straight-line distance from the combiner
            // to the L2 is used instead.
            double trunkLengthFt = trunkLengthOverrideFt.HasValue && trunkLengthOverrideFt.Value > 0
                ? trunkLengthOverrideFt.Value
                : combinerLocation.DistanceTo(l2Location);
            // The trunk carries every string in the group at the per-string current, e.g. 16
            // strings × 12.5 A = 200 A.
            double combinerCurrentA = currentA * group.Strings.Count;
            string trunkGauge = options.TrunkWireGauge;
            if (wireProvider != null)
            {
                string picked = wireProvider.PickTrunkGauge(trunkLengthFt, combinerCurrentA, voltageV);
                if (!string.IsNullOrEmpty(picked)) trunkGauge = picked;
            }

            // Returning here leaves StringSide filled but Trunk unassigned, so callers may receive
            // a partial result.
            double ohmsPerFt1000Trunk = WireResistivityLookup.DcOhmsPer1000Ft(trunkGauge);
            if (ohmsPerFt1000Trunk <= 0)
            {
                r.Warnings.Add($"CRITICAL combiner #{l1Number}: unrecognized TrunkWireGauge '{trunkGauge ?? "<null>"}'.");
                return r;
            }

            r.Trunk = NecCitation.VoltageDrop(combinerCurrentA, trunkLengthFt, ohmsPerFt1000Trunk, voltageV);
            r.Trunk.ShortDescription = FormattableString.Invariant(
                $"Trunk Vdrop (combiner #{l1Number} → L2 {group.L2Number}, {trunkLengthFt:F1} ft on {trunkGauge}, {group.Strings.Count} strings @ {currentA:F1} A each)");

            double trunkPct = r.Trunk.Result;
            if (trunkPct > options.TrunkMaxVdropPct)
                r.Warnings.Add(FormattableString.Invariant($"Combiner #{l1Number}: trunk Vdrop {trunkPct:F2}% exceeds budget {options.TrunkMaxVdropPct:F2}% ({trunkLengthFt:F0} ft on {trunkGauge})."));

            // The hard limit is tested first, so a total above 3% gets only the CRITICAL line; the
            // softer budget warning fires only for totals between TotalMaxVdropPct and 3%.
            double totalPct = stringPct + trunkPct;
            if (totalPct > HardLimitPct)
                r.Warnings.Add(FormattableString.Invariant($"CRITICAL combiner #{l1Number}: total DC Vdrop {totalPct:F2}% exceeds 3% hard limit (string {stringPct:F2}% + trunk {trunkPct:F2}%). Upsize trunk wire or split combiner."));
            else if (totalPct > options.TotalMaxVdropPct)
                r.Warnings.Add(FormattableString.Invariant($"Combiner #{l1Number}: total DC Vdrop {totalPct:F2}% exceeds budget {options.TotalMaxVdropPct:F2}% (within hard 3% limit)."));

            return r;
        }

        /// <summary>
        /// Of <paramref name="combiners"/>, those whose drawn total is over <see cref="HardLimitPct"/>.
        /// </summary>
        public static List<CombinerDrawnVdrop> DrawnOverHardLimit(IEnumerable<CombinerDrawnVdrop> combiners)
        {
            // The comparison is strictly greater, so a total of exactly 3.00% is not reported as
            // over; null input and null entries are skipped.
            var over = new List<CombinerDrawnVdrop>();
            if (combiners == null) return over;
            foreach (var c in combiners)
                if (c != null && c.TotalPct > HardLimitPct) over.Add(c);
            return over;
        }

        /// <summary>Of <paramref name="combiners"/>, those whose voltage drop could not be determined.</summary>
        public static List<CombinerDrawnVdrop> DrawnUnchecked(IEnumerable<CombinerDrawnVdrop> combiners)
        {
            // Collects combiners whose DropKnown flag is false, skipping null entries.
            var unknown = new List<CombinerDrawnVdrop>();
            if (combiners == null) return unknown;
            foreach (var c in combiners)
                if (c != null && !c.DropKnown) unknown.Add(c);
            return unknown;
        }

        /// <summary>The not-checked line, worded in the same voice as the over and within lines.</summary>
        public static string FormatUncheckedLine(IReadOnlyList<CombinerDrawnVdrop> unknown)
        {
            // The count printed is the number of non-null entries, not the list's length.
            var numbers = new List<string>();
            if (unknown != null)
                foreach (var c in unknown)
                    if (c != null) numbers.Add("#" + c.L1Number.ToString(CultureInfo.InvariantCulture));
            return "LEAFCOMBINERAUTO: could not check " + numbers.Count.ToString(CultureInfo.InvariantCulture)
                + " combiner(s) against the " + HardLimitPct.ToString("0.##", CultureInfo.InvariantCulture)
                + "% voltage-drop limit because a string homerun or trunk was not matched or sized: " + string.Join(", ", numbers) + ".";
        }

        /// <summary>
        /// Total percent formatted to 2 decimals, rounded up, so a total over the hard limit never prints
        /// at or below it. Rounds to 6 decimals first to absorb floating-point dust.
        /// </summary>
        public static string FormatOverPct(double pct)
        {
            // Rounding to 6 places before Ceiling keeps dust such as 123.00000000000001 from
            // turning 1.23 into 1.24; 2.004 becomes 200.4, rises to 201 and prints "2.01".
            double twoDecRaised = Math.Ceiling(Math.Round(pct * 100.0, 6));
            // A total barely over 3, such as 3.000000001, rounds to 300 and would print "3.00";
            // forcing 301 makes it print "3.01" so it never reads as within the limit.
            if (pct > HardLimitPct && twoDecRaised <= 300.0) twoDecRaised = 301.0;
            return (twoDecRaised / 100.0).ToString("F2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The over-limit line: names each over combiner and its total.
        /// </summary>
        public static string FormatOverLimitLine(IReadOnlyList<CombinerDrawnVdrop> over)
        {
            // Each part pairs the combiner number with its rounded-up total, e.g. "#4 3.01%".
            var parts = new List<string>();
            if (over != null) foreach (var c in over) if (c != null) parts.Add("#" + c.L1Number.ToString(CultureInfo.InvariantCulture) + " " + FormatOverPct(c.TotalPct) + "%");
            return "LEAFCOMBINERAUTO: placed with " + parts.Count.ToString(CultureInfo.InvariantCulture) + " combiner(s) over the "
                + HardLimitPct.ToString("0.##", CultureInfo.InvariantCulture) + "% voltage-drop limit: " + string.Join(", ", parts) + ".";
        }

        /// <summary>
        /// Total is the SUM OF TWO INDEPENDENTLY COMPUTED VALUES: StringSide uses per-string home-run lengths and the
        /// string gauge; Trunk uses combiner-to-L2 length and trunk gauge.
        /// </summary>
        public static double TotalPct(PlacedCombiner combiner)
            => combiner == null ? 0.0 : (combiner.StringSideVdrop?.Result ?? 0.0) + (combiner.TrunkVdrop?.Result ?? 0.0);

        /// <summary>
        /// Of <paramref name="combiners"/>, only those whose total is over the hard limit.
        /// </summary>
        public static List<PlacedCombiner> OverHardLimit(IEnumerable<PlacedCombiner> combiners)
        {
            // Uses TotalPct, so a combiner missing one citation counts that side as 0%.
            var over = new List<PlacedCombiner>();
            if (combiners == null) return over;
            foreach (var c in combiners)
                if (c != null && TotalPct(c) > HardLimitPct) over.Add(c);
            return over;
        }

        /// <summary>
        /// The over-limit line for placed combiners: names each and its total.
        /// </summary>
        public static string FormatOverLimitLine(IReadOnlyList<PlacedCombiner> over)
        {
            var parts = new List<string>();
            if (over != null) foreach (var c in over) parts.Add("#" + c.L1Number.ToString(CultureInfo.InvariantCulture) + " " + FormatOverPct(TotalPct(c)) + "%");
            return "LEAFCOMBINERAUTO: placed with " + parts.Count.ToString(CultureInfo.InvariantCulture) + " combiner(s) over the "
                + HardLimitPct.ToString("0.##", CultureInfo.InvariantCulture) + "% voltage-drop limit: " + string.Join(", ", parts) + ".";
        }

        /// <summary>
        /// The opposite of the over-limit line: all combiners are within the hard limit; names the worst one
        /// with its string + trunk total.
        /// </summary>
        public static string FormatWithinLimitLine(IReadOnlyList<CombinerDrawnVdrop> drawn)
        {
            // Strict greater-than keeps the first combiner on ties when choosing the worst one.
            CombinerDrawnVdrop worst = null;
            if (drawn != null) foreach (var c in drawn) if (c != null && (worst == null || c.TotalPct > worst.TotalPct)) worst = c;
            string limit = HardLimitPct.ToString("0.##", CultureInfo.InvariantCulture);
            // A null or empty list, or one with only null entries, yields the nothing-to-check
            // line instead of naming a worst combiner.
            if (worst == null) return "LEAFCOMBINERAUTO: no drawn combiner trunks to check against the " + limit + "% voltage-drop limit.";
            // The count printed is drawn.Count, and the worst combiner's total is printed as is,
            // not rounded up as in FormatOverPct.
            return "LEAFCOMBINERAUTO: all " + drawn.Count.ToString(CultureInfo.InvariantCulture)
                + " combiner(s) within the " + limit + "% voltage-drop limit; worst is #"
                + worst.L1Number.ToString(CultureInfo.InvariantCulture) + " at " + worst.TotalPct.ToString("F2", CultureInfo.InvariantCulture)
                + "% (string " + worst.WorstStringPct.ToString("F2", CultureInfo.InvariantCulture) + "% + trunk " + worst.TrunkPct.ToString("F2", CultureInfo.InvariantCulture)
                + "%, " + worst.TrunkGauge + ").";
        }
    }
}

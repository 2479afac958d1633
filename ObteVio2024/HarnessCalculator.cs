using System;

namespace ObteVio
{
    /// <summary>
    /// Input to <see cref="HarnessCalculator.Plan"/>.
    /// </summary>
    public class HarnessStringInput
    {
        /// <summary>Number of PV modules on the string.</summary>
        public int ModuleCount { get; set; }

        /// <summary>Module pitch along the row in metres.</summary>
        public double ModulePitchM { get; set; }

        /// <summary>Distance from the string's start to its trunk tap, in metres.
        /// For an end-of-row harness this is 0 (the trunk lands at the home-run
        /// end). For a parallel trunk, the tap is mid-string.</summary>
        public double TrunkTapFromStartM { get; set; }

        /// <summary>String current in amps used to pick AWG.</summary>
        public double StringMaxAmps { get; set; }

        /// <summary>Whether this string sits in a tracker row (enables parallel-trunk /
        /// motor harnesses).</summary>
        public bool IsTrackerRow { get; set; }

        /// <summary>What harness shape the caller wants. The calculator validates
        /// it (e.g. parallel-trunk and motor require IsTrackerRow=true) and throws
        /// if it is not applicable.</summary>
        public HarnessType RequestedType { get; set; }
    }

    /// <summary>
    /// Concrete harness plan: type + connector count + per-module cable lengths.
    /// </summary>
    public class HarnessSpec
    {
        /// <summary>
        /// Always equals the RequestedType from the input, because the calculator rejects any
        /// combination it cannot build.
        /// </summary>
        public HarnessType Type { get; set; }

        /// <summary>Module count for end-of-row / parallel-trunk; 1 for motor.</summary>
        public int Connectors { get; set; }

        /// <summary>AWG of the PV wire selected by ampacity.</summary>
        public int CableGaugeAwg { get; set; }

        /// <summary>Per-module cable lengths in metres, indexed 0..N-1.
        /// Each entry is the distance from that module's connector back to
        /// the trunk tap.</summary>
        public double[] ModuleDropLengthsM { get; set; } = Array.Empty<double>();

        /// <summary>Sum of all drop lengths in metres.</summary>
        public double TotalCableLengthM { get; set; }
    }

    /// <summary>
    /// Plans solar-harness cable drops for one string.
    /// Pure logic class — no I/O, no AutoCAD API.
    /// </summary>
    public static class HarnessCalculator
    {
        // Ampacity ladder, smallest to largest; each entry: max amps in conductor + AWG.
        private static readonly (double MaxAmps, int AwgNumber)[] AmpacityLadder =
        {
            (30.0, 10),
            (55.0, 8),
            (75.0, 6),
            (95.0, 4),
            (130.0, 2),
        };

        /// <summary>
        /// Picks the smallest PV-wire gauge in the ampacity ladder whose
        /// ampacity is at or above <paramref name="amps"/>.
        /// </summary>
        private static int SelectGauge(double amps)
        {
            // The ladder is ordered by ascending MaxAmps, and the first entry that fits wins.
            // Example: 40 A skips 30 and returns 8 AWG.
            foreach (var (max, awg) in AmpacityLadder)
            {
                // The bound is inclusive: exactly 30.0 A still gets 10 AWG. Zero amps also gets 10
                // AWG.
                if (amps <= max)
                    return awg;
            }
            // Anything above 130 A has no gauge in the ladder and is treated as an error, not
            // clamped to the largest size.
            throw new InvalidOperationException(
                $"String current {amps:F1} A exceeds the largest supported " +
                $"PV-wire gauge in the ampacity ladder ({AmpacityLadder[AmpacityLadder.Length - 1].MaxAmps} A). " +
                "Split the string or use a combiner.");
        }

        /// <summary>
        /// Plans a harness of the requested shape after validating it against
        /// the row type and selecting the wire gauge.
        /// </summary>
        /// <exception cref="ArgumentNullException">If <paramref name="input"/> is null.</exception>
        /// <exception cref="ArgumentException">If input has invalid module count, pitch, or amps.</exception>
        public static HarnessSpec Plan(HarnessStringInput input)
        {
            // TrunkTapFromStartM is not validated. A negative or beyond-the-row tap is accepted,
            // because Math.Abs keeps every drop non-negative.
            if (input == null)
                throw new ArgumentNullException(nameof(input));
            if (input.ModuleCount <= 0)
                throw new ArgumentException("ModuleCount must be > 0.", nameof(input));
            if (input.ModulePitchM <= 0)
                throw new ArgumentException("ModulePitchM must be > 0.", nameof(input));
            if (input.StringMaxAmps < 0)
                throw new ArgumentException("StringMaxAmps cannot be negative.", nameof(input));

            // Combo guards must run BEFORE SelectGauge so a requested harness shape
            // that can't be done on this row reports the shape mismatch rather than
            // an unrelated top-of-ladder ampacity error.
            RejectUnsupportedCombos(input);
            // Ladder errors are InvalidOperationException, not ArgumentException, so callers that
            // catch only argument errors will not see them.
            var gauge = SelectGauge(input.StringMaxAmps);

            switch (input.RequestedType)
            {
                case HarnessType.EndOfRow:
                    return PlanEndOfRow(input, gauge);

                case HarnessType.ParallelTrunk:
                    // Per-module cable lengths are unaffected (the trunk is wired
                    // in parallel at the trunk tap); only the shape is flagged.
                    return PlanParallelTrunk(input, gauge);

                case HarnessType.Motor:
                    return PlanMotor(input, gauge);

                // Reached for enum values outside the three handled shapes, including values cast
                // from integers.
                default:
                    throw new InvalidOperationException(
                        $"Unsupported HarnessType '{input.RequestedType}'.");
            }
        }

        /// <summary>
        /// Throws if the requested harness combination is impossible
        /// (ParallelTrunk or Motor on a fixed-tilt row).
        /// </summary>
        private static void RejectUnsupportedCombos(HarnessStringInput input)
        {
            // Tracker rows accept every shape, so only fixed-tilt rows are checked below.
            if (input.IsTrackerRow)
            {
                return;
            }

            if (input.RequestedType == HarnessType.ParallelTrunk)
            {
                throw new InvalidOperationException(
                    "Parallel trunk harness requires a tracker row - fixed-tilt rows " +
                    "lack the interior conduit path for in-row parallel taps.");
            }
            if (input.RequestedType == HarnessType.Motor)
            {
                throw new InvalidOperationException(
                    "Motor harness only applies to tracker rows (no slew drive on a " +
                    "fixed-tilt system).");
            }
        }

        /// <summary>
        /// Plans an end-of-row harness: one connector per module, each dropping
        /// the distance from the module's position to the trunk tap.
        /// </summary>
        private static HarnessSpec PlanEndOfRow(HarnessStringInput input, int awg)
        {
            var pitch = input.ModulePitchM;
            var tapPos = input.TrunkTapFromStartM;
            var n = input.ModuleCount;

            var drops = new double[n];
            double totalForRow = 0.0;
            for (int i = 0; i < n; i++)
            {
                // Module i is placed at i × pitch from the start. Example: pitch 2 m, tap 3 m, 4
                // modules give drops 3, 1, 1, 3, totalling 8 m.
                var modulePos = i * pitch;
                var dropLength = Math.Abs(modulePos - tapPos);
                drops[i] = dropLength;
                totalForRow += dropLength;
            }

            return new HarnessSpec
            {
                Type = HarnessType.EndOfRow,
                Connectors = n,
                CableGaugeAwg = awg,
                ModuleDropLengthsM = drops,
                TotalCableLengthM = totalForRow,
            };
        }

        /// <summary>
        /// Parallel-trunk harness: same per-module lengths as end-of-row, but
        /// flagged with the parallel-trunk type.
        /// </summary>
        private static HarnessSpec PlanParallelTrunk(HarnessStringInput input, int awg)
        {
            // Reuses the end-of-row drops unchanged and only re-tags the type. Any change to the
            // end-of-row lengths also changes parallel-trunk lengths.
            var spec = PlanEndOfRow(input, awg);
            spec.Type = HarnessType.ParallelTrunk;
            return spec;
        }

        /// <summary>
        /// Motor-harness variant: a single connector with a single drop length
        /// computed from the string midpoint.
        /// </summary>
        private static HarnessSpec PlanMotor(HarnessStringInput input, int awg)
        {
            // ModuleCount is at least 1, so the midpoint is never negative. A single module gives
            // a midpoint of 0.
            var pitch = input.ModulePitchM;
            // Motor sits at the slew-drive center, approximated as the
            // string midpoint.
            var mid = (input.ModuleCount - 1) * 0.5 * pitch;
            // The trunk tap is offset from module 0 by TrunkTapFromStartM, so
            // the motor drop is the midpoint minus that tap.
            var dropLength = Math.Abs(mid - input.TrunkTapFromStartM);

            var spec = new HarnessSpec
            {
                Type = HarnessType.Motor,
                Connectors = 1,
                CableGaugeAwg = awg,
                ModuleDropLengthsM = new[] { dropLength },
                TotalCableLengthM = dropLength,
            };
            // A single drop. Example: 10 modules at 2 m give a midpoint of 9 m, and a tap at 0
            // gives a 9 m drop and a 9 m total.
            return spec;
        }
    }
}

using System;

namespace ObteVio
{
    /// <summary>
    /// Pure MPPT-letter derivation. No AutoCAD dependency; driven entirely by
    /// (stringNumber, numMppt, stringPerMppt) supplied by the caller.
    /// </summary>
    public static class CircuitNumberMath
    {
        /// <summary>
        /// Output wrapper for ComputeMpptLetter.
        /// - Success=true: MpptLetter holds 'a' + (mpptGroup) clamped to [0, numMppt-1].
        /// - Success=false: ErrorMessage names the missing topology and tells the
        ///   operator where to populate it.
        /// </summary>
        public sealed class MpptLetterResult
        {
            public bool Success { get; set; }
            public int MpptGroup { get; set; }
            public char MpptLetter { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Computes the MPPT group and letter for a string number from the MPPT
        /// count and strings per MPPT, which are the source of truth for the
        /// inverter topology.
        /// </summary>
        public static MpptLetterResult ComputeMpptLetter(int stringNumber, int numMppt, int numStringPerMppt)
        {
            // The letter defaults to 'a' so that failed results still carry a printable letter.
            var result = new MpptLetterResult { MpptLetter = 'a' };
            if (numMppt <= 0 || numStringPerMppt <= 0)
            {
                result.Success = false;
                result.ErrorMessage = $"Per-drawing inverter topology is incomplete (NumMppt={numMppt}, " +
                    $"StringPerMppt={numStringPerMppt}). Both must be > 0. " +
                    "Open Hardware Setup and confirm the inverter SKU has populated MPPT count and strings per MPPT, then save the drawing so the values persist into per-DWG properties.";
                return result;
            }
            // mpptGroup = ((stringNumber - 1) % (NumMppt * NumStringPerMppt)) / NumStringPerMppt,
            // clamped to the valid MPPT range.
            int totalSlotsPerCycle = numMppt * numStringPerMppt;
            int offset = (stringNumber - 1) % totalSlotsPerCycle;
            // Negative string numbers give a negative remainder in C#, so string numbers of 0 or
            // less map to the first MPPT.
            if (offset < 0) offset = 0;
            int mpptGroup = offset / numStringPerMppt;
            if (mpptGroup > numMppt - 1) mpptGroup = numMppt - 1;
            result.Success = true;
            result.MpptGroup = mpptGroup;
            // 97 is 'a', so group 0 maps to 'a', group 1 to 'b', and so on.
            result.MpptLetter = Convert.ToChar(97 + mpptGroup);
            return result;
        }
    }
}

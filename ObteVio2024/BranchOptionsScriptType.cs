/*
 * Validates and applies Branch Options settings one keyword at a time. TryApply copies the current
 * values into a new object and picks a branch by the upper-cased key. Each known branch swaps in
 * its own error text and writes the parsed value only after its checks pass, so the caller's
 * object is never changed. Describe renders the values, including the derived Capacity, as one
 * invariant-culture line.
 */
using System;
using System.Globalization;
using ObteVio.Engineering;

namespace ObteVio
{
    // Branch Options values, applied keyword by keyword through one
    // parse-or-refuse rule. Refusal always returns false with a human
    // error.
    public sealed class BranchOptionsValues
    {
        /// <summary>
        /// TryApply accepts this only as an integer in 1..100.
        /// </summary>
        public int StringLength { get; set; }
        /// <summary>
        /// TryApply accepts this and StringsPerMppt only as integers in 1..32.
        /// </summary>
        public int Mppt { get; set; }
        public int StringsPerMppt { get; set; }
        /// <summary>
        /// Inverter and Module are stored trimmed, holding 1..200 characters.
        /// </summary>
        public string Inverter { get; set; }
        public string Module { get; set; }
        /// <summary>
        /// TryApply accepts only values in 1..1500.
        /// </summary>
        public double Pmp { get; set; }
        // Maximum panel gap in 1..1000.
        public double MaxPanelGap { get; set; }
        /// <summary>
        /// Once set through TryApply, this holds exactly "Roof" or "Ground", whatever casing the
        /// input had.
        /// </summary>
        public string Installation { get; set; }
        // Edition as its stored word ("2017"/"2020"/"2023"/"None").
        public string NecEdition { get; set; }
        /// <summary>
        /// Computed on each read and never stored, e.g. Mppt 4 and StringsPerMppt 2 give 8.
        /// </summary>
        public int Capacity { get { return Mppt * StringsPerMppt; } }
    }

    public static class BranchOptionsScript
    {
        // Apply ONE "KEY=value" (keys case-insensitive). current null =
        // validation only, always refused; non-null = validate AND write
        // into the returned next values. Refusal returns false with a
        // human error.
        public static bool TryApply(BranchOptionsValues current, string key,
            string value, out BranchOptionsValues next, out string error)
        {
            // A fresh object is always built, so the caller's values are never changed; the
            // defaults made for a null current are never written to, since every known key refuses
            // first.
            var n = current == null ? new BranchOptionsValues() : new BranchOptionsValues {
                StringLength = current.StringLength, Mppt = current.Mppt,
                StringsPerMppt = current.StringsPerMppt,
                Inverter = current.Inverter, Module = current.Module,
                Pmp = current.Pmp, MaxPanelGap = current.MaxPanelGap,
                Installation = current.Installation,
                NecEdition = current.NecEdition };
            // next is assigned before any check, so on refusal the caller still receives an
            // unchanged copy of current.
            next = n;
            // The diagnostic shows the raw offending key with controls as
            // spaces.
            string diagKey = key ?? "<null>";
            {
                // A key of "Mp\tpt" shows as "Mp pt" in the message, and a null key shows as
                // "<null>".
                var cleaned = new System.Text.StringBuilder(diagKey.Length);
                foreach (var ch in diagKey)
                    cleaned.Append(char.IsControl(ch) ? ' ' : ch);
                diagKey = cleaned.ToString();
            }
            // This generic text remains only for unknown keys; each known branch replaces it
            // before its check.
            error = "Key \"" + diagKey + "\" must be StringLength (1..100), "
                  + "Mppt (1..32), StringsPerMppt (1..32), Inverter or Module "
                  + "(1..200 characters, no controls), Pmp (1..1500), "
                  + "MaxPanelGap (1..1000), or Installation (Roof or Ground).";
            // A null key becomes the empty string, which matches no branch and is refused.
            string k = (key ?? "").ToUpperInvariant();
            if (k == "STRINGLENGTH" || k == "MPPT" || k == "STRINGSPERMPPT")
            {
                int upper = k == "STRINGLENGTH" ? 100 : 32;
                error = (k == "STRINGLENGTH" ? "StringLength"
                       : k == "MPPT" ? "Mppt" : "StringsPerMppt")
                      + " must be an integer in 1.."
                      + upper.ToString(CultureInfo.InvariantCulture) + ".";
                // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " +7"
                // gives 7. "-1" parses but fails the lower bound, and "33" for Mppt fails the
                // upper bound of 32.
                if (current == null || !int.TryParse(value,
                    NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out int count) || count < 1 || count > upper)
                    return false;
                if (k == "STRINGLENGTH")
                    next.StringLength = count;
                else if (k == "MPPT")
                    next.Mppt = count;
                else
                    next.StringsPerMppt = count;
            }
            else if (k == "INVERTER" || k == "MODULE")
            {
                error = (k == "INVERTER" ? "Inverter" : "Module")
                      + " must contain 1..200 trimmed characters and no control"
                      + " characters.";
                // Length is judged on the trimmed text but control characters on the raw value, so
                // " ABC\t" trims to a valid three characters yet is refused for its tab.
                string t = (value ?? "").Trim();
                if (current == null || t.Length < 1 || t.Length > 200)
                    return false;
                foreach (char c in value ?? "")
                    if (char.IsControl(c))
                        return false;
                if (k == "INVERTER")
                    next.Inverter = t;
                else
                    next.Module = t;
            }
            else if (k == "PMP")
            {
                error = "Pmp must be a number in 1..1500 (invariant culture).";
                // An infinite parse result fails the 1500 bound, so no separate infinity test is
                // needed here.
                if (current == null || !double.TryParse(value,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                    || double.IsNaN(d) || d < 1 || d > 1500)
                    return false;
                next.Pmp = d;
            }
            else if (k == "MAXPANELGAP")
            {
                error = "MaxPanelGap must be a number in 1..1000"
                      + " (invariant culture).";
                if (current == null || !double.TryParse(value,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                    || double.IsNaN(d) || double.IsInfinity(d) || d < 1 || d > 1000)
                    return false;
                next.MaxPanelGap = d;
            }
            else if (k == "INSTALLATION")
            {
                error = "Installation must be Roof or Ground.";
                if (current == null)
                    return false;
                // Matching ignores case but the stored word is fixed, so "ROOF" is stored as
                // "Roof"; null matches neither and is refused.
                if (string.Equals(value, "Roof", StringComparison.OrdinalIgnoreCase))
                    next.Installation = "Roof";
                else if (string.Equals(value, "Ground", StringComparison.OrdinalIgnoreCase))
                    next.Installation = "Ground";
                else
                    return false;
            }
            else if (k == "NECEDITION")
            {
                error = "NecEdition must be 2017, 2020, 2023 or None.";
                if (current == null)
                    return false;
                // "None" in any casing asks TryParse with null. Any other value must parse, and
                // its ToStorage form must equal the input character for character, so a difference
                // in case or spacing is refused.
                bool automatic = string.Equals(value, "None", StringComparison.OrdinalIgnoreCase);
                NecEdition parsed;
                if (!NecEditionProfile.TryParse(automatic ? null : value, out parsed)
                    || (!automatic && (NecEditionProfile.ToStorage(parsed) == null
                    || value != NecEditionProfile.ToStorage(parsed))))
                    return false;
                // The stored word always comes from ToStorage, never from the raw input.
                next.NecEdition = NecEditionProfile.ToStorage(parsed);
            }
            else
                return false; // unknown KEY (never throws)
            // Reached only after a branch accepted, so success always comes with a null error.
            error = null;
            return true;
        }

        // Display form of the values.
        public static string Describe(BranchOptionsValues v)
        {
            // Doubles use the "R" round-trip format, so Pmp 412.5 prints as 412.5 with no digits
            // lost; null strings print as nothing between the quotes.
            return string.Format(CultureInfo.InvariantCulture,
                "StringLength={0} Mppt={1} StringsPerMppt={2} Capacity={3} "
                + "Inverter=\"{4}\" Module=\"{5}\" Pmp={6} MaxPanelGap={7} Installation={8}",
                v.StringLength, v.Mppt, v.StringsPerMppt, v.Capacity,
                v.Inverter, v.Module, v.Pmp.ToString("R", CultureInfo.InvariantCulture),
                v.MaxPanelGap.ToString("R", CultureInfo.InvariantCulture), v.Installation);
        }
    }
}

using System;
using System.Collections.Generic;

namespace ObteVio.Engineering
{
    /// <summary>
    /// The per-NEC-edition behavior knobs, as data. The calculators do not branch on the edition;
    /// they read these properties, so supporting another edition changes what a field holds
    /// instead of rewriting a branch. The arithmetic does not change between editions: 1.25
    /// ampacity derate, 1.56 continuous-load and maximum-output-current factors, 1.2
    /// maximum-voltage factor, ASHRAE 1% cold extreme. Only the pointers into the tables move.
    /// The library's own values are unreviewed against any edition.
    /// </summary>
    public static class NecEditionProfile
    {
        // NEC 2017 310.15(B)(16) / (B)(17); NEC 2020 and later renumber the same two tables
        // 310.16 / 310.17. The split itself - the free-air 30 C column, the 10 AWG size limits -
        // is the same between editions; the renumbering is the difference.
        public static string AmpacityTable(NecEdition e, bool freeAir = false)
        {
            // Nec2017 is the only edition with the 310.15(B) numbering; Nec2020, Nec2023,
            // Unspecified and any other value get the renumbered 310.16 / 310.17.
            switch (e)
            {
                case NecEdition.Nec2017:
                    return freeAir ? "310.15(B)(17)" : "310.15(B)(16)";
                default:
                    return freeAir ? "310.17" : "310.16";
            }
        }

        // NEC 2017 310.15(B)(3)(a); NEC 2020 and later 310.15(C)(1).
        public static string AdjustmentFactorTable(NecEdition e)
        {
            // Only Nec2017 keeps the (B)(3)(a) pointer; every other value, Unspecified included,
            // falls to the (C)(1) form.
            switch (e)
            {
                case NecEdition.Nec2017:
                    return "310.15(B)(3)(a)";
                default:
                    return "310.15(C)(1)";
            }
        }

        // NEC 2020 310.15(B)(1); NEC 2017 310.15(B)(2)(a); NEC 2023 310.15(B)(1)(1).
        public static string AmbientCorrectionTable(NecEdition e)
        {
            // Three answers, not two: Nec2023 has its own sub-numbering, and Unspecified shares
            // the NEC 2020 pointer through the default branch.
            switch (e)
            {
                case NecEdition.Nec2017:
                    return "310.15(B)(2)(a)";
                case NecEdition.Nec2023:
                    return "310.15(B)(1)(1)";
                default:
                    return "310.15(B)(1)";
            }
        }

        /// <summary>
        /// Report heading text for an edition. Unspecified and any value not listed map to the
        /// empty string, never null, so callers can concatenate without a check.
        /// </summary>
        public static string DisplayLabel(NecEdition e)
        {
            switch (e)
            {
                case NecEdition.Nec2017: return "NEC 2017";
                case NecEdition.Nec2020: return "NEC 2020";
                case NecEdition.Nec2023: return "NEC 2023";
                default: return string.Empty;
            }
        }

        // The 690.7(A)(3) statement. The arithmetic behind it is unchanged across editions -
        // only the label differs.
        public static string VoltageFooter(NecEdition e)
        {
            // Unspecified and unlisted values fall through to the 2017 wording, so a report
            // without an edition still prints a footer.
            switch (e)
            {
                case NecEdition.Nec2020:
                    return "* All values calculated in accordance with NEC 690.7(A)(3) (2020)";
                case NecEdition.Nec2023:
                    return "* All values calculated in accordance with NEC 690.7(A)(3) (2023)";
                default:
                    return "* All values calculated in accordance with NEC 690.7(A)(3) (2017)";
            }
        }

        // The stored form of an edition; an edition without a stored form maps to null.
        public static string ToStorage(NecEdition e)
        {
            // Must stay the exact inverse of TryParse: each string written here has to parse back
            // to the same edition.
            switch (e)
            {
                case NecEdition.Nec2017: return "2017";
                case NecEdition.Nec2020: return "2020";
                case NecEdition.Nec2023: return "2023";
                default: return null;
            }
        }

        // The citation prefix for an edition-specific reference. Every site that names a section
        // should route through this so an edition change touches one function.
        public static string Cite(NecEdition e, string section)
        {
            // The edition is not used yet; every edition gets the same "NEC " prefix, and only the
            // section is checked.
            if (string.IsNullOrWhiteSpace(section))
                throw new ArgumentException("A section is required.", nameof(section));
            return "NEC " + section;
        }

        // Reads what ToStorage writes, and also the obvious hand-edited shapes: "2017",
        // "NEC 2017", "NEC2017". Null or blank text succeeds with /edition/ Unspecified; anything
        // else that is not a supported edition returns false with /edition/ Unspecified.
        public static bool TryParse(string text, out NecEdition edition)
        {
            // Set before every return so the out value is defined on both the success and failure
            // paths.
            edition = NecEdition.Unspecified;
            if (text == null) return true;

            int a = 0;
            // Trims by index instead of allocating a trimmed copy; a, b bound the live span [a,
            // b).
            int b = text.Length;
            while (a < b && char.IsWhiteSpace(text[a])) a++;
            while (b > a && char.IsWhiteSpace(text[b - 1])) b--;
            // All-whitespace input counts as blank, so it succeeds as Unspecified, the same as
            // null.
            if (a == b) return true;

            // The prefix match ignores case, so "nec2020" is accepted; at most one space after it
            // is skipped, so "NEC  2020" fails on the length check.
            if (b - a >= 3 && String.Compare(text, a, "NEC", 0, 3, StringComparison.OrdinalIgnoreCase) == 0)
            {
                a += 3;
                if (a < b && text[a] == ' ') a++;
            }

            int span = b - a;
            // After the prefix, exactly four characters must remain. For example, " NEC 2023 "
            // gives a=5, b=9, span 4, and it matches Nec2023.
            if (span != 4) return false;
            if (String.CompareOrdinal(text, a, "2017", 0, 4) == 0) edition = NecEdition.Nec2017;
            else if (String.CompareOrdinal(text, a, "2020", 0, 4) == 0) edition = NecEdition.Nec2020;
            else if (String.CompareOrdinal(text, a, "2023", 0, 4) == 0) edition = NecEdition.Nec2023;
            else return false;
            return true;
        }

        /// <summary>
        /// The editions a user may pick, in display order. Unspecified is deliberately absent; the
        /// array is wrapped read-only so callers cannot reorder the shared list.
        /// </summary>
        public static IReadOnlyList<NecEdition> Selectable { get; } =
            Array.AsReadOnly(new[] { NecEdition.Nec2017, NecEdition.Nec2020, NecEdition.Nec2023 });
    }
}

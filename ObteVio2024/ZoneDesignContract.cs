/*
 * Builds the string and inverter plan for one electrical zone. Compute decides how modules are
 * split between string types A and B, then calls ComputeForType once per usable type.
 * ComputeForType asks StringComboFunc to split the modules into strings of the target length and
 * one module shorter, or failing that one and two modules shorter. It then spreads the short
 * strings evenly over that type's inverters and fills the remaining capacity with full strings.
 * ToSummary renders the resulting plans and flags any mismatch between planned and zone module
 * totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Design contract for a single electrical zone.
    /// Answers: how many strings, what lengths, which inverters.
    /// </summary>
    public class ZoneDesignContract
    {
        public string ElectricalZoneName { get; set; }
        public int TotalModules { get; set; }
        public bool IsSolarEdge { get; set; }
        public int StringLengthA { get; set; } // A type: full string length (e.g. 34)
        public int StringLengthB { get; set; } // B type: full string length (e.g. 35), 0 if unused
        public List<InverterPlan> InverterPlans { get; set; } = new List<InverterPlan>();

        // Derived totals
        [Newtonsoft.Json.JsonIgnore]
        public int TotalStrings => InverterPlans.Sum(p => p.TotalStrings);
        [Newtonsoft.Json.JsonIgnore]
        public int TotalFullStrings => InverterPlans.Sum(p => p.FullStringCount);
        [Newtonsoft.Json.JsonIgnore]
        public int TotalShortStrings => InverterPlans.Sum(p => p.ShortStringCount);
        /// <summary>
        /// PlannedModules is what ToSummary compares against TotalModules to decide whether to add
        /// its warning line.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int PlannedModules => InverterPlans.Sum(p => p.TotalModules);

        /// <summary>
        /// Compute a zone's inverter plans from type A (string length, strings per inverter,
        /// inverter count) and optional type B. Single or mixed A/B.
        /// </summary>
        public static ZoneDesignContract Compute(
            string zoneName,
            int totalModules,
            bool isSolarEdge,
            int stringLengthA, int stringsPerInverterA, int inverterCountA, int modulesForA,
            int stringLengthB, int stringsPerInverterB, int inverterCountB, int modulesForB)
        {
            var contract = new ZoneDesignContract
            {
                ElectricalZoneName = zoneName ?? "",
                TotalModules = totalModules,
                IsSolarEdge = isSolarEdge,
                StringLengthA = stringLengthA,
                StringLengthB = stringLengthB,
                InverterPlans = new List<InverterPlan>()
            };

            // A non-positive module count yields a contract with an empty plan list, which
            // ToSummary reports as not computed.
            if (totalModules <= 0)
                return contract;

            // If no B-type, all modules go to A
            if (inverterCountB <= 0 || stringLengthB <= 0)
            {
                // The caller's split is overridden here: whenever type B is unusable, any
                // modulesForB passed in is dropped and type A takes the whole zone, so the plans
                // can still add up to TotalModules.
                modulesForA = totalModules;
                modulesForB = 0;
            }

            // Type A
            if (inverterCountA > 0 && stringLengthA > 0 && modulesForA > 0)
            {
                var plansA = ComputeForType('A', 1, modulesForA, stringLengthA,
                    stringsPerInverterA, inverterCountA);
                contract.InverterPlans.AddRange(plansA);
            }

            // Type B (shifted by A's count)
            if (inverterCountB > 0 && stringLengthB > 0 && modulesForB > 0)
            {
                int bBaseNumber = inverterCountA + 1;
                // B numbering continues after A's declared inverter count, not after the number of
                // A plans actually produced. For example, three A inverters make B start at 4,
                // even if A was skipped because modulesForA was zero.
                var plansB = ComputeForType('B', bBaseNumber, modulesForB, stringLengthB,
                    stringsPerInverterB, inverterCountB);
                contract.InverterPlans.AddRange(plansB);
            }

            return contract;
        }

        /// <summary>
        /// Compute inverter plans for a single string type using the StringCombo function.
        /// </summary>
        internal static List<InverterPlan> ComputeForType(
            char typeKey, int baseInverterNumber,
            int modulesForType, int stringLength,
            int stringsPerInverter, int inverterCount)
        {
            var plans = new List<InverterPlan>();
            if (modulesForType <= 0 || stringLength <= 0 || inverterCount <= 0)
                return plans;

            // StringCombo computes the full-length and short-length split
            var stringCombo = StringComboFunc(stringLength, modulesForType);
            int fullLength = stringCombo[0][0];
            int shortLength = stringCombo[0][1];
            int fullCount = stringCombo[1][0];
            int shortCount = stringCombo[1][1];

            // StringComboFunc leaves both lengths at zero when no exact split exists, so this type
            // gets no plans and its modules show up as a shortfall in the ToSummary warning.
            if (fullLength == 0 && shortLength == 0) return plans;

            // Distribute short strings evenly across inverters first, then place full strings.
            int shortBase = inverterCount > 0 ? shortCount / inverterCount : 0;
            int shortRemainder = inverterCount > 0 ? shortCount % inverterCount : 0;

            int remainingFull = fullCount;
            for (int i = 0; i < inverterCount; i++)
            {
                int shortBaseForInv = shortBase + (i < shortRemainder ? 1 : 0);
                // Full strings fill only the capacity left after this inverter's short strings,
                // floored at zero and capped by the full strings not yet placed.
                int fullStringsAssigned = Math.Min(
                    Math.Max(stringsPerInverter - shortBaseForInv, 0),
                    remainingFull);
                remainingFull -= fullStringsAssigned;

                plans.Add(new InverterPlan
                {
                    InverterNumber = baseInverterNumber + i,
                    TypeKey = typeKey,
                    FullStringLength = fullLength,
                    FullStringCount = fullStringsAssigned,
                    ShortStringLength = shortCount > 0 ? shortLength : 0,
                    ShortStringCount = shortBaseForInv,
                    StringsPerInverter = stringsPerInverter
                });
            }

            // Any remaining full strings go to the last inverter
            if (remainingFull > 0 && plans.Count > 0)
            {
                // When the full strings exceed the combined capacity, the last inverter absorbs
                // the excess and its string count can exceed StringsPerInverter.
                plans[plans.Count - 1].FullStringCount += remainingFull;
            }

            return plans;
        }

        /// <summary>
        /// Summary text for display.
        /// </summary>
        public string ToSummary()
        {
            if (InverterPlans == null || InverterPlans.Count == 0)
                return "No design contract computed.";

            var lines = new List<string>();
            foreach (var plan in InverterPlans)
            {
                string sideDesc;
                // Only the non-empty side is shown when one string kind is absent on this
                // inverter.
                if (plan.ShortStringCount == 0)
                    sideDesc = $"{plan.FullStringCount}×{plan.FullStringLength}";
                else if (plan.FullStringCount == 0)
                    sideDesc = $"{plan.ShortStringCount}×{plan.ShortStringLength}";
                else
                    sideDesc = $"{plan.FullStringCount}×{plan.FullStringLength} + {plan.ShortStringCount}×{plan.ShortStringLength}";

                lines.Add($"Inv {plan.InverterNumber} ({plan.TypeKey}): {plan.TotalStrings} strings - {sideDesc} = {plan.TotalModules} modules");
            }
            lines.Add($"Total: {PlannedModules} modules, {TotalStrings} strings" +
                (TotalShortStrings > 0 ? $" ({TotalFullStrings} full, {TotalShortStrings} short)" : ""));
            // The mismatch arises when StringComboFunc found no split for a type or when the
            // caller's A/B module counts do not add up to the zone total.
            if (PlannedModules != TotalModules)
                lines.Add($"WARNING: Planned {PlannedModules} modules ≠ zone total {TotalModules}");

            return string.Join("\n", lines);
        }

        /// <summary>
        /// StringCombo: given a string length target and total panels, find the combination
        /// of full-length and short-length strings, falling back to short and shorter strings.
        /// Returns: { {full_length, short_length}, {full_count, short_count} }
        /// </summary>
        public static List<List<int>> StringComboFunc(int stringNumTarget, int totalPanels)
        {
            int fullLength = stringNumTarget;
            int shortLength = stringNumTarget - 1;
            int shorterLength = stringNumTarget - 2;

            // The string count is fixed at the minimum needed at the target length; the loops
            // below only vary the mix of lengths within that count.
            int stringCount = (int)Math.Ceiling((double)totalPanels / stringNumTarget);
            var stringCombo = new List<List<int>> { new List<int> { 0, 0 }, new List<int> { 0, 0 } };
            bool found = false;

            // Try full + short
            for (int index = 0; index <= stringCount; index++)
            {
                // With a fixed count, each extra full string adds exactly one module, so at most
                // one index matches: index = totalPanels - stringCount*(target-1). For 34 and 100
                // that gives 3 strings and index 1, meaning one string of 34 and two of 33.
                int x1 = index * fullLength;
                int x2 = (stringCount - index) * shortLength;
                if (x1 + x2 == totalPanels)
                {
                    stringCombo[0][0] = fullLength; stringCombo[0][1] = shortLength;
                    stringCombo[1][0] = index; stringCombo[1][1] = stringCount - index;
                    found = true;
                    break;
                }
            }

            // Try short + shorter
            if (!found)
            {
                // This branch is reached only when even all-short strings overshoot the total. For
                // target 10 and 17 panels there are 2 strings and 2×9 is 18, so the fallback uses
                // index 1, giving one string of 9 and one of 8.
                for (int index = 0; index <= stringCount; index++)
                {
                    int x1 = index * shortLength;
                    int x2 = (stringCount - index) * shorterLength;
                    if (x1 + x2 == totalPanels)
                    {
                        stringCombo[0][0] = shortLength; stringCombo[0][1] = shorterLength;
                        stringCombo[1][0] = index; stringCombo[1][1] = stringCount - index;
                        break;
                    }
                }
            }

            // If neither mix matches, the result stays all zeros, which ComputeForType treats as
            // no plan.
            return stringCombo;
        }
    }
}

/*
 * Hands strings to inverters in list order, one inverter type after another. Each inverter is
 * filled up to its strings-per-inverter count, and its strings are spread over its trackers. Each
 * string gets an inverter number, tracker letter and type key, and the method returns one summary
 * per inverter listing panel counts by tracker letter.
 */
using System;
using System.Collections.Generic;
using ObteVio.Guardrails.Core;

namespace ObteVio.PaletteHarness
{
    public static class InverterAssignmentCore
    {
        public static List<InverterSummary> Assign(
            IReadOnlyList<StringInfo> strings,
            IReadOnlyDictionary<char, InverterTypeConfig> inverterTypes,
            int desiredInverterCount = 0)
        {
            var summaries = new List<InverterSummary>();
            if (strings == null || strings.Count == 0)
                return summaries;
            if (inverterTypes == null || inverterTypes.Count == 0)
                return summaries;

            // Sweep order is A first, then the others sorted, so the desired count only applies to A.
            var typeOrder = new List<char>();
            if (inverterTypes.ContainsKey('A'))
                typeOrder.Add('A');
            var remaining = new List<char>();
            foreach (var k in inverterTypes.Keys)
                if (k != 'A') remaining.Add(k);
            remaining.Sort();
            typeOrder.AddRange(remaining);

            // Inverter numbers run from 1 across all types, not separately for each type.
            int invNumber = 0;
            int stringIdx = 0;
            int totalStrings = strings.Count;

            for (int typeIdx = 0; typeIdx < typeOrder.Count && stringIdx < totalStrings; typeIdx++)
            {
                char typeKey = typeOrder[typeIdx];
                var inv = inverterTypes[typeKey];
                // A null config is skipped and its share falls to later types; if it is the last
                // type, the remaining strings get no inverter.
                if (inv == null) continue;
                int spi = inv.StringsPerInverter;
                // A non-positive strings-per-inverter count is treated as 12.
                if (spi <= 0) spi = 12;
                int trackerCount = inv.NumMpptTrackers > 0 ? inv.NumMpptTrackers : 1;
                // Strings per tracker round up. For example, 12 strings over 2 trackers gives 6,
                // so positions 0 to 5 go to 'A' and 6 to 11 to 'B'. With 10 over 3, the cap is 4
                // and 'C' gets 2.
                int maxPerMppt = (int)Math.Ceiling((double)spi / trackerCount);
                if (maxPerMppt <= 0) maxPerMppt = 1;
                int remainingTotal = totalStrings - stringIdx;
                int needed;
                // The last type takes every remaining string, while earlier types get one
                // inverter, or desiredInverterCount for 'A'. For example, 30 strings with A and B
                // at 12 each and no desired count: A gets one inverter of 12, and B gets two, with
                // 12 and 6.
                if (typeIdx == typeOrder.Count - 1)
                {
                    needed = (int)Math.Ceiling((double)remainingTotal / spi);
                }
                else
                {
                    int roundUp = (int)Math.Ceiling((double)remainingTotal / spi);
                    int preferred = (desiredInverterCount > 0 && typeKey == 'A') ? desiredInverterCount : 1;
                    needed = Math.Min(roundUp, preferred);
                }
                if (needed < 1 && remainingTotal > 0) needed = 1;
                for (int invIdx = 0; invIdx < needed && stringIdx < totalStrings; invIdx++)
                {
                    invNumber++;
                    var summary = new InverterSummary
                    {
                        InverterNumber = invNumber,
                        TypeKey = typeKey,
                        IsSolarEdge = inv.IsSolarEdge,
                    };
                    int take = Math.Min(spi, totalStrings - stringIdx);
                    for (int k = 0; k < take; k++)
                    {
                        int trackerIdx = k / maxPerMppt;
                        // The clamp keeps the letter within the inverter's trackers.
                        if (trackerIdx >= trackerCount) trackerIdx = trackerCount - 1;
                        char mpptLetter = (char)('A' + trackerIdx);
                        var str = strings[stringIdx++];
                        str.InverterNumber = invNumber;
                        str.MpptLetter = mpptLetter;
                        str.InverterTypeKey = typeKey;
                        if (!summary.StringsByMppt.ContainsKey(mpptLetter))
                            summary.StringsByMppt[mpptLetter] = new List<int>();
                        summary.StringsByMppt[mpptLetter].Add(str.PanelCount);
                    }
                    summaries.Add(summary);
                }
            }
            return summaries;
        }
    }
}

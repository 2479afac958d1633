using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// MPPT balance of the strings on each inverter. Strings wired in parallel on one MPPT input
    /// run at the voltage of the shortest string, so every panel a string has beyond the shortest
    /// string of its MPPT is wasted; swapping strings of different lengths between MPPTs (or
    /// inverters) can remove that waste. Circuits read "+7/3b" (string 7, inverter 3, MPPT b).
    /// </summary>
    public static class MpptBalanceAnalyzer
    {
        /// <summary>Drawing units per foot (the drawings are in inches).</summary>
        private const double DrawingUnitsPerFoot = 12.0;

        /// <summary>Panels beyond the shortest string, summed over the strings; 0 for none.</summary>
        public static int ComputeWastedPanels(List<int> panelCounts)
        {
            if (panelCounts == null || panelCounts.Count == 0) return 0;
            int min = panelCounts.Min();
            return panelCounts.Sum(c => c - min);
        }

        /// <summary>Share of the MPPT's panels that produce: shortest string times string count over
        /// all panels, from 0 to 1; 1 when there are no panels.</summary>
        public static double ComputeEfficiency(List<int> panelCounts)
        {
            if (panelCounts == null || panelCounts.Count == 0) return 1.0;
            int total = panelCounts.Sum();
            if (total <= 0) return 1.0;
            return (double)(total - ComputeWastedPanels(panelCounts)) / total;
        }

        /// <summary>Key of a string-to-inverter distance: handle, "|", inverter number.</summary>
        public static string DistanceKey(string handle, int inverterNumber)
        {
            return (handle ?? "") + "|" + inverterNumber.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The MPPT letter of a circuit: the letter after the inverter number in the default form
        /// ("+7/3b" gives 'b'), else the first lower-case letter of a custom tag; '\0' when none.
        /// </summary>
        public static char GetMpptLetter(string circuit)
        {
            if (string.IsNullOrEmpty(circuit)) return '\0';
            int slash = circuit.IndexOf('/');
            if (slash >= 0)
            {
                int i = slash + 1;
                while (i < circuit.Length && char.IsDigit(circuit[i])) i++;
                if (i > slash + 1 && i < circuit.Length && char.IsLetter(circuit[i])) return char.ToLowerInvariant(circuit[i]);
            }
            foreach (char c in circuit)
                if (c >= 'a' && c <= 'z') return c;
            return '\0';
        }

        /// <summary>Homerun length in feet per circuit (start and end homeruns added), from the
        /// inverter's connected homeruns; circuits compared ignoring case.</summary>
        public static Dictionary<string, double> BuildHomerunLookup(Inverter inverter)
        {
            var lookup = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (inverter?.mHomeRuns == null) return lookup;
            foreach (Cable homerun in inverter.mHomeRuns)
            {
                string circuit = homerun?.mCableData?.mCircuit ?? homerun?.mCircuit;
                if (string.IsNullOrEmpty(circuit)) continue;
                lookup.TryGetValue(circuit, out double feet);
                lookup[circuit] = feet + homerun.mLength / DrawingUnitsPerFoot;
            }
            return lookup;
        }

        /// <summary>
        /// Groups the inverter's assigned strings by MPPT (every MPPT of the type is listed, empty
        /// ones too) and measures each group's waste and efficiency. SolarEdge inverters are split
        /// into their units, and SolarEdge and combiner-box summaries carry findings: strings over
        /// the per-string power limit, units or boxes with more strings than inputs, and strings of
        /// different lengths sharing one combiner output.
        /// </summary>
        public static InverterBalanceSummary Analyze(Inverter inverter, Dictionary<string, double> homerunLookup,
            InverterTypeConfig typeConfig, double modulePmaxW, bool useCombinerBox, int combinerBoxConnections)
        {
            var summary = new InverterBalanceSummary
            {
                Inverter = inverter,
                Mppts = new List<MpptInfo>(),
                HomerunLengthsByCircuit = homerunLookup ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase),
                Units = Math.Max(1, typeConfig?.Units ?? 1),
                IsSolarEdge = typeConfig?.IsSolarEdge ?? false,
                DcInputPairsPerUnit = typeConfig?.DcInputPairsPerUnit ?? 0,
                IsCombinerBox = useCombinerBox,
                CombinerInputCapacity = useCombinerBox ? Math.Max(0, combinerBoxConnections) : 0
            };

            var groups = new SortedDictionary<char, List<Cable>>();
            for (int m = 0; m < (typeConfig?.NumMpptTrackers ?? 0) && m < 26; m++)
                groups[(char)('a' + m)] = new List<Cable>();
            foreach (Cable cable in inverter?.mStrings ?? new List<Cable>())
            {
                string circuit = cable?.mCableData?.mCircuit;
                if (string.IsNullOrEmpty(circuit) || circuit == AppConstants.UnassignedCircuitText) continue;
                char letter = GetMpptLetter(circuit);
                if (letter == '\0') letter = 'a';
                if (!groups.TryGetValue(letter, out List<Cable> list)) groups[letter] = list = new List<Cable>();
                list.Add(cable);
            }

            foreach (var group in groups)
            {
                List<Cable> strings = group.Value.OrderBy(c => c.mCircuit, StringComparer.OrdinalIgnoreCase).ToList();
                List<int> counts = strings.Select(PanelCount).ToList();
                var mppt = new MpptInfo
                {
                    MpptLetter = group.Key,
                    Strings = strings,
                    PanelCounts = counts,
                    TotalPanels = counts.Sum(),
                    MinPanelCount = counts.Count > 0 ? counts.Min() : 0,
                    ModePanelCount = counts.Count > 0 ? counts.GroupBy(c => c).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First().Key : 0,
                    WastedPanels = ComputeWastedPanels(counts),
                    Efficiency = ComputeEfficiency(counts)
                };
                mppt.IsBalanced = mppt.WastedPanels == 0;
                mppt.NeedsLabel = mppt.IsBalanced
                    ? (counts.Count == 0 ? "No strings" : "Balanced")
                    : $"{mppt.WastedPanels} panel(s) wasted - make all strings {mppt.ModePanelCount} panels";
                if (modulePmaxW > 0) mppt.DcPowerKw = mppt.TotalPanels * modulePmaxW / 1000.0;
                summary.Mppts.Add(mppt);
            }

            summary.TotalStrings = summary.Mppts.Sum(m => m.Strings.Count);
            summary.TotalPanels = summary.Mppts.Sum(m => m.TotalPanels);
            summary.TotalWastedPanels = summary.Mppts.Sum(m => m.WastedPanels);
            summary.OverallEfficiency = summary.TotalPanels > 0
                ? (double)(summary.TotalPanels - summary.TotalWastedPanels) / summary.TotalPanels
                : 1.0;

            if (summary.IsSolarEdge) AddSolarEdgeFindings(summary, typeConfig, modulePmaxW);
            if (summary.IsCombinerBox) AddCombinerFindings(summary);
            return summary;
        }

        private static void AddSolarEdgeFindings(InverterBalanceSummary summary, InverterTypeConfig typeConfig, double modulePmaxW)
        {
            List<Cable> strings = summary.Mppts.SelectMany(m => m.Strings).ToList();
            int perUnit = summary.DcInputPairsPerUnit > 0 ? summary.DcInputPairsPerUnit : (int)Math.Ceiling((double)strings.Count / summary.Units);
            double acPerUnit = typeConfig != null && typeConfig.MaxAcPowerKw > 0 ? typeConfig.MaxAcPowerKw / summary.Units : 0;
            for (int u = 0; u < summary.Units; u++)
            {
                var info = new UnitDcAcInfo { UnitIndex = u, AcKw = acPerUnit };
                int first = u * Math.Max(1, perUnit);
                // The last unit takes every string left over, so an overloaded inverter shows up there.
                int last = u == summary.Units - 1 ? strings.Count : Math.Min(strings.Count, first + Math.Max(1, perUnit));
                for (int i = first; i < last; i++)
                {
                    info.StringIndices.Add(i);
                    info.DcKw += PanelCount(strings[i]) * modulePmaxW / 1000.0;
                }
                info.StringCount = info.StringIndices.Count;
                info.DcAcRatio = info.AcKw > 0 ? info.DcKw / info.AcKw : 0;
                summary.UnitInfos.Add(info);
                if (summary.DcInputPairsPerUnit > 0 && info.StringCount > summary.DcInputPairsPerUnit)
                {
                    summary.Findings.Add(new BalanceFinding
                    {
                        Severity = BalanceFindingSeverity.Critical,
                        Category = "Inputs",
                        Message = $"{info.StringCount} strings on {summary.DcInputPairsPerUnit} DC input pairs",
                        Citation = "Inverter datasheet: DC input pairs per unit",
                        UnitIndex = u
                    });
                }
            }

            double maxStringKw = typeConfig?.MaxStringPowerKw ?? 0;
            if (maxStringKw <= 0 || modulePmaxW <= 0) return;
            for (int i = 0; i < strings.Count; i++)
            {
                double kw = PanelCount(strings[i]) * modulePmaxW / 1000.0;
                if (kw <= maxStringKw) continue;
                summary.Findings.Add(new BalanceFinding
                {
                    Severity = BalanceFindingSeverity.Critical,
                    Category = "String power",
                    Message = $"String {strings[i].mCableData?.mCircuit} carries {kw:F2} kW, above the {maxStringKw:F2} kW per-string limit",
                    Citation = "Inverter datasheet: maximum DC power per string",
                    UnitIndex = summary.UnitInfos.FirstOrDefault(x => x.StringIndices.Contains(i))?.UnitIndex,
                    CableHandle = strings[i].mHandle
                });
            }
        }

        private static void AddCombinerFindings(InverterBalanceSummary summary)
        {
            if (summary.CombinerInputCapacity > 0 && summary.TotalStrings > summary.CombinerInputCapacity)
            {
                summary.Findings.Add(new BalanceFinding
                {
                    Severity = BalanceFindingSeverity.Critical,
                    Category = "Inputs",
                    Message = $"{summary.TotalStrings} strings on a {summary.CombinerInputCapacity}-input combiner box",
                    Citation = "Combiner box input rating"
                });
            }
            List<int> counts = summary.Mppts.SelectMany(m => m.PanelCounts).ToList();
            if (counts.Count > 1 && counts.Min() != counts.Max())
            {
                summary.Findings.Add(new BalanceFinding
                {
                    Severity = BalanceFindingSeverity.Warning,
                    Category = "Mismatch",
                    Message = $"Strings of {counts.Min()} to {counts.Max()} panels share one combiner output ({ComputeWastedPanels(counts)} panel(s) wasted)",
                    Citation = "Parallel strings operate at the shortest string's voltage"
                });
            }
        }

        /// <summary>
        /// Swaps of two strings of different lengths between two MPPTs of one inverter that raise
        /// the MPPTs' combined efficiency; one suggestion per distinct pair of lengths and MPPTs.
        /// None for SolarEdge inverters (their optimizers fix the string voltage).
        /// </summary>
        public static List<SwapSuggestion> FindIntraInverterSwaps(InverterBalanceSummary summary)
        {
            var swaps = new List<SwapSuggestion>();
            if (summary?.Mppts == null || summary.IsSolarEdge) return swaps;
            int inverterNumber = summary.Inverter?.mNumber ?? 0;
            for (int a = 0; a < summary.Mppts.Count; a++)
                for (int b = a + 1; b < summary.Mppts.Count; b++)
                {
                    MpptInfo ma = summary.Mppts[a], mb = summary.Mppts[b];
                    var seen = new HashSet<(int, int)>();
                    foreach (Cable sa in ma.Strings)
                        foreach (Cable sb in mb.Strings)
                        {
                            int pa = PanelCount(sa), pb = PanelCount(sb);
                            if (pa == pb || !seen.Add((pa, pb))) continue;
                            SwapSuggestion swap = Evaluate(sa, sb, ma, mb, inverterNumber, inverterNumber);
                            if (swap != null && swap.NetImprovement > 1e-9) swaps.Add(swap);
                        }
                }
            return swaps;
        }

        /// <summary>
        /// Swaps of a string of this inverter with a string of another inverter that raise the two
        /// MPPTs' combined efficiency, where each string would lie within maxDistance (drawing
        /// units, from distanceMap) of its new inverter. HomerunDeltaFt is the new straight-line
        /// distance minus the present homerun lengths.
        /// </summary>
        public static List<SwapSuggestion> FindCrossInverterSwaps(InverterBalanceSummary summary, List<InverterBalanceSummary> allSummaries,
            Dictionary<string, double> distanceMap, double maxDistance)
        {
            var swaps = new List<SwapSuggestion>();
            if (summary?.Mppts == null || allSummaries == null || distanceMap == null || summary.IsSolarEdge) return swaps;
            int invA = summary.Inverter?.mNumber ?? 0;
            foreach (InverterBalanceSummary other in allSummaries)
            {
                if (other?.Mppts == null || other == summary || other.IsSolarEdge) continue;
                int invB = other.Inverter?.mNumber ?? 0;
                if (invB == invA) continue;
                foreach (MpptInfo ma in summary.Mppts)
                    foreach (MpptInfo mb in other.Mppts)
                    {
                        var seen = new HashSet<(int, int)>();
                        foreach (Cable sa in ma.Strings)
                            foreach (Cable sb in mb.Strings)
                            {
                                int pa = PanelCount(sa), pb = PanelCount(sb);
                                if (pa == pb || seen.Contains((pa, pb))) continue;
                                if (!distanceMap.TryGetValue(DistanceKey(sa.mHandle, invB), out double aToB) || aToB > maxDistance) continue;
                                if (!distanceMap.TryGetValue(DistanceKey(sb.mHandle, invA), out double bToA) || bToA > maxDistance) continue;
                                SwapSuggestion swap = Evaluate(sa, sb, ma, mb, invA, invB);
                                if (swap == null || swap.NetImprovement <= 1e-9) continue;
                                seen.Add((pa, pb));
                                double newFt = (aToB + bToA) / DrawingUnitsPerFoot;
                                double oldFt = HomerunFeet(summary, sa, aToB) + HomerunFeet(other, sb, bToA);
                                swap.HomerunDeltaFt = newFt - oldFt;
                                swap.IsCrossInverter = true;
                                swaps.Add(swap);
                            }
                    }
            }
            return swaps;
        }

        /// <summary>
        /// The intra-inverter swaps to apply together: on each inverter, best gain first, each string
        /// and each MPPT used at most once (the gains were measured against the present wiring).
        /// </summary>
        public static List<SwapSuggestion> FindAutoBalanceSwaps(List<InverterBalanceSummary> allSummaries)
        {
            var chosen = new List<SwapSuggestion>();
            foreach (InverterBalanceSummary summary in allSummaries ?? new List<InverterBalanceSummary>())
            {
                var usedMppts = new HashSet<char>();
                foreach (SwapSuggestion swap in FindIntraInverterSwaps(summary).OrderByDescending(s => s.NetImprovement))
                {
                    if (usedMppts.Contains(swap.MpptA) || usedMppts.Contains(swap.MpptB)) continue;
                    usedMppts.Add(swap.MpptA);
                    usedMppts.Add(swap.MpptB);
                    chosen.Add(swap);
                }
            }
            return chosen;
        }

        /// <summary>
        /// Default L2 input for each L1 device: the L1s of each L2, in number order, take its inputs
        /// 1..inputsPerL2 in turn (round robin when there are more L1s than inputs).
        /// </summary>
        public static Dictionary<int, int> SeedDefaultL1ToL2InputAssignments(Dictionary<int, int> l1ToL2, int inputsPerL2)
        {
            var inputs = new Dictionary<int, int>();
            if (l1ToL2 == null || inputsPerL2 <= 0) return inputs;
            foreach (var l2 in l1ToL2.GroupBy(kv => kv.Value))
            {
                int index = 0;
                foreach (int l1 in l2.Select(kv => kv.Key).OrderBy(n => n))
                    inputs[l1] = index++ % inputsPerL2 + 1;
            }
            return inputs;
        }

        private static SwapSuggestion Evaluate(Cable sa, Cable sb, MpptInfo ma, MpptInfo mb, int inverterA, int inverterB)
        {
            int pa = PanelCount(sa), pb = PanelCount(sb);
            var countsA = new List<int>(ma.PanelCounts);
            var countsB = new List<int>(mb.PanelCounts);
            int ia = countsA.IndexOf(pa), ib = countsB.IndexOf(pb);
            if (ia < 0 || ib < 0) return null;
            countsA[ia] = pb;
            countsB[ib] = pa;
            double afterA = ComputeEfficiency(countsA), afterB = ComputeEfficiency(countsB);
            string circuitA = sa.mCableData?.mCircuit ?? sa.mCircuit, circuitB = sb.mCableData?.mCircuit ?? sb.mCircuit;
            return new SwapSuggestion
            {
                StringA = sa,
                StringB = sb,
                PanelsA = pa,
                PanelsB = pb,
                MpptA = ma.MpptLetter,
                MpptB = mb.MpptLetter,
                InverterA = inverterA,
                InverterB = inverterB,
                EfficiencyBeforeA = ma.Efficiency,
                EfficiencyAfterA = afterA,
                EfficiencyBeforeB = mb.Efficiency,
                EfficiencyAfterB = afterB,
                Description = $"{circuitA} ({pa}p) \u2194 {circuitB} ({pb}p)",
                ImpactDescription = string.Format(CultureInfo.InvariantCulture,
                    "MPPT {0}: {1:P1} \u2192 {2:P1}, MPPT {3}: {4:P1} \u2192 {5:P1}",
                    char.ToUpperInvariant(ma.MpptLetter), ma.Efficiency, afterA,
                    char.ToUpperInvariant(mb.MpptLetter), mb.Efficiency, afterB)
            };
        }

        /// <summary>The string's present homerun length in feet; the straight-line distance to its
        /// new inverter stands in when no homerun is drawn (so the swap counts as length-neutral).</summary>
        private static double HomerunFeet(InverterBalanceSummary summary, Cable cable, double newDistance)
        {
            string circuit = cable.mCableData?.mCircuit ?? cable.mCircuit;
            if (circuit != null && summary.HomerunLengthsByCircuit != null && summary.HomerunLengthsByCircuit.TryGetValue(circuit, out double feet) && feet > 0)
                return feet;
            return newDistance / DrawingUnitsPerFoot;
        }

        private static int PanelCount(Cable cable)
        {
            return int.TryParse(cable?.mCableData?.mNumPanels, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
        }
    }
}

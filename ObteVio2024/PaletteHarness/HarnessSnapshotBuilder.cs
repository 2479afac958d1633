/*
 * Builds a harness DesignSnapshot from sizer results, a chosen string length, drawing groups,
 * solver intent and up to two inverter names. Module and temperature figures come from the sizer
 * results. Each solver group's string quantities become individual StringInfo entries. Inverter
 * names resolve to fixed configs through LookupInverterTypeConfig. The strings and configs then go
 * to InverterAssignmentCore.Assign, which rewrites each string's inverter, tracker and type and
 * returns the per-inverter summaries. Any step whose input is missing is skipped, and the snapshot
 * keeps its defaults for it.
 */
using System.Collections.Generic;
using static ObteVio.BranchCmdCore;
using ObteVio.Engineering;
using ObteVio.Guardrails.Core;

namespace ObteVio.PaletteHarness
{
    public static class HarnessSnapshotBuilder
    {
        public static DesignSnapshot Build(
            FunctionResults stringSizerResults,
            int? chosenStringLength,
            List<GroupSummary> groups,
            SolveIntent solveIntent,
            string primaryInverterName = null,
            string secondaryInverterName = null)
        {
            // The snapshot starts with empty collections and the cable, inverter-list and tag
            // flags set to true. Only the inverter-list flag is cleared later, and only when a
            // primary name is given. The groups list is read only to set HasDesignInDrawing.
            var snapshot = new DesignSnapshot
            {
                Strings = new List<StringInfo>(),
                InverterTypes = new Dictionary<char, InverterTypeConfig>(),
                InverterSummaries = new List<InverterSummary>(),
                CableDictionaryNull = true,
                InverterListNull = true,
                TagDictionaryNull = true,
                HasDesignInDrawing = groups != null && groups.Count > 0,
            };
            if (stringSizerResults != null)
            {
                snapshot.ModuleVoc = stringSizerResults.voc;
                snapshot.ModuleIsc = stringSizerResults.isc;
                snapshot.ModuleVmp = stringSizerResults.vmp;
                snapshot.ModulePmax = stringSizerResults.pmp;
                // This is a fixed value, not taken from the sizer results. It goes into
                // SyntheticFields with ModuleVoc and ModuleIsc, while Vmp, Pmax and the two
                // temperatures are not listed there.
                snapshot.ModuleBVocPct = -0.27;
                snapshot.DesignMinTempC = stringSizerResults.mintemp;
                snapshot.DesignMaxTempC = DesignTemperatureLookup.GetDefaultMaxTempC();
                snapshot.SyntheticFields.Add("ModuleBVocPct");
                snapshot.SyntheticFields.Add("ModuleVoc");
                snapshot.SyntheticFields.Add("ModuleIsc");
            }
            if (chosenStringLength.HasValue)
            {
                snapshot.PanelsInSequence = chosenStringLength.Value;
            }
            if (!string.IsNullOrEmpty(primaryInverterName))
            {
                // The primary inverter always goes under key 'A' and alone supplies the snapshot's
                // tracker count and inputs per tracker. A secondary name fills only key 'B'.
                var cfg = LookupInverterTypeConfig(primaryInverterName, 'A');
                snapshot.InverterTypes['A'] = cfg;
                snapshot.NumMppt = cfg.NumMpptTrackers;
                snapshot.DcInputsPerMppt = cfg.DcInputsPerMppt;
                snapshot.InverterListNull = false;
            }
            if (!string.IsNullOrEmpty(secondaryInverterName))
            {
                var cfg = LookupInverterTypeConfig(secondaryInverterName, 'B');
                snapshot.InverterTypes['B'] = cfg;
            }
            if (solveIntent != null && solveIntent.Groups != null)
            {
                // Circuit numbers run across all groups from C1. For example, a group with 2
                // strings of 20 and 1 of 18 yields C1 and C2 with 20 panels and C3 with 18, and
                // the next group continues at C4.
                int circuit = 1;
                foreach (var g in solveIntent.Groups)
                {
                    // Groups whose lengths and quantities are all zero are passed over without
                    // using a circuit number.
                    if (g.FirstStringLength == 0 && g.SecondStringLength == 0
                        && g.FirstStringQty == 0 && g.SecondStringQty == 0)
                        continue;
                    for (int i = 0; i < g.FirstStringQty; i++)
                    {
                        // Each string starts on inverter 0, tracker 'A' and type 'A'. These values
                        // stay unless the assignment step below runs.
                        snapshot.Strings.Add(new StringInfo
                        {
                            PanelCount = g.FirstStringLength,
                            Circuit = "C" + (circuit++),
                            InverterNumber = 0,
                            MpptLetter = 'A',
                            InverterTypeKey = 'A',
                        });
                    }
                    for (int i = 0; i < g.SecondStringQty; i++)
                    {
                        snapshot.Strings.Add(new StringInfo
                        {
                            PanelCount = g.SecondStringLength,
                            Circuit = "C" + (circuit++),
                            InverterNumber = 0,
                            MpptLetter = 'A',
                            InverterTypeKey = 'A',
                        });
                    }
                }
            }
            // Assignment needs at least one inverter config and one string. Otherwise the snapshot
            // keeps an empty summary list and its default inverter count.
            if (snapshot.InverterTypes.Count > 0 && snapshot.Strings.Count > 0)
            {
                var assigned = InverterAssignmentCore.Assign(snapshot.Strings, snapshot.InverterTypes);
                snapshot.InverterSummaries = assigned;
                snapshot.InverterCount = assigned.Count;
            }
            return snapshot;
        }
        /// <summary>
        /// Maps a model name to a fixed config by case-insensitive substring match. The checks run
        /// in order, so the first matching branch wins, and a name that matches none gets the
        /// generic config.
        /// </summary>
        private static InverterTypeConfig LookupInverterTypeConfig(string name, char typeKey)
        {
            // A null name becomes empty and so reaches the fallback, whose model name is then only
            // the suffix text.
            var upper = (name ?? string.Empty).ToUpperInvariant();
            if (upper.Contains("SE120K"))
            {
                return new InverterTypeConfig
                {
                    TypeKey = typeKey,
                    ModelName = name,
                    NumMpptTrackers = 1,
                    TotalDcInputs = 8,
                    MaxDcPowerKw = 162,
                    MaxDcVoltage = 1500,
                    MinDcVoltageFeed = 850,
                    MpptVoltageRangeMin = 850,
                    MpptVoltageRangeMax = 1450,
                    MaxAcPowerKw = 120,
                    MaxAcCurrent = 144,
                    IsSolarEdge = true,
                };
            }
            // This branch also accepts a generic two-tracker name and gives it the same
            // two-tracker, 12-input figures.
            if (upper.Contains("SE100K") || upper.Contains("SE-100K") || upper.Contains("GENERIC 2-MPPT"))
            {
                return new InverterTypeConfig
                {
                    TypeKey = typeKey,
                    ModelName = name,
                    NumMpptTrackers = 2,
                    TotalDcInputs = 12,
                    MaxDcPowerKw = 135,
                    MaxDcVoltage = 1500,
                    MinDcVoltageFeed = 850,
                    MpptVoltageRangeMin = 850,
                    MpptVoltageRangeMax = 1450,
                    MaxAcPowerKw = 100,
                    MaxAcCurrent = 120,
                    IsSolarEdge = true,
                };
            }
            if (upper.Contains("SE80K") || upper.Contains("SE-80K"))
            {
                return new InverterTypeConfig
                {
                    TypeKey = typeKey,
                    ModelName = name,
                    NumMpptTrackers = 1,
                    TotalDcInputs = 6,
                    MaxDcPowerKw = 108,
                    MaxDcVoltage = 1500,
                    MinDcVoltageFeed = 850,
                    MpptVoltageRangeMin = 850,
                    MpptVoltageRangeMax = 1450,
                    MaxAcPowerKw = 80,
                    MaxAcCurrent = 96,
                    IsSolarEdge = true,
                };
            }
            // The fallback keeps two trackers and 12 inputs. It lowers the minimum feed and
            // tracker voltage to 200 and sets to false the flag that the three named branches set
            // to true.
            return new InverterTypeConfig
            {
                TypeKey = typeKey,
                ModelName = name + " (generic harness fallback)",
                NumMpptTrackers = 2,
                TotalDcInputs = 12,
                MaxDcPowerKw = 100,
                MaxDcVoltage = 1500,
                MinDcVoltageFeed = 200,
                MpptVoltageRangeMin = 200,
                MpptVoltageRangeMax = 1450,
                MaxAcPowerKw = 100,
                MaxAcCurrent = 120,
                IsSolarEdge = false,
            };
        }
    }
}

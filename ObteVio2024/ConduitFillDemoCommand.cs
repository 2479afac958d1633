/*
 * Runs a fixed set of inputs through the NecConduitFillEngine lookups and sizing calls and records
 * each input next to the value the engine returns, in a JSON file. The command method fills one
 * Payload with four lists, one per engine surface, through small Add helpers that call the engine
 * and append one probe object each. The JSON is built only after every probe has run, so an
 * exception from any engine call or from the file write skips the file. Results are only recorded,
 * never checked, here.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CableSizing;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Dev-only probe command for ObteVio.CableSizing.NecConduitFillEngine.
    ///
    /// NO GUI — pure-function probe sweep. Covers 4 surfaces in one payload:
    ///   (1) MaxFillFraction(int)
    ///   (2) LookupConductorArea(string, string, NecInsulationType)
    ///   (3) LookupConduitArea(string, NecConduitType)
    ///   (4) SizeConduit(type, conductors)
    /// The payload is written as JSON to the temp folder.
    /// </summary>
    public class ConduitFillDemoCommand
    {
        [CommandMethod("LEAFCONDUITFILLDEMO")]
        public void LeafConduitFillDemoCommand()
        {
            // MdiActiveDocument can be null when no drawing is open; the editor is then null, and
            // every message below is guarded, but the probes still run and the file is still
            // written.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;
            // A single try covers every probe and the write, so one throwing engine call ends the
            // whole run and reports only ex.Message, and only if an editor exists.
            try
            {
                // All four lists are created up front, so the Add helpers can append without null
                // checks and an unused surface still serializes as an empty array rather than
                // null.
                var payload = new Payload
                {
                    maxFill = new List<MaxFillProbe>(),
                    conductorArea = new List<ConductorAreaProbe>(),
                    conduitArea = new List<ConduitAreaProbe>(),
                    sizeConduit = new List<SizeConduitProbe>(),
                };

                // I1-I4. MaxFillFraction.
                AddMaxFill(payload, "I1_count_1", 1);
                // The label prefix groups count 100 with count 3 under I3, and 0 and -5 together
                // under I4; the engine's value is stored whatever it is.
                AddMaxFill(payload, "I2_count_2", 2);
                AddMaxFill(payload, "I3_count_3", 3);
                AddMaxFill(payload, "I3_count_100", 100);
                AddMaxFill(payload, "I4_count_0", 0);
                AddMaxFill(payload, "I4_count_neg", -5);

                // I5. LookupConductorArea — gauges x insulation types + 1 unknown gauge.
                AddConductorArea(payload, "I5_14_THWN2", "14", "AWG", NecInsulationType.THWN2);
                // Gauge and unit are passed as separate strings: AWG sizes, including the "1/0"
                // and "4/0" forms, use "AWG", and the 250 to 1000 sizes use "kcmil".
                AddConductorArea(payload, "I5_12_THWN2", "12", "AWG", NecInsulationType.THWN2);
                AddConductorArea(payload, "I5_10_THWN2", "10", "AWG", NecInsulationType.THWN2);
                AddConductorArea(payload, "I5_10_XHHW2", "10", "AWG", NecInsulationType.XHHW2);
                AddConductorArea(payload, "I5_10_USE2", "10", "AWG", NecInsulationType.USE2);
                AddConductorArea(payload, "I5_10_Bare", "10", "AWG", NecInsulationType.Bare);
                AddConductorArea(payload, "I5_8_THWN2", "8", "AWG", NecInsulationType.THWN2);
                AddConductorArea(payload, "I5_6_THWN2", "6", "AWG", NecInsulationType.THWN2);
                AddConductorArea(payload, "I5_4_THWN2", "4", "AWG", NecInsulationType.THWN2);
                AddConductorArea(payload, "I5_2_THWN2", "2", "AWG", NecInsulationType.THWN2);
                AddConductorArea(payload, "I5_1_0_XHHW2", "1/0", "AWG", NecInsulationType.XHHW2);
                AddConductorArea(payload, "I5_4_0_THWN2", "4/0", "AWG", NecInsulationType.THWN2);
                AddConductorArea(payload, "I5_250_THWN2", "250", "kcmil", NecInsulationType.THWN2);
                AddConductorArea(payload, "I5_500_XHHW2", "500", "kcmil", NecInsulationType.XHHW2);
                AddConductorArea(payload, "I5_1000_THWN2", "1000", "kcmil", NecInsulationType.THWN2);
                // "99" is an unlisted AWG gauge; whatever the lookup returns for it is stored as
                // csharpArea, and if it throws, the catch below ends the run.
                AddConductorArea(payload, "I5_unknown_gauge", "99", "AWG", NecInsulationType.THWN2);

                // I6. Bare conductors in kcmil sizes.
                AddConductorArea(payload, "I6_bare_250", "250", "kcmil", NecInsulationType.Bare);
                AddConductorArea(payload, "I6_bare_500", "500", "kcmil", NecInsulationType.Bare);
                AddConductorArea(payload, "I6_bare_1000", "1000", "kcmil", NecInsulationType.Bare);

                // I7. LookupConduitArea — trade sizes across conduit types + 1 unknown trade size.
                AddConduitArea(payload, "I7_half_EMT", "1/2", NecConduitType.EMT);
                // The same "1/2" trade size is probed under each of the five conduit types so
                // their table values sit side by side in the output.
                AddConduitArea(payload, "I7_half_PVC40", "1/2", NecConduitType.PvcSch40);
                AddConduitArea(payload, "I7_half_PVC80", "1/2", NecConduitType.PvcSch80);
                AddConduitArea(payload, "I7_half_RMC", "1/2", NecConduitType.RMC);
                AddConduitArea(payload, "I7_half_LFNC", "1/2", NecConduitType.LFNC_B);
                AddConduitArea(payload, "I7_1_EMT", "1", NecConduitType.EMT);
                AddConduitArea(payload, "I7_1q_EMT", "1-1/4", NecConduitType.EMT);
                AddConduitArea(payload, "I7_1h_EMT", "1-1/2", NecConduitType.EMT);
                AddConduitArea(payload, "I7_2_EMT", "2", NecConduitType.EMT);
                AddConduitArea(payload, "I7_2_LFNC", "2", NecConduitType.LFNC_B);
                AddConduitArea(payload, "I7_4_EMT", "4", NecConduitType.EMT);
                // "9999" is an unlisted trade size; as with the unknown gauge, the return value is
                // stored as is.
                AddConduitArea(payload, "I7_unknown_trade", "9999", NecConduitType.EMT);

                // I8. LFNC-B trade sizes above 2".
                AddConduitArea(payload, "I8_LFNC_2h", "2-1/2", NecConduitType.LFNC_B);
                AddConduitArea(payload, "I8_LFNC_3", "3", NecConduitType.LFNC_B);
                AddConduitArea(payload, "I8_LFNC_3h", "3-1/2", NecConduitType.LFNC_B);
                AddConduitArea(payload, "I8_LFNC_4", "4", NecConduitType.LFNC_B);

                // I9. SizeConduit — compound sizing results.
                AddSizeConduit(payload, "I9_one_10awg_emt", NecConduitType.EMT,
                    new[] { Cond("10", "AWG", NecInsulationType.THWN2) });
                // The one, two and three conductor EMT cases differ only in conductor count, so
                // their outputs can be compared directly.
                AddSizeConduit(payload, "I9_two_10awg_emt", NecConduitType.EMT,
                    new[] { Cond("10", "AWG", NecInsulationType.THWN2),
                            Cond("10", "AWG", NecInsulationType.THWN2) });
                AddSizeConduit(payload, "I9_three_10awg_emt", NecConduitType.EMT,
                    new[] { Cond("10", "AWG", NecInsulationType.THWN2),
                            Cond("10", "AWG", NecInsulationType.THWN2),
                            Cond("10", "AWG", NecInsulationType.THWN2) });
                // Mixes insulated and Bare conductors of different gauges in one conduit.
                AddSizeConduit(payload, "I9_mixed_pvc40", NecConduitType.PvcSch40,
                    new[] { Cond("6", "AWG", NecInsulationType.THWN2),
                            Cond("6", "AWG", NecInsulationType.THWN2),
                            Cond("10", "AWG", NecInsulationType.Bare) });  // 2x6 THWN + 1x10 Bare mixed
                AddSizeConduit(payload, "I9_feeder_pvc80", NecConduitType.PvcSch80,
                    new[] { Cond("4/0", "AWG", NecInsulationType.XHHW2),
                            Cond("4/0", "AWG", NecInsulationType.XHHW2),
                            Cond("4/0", "AWG", NecInsulationType.XHHW2),
                            Cond("4", "AWG", NecInsulationType.Bare) });
                // An empty array becomes an empty list for SizeConduit, and its echoed conductors
                // list in the JSON is empty too.
                AddSizeConduit(payload, "I12_empty", NecConduitType.EMT, Array.Empty<ConduitConductor>());

                // I13. SizeConduit — monotonicity probes: 3..10 THWN2 10 AWG conductors in EMT.
                for (int n = 3; n <= 10; n++)
                {
                    // A fresh list for each n; n runs from 3 to 10, giving eight probes named
                    // I13_mono_3 through I13_mono_10, each one conductor larger than the last.
                    var conductors = new List<ConduitConductor>();
                    for (int i = 0; i < n; i++)
                        conductors.Add(Cond("10", "AWG", NecInsulationType.THWN2));
                    // Calls the List overload directly because the conductors are already in a
                    // List.
                    AddSizeConduitList(payload, $"I13_mono_{n}", NecConduitType.EMT, conductors);
                }

                // Newtonsoft uses the property names as they stand, so the lowercase property
                // names of the payload classes become the JSON keys.
                string payloadJson = JsonConvert.SerializeObject(payload, Formatting.Indented);
                // The file name is fixed, so each run replaces the previous run's file.
                string outPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "leafconduitfill_probes.json");
                System.IO.File.WriteAllText(outPath, payloadJson);

                if (ed != null)
                {
                    // With the calls above, the counts are 6 maxFill, 19 conductorArea (16 I5 + 3
                    // I6), 16 conduitArea (12 I7 + 4 I8) and 14 sizeConduit (6 + 8 I13).
                    ed.WriteMessage($"\nLEAFCONDUITFILLDEMO: emitted {payload.maxFill.Count} maxFill + {payload.conductorArea.Count} conductorArea + {payload.conduitArea.Count} conduitArea + {payload.sizeConduit.Count} sizeConduit probes to {outPath}");
                    // This line only prints invariant labels; nothing in this command evaluates
                    // them.
                    ed.WriteMessage($"\n  Invariants: I1-I4 MaxFillFraction branches / I5 Table 5 / I6 Bare kcmil / I7 Table 4 / I8 LFNC-B>2\" / I9 smallest-fit / I10 FillPct identity / I11 MaxFillPct identity / I12 empty list / I13 monotonicity / I14 py reimpl.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFCONDUITFILLDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets only gauge, unit and insulation; any other ConduitConductor property keeps its
        /// default.
        /// </summary>
        private static ConduitConductor Cond(string gauge, string unit, NecInsulationType insulation)
        {
            return new ConduitConductor
            {
                Gauge = gauge,
                GaugeUnit = unit,
                Insulation = insulation,
            };
        }

        private static void AddMaxFill(Payload p, string label, int count)
        {
            // The conductor count is passed through unchanged, including zero and negative values,
            // and the returned fraction is stored with it.
            double frac = NecConduitFillEngine.MaxFillFraction(count);
            p.maxFill.Add(new MaxFillProbe { label = label, conductorCount = count, csharpFraction = frac });
        }

        private static void AddConductorArea(Payload p, string label, string gauge, string unit, NecInsulationType insulation)
        {
            // Insulation is stored as its enum name through ToString, so the JSON holds text such
            // as "THWN2" rather than a number.
            double area = NecConduitFillEngine.LookupConductorArea(gauge, unit, insulation);
            p.conductorArea.Add(new ConductorAreaProbe
            {
                label = label, gauge = gauge, unit = unit,
                insulation = insulation.ToString(), csharpArea = area,
            });
        }

        private static void AddConduitArea(Payload p, string label, string tradeSize, NecConduitType conduitType)
        {
            double area = NecConduitFillEngine.LookupConduitArea(tradeSize, conduitType);
            p.conduitArea.Add(new ConduitAreaProbe
            {
                label = label, tradeSize = tradeSize, conduitType = conduitType.ToString(), csharpArea = area,
            });
        }

        /// <summary>
        /// The params array is copied into a new List so that both the array and list call paths go
        /// through AddSizeConduitList.
        /// </summary>
        private static void AddSizeConduit(Payload p, string label, NecConduitType conduitType, params ConduitConductor[] conductors)
        {
            AddSizeConduitList(p, label, conduitType, new List<ConduitConductor>(conductors));
        }

        private static void AddSizeConduitList(Payload p, string label, NecConduitType conduitType, List<ConduitConductor> conductors)
        {
            // The engine gets the caller's list, nulls included; the result's fields are then
            // copied into the probe without change.
            var r = NecConduitFillEngine.SizeConduit(conduitType, conductors);
            var dto = new List<ConductorDto>();
            foreach (var c in conductors)
            {
                // Null entries are dropped only from the echoed input, so the echoed conductors
                // list can be shorter than the list that was sized; none of the probes above pass
                // a null.
                if (c == null) continue;
                dto.Add(new ConductorDto { gauge = c.Gauge, unit = c.GaugeUnit, insulation = c.Insulation.ToString() });
            }
            p.sizeConduit.Add(new SizeConduitProbe
            {
                label = label, conduitType = conduitType.ToString(), conductors = dto,
                success = r.Success, tradeSize = r.TradeSize,
                conductorAreaSqIn = r.ConductorAreaSqIn, conduitAreaSqIn = r.ConduitAreaSqIn,
                fillPct = r.FillPct, maxFillPct = r.MaxFillPct,
                totalConductors = r.TotalConductors, failureReason = r.FailureReason,
            });
        }

        // -------------------------------------------------------------------------
        // Payload types.
        // -------------------------------------------------------------------------

        private class Payload
        {
            /// <summary>
            /// One list per engine surface, each filled only by its own Add helper.
            /// </summary>
            public List<MaxFillProbe> maxFill { get; set; }
            public List<ConductorAreaProbe> conductorArea { get; set; }
            public List<ConduitAreaProbe> conduitArea { get; set; }
            public List<SizeConduitProbe> sizeConduit { get; set; }
        }

        private class MaxFillProbe
        {
            public string label { get; set; }
            public int conductorCount { get; set; }
            /// <summary>
            /// Holds the value MaxFillFraction returned for conductorCount.
            /// </summary>
            public double csharpFraction { get; set; }
        }

        private class ConductorAreaProbe
        {
            public string label { get; set; }
            public string gauge { get; set; }
            public string unit { get; set; }
            public string insulation { get; set; }
            /// <summary>
            /// Holds the value LookupConductorArea returned for these inputs.
            /// </summary>
            public double csharpArea { get; set; }
        }

        private class ConduitAreaProbe
        {
            public string label { get; set; }
            public string tradeSize { get; set; }
            public string conduitType { get; set; }
            public double csharpArea { get; set; }
        }

        /// <summary>
        /// Echoes one input conductor, with insulation as its enum name.
        /// </summary>
        private class ConductorDto
        {
            public string gauge { get; set; }
            public string unit { get; set; }
            public string insulation { get; set; }
        }

        private class SizeConduitProbe
        {
            /// <summary>
            /// One SizeConduit call: its inputs (label, conduit type, conductors) followed by every
            /// result field copied from the engine's result.
            /// </summary>
            public string label { get; set; }
            public string conduitType { get; set; }
            public List<ConductorDto> conductors { get; set; }
            public bool success { get; set; }
            public string tradeSize { get; set; }
            public double conductorAreaSqIn { get; set; }
            public double conduitAreaSqIn { get; set; }
            public double fillPct { get; set; }
            public double maxFillPct { get; set; }
            public int totalConductors { get; set; }
            public string failureReason { get; set; }
        }
    }
}

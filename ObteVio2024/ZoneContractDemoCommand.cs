/*
 * Builds nine ZoneDesignContract cases by hand, plus one from ZoneDesignContract.Compute, and
 * records each one's summary text in a JSON file under TEMP. Each case goes through Capture, which
 * copies only the fields the summary is drawn from into private DTOs and stores ToSummary() next
 * to them. The probes are kept in a List so the JSON array keeps the order in which they were
 * added. Any exception stops the run and is reported on the editor command line when a document is
 * open.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// Unit check for <see cref="ZoneDesignContract.ToSummary"/>. Walks a battery of
    /// probes — no plans / single full / single short / mixed
    /// full+short / multi-inverter same string length / dual type /
    /// warning / three kinds — plus a final Compute(...) end-to-end probe,
    /// and serializes each contract's summary-driving fields together with
    /// its summary to <c>%TEMP%\leafzonecontract_probes.json</c>.
    /// </summary>
    public class ZoneContractDemoCommand
    {
        /// <summary>
        /// Typed as LEAFZONECONTRACTDEMO at the AutoCAD command line; it needs no prompts or
        /// selection.
        /// </summary>
        [CommandMethod("LEAFZONECONTRACTDEMO")]
        public void LeafZoneContractDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Stays null when no drawing is active; every WriteMessage below is guarded, so the
            // JSON is still written but nothing is printed.
            Editor ed = doc?.Editor;
            // A failure anywhere in this block, including inside Compute or ToSummary, skips the
            // file write if it comes before it, so no partial JSON is produced.
            try
            {
                // Probe names must be unique. Probe ORDER is preserved
                // by serializing a list rather than a dictionary.
                var probes = new List<Probe>();

                // ---- empty plans bite (I1) -------------------------
                var empty = new ZoneDesignContract
                {
                    ElectricalZoneName = "Z-empty",
                    TotalModules = 0,
                    IsSolarEdge = false,
                    StringLengthA = 0,
                    StringLengthB = 0,
                    InverterPlans = new List<InverterPlan>(),
                };
                // Null InverterPlans would also work, because Capture turns it into an empty list,
                // but this case passes an empty list explicitly.
                probes.Add(Capture("P1_empty_plans", empty));

                // ---- single inverter, full-only (I2) ---------------
                var fullOnly = new ZoneDesignContract
                {
                    ElectricalZoneName = "Z-full-only",
                    TotalModules = 60,
                    StringLengthA = 12,
                    StringLengthB = 0,
                    InverterPlans = new List<InverterPlan>
                    {
                        new InverterPlan
                        {
                            // One plan with 5 full strings of 12 modules gives 5 × 12 = 60
                            // modules, which matches TotalModules.
                            InverterNumber = 1,
                            TypeKey = 'A',
                            FullStringLength = 12, FullStringCount = 5,
                            ShortStringLength = 0, ShortStringCount = 0,
                            StringsPerInverter = 6,
                        },
                    },
                };
                probes.Add(Capture("P2_full_only", fullOnly));

                // ---- single inverter, short-only (I3) --------------
                var shortOnly = new ZoneDesignContract
                {
                    ElectricalZoneName = "Z-short-only",
                    TotalModules = 33,
                    StringLengthA = 12,
                    StringLengthB = 0,
                    InverterPlans = new List<InverterPlan>
                    {
                        new InverterPlan
                        {
                            // Only short strings: 3 × 11 = 33 modules, which matches TotalModules.
                            InverterNumber = 1,
                            TypeKey = 'A',
                            FullStringLength = 12, FullStringCount = 0,
                            ShortStringLength = 11, ShortStringCount = 3,
                            StringsPerInverter = 4,
                        },
                    },
                };
                probes.Add(Capture("P3_short_only", shortOnly));

                // ---- single inverter, mixed (I4) -------------------
                var mixed = new ZoneDesignContract
                {
                    ElectricalZoneName = "Z-mixed",
                    TotalModules = 47,
                    StringLengthA = 12,
                    StringLengthB = 0,
                    InverterPlans = new List<InverterPlan>
                    {
                        new InverterPlan
                        {
                            // Three full strings and one short string give 3 × 12 + 1 × 11 = 47
                            // modules.
                            InverterNumber = 1,
                            TypeKey = 'A',
                            FullStringLength = 12, FullStringCount = 3,
                            ShortStringLength = 11, ShortStringCount = 1,
                            StringsPerInverter = 4,
                        },
                    },
                };
                probes.Add(Capture("P4_mixed", mixed));

                // ---- multi-inverter same StringLen dual full (I5) --
                var multiFull = new ZoneDesignContract
                {
                    ElectricalZoneName = "Z-multi-full",
                    TotalModules = 120,
                    StringLengthA = 12,
                    StringLengthB = 0,
                    InverterPlans = new List<InverterPlan>
                    {
                        new InverterPlan { InverterNumber = 1, TypeKey = 'A',
                            FullStringLength = 12, FullStringCount = 5,
                            ShortStringLength = 0, ShortStringCount = 0,
                            StringsPerInverter = 6 },
                        new InverterPlan { InverterNumber = 2, TypeKey = 'A',
                            FullStringLength = 12, FullStringCount = 5,
                            ShortStringLength = 0, ShortStringCount = 0,
                            StringsPerInverter = 6 },
                    },
                };
                // Two identical plans of 5 × 12 give 120 modules in total.
                probes.Add(Capture("P5_multi_full", multiFull));

                // ---- multi-inverter dual TypeKey (I6) --------------
                var dual = new ZoneDesignContract
                {
                    ElectricalZoneName = "Z-dual-type",
                    TotalModules = 95,
                    StringLengthA = 12,
                    StringLengthB = 10,
                    InverterPlans = new List<InverterPlan>
                    {
                        new InverterPlan { InverterNumber = 1, TypeKey = 'A',
                            FullStringLength = 12, FullStringCount = 5,
                            ShortStringLength = 0, ShortStringCount = 0,
                            StringsPerInverter = 6 },
                        new InverterPlan { InverterNumber = 2, TypeKey = 'B',
                            FullStringLength = 10, FullStringCount = 3,
                            ShortStringLength = 5, ShortStringCount = 1,
                            StringsPerInverter = 4 },
                    },
                };
                // Type A gives 5 × 12 = 60 modules and type B gives 3 × 10 + 1 × 5 = 35, so the
                // two together make 95.
                probes.Add(Capture("P6_dual_type_mixed", dual));

                // ---- warning present (I7) --------------------------
                var warn = new ZoneDesignContract
                {
                    ElectricalZoneName = "Z-warn",
                    TotalModules = 70,
                    StringLengthA = 12,
                    StringLengthB = 0,
                    InverterPlans = new List<InverterPlan>
                    {
                        new InverterPlan { InverterNumber = 1, TypeKey = 'A',
                            FullStringLength = 12, FullStringCount = 5,
                            ShortStringLength = 0, ShortStringCount = 0,
                            StringsPerInverter = 6 },
                    },
                };
                // TotalModules is 70 here, while the single plan accounts for 5 × 12 = 60 modules.
                probes.Add(Capture("P7_warning", warn));

                // ---- >2 distinct kinds no suppression suffix (I8) --
                var three = new ZoneDesignContract
                {
                    ElectricalZoneName = "Z-three-kinds",
                    StringLengthA = 12,
                    StringLengthB = 0,
                    InverterPlans = new List<InverterPlan>
                    {
                        new InverterPlan { InverterNumber = 1, TypeKey = 'A',
                            FullStringLength = 12, FullStringCount = 4,
                            ShortStringLength = 0, ShortStringCount = 0,
                            StringsPerInverter = 5 },
                        new InverterPlan { InverterNumber = 2, TypeKey = 'A',
                            FullStringLength = 12, FullStringCount = 0,
                            ShortStringLength = 11, ShortStringCount = 2,
                            StringsPerInverter = 3 },
                        new InverterPlan { InverterNumber = 3, TypeKey = 'A',
                            FullStringLength = 12, FullStringCount = 2,
                            ShortStringLength = 11, ShortStringCount = 1,
                            StringsPerInverter = 4 },
                    },
                };
                // Assigned after the initializer; the value is read by Capture, so it has to be
                // set before the call below. The three plans give 48 + 22 + 35 = 105 modules.
                three.TotalModules = 105;
                probes.Add(Capture("P8_three_kinds_no_warn", three));

                // ---- Compute() end-to-end (I9) ---------------------
                var computed = ZoneDesignContract.Compute(
                    zoneName: "Z-compute-end2end",
                    totalModules: 47,
                    isSolarEdge: false,
                    12, 6,
                    1,
                    47,
                    0, 0, 0, 0);
                // Compute is called with positional arguments after the three named ones; what the
                // result holds depends entirely on that method, and whatever it returns is
                // snapshotted the same way as the hand-built cases.
                probes.Add(Capture("P9_compute_end2end", computed));

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset this is null, and Path.Combine then throws; the catch below
                // reports that.
                string tmpDir = Environment.GetEnvironmentVariable("TEMP");
                string outPath = System.IO.Path.Combine(tmpDir, "leafzonecontract_probes.json");
                // Overwrites any earlier output at the same path on each run.
                System.IO.File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    // probes.Count is nine, one for each Capture call.
                    ed.WriteMessage($"\nLEAFZONECONTRACTDEMO: emitted {probes.Count} "
                                  + $"ToSummary() probes to {outPath}");
                    // Prints the invariant labels only; nothing in this command evaluates them.
                    ed.WriteMessage("\n  Invariants: I1 empty-plans / I2-I4 dist branches /"
                                  + " I5-I6 total suffix / I7-I8 warning / I9 LF /"
                                  + " I10-I12 unicode × - ≠ / I13 line-count /"
                                  + " I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                {
                    // Only the exception message is shown; the stack trace is not printed.
                    ed.WriteMessage($"\nLEAFZONECONTRACTDEMO error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Copies the contract into DTOs, so the JSON shows just these fields rather than the whole
        /// ZoneDesignContract, then runs ToSummary on the same instance.
        /// </summary>
        private static Probe Capture(string name, ZoneDesignContract c)
        {
            // Snapshot only the summary-driving fields of the contract,
            // together with its summary.
            var plans = new List<PlanDto>();
            // A null plan list becomes an empty list in the DTO, so the JSON shows [] instead of
            // null.
            if (c.InverterPlans != null)
            {
                foreach (var p in c.InverterPlans)
                {
                    // Copies each plan in list order, so the plan order in the JSON matches the
                    // contract's order.
                    plans.Add(new PlanDto
                    {
                        InverterNumber = p.InverterNumber,
                        TypeKey = p.TypeKey.ToString(),
                        FullStringLength = p.FullStringLength,
                        FullStringCount = p.FullStringCount,
                        ShortStringLength = p.ShortStringLength,
                        ShortStringCount = p.ShortStringCount,
                        StringsPerInverter = p.StringsPerInverter,
                    });
                }
            }
            // Expected is whatever ToSummary returns at run time; this command compares it with
            // nothing.
            return new Probe
            {
                Name = name,
                Contract = new ContractDto
                {
                    ElectricalZoneName = c.ElectricalZoneName,
                    TotalModules = c.TotalModules,
                    IsSolarEdge = c.IsSolarEdge,
                    StringLengthA = c.StringLengthA,
                    StringLengthB = c.StringLengthB,
                    InverterPlans = plans,
                },
                Expected = c.ToSummary(),
            };
        }

        // ---- DTO helpers (mirror C# object for JSON serialization) ----
        private class Probe
        {
            public string Name { get; set; }
            public ContractDto Contract { get; set; }
            /// <summary>
            /// Holds the ToSummary output verbatim, including any line breaks it contains.
            /// </summary>
            public string Expected { get; set; }
        }
        /// <summary>
        /// Newtonsoft.Json takes the property names below as the JSON keys by default, so renaming
        /// a property changes the file's layout.
        /// </summary>
        private class ContractDto
        {
            public string ElectricalZoneName { get; set; }
            public int TotalModules { get; set; }
            public bool IsSolarEdge { get; set; }
            public int StringLengthA { get; set; }
            public int StringLengthB { get; set; }
            /// <summary>
            /// Never null when filled by Capture, which always assigns a list.
            /// </summary>
            public List<PlanDto> InverterPlans { get; set; }
        }
        /// <summary>
        /// Mirrors one InverterPlan, except that TypeKey is stored as a string.
        /// </summary>
        private class PlanDto
        {
            public int InverterNumber { get; set; }
            /// <summary>
            /// Filled from the char key with ToString, so 'A' becomes "A".
            /// </summary>
            public string TypeKey { get; set; }
            public int FullStringLength { get; set; }
            public int FullStringCount { get; set; }
            public int ShortStringLength { get; set; }
            public int ShortStringCount { get; set; }
            public int StringsPerInverter { get; set; }
        }
    }
}

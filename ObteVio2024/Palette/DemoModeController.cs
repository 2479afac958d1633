/*
 * Runs the palette's demo mode from a single lazily created instance. It switches the shared
 * PaletteController state into and out of demo mode and returns fixed result payloads for each
 * step of one rooftop walkthrough. StartDemo and StopDemo write DemoMode and DemoScenarioName into
 * that state, save it, then raise DemoModeChanged so listeners redraw. The GetCanned methods build
 * new objects on every call. The solve, inverter, homerun and cable-schedule payloads compute some
 * figures from fixed inputs, while the panel-group and summary payloads are literals whose numbers
 * must be kept in agreement by hand.
 */
using System;
using System.Collections.Generic;

namespace ObteVio.Palette
{
    /// <summary>
    /// Demo-mode controller for the palette. Exposes the canned payloads for the
    /// Rooftop StringTooLong walkthrough and the "is demo active?" gate.
    /// </summary>
    public class DemoModeController
    {
        /// <summary>
        /// Created on the first read of Instance; because the constructor is private, Instance is
        /// the only way to obtain one.
        /// </summary>
        private static DemoModeController _instance;
        private static readonly object _lock = new object();

        /// <summary>Default demo scenario name.</summary>
        public const string DefaultScenarioName = "StringTooLong";

        public static DemoModeController Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The lock is taken only while no instance exists. The second null test inside
                    // it stops two threads that both saw null from each creating an instance.
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new DemoModeController();
                        }
                    }
                }
                return _instance;
            }
        }

        private DemoModeController() { }

        // ----- Public surface ------------------------------------------------

        /// <summary>True when the palette is currently in demo mode.</summary>
        public bool IsActive => PaletteController.Instance.State.DemoMode;

        /// <summary>The active demo scenario name; null when inactive.</summary>
        public string ActiveScenarioName => PaletteController.Instance.State.DemoScenarioName;

        /// <summary>Fired when demo-mode flips on or off so the palette can
        /// re-render step panels in demo vs real-data mode.</summary>
        public event EventHandler DemoModeChanged;

        // ----- Flow gating ---------------------------------------------------

        /// <summary>
        /// True when the given flow has canned demo content. Only Rooftop is supported.
        /// </summary>
        public static bool SupportsFlow(FlowType flow)
        {
            // Any other flow, including one added to FlowType later, gets false.
            return flow == FlowType.Rooftop;
        }

        // ----- Lifecycle -----------------------------------------------------

        /// <summary>
        /// Activate the named demo scenario (defaults to <see cref="DefaultScenarioName"/>),
        /// force the Rooftop flow and, unless <paramref name="preserveStep"/> is set,
        /// reset the step cursor and statuses.
        /// </summary>
        public void StartDemo(string scenarioName = null, bool preserveStep = false)
        {
            // All demo flags live in the shared palette state rather than in this object, so
            // IsActive and ActiveScenarioName report whatever last wrote that state.
            var state = PaletteController.Instance.State;

            state.DemoMode = true;
            // A null or empty name falls back to DefaultScenarioName, so right after this call
            // ActiveScenarioName is neither null nor empty.
            state.DemoScenarioName = string.IsNullOrEmpty(scenarioName)
                ? DefaultScenarioName
                : scenarioName;

            // Force the flow — the demo only works for Rooftop.
            state.FlowType = FlowType.Rooftop;

            // Reset step cursor + statuses unless the caller asked to preserve
            // (e.g. resuming a half-played demo).
            if (!preserveStep)
            {
                // Step index 0 with no recorded statuses restarts the walkthrough from its first
                // panel.
                state.CurrentStepIndex = 0;
                state.StepStatuses.Clear();
            }

            // Saving before raising DemoModeChanged means handlers that read the state see the new
            // demo flags. Unlike StopDemo there is no early return, so calling this while already
            // in demo still saves and raises the event.
            state.Save();
            DemoModeChanged?.Invoke(this, EventArgs.Empty);
        }

        // ----- Canned payloads -----------------------------------------------

        /// <summary>
        /// Canned LEAFSTRINGSIZE result for the StringTooLong demo flow.
        /// </summary>
        public DemoStringSizerResult GetCannedStringSizerResult()
        {
            _ = ActiveScenarioName ?? DefaultScenarioName;
            // Every field is a literal. TargetStringLength 35 matches the length that
            // GetCannedSolveResult checks.
            return new DemoStringSizerResult
            {
                ScenarioName        = DefaultScenarioName,
                ModuleName          = "REC Alpha Pure-R 410W",
                InverterName        = "SolarEdge SE120KUS",
                VocVolts            = 49.4,
                IscAmps             = 10.81,
                PmpWatts            = 410.0,
                CellCount           = 132,
                MinTempC            = -10.0,
                TargetStringLength  = 35,
                DesignStandard      = "Standard (NEC 690.7(A)(3))",
                NecCitation         = "NEC 690.7(A)(3) - max system voltage: Voc × cold-temp correction factor",
                DemoDisclosure      = "Sample project - this result is fixed for the walkthrough. In a real project this comes from a live cloud calculation against your CEC module + inverter selection.",
                TrustMomentSetup    = "This length deliberately exceeds the inverter's Voc_cold limit. Step 3 (Solve) will detect the cliff and propose a feasible alternative. That recovery banner is the trust moment this demo is built around."
            };
        }

        /// <summary>
        /// Canned Solve result: length=35 hits the Voc cliff. The recommended fallback
        /// is the longest ladder rung that fits under the NEC Voc_cold limit.
        /// </summary>
        public DemoSolveResult GetCannedSolveResult()
        {
            _ = ActiveScenarioName ?? DefaultScenarioName;

            // Candidate string lengths in ascending order. The downward search below relies on
            // this order to find the longest fitting rung, and the last entry, 27, doubles as the
            // fallback.
            var ladder = new[] { 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 22, 26, 27 };
            // A one-element settings array; only neg[0] is read below.
            var neg = new[]
            {
                new NecVocGate.Settings
                {
                    ModuleName = "REC Alpha Pure-R 410W",
                    VocStc = 49.4,
                    TempCoeffVocPercentPerC = -0.24,
                    TempMinC = -10.0,
                    InverterName = "SE120KUS",
                    MaxDcVoltage = 1500.0,
                }
            };
            // VocCold comes from NecVocGate for a 35-module string, and its value decides which
            // rung is recommended.
            var vocCheck = NecVocGate.Check(35, neg[0]);
            // Counts how many times VocCold fits into the 1500 MaxDcVoltage, rounded down. A zero
            // or negative VocCold skips the division entirely, avoiding a divide by zero, and uses
            // the top rung 27 instead.
            int vocMatching = vocCheck.VocCold > 0
                ? (int)Math.Floor(neg[0].MaxDcVoltage / vocCheck.VocCold)
                : ladder[ladder.Length - 1];
            // Walks the ladder from the top down and stops at the first rung not above
            // vocMatching. For example, vocMatching 20 gives 19 and 26 gives 26. If vocMatching is
            // below 8, no rung qualifies and 27 is kept.
            int vocGateRung = ladder[ladder.Length - 1];
            for (int i = ladder.Length - 1; i >= 0; i--)
            {
                if (ladder[i] <= vocMatching)
                {
                    vocGateRung = ladder[i];
                    break;
                }
            }

            // HitCliff true and StringsCreated 0 are fixed whatever rung was found; only
            // RecommendedFallbackLength and NecCitation depend on the check above. LeftoverPanels
            // 813 equals the TotalPanels of GetCannedPanelGroupResult.
            return new DemoSolveResult
            {
                RequestedStringLength     = 35,
                HitCliff                  = true,
                StringsCreated            = 0,
                // DemoSolveResult doesn't model the recovered run; the banner
                // text carries the actual recovery story.
                FullLengthStrings         = 0,
                ShortLengthStrings        = 0,
                LeftoverPanels            = 813,
                InfeasibleGroupCount      = 4,
                CleanAlternativeLengths   = ladder,
                RecommendedFallbackLength = vocGateRung,
                NecCitation               = vocCheck.Citation
            };
        }

        /// <summary>
        /// Canned LEAFINVERTERASSIGN result: 4 inverters × 4 MPPTs, per-MPPT continuous
        /// current (Isc × 1.25 × strings) against the 33 A MPPT input rating.
        /// </summary>
        public DemoInverterResult GetCannedInverterResult()
        {
            // Builds one MPPT row from its string count. With 2 strings, 10.81 × 1.25 = 13.5125 A
            // per string and 27.025 A continuous. The margin is (1 − 27.025/33) × 100 ≈ 18.1,
            // labelled OK (18% margin). A single string gives about 59% margin.
            DemoMpptRow Row(string tag, int strings)
            {
                double iscStc = 10.81;          // REC Alpha Pure-R 410W
                double perString = iscStc * 1.25;
                double continuous = perString * strings;
                double capacity = 33.0;         // SE120KUS MPPT input
                double margin = (1.0 - continuous / capacity) * 100.0;
                // Bands are tested top-down: 15 or more is OK, 5 up to 15 is TIGHT, 0 up to 5 is
                // AT LIMIT, and below 0 is OVER. OVER is shown as a minus sign followed by the
                // absolute value.
                string marginLabel = margin >= 15.0
                    ? $"OK ({margin:F0}% margin)"
                    : (margin >= 5.0
                        ? $"TIGHT ({margin:F0}% margin)"
                        : (margin >= 0.0
                            ? $"AT LIMIT ({margin:F0}% margin)"
                            : $"OVER (-{Math.Abs(margin):F0}%)"));
                // ContinuousAmps is rounded to 2 places for display, while the margin label above
                // was computed from the unrounded value.
                return new DemoMpptRow
                {
                    InverterTag        = tag,
                    StringCount        = strings,
                    StringIscAmps      = iscStc,
                    ContinuousAmps     = Math.Round(continuous, 2),
                    MpptMaxAmps        = capacity,
                    Margin             = marginLabel
                };
            }
            // 16 MPPTs = 4 inverters × 4.
            var mppts = new DemoMpptRow[]
            {
                Row("Inv 1 / A", 2), Row("Inv 1 / B", 2), Row("Inv 1 / C", 2), Row("Inv 1 / D", 2),
                Row("Inv 2 / A", 2), Row("Inv 2 / B", 2), Row("Inv 2 / C", 2), Row("Inv 2 / D", 2),
                Row("Inv 3 / A", 2), Row("Inv 3 / B", 2), Row("Inv 3 / C", 2), Row("Inv 3 / D", 2),
                Row("Inv 4 / A", 2), Row("Inv 4 / B", 2), Row("Inv 4 / C", 1), Row("Inv 4 / D", 1)
            };
            // InverterCount 4 is a literal that has to agree with the four inverter tags in mppts.
            // The 14 two-string rows and 2 one-string rows total 30 strings, the figure the
            // project summary shows.
            return new DemoInverterResult
            {
                InverterCount     = 4,
                PrimaryInverterName = "SolarEdge SE120KUS (×4)",
                Mppts             = mppts,
                NecCitation       = "NEC 690.8(A) - continuous current: per-string Isc × 1.25 × strings-per-MPPT, compared to inverter MPPT input rating. NEC 690.8(B) - overcurrent device selection (downstream)."
            };
        }

        /// <summary>Canned DC homerun wiring summary.</summary>
        public DemoHomerunResult GetCannedHomerunResult()
        {
            // Builds one homerun row. Voltage drop percent is 2 × length × continuous × 0.000778 /
            // 600 × 100, rounded to 2 places. For HR-4B that is 2 × 124 × 27.025 × 0.000778 / 600
            // × 100 ≈ 0.87, the worst-case figure quoted in the summary. Ampacity margin against
            // 50 A is (1 − 27.025/50) × 100 ≈ 46% for two strings.
            DemoHomerunRow Row(string tag, double trunkFt, int strings)
            {
                double iscStc = 10.81;
                double continuous = iscStc * 1.25 * strings;
                // 8 AWG copper THWN-2: 0.778 Ω/kft.
                double resistivity = 0.000778;
                double vdropPct = System.Math.Round(2.0 * trunkFt * continuous * resistivity / 600.0 * 100.0, 2);
                double ampacityMargin = (1.0 - continuous / 50.0) * 100.0;
                // OK needs both a drop of at most 1.5% and at least 15% ampacity margin; TIGHT
                // relaxes these limits to 2% and 5%, and anything else gets the OVER label. With
                // the lengths below every row lands in OK; the longest one-string run, 132 ft,
                // gives about 0.46%.
                string status = vdropPct <= 1.5 && ampacityMargin >= 15.0
                    ? $"OK ({ampacityMargin:F0}% ampacity, {vdropPct:F2}% Vd)"
                    : (vdropPct <= 2.0 && ampacityMargin >= 5.0
                        ? $"TIGHT ({ampacityMargin:F0}% ampacity, {vdropPct:F2}% Vd)"
                        : $"OVER (Vd {vdropPct:F2}% > 2%)");
                // Ampacity 50.0 repeats the 50 used in the margin above as a separate literal, so
                // both need changing together.
                return new DemoHomerunRow
                {
                    Tag                = tag,
                    TrunkLengthFt      = trunkFt,
                    Strings            = strings,
                    ContinuousAmps     = Math.Round(continuous, 2),
                    Ampacity           = 50.0,
                    VoltageDropPct     = vdropPct,
                    Status             = status
                };
            }
            // 16 homeruns, one per MPPT.
            var homeruns = new DemoHomerunRow[]
            {
                Row("HR-1A", 42, 2), Row("HR-1B", 38, 2), Row("HR-1C", 51, 2), Row("HR-1D", 47, 2),
                Row("HR-2A", 64, 2), Row("HR-2B", 58, 2), Row("HR-2C", 71, 2), Row("HR-2D", 66, 2),
                Row("HR-3A", 89, 2), Row("HR-3B", 95, 2), Row("HR-3C", 102, 2), Row("HR-3D", 98, 2),
                Row("HR-4A", 117, 2), Row("HR-4B", 124, 2), Row("HR-4C", 132, 1), Row("HR-4D", 128, 1)
            };
            // HomerunCount 16 is a literal matching the 16 rows above; it is not taken from
            // homeruns.Length.
            return new DemoHomerunResult
            {
                HomerunCount        = 16,
                ConductorSize       = "8 AWG THWN-2 Cu",
                Homeruns            = homeruns,
                NecAmpacityCitation = "NEC 310.15(B)(16) - 8 AWG THWN-2 Cu @ 75°C: 50 A ampacity. NEC 690.8(B)(1) - overcurrent device sized at 1.25× continuous.",
                NecVoltageDropCitation = "NEC 690.31(A) Informational - Vd target ≤ 2% at STC continuous. Resistance: 0.778 Ω/kft for 8 AWG Cu @ 75°C."
            };
        }

        /// <summary>
        /// Canned cable schedule covering DC homeruns + AC inverter trunks: per-run
        /// continuous current, 1.25× required amps, conductor + ampacity and notes.
        /// </summary>
        public DemoCableScheduleResult GetCannedCableScheduleResult()
        {
            // Filled with 16 DC rows (inverters 1–4 × MPPTs A–D) followed by 4 AC rows, 20 rows in
            // all, the run count the summary quotes.
            var rows = new List<DemoCableRow>();
            // DC homeruns: 8 AWG THWN-2 Cu, 50 A ampacity; 4 inverters × 4 MPPTs.
            for (int inv = 1; inv <= 4; inv++)
            {
                for (int mppt = 0; mppt < 4; mppt++)
                {
                    // The first test is always true for MPPT indexes 0 and 1, so those get 2
                    // strings. Indexes 2 and 3 get 1 string on inverter 4 and 2 elsewhere,
                    // matching GetCannedInverterResult. Two strings give 27.025 A and one gives
                    // 13.5125 A.
                    double continuous = (inv <= 4 && mppt < 2 ? 2 : (inv == 4 && mppt >= 2 ? 1 : 2)) * 10.81 * 1.25;
                    // The tag letter is 'A' plus the MPPT index, so inverter 4, index 3 gives
                    // DC-HR-4D. Length grows 30 ft per inverter and 6 ft per MPPT, from 38 ft for
                    // 1A to 146 ft for 4D. NecRequiredAmps applies a further 1.25 factor, e.g.
                    // 27.025 × 1.25 ≈ 33.78 A.
                    rows.Add(new DemoCableRow
                    {
                        Tag = $"DC-HR-{inv}{(char)('A' + mppt)}",
                        Type = "DC homerun",
                        LengthFt = 38.0 + (inv - 1) * 30 + mppt * 6,
                        ContinuousAmps = Math.Round(continuous, 2),
                        NecRequiredAmps = Math.Round(continuous * 1.25, 2),        // NEC 690.8(B)(1) 1.25× rule
                        Conductor = "8 AWG THWN-2 Cu",
                        Ampacity = 50.0,
                        Notes = "OCPD 35 A per NEC 690.8(B)(1)",
                    });
                }
            }
            // AC inverter trunks: 350 kcmil Cu THWN-2, one per inverter.
            for (int inv = 1; inv <= 4; inv++)
            {
                // AC rows are literals with lengths of 25, 40, 55 and 70 ft. NecRequiredAmps
                // 271.25 is 217 × 1.25 written out, so changing ContinuousAmps does not update it.
                rows.Add(new DemoCableRow
                {
                    Tag = $"AC-INV-{inv}",
                    Type = "AC inverter trunk",
                    LengthFt = 25.0 + (inv - 1) * 15,
                    ContinuousAmps = 217.0,
                    NecRequiredAmps = 271.25,                 // 1.25 × continuous
                    Conductor = "350 kcmil THWN-2 Cu",
                    Ampacity = 310.0,                          // NEC 310.16
                    Notes = "OCPD 300 A per NEC 705.12(B)(2)",
                });
            }
            // The list is converted to an array because Rows is declared as an array.
            return new DemoCableScheduleResult
            {
                Rows = rows.ToArray(),
                NecAmpacityTable = "NEC 310.16 - allowable ampacities for insulated conductors @ 75°C terminations. 8 AWG Cu = 50 A; 350 kcmil Cu = 310 A.",
                NecOcpdRule = "NEC 690.8(B)(1) - DC OCPD ≥ 1.25× DC continuous current. NEC 705.12(B)(2) - AC inverter output OCPD per inverter rating.",
            };
        }

        /// <summary>
        /// Canned project summary that rolls every demo-step output into one
        /// report-shape.
        /// </summary>
        public DemoProjectSummaryResult GetCannedProjectSummaryResult()
        {
            // Every figure in this roll-up is fixed text, not computed from the other GetCanned
            // methods. The string length 27, the 30 strings, the 0.87% worst drop and the 20 runs
            // must be edited by hand if those payloads change. The 27 stays as written even though
            // GetCannedSolveResult derives its fallback through NecVocGate.
            return new DemoProjectSummaryResult
            {
                ProjectName       = "Sample Commercial Rooftop",
                Location          = "Johnson City, TN  37601",
                Sections          = new[]
                {
                    new DemoSummarySection
                    {
                        // Lines built without an NecRef, like these array lines, leave it null, so
                        // consumers must handle a missing reference.
                        Heading = "ARRAY",
                        Lines = new[]
                        {
                            new DemoSummaryLine { Label = "Modules",       Value = "813 × REC Alpha Pure-R 410W (333 kW DC)" },
                            new DemoSummaryLine { Label = "Tilt / Azimuth", Value = "5° / 180° (south)" },
                            new DemoSummaryLine { Label = "Bifacial",       Value = "Yes (coefficient 0.7)" },
                        }
                    },
                    new DemoSummarySection
                    {
                        Heading = "ELECTRICAL",
                        Lines = new[]
                        {
                            new DemoSummaryLine { Label = "String length", Value = "27 modules (recovered from initial 35 → cliff)",
                                NecRef = "NEC 690.7(A)(3) - Voc cold limit 1500 V" },
                            new DemoSummaryLine { Label = "Total strings", Value = "30 (27 full + 3 short)" },
                            new DemoSummaryLine { Label = "Inverters",     Value = "4 × SolarEdge SE120KUS (300 kW AC)",
                                NecRef = "NEC 690.8(A) - continuous current Isc × 1.25" },
                            new DemoSummaryLine { Label = "DC:AC ratio",   Value = "1.11" },
                        }
                    },
                    new DemoSummarySection
                    {
                        Heading = "WIRING",
                        Lines = new[]
                        {
                            new DemoSummaryLine { Label = "DC homeruns",       Value = "16 × 8 AWG THWN-2 Cu",
                                NecRef = "NEC 310.16 - 50 A ampacity" },
                            new DemoSummaryLine { Label = "Worst-case Vd",     Value = "0.87% (HR-4B, 124 ft, 2 strings)",
                                NecRef = "NEC 690.31(A) - target ≤ 2%" },
                            new DemoSummaryLine { Label = "AC inverter trunks", Value = "4 × 350 kcmil THWN-2 Cu",
                                NecRef = "NEC 705.12(B)(2) - OCPD per inverter" },
                        }
                    },
                    new DemoSummarySection
                    {
                        Heading = "CRITICAL FINDINGS RESOLVED",
                        Lines = new[]
                        {
                            new DemoSummaryLine { Label = "Solve cliff at L=35",  Value = "Recovered to L=27 (clean sweep alternative)",
                                NecRef = "NEC 690.7(A)(3)" },
                            new DemoSummaryLine { Label = "MPPT continuous current", Value = "27.0 A per MPPT (18% margin under 33 A limit)",
                                NecRef = "NEC 690.8(A)" },
                            new DemoSummaryLine { Label = "Conductor sizing",     Value = "All 20 runs OK against ampacity + Vd limits",
                                NecRef = "NEC 310.16 + 690.31(A)" },
                        }
                    },
                }
            };
        }

        /// <summary>Canned LEAFCREATEPANELGROUPS result — 4 groups covering 813 panels.</summary>
        public DemoPanelGroupResult GetCannedPanelGroupResult()
        {
            // The group sizes sum to 269 + 268 + 151 + 125 = 813, equal to TotalPanels and to
            // LeftoverPanels in the solve payload. GroupCount 4 is the array length written as a
            // separate literal.
            return new DemoPanelGroupResult
            {
                GroupCount = 4,
                GroupSizes = new[] { 269, 268, 151, 125 },
                TotalPanels = 813,
                LayerName = "Panels",
            };
        }

        /// <summary>Stop demo mode. Canned data is dropped; flows revert to
        /// real-plumbing paths on the next step advance.</summary>
        public void StopDemo()
        {
            var state = PaletteController.Instance.State;
            // Returns early when demo mode is already off, so a second stop neither saves nor
            // raises DemoModeChanged.
            if (!state.DemoMode)
            {
                return;
            }
            state.DemoMode = false;
            // Clearing the name keeps ActiveScenarioName null after a stop.
            state.DemoScenarioName = null;
            state.Save();
            DemoModeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Canned string-sizer result payload.</summary>
        public sealed class DemoStringSizerResult
        {
            /// <summary>
            /// GetCannedStringSizerResult always sets this to DefaultScenarioName, whichever
            /// scenario is active.
            /// </summary>
            public string ScenarioName;
            public string ModuleName;
            public string InverterName;
            public double VocVolts;
            public double IscAmps;
            public double PmpWatts;
            public int CellCount;
            public double MinTempC;
            public int TargetStringLength;
            public string DesignStandard;
            public string NecCitation;
            public string DemoDisclosure;
            public string TrustMomentSetup;
        }

        /// <summary>Canned panel-group result payload.</summary>
        public sealed class DemoPanelGroupResult
        {
            public int GroupCount;
            /// <summary>
            /// One size per group; GroupCount is set separately and is not derived from this
            /// array's length.
            /// </summary>
            public int[] GroupSizes;
            public int TotalPanels;
            public string LayerName;
        }

        /// <summary>Canned Solve result payload. <see cref="HitCliff"/> is the
        /// trust-moment switch.</summary>
        public sealed class DemoSolveResult
        {
            public int RequestedStringLength;
            public bool HitCliff;
            public int StringsCreated;
            public int FullLengthStrings;
            public int ShortLengthStrings;
            public int LeftoverPanels;
            public int InfeasibleGroupCount;
            /// <summary>
            /// The same ladder array the solve method scanned, in ascending order.
            /// </summary>
            public int[] CleanAlternativeLengths;
            /// <summary>
            /// The largest ladder rung at or under the computed limit, or the top rung when none
            /// qualifies or VocCold is not positive.
            /// </summary>
            public int RecommendedFallbackLength;
            public string NecCitation;
        }

        /// <summary>Canned inverter assignment summary with per-MPPT rows.</summary>
        public sealed class DemoInverterResult
        {
            public int InverterCount;
            public string PrimaryInverterName;
            public DemoMpptRow[] Mppts;
            public string NecCitation;
        }

        /// <summary>Single MPPT row for the canned rooftop demo.</summary>
        public sealed class DemoMpptRow
        {
            public string InverterTag;
            public int StringCount;
            public double StringIscAmps;
            public double ContinuousAmps;
            public double MpptMaxAmps;
            /// <summary>
            /// A display label such as OK (18% margin), not a number.
            /// </summary>
            public string Margin;
        }

        /// <summary>Single-homerun DC wiring row.</summary>
        public sealed class DemoHomerunRow
        {
            public string Tag;
            public double TrunkLengthFt;
            public int Strings;
            public double ContinuousAmps;
            public double Ampacity;
            /// <summary>
            /// A percentage rounded to 2 places, e.g. 0.87 for HR-4B.
            /// </summary>
            public double VoltageDropPct;
            /// <summary>
            /// A combined label that carries the ampacity margin and the drop, or for OVER the drop
            /// alone.
            /// </summary>
            public string Status;
        }

        /// <summary>Canned homerun summary.</summary>
        public sealed class DemoHomerunResult
        {
            public int HomerunCount;
            public string ConductorSize;
            public DemoHomerunRow[] Homeruns;
            public string NecAmpacityCitation;
            public string NecVoltageDropCitation;
        }

        /// <summary>Canned cable schedule summary.</summary>
        public sealed class DemoCableScheduleResult
        {
            public DemoCableRow[] Rows;
            public string NecAmpacityTable;
            public string NecOcpdRule;
        }

        /// <summary>Single cable schedule row.</summary>
        public sealed class DemoCableRow
        {
            public string Tag;
            public string Type;
            public double LengthFt;
            public double ContinuousAmps;
            /// <summary>
            /// The continuous current multiplied by 1.25.
            /// </summary>
            public double NecRequiredAmps;
            public string Conductor;
            public double Ampacity;
            public string Notes;
        }

        /// <summary>Canned project-summary roll-up.</summary>
        public sealed class DemoProjectSummaryResult
        {
            public string ProjectName;
            public string Location;
            public DemoSummarySection[] Sections;
        }

        /// <summary>Single section of the project summary roll-up.</summary>
        public sealed class DemoSummarySection
        {
            public string Heading;
            public DemoSummaryLine[] Lines;
        }

        /// <summary>Single row in a section roll-up line.</summary>
        public sealed class DemoSummaryLine
        {
            public string Label;
            public string Value;
            public string NecRef;
        }
    }
}

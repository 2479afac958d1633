/*
 * Unit tests for the plugin's pure engines, run without a drawing. They cover NEC cable, OCPD, EGC
 * and conduit sizing, combiner placement and tracker-row clustering, lattice and JSON grid
 * splitting, the CPU shading scene, guardrail rules, and verification of signed web bridge
 * envelopes. Each test builds a small input in code and checks numbers traced in its comments. The
 * assembly attribute turns off parallel execution for the whole test assembly, so test classes run
 * one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObteVio.CableSizing;
using ObteVio.CombinerPlacement;
using ObteVio.Guardrails.Core;
using ObteVio.Guardrails.Rules.Electrical;
using ObteVio.Shading;
using ObteVio.WebBridge;
using Xunit;

// Mono 6.8 now and then aborts natively when test classes load assemblies side by side: one class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObteVio.Tests
{
    public class PluginCoreTests
    {
        // ---- NEC cable sizing (CableExport / InsertSchedules workbook) ----

        [Fact]
        public void Workbook_SizesCombinerTrunk_OcpdEgcAndColdVoc()
        {
            // 4 strings x 14 A Isc x 1.25 = 70 A on 500 ft of aluminium at 0.88 derating and 2 % drop:
            // 3 AWG (75 A x 0.88 = 66 A) is too small, 2 AWG (90 x 0.88 = 79.2 A, 1.91 % drop) fits.
            var wb = ProjectElectricalWorkbook.Build(new[] { new WorkbookCbInput { Cb = 1, N = 4, Inv = 1, FdFt = 500, HrFt = 100 } },
                new WorkbookOptions());
            // One combiner input yields one workbook row, and Single insists on exactly that.
            var row = wb.Cbs.Single();
            // On failure the row's own reason becomes the assertion message.
            Assert.True(row.Success, row.FailureReason);
            Assert.Equal("2 AWG", row.GaugeLabel);
            Assert.Equal(70.0, row.DesignA, 6);
            Assert.Equal(90.0, row.OcpdA);            // 70 x 1.25 = 87.5 A -> next standard 90 A
            Assert.Equal("6 AWG", row.EgcGauge);      // 250.122, aluminium, 100 A row
            Assert.True(row.VocChecked && row.VocOk);  // 26 x 55.1 V = 1432 V <= 1500 V
            Assert.Empty(row.Flags);
        }

        [Fact]
        public void NecRules_Ocpd_Egc_Conduit_VoltageDrop_ColdVoc()
        {
            Assert.Equal(20, NecOcpdSizing.SizePvSourceOcpd(10).OcpdRatingA);       // 10 x 1.5625 = 15.6 -> 20
            Assert.Equal(60, NecOcpdSizing.SizeFeederOcpd(41).OcpdRatingA);         // 51.25 -> 60
            // A non-continuous load skips the 1.25 factor, and 50 A is itself a standard rating,
            // so it stays at 50.
            Assert.Equal(50, NecOcpdSizing.SizeFeederOcpd(50, isContinuous: false).OcpdRatingA);
            Assert.Equal("10 AWG", NecOcpdSizing.SizeEgc(45));                      // first row >= 45 A is 60 A
            // A null result is how the EGC lookup reports that no listed size serves the current.
            Assert.Null(NecOcpdSizing.SizeEgc(5500, NecConductorMaterial.Aluminum)); // no aluminium size listed

            // Three 10 AWG conductors plus a 10 AWG ground fit a 1/2 trade size. The 40 % fill
            // limit is the NEC limit for more than two conductors.
            var conduit = NecConduitFillEngine.SizeForCircuit("10 AWG", 3, "10 AWG");
            Assert.Equal("1/2", conduit.TradeSize);
            Assert.Equal(40, conduit.MaxFillPct, 6);
            // An oversized conductor set reports failure instead of returning a trade size.
            Assert.False(NecConduitFillEngine.SizeForCircuit("2000 kcmil", 3, null).Success);

            var svc = new ProjectCableSizingService();
            // 10 A at 600 V on copper: ampacity alone takes 14 AWG; 1000 ft within 2 % drop needs
            // 6 AWG (1.64 %; 8 AWG gives 2.55 %).
            Assert.Equal("6 AWG", svc.PickStringHomerunGauge(1000, 10, 600));
            Assert.False(svc.SizeDcFeederWithinBudget(20000, 400, 600, 1.0).Success); // one run cannot hold 1 %
            Assert.False(svc.SizeStringHomerun(0, 14, 26, 45).Success);

            // Two strings of 28 panels: 28 x 55.1 V = 1542.8 V, over 1500 V, so the row carries
            // the voc-fail flag.
            var cold = ProjectElectricalWorkbook.Build(new[] { new WorkbookCbInput { Cb = 1, N = 2, FdFt = 100 } },
                new WorkbookOptions { PanelsPerString = 28 }).Cbs.Single();
            Assert.False(cold.VocOk);                                               // 28 x 55.1 V > 1500 V
            Assert.Contains("voc-fail", cold.Flags);
        }

        // ---- Combiner placement (LEAFCOMBINERAUTO engine) ----

        [Fact]
        public void CombinerPlacement_SmallLayout_ServesEveryStringOnce()
        {
            // Two rows of 20 panels, 4 apart along a row and 20 apart across. StringNumber = row *
            // 2 + col / 10 + 1 makes columns 0 to 9 and 10 to 19 separate strings: 1 and 2 in row
            // 0, 3 and 4 in row 1.
            var panels = new List<PanelInputXY>();
            for (int row = 0; row < 2; row++)
                for (int col = 0; col < 20; col++)
                    panels.Add(new PanelInputXY
                    {
                        Handle = $"P{row}_{col}", Center = new XY(col * 4.0, row * 20.0), WidthAlongRow = 3.5, HeightAcrossRow = 7,
                        L2Number = 1, StringNumber = row * 2 + col / 10 + 1, RowIndex = row, ColIndex = col,
                    });
            // A single L2 inverter sits below the middle of the rows, so every combiner must
            // report to L2 number 1.
            var result = CombinerPlacementEngine.Place(new CombinerPlacementRequest
            {
                PanelGroups = new[] { new PanelGroupInputXY { GroupId = "G1", Panels = panels } },
                L2Inverters = new[] { new L2Snapshot(1, new XY(40, -60), "L2A") },
            });
            Assert.True(result.Success, string.Join("\n", result.Warnings));
            Assert.NotEmpty(result.Combiners);
            // Flattening every combiner's served ids must give 4 distinct ids, so each of the four
            // strings is served exactly once.
            var served = result.Combiners.SelectMany(c => c.ServedStringIds).OrderBy(i => i).ToList();
            Assert.Equal(4, served.Count);
            Assert.Equal(served.Distinct().Count(), served.Count);
            Assert.All(result.Combiners, c => Assert.Equal(1, c.ParentL2Number));
            // Each combiner's L1 number must also map to L2 number 1 in the assignment table.
            Assert.All(result.Combiners, c => Assert.Equal(1, result.L1ToL2Assignments[c.L1Number]));
        }

        // Tracker rows of unknown chord width (0) 20 ft apart stay separate physical rows.
        [Fact]
        public void TrackerRowClusterer_KeepsRowsOfUnknownWidthApart()
        {
            // Three parallel 100-long axes 20 apart with no chord width given; none may merge into
            // a neighbour.
            var rows = Enumerable.Range(0, 3).Select(i => new TrackerRowInputXY { Handle = "T" + i, AxisStart = new XY(0, i * 20.0), AxisEnd = new XY(100, i * 20.0) }).ToList();
            Assert.Equal(3, TrackerRowClusterer.ClusterPhysicalRows(rows).Count);
        }

        // ---- Grid splitters (panel-group lattices, cloud grid pieces) ----

        [Fact]
        public void LatticeSplitter_SeparatesOffsetBlocks()
        {
            // Two 4 x 3 blocks with spacings 2 and 1. The second is shifted by 30.7 and 0.45,
            // neither a whole number of spacings, so it lies off the first block's lattice.
            var cx = new List<double>(); var cy = new List<double>();
            for (int i = 0; i < 4; i++) for (int j = 0; j < 3; j++) { cx.Add(i * 2.0); cy.Add(j * 1.0); }
            for (int i = 0; i < 4; i++) for (int j = 0; j < 3; j++) { cx.Add(30.7 + i * 2.0); cy.Add(0.45 + j * 1.0); }
            // The first 12 labels belong to block one and the last 12 to block two, and each block
            // must get one label of its own.
            int[] labels = LatticeSplitter.Split(cx, cy, 0.0, 2.0, 1.0);
            Assert.Equal(2, labels.Distinct().Count());
            Assert.Single(labels.Take(12).Distinct());
            Assert.Single(labels.Skip(12).Distinct());
            // A zero in the spacing slot that held 2.0 is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => LatticeSplitter.Split(cx, cy, 0.0, 0.0, 1.0));
        }

        [Fact]
        public void GridSplitter_SplitsIntoStringableHalves()
        {
            // Four rows of ten panels, all Code 1, with Sequences 10, 9, 4, 0.
            var rows = Enumerable.Range(0, 4).Select(r => new JObject
            {
                ["Panels"] = new JArray(Enumerable.Range(0, 10).Select(c => new JObject { ["Code"] = 1, ["Id"] = $"{r}:{c}", ["Seq"] = 0 })),
            });
            string grid = new JObject { ["Dwgname"] = "t", ["Sequences"] = new JArray(10, 9, 4, 0), ["Rows"] = new JArray(rows) }.ToString();
            Assert.True(GridSplitter.SplitJson(grid, out string a, out string b));
            // The 40 panels split into two halves of 20, with the third Sequences entry going from
            // 4 to 2 and the others unchanged.
            Assert.Equal(new[] { 20, 20 }, new[] { GridSplitter.CountPanels(a), GridSplitter.CountPanels(b) });
            Assert.Equal(new[] { 10, 9, 2, 0 }, JObject.Parse(a)["Sequences"].ToObject<int[]>());
            // Null Rows makes SplitJson return false rather than throw.
            Assert.False(GridSplitter.SplitJson("{\"Rows\":null}", out _, out _));
        }

        // ---- Shading (LEAFSHADESIM scene on the CPU; ILGPU finds no GPU here) ----

        [Fact]
        public void ShadeScene_FenceShadesNearPanelsMore_OnCpu()
        {
            // At 1 m per unit the cell is 1 m, the ray cap 100 m and the fence 10 m high along the
            // x axis from -30 to 30. Panel 0 stands 3 m from the fence and panel 1 60 m away.
            var req = new ShadeSceneRequest
            {
                MetersPerUnit = 1.0, CellFeet = 3.28084, AzimuthStepDeg = 30, AltitudeStepDeg = 20, MaxRayFeet = 328.084,
                Panels = new List<double[]> { new[] { 0.0, 3.0, 1.0 }, new[] { 0.0, 60.0, 1.0 } },
                Fences = new FenceMeshRequest { HeightFeet = 32.8084, Runs = new List<FenceRunInput> { new FenceRunInput { Pts = new List<double[]> { new[] { -30.0, 0.0 }, new[] { 30.0, 0.0 } } } } },
            };
            var res = ShadeSceneBuilder.Run(req);
            // The test host has no accelerator, so the CPU engine runs and the GPU failure text is
            // recorded.
            Assert.Equal("cpu", res.Engine);
            Assert.Equal("no CUDA/OpenCL accelerator found.", res.GpuFailureReason);
            Assert.Equal(2, res.PanelCount);
            // The near panel must lose at least 5 points more than the far one, and the far one
            // stays under 0.05.
            Assert.True(res.PanelShade[0] > res.PanelShade[1] + 0.05, $"{res.PanelShade[0]} vs {res.PanelShade[1]}");
            Assert.InRange(res.PanelShade[1], 0.0, 0.05);
        }

        // ---- Design-rule checks (GUARDRAILS) ----

        [Fact]
        public void Guardrails_ColdVocOverLimit_IsCritical()
        {
            // Cold Voc = 50 x (1 + (-0.3 / 100) x (-10 - 25)) = 50 x 1.105 = 55.25 V. With 28
            // modules that is 1547 V against a 1500 V inverter, a critical result.
            var snap = new DesignSnapshot
            {
                ModuleVoc = 50, ModuleBVocPct = -0.3, DesignMinTempC = -10, PanelsInSequence = 28, ModuleIsc = 11, ModulePmax = 400,
                InverterTypes = { ['A'] = new InverterTypeConfig { TypeKey = 'A', ModelName = "INV", MaxDcVoltage = 1500, MaxAcPowerKw = 10 } },
                Strings = { new StringInfo { PanelCount = 28 } }, InverterCount = 1,
            };
            var results = new GuardrailEngine().EvaluateAll(snap);
            Assert.Equal(GuardrailSeverity.Critical, GuardrailEngine.OverallHealth(results));
            var voc = results.Single(r => r.RuleId == "NEC-690.7-VOC-COLD");
            Assert.Equal(GuardrailSeverity.Critical, voc.Severity);
            Assert.Contains("27 modules", voc.QuickFix);                           // 1500 / 55.25 V
            // Electrical findings must sort first for display.
            Assert.Equal("Electrical", GuardrailEngine.OrderForDisplay(results)[0].Category);
        }

        /// <summary>
        /// The margin cut-offs lie between 0.55 % (critical), 4.2 % (warning) and 11.6 % (pass).
        /// </summary>
        [Theory]
        [InlineData(27, GuardrailSeverity.Critical)]  // 27 x 55.25 V = 1491.75 V, 0.55 % under 1500 V
        [InlineData(26, GuardrailSeverity.Warning)]   // 1436.5 V, 4.2 % margin
        [InlineData(24, GuardrailSeverity.Pass)]      // 1326 V, 11.6 % margin
        public void ColdVocRule_GradesMargin(int modules, GuardrailSeverity severity)
        {
            var snap = new DesignSnapshot { ModuleVoc = 50, ModuleBVocPct = -0.3, DesignMinTempC = -10, PanelsInSequence = modules };
            snap.InverterTypes['A'] = new InverterTypeConfig { TypeKey = 'A', MaxDcVoltage = 1500 };
            Assert.Equal(severity, new ColdVocRule().Evaluate(snap).Single().Severity);
        }

        [Theory]
        [InlineData(11.0, 15.0, GuardrailSeverity.Pass)]    // 13.75 A <= 15 A
        [InlineData(13.0, 15.0, GuardrailSeverity.Error)]   // 16.25 A > 15 A
        [InlineData(11.0, 0.0, GuardrailSeverity.Warning)]  // optimizer rating unknown
        public void CurrentSafetyFactorRule_IscTimes125(double isc, double maxInput, GuardrailSeverity severity)
        {
            // The rule compares Isc x 1.25 with the optimizer's input rating, and a rating of 0 is
            // treated as unknown, giving a warning.
            var snap = new DesignSnapshot { ModuleIsc = isc, Optimizer = new OptimizerData { Model = "P1", MaxInputIsc = maxInput } };
            Assert.Equal(severity, new CurrentSafetyFactorRule().Evaluate(snap).Single().Severity);
        }

        // Cold Voc per optimizer input: the two modules in series on one input (2 x 55.25 V at -10 C) exceed a 100 V input.
        [Fact]
        public void OptimizerColdVocRule_AddsTheModulesOnOneInput()
        {
            // Two modules per optimizer at 55.25 V cold give 110.5 V on one input, over the 100 V
            // maximum.
            var snap = new DesignSnapshot { ModuleVoc = 50, ModuleBVocPct = -0.3, DesignMinTempC = -10,
                Optimizer = new OptimizerData { Model = "H1", ModulesPerOptimizer = 2, MaxInputVoltage = 100 } };
            var result = new OptimizerColdVocRule().Evaluate(snap).Single();
            Assert.Equal(GuardrailSeverity.Critical, result.Severity);
            Assert.StartsWith("110.5V", result.CurrentValue);
        }

        // ---- Web platform bridge (ZALLETOR): signed envelopes ----

        [Fact]
        public void BridgeVerifier_AcceptsSigned_RefusesTamperedAndStale()
        {
            // The session key is 32 bytes, 1 to 32, with session id s1 and an allowed origin that
            // every envelope copies.
            var session = BridgeSession.Create(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray(), "s1", "n1", "https://platform.example/app");
            var now = DateTimeOffset.UtcNow;
            // Make builds an envelope valid for one minute from now, bound to fingerprint fp and
            // revision r1.
            BridgeEnvelope Make(string id) => new BridgeEnvelope
            {
                ProtocolVersion = BridgeSigner.ProtocolVersion, SessionId = "s1", MessageId = id, IssuedAt = now, ExpiresAt = now.AddMinutes(1),
                Origin = session.AllowedOrigin, Verb = BridgeVerbs.FocusObjects, DrawingFingerprint = "fp", DrawingRevision = "r1",
                Payload = new JObject { ["handles"] = new JArray("1A", "2B") },
            };
            // The verifier expects drawing fingerprint fp at revision r1.
            var verifier = new BridgeVerifier(session, "fp", "r1");
            var good = Make("m1");
            BridgeSigner.Sign(good, session.SessionKey);
            // Serializing and deserializing checks that the signature survives the wire form.
            var wire = JsonConvert.DeserializeObject<BridgeEnvelope>(BridgeSigner.Serialize(good));
            Assert.Equal(BridgeVerificationStatus.Accepted, verifier.Verify(wire, now).Status);
            // The same message id a second time is reported as a duplicate, so the verifier
            // remembers ids it has accepted.
            Assert.Equal(BridgeVerificationStatus.Duplicate, verifier.Verify(wire, now).Status);

            var tampered = Make("m2");
            BridgeSigner.Sign(tampered, session.SessionKey);
            // The payload is changed after signing, so the signature no longer matches.
            tampered.Payload["handles"] = new JArray("FF");
            var t = verifier.Verify(tampered, now);
            Assert.Equal(BridgeVerificationStatus.Rejected, t.Status);
            Assert.Equal("invalid_signature", t.Reason);

            var stale = Make("m3");
            BridgeSigner.Sign(stale, session.SessionKey);
            // A verifier at revision r2 rejects an envelope signed for r1 as stale.
            Assert.Equal("stale_drawing", new BridgeVerifier(session, "fp", "r2").Verify(stale, now).Reason);
            // Two minutes later is past ExpiresAt, so the lifetime check refuses it.
            Assert.Equal("invalid_lifetime", verifier.Verify(stale, now.AddMinutes(2)).Reason);
        }
    }
}

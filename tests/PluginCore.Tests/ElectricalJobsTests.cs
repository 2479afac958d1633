/*
 * Tests four electrical tools without a drawing: reading a generated SolarEdge-style PDF into
 * strings and a module grid, MPPT balancing with swap suggestions, retry bookkeeping and
 * checkerboard detection for split grids, and the string voltage window guard. Each test builds
 * its input inline. The PDF test draws a page with PdfPig's builder, writes it to a temporary file
 * and reads it back through the converter. The grid test compares restitched responses with text
 * passed through JObjectText.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Leaf.Branch.Utilities;
using ObteVio.Guardrails.Guards;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace ObteVio.Tests
{
    public class ElectricalJobsTests
    {
        // ImportSolarEdgePDF: 2 x 4 modules, 2:1 optimizers, one red string "1.1" wired as a serpentine.
        [Fact]
        public void SolarEdgePdf_WalksLabelledStringIntoGrid()
        {
            // The page holds only rectangles, one text label and stroked lines, so the converter
            // must infer modules, optimizers and wiring from shapes, text and stroke colour.
            var b = new PdfDocumentBuilder();
            var page = b.AddPage(800, 600);
            var font = b.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
            var opt = new List<PdfPoint>();
            // Two rows of four 30 x 50 modules, 32 apart across and 52 apart down. An optimizer
            // centre is recorded on each even column at x = 131 + c * 32, mid-height, in the gap
            // between module c and module c + 1. That gives four optimizers for eight modules, in
            // the order top-left, top-right, bottom-left, bottom-right.
            for (int r = 0; r < 2; r++)
                for (int c = 0; c < 4; c++)
                {
                    page.DrawRectangle(new PdfPoint(100 + c * 32, 300 - r * 52), 30, 50, 1);
                    if (c % 2 == 0) opt.Add(new PdfPoint(131 + c * 32, 325 - r * 52));
                }
            // Each optimizer is an 8 x 8 square centred on its recorded point.
            foreach (var o in opt) page.DrawRectangle(new PdfPoint(o.X - 4, o.Y - 4), 8, 8, 1);
            // The string label sits just above the first optimizer, so the converter can tie "1.1"
            // to the red wiring that starts there.
            page.AddText("1.1", 6, new PdfPoint(opt[0].X - 3, opt[0].Y + 6), font);
            page.SetStrokeColor(255, 0, 0);
            // The red wiring runs 0 to 1 along the top row, 1 to 3 down the right side, then 3 to
            // 2 back along the bottom row. This serpentine gives the expected numbering 1 to 4
            // left to right on top and 5 to 8 right to left below.
            foreach (var (a, z) in new[] { (0, 1), (1, 3), (3, 2) }) page.DrawLine(opt[a], opt[z], 1);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, b.Build());

            using (var conv = new SolarEdgePdfConverter(path))
            {
                // The expected ratio is 2:1, which the drawing builds as four optimizers over
                // eight modules.
                Assert.Equal(("2:1", 2, 8, 0), (conv.DetectOptimizerRatio().Item1, conv.DetectOptimizerRatio().Item2, conv.DetectOptimizerRatio().Item3, conv.DetectOptimizerRatio().Item4));
                // Key 1 holds the single string drawn. The label "1.1" maps to inverter 1, input
                // 1, and the string covers all 8 modules.
                var info = conv.InverterStrings[1].Single();
                Assert.Equal((1, 1, 8), (info.InverterId, info.StringInputNumber, info.PanelSeqs.Count));
                // The red stroke (255, 0, 0) must come back as a saturated colour with red near 1.
                Assert.True(conv.InverterPdfColors[1].R > 0.9 && conv.InverterPdfColors[1].IsSaturated());
                var grid = conv.GenerateMatrixJsons("job").Single();
                Assert.Equal(new[] { 8 }, grid.Sequences);
                Assert.Equal("1 2 3 4|8 7 6 5", string.Join("|", grid.Rows.Select(row => string.Join(" ", row.Panels.Select(p => p.Seq)))));
            }
        }

        // InvBalance: parallel strings run at the shortest string's voltage; swaps that even out MPPTs are offered.
        [Fact]
        public void MpptBalance_WasteEfficiencyAndSwaps()
        {
            // Parallel strings run at the shortest length, 2, so the waste is (7 - 2) + (5 - 2) =
            // 8 panels.
            Assert.Equal(8, MpptBalanceAnalyzer.ComputeWastedPanels(new List<int> { 7, 5, 2 }));
            // Both strings run at 5 panels: 5 x 2 = 10 used of 15, which is 2/3.
            Assert.Equal(2.0 / 3, MpptBalanceAnalyzer.ComputeEfficiency(new List<int> { 5, 10 }), 9);
            Assert.Equal('b', MpptBalanceAnalyzer.GetMpptLetter("+7/3b"));
            // S builds a string cable whose panel count n is the last CableData value and whose
            // circuit name ends in the MPPT letter.
            Cable S(int n, string circuit) => new Cable(default, "H" + n + circuit, new CableData("String", circuit, "H" + n + circuit, "F", "T", "X", n.ToString()), 1);
            // MPPT a holds 10 and 12 panels and MPPT b holds 12 and 10. Each wastes 2 panels, for
            // 4 in all.
            var inv = new Inverter { mNumber = 1, mStrings = new List<Cable> { S(10, "+1/1a"), S(12, "+2/1a"), S(12, "+3/1b"), S(10, "+4/1b") } };
            var summary = MpptBalanceAnalyzer.Analyze(inv, null, null, 400, false, 0);
            Assert.Equal(4, summary.TotalWastedPanels);
            // Trading a 12 for a 10 leaves a with 10 + 10 and b with 12 + 12. Both then reach
            // efficiency 1.0, and exactly one such swap is expected.
            var swap = MpptBalanceAnalyzer.FindAutoBalanceSwaps(new List<InverterBalanceSummary> { summary }).Single();
            Assert.Equal(1.0, swap.EfficiencyAfterA);
            Assert.Equal(1.0, swap.EfficiencyAfterB);
        }

        // Solve: only grids whose pieces all answered are kept; the rest go back for retry.
        [Fact]
        public void GridSplit_RetryBookkeepingAndCheckerboard()
        {
            string ok = "{\"data\":{\"final_grid\":{},\"best_result\":{},\"total_valid_solutions\":5}}";
            // Original grid 0 was split into pieces 0 and 1, and original grid 1 is piece 2 alone.
            var mapping = new GridSplitHelper.ExtendedSplitMapping { PieceIndices = { new List<int> { 0, 1 }, new List<int> { 2 } } };
            var responses = new List<string> { ok, "{\"error\":\"x\"}", ok };
            // Piece 1 answered with an error, so original grid 0 is the one sent back.
            Assert.Equal(new[] { 0 }, GridSplitHelper.GetFailedOriginalIndices(responses, mapping.PieceIndices));
            // The failed grid restitches to an empty string. Grid 1 yields piece 2's response in
            // Newtonsoft's formatting.
            Assert.Equal(new[] { "", JObjectText(ok) }, GridSplitHelper.RestitchSuccessfulOnly(responses, mapping));
            // G turns "digits|digits" into grid JSON, one row per segment and one panel per digit,
            // with the digit as its Code.
            string G(string rows) => "{\"Rows\":[" + string.Join(",", rows.Split('|').Select(r => "{\"Panels\":[" + string.Join(",", r.Select(ch => "{\"Code\":" + ch + "}")) + "]}")) + "]}";
            // Columns 0 and 2 are filled and column 1 is empty, so two separate islands are
            // expected.
            Assert.True(GridSplitHelper.DetectCheckerboardPattern(G("101|101|101"), out int islands, out _) && islands == 2);
            // Full rows separated by an empty row are not reported as a checkerboard.
            Assert.False(GridSplitHelper.DetectCheckerboardPattern(G("111|000|111"), out _, out _));
        }

        // String voltage window: cold Voc over the inverter maximum is reported before a low hot Vmp.
        [Fact]
        public void StringCreationGuard_ColdBeforeHot()
        {
            // The first call (15 and 600 in the fourth and fifth places) fails the cold Voc check.
            // The second (4 and 1000) passes cold but is caught by the hot Vmp rule. The third
            // repeats the first inputs with the last flag true and expects no violation.
            Assert.Equal("NEC-690.7-VOC-COLD", StringCreationGuard.ValidateVoltageWindow(45, -0.3, 10, 15, 600, 150, -40, 65, false).RuleId);
            Assert.Equal(StringCreationGuard.HotVmpRuleId, StringCreationGuard.ValidateVoltageWindow(45, -0.3, 40, 4, 1000, 150, -40, 65, false).RuleId);
            Assert.Null(StringCreationGuard.ValidateVoltageWindow(45, -0.3, 40, 15, 600, 150, -40, 65, true));
        }

        /// <summary>
        /// Parses and reprints JSON so expected text matches Newtonsoft's default formatting
        /// whatever the source whitespace.
        /// </summary>
        private static string JObjectText(string json) => Newtonsoft.Json.Linq.JObject.Parse(json).ToString();
    }
}

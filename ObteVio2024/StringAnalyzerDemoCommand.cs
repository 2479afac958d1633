/*
 * Builds fixed StringingMetrics fixtures in code and renders three of them with
 * StringingPatternAnalyzer.GenerateDetailedReport and one before/after pair with
 * StringingPatternAnalyzer.CompareResults. Each text result is written to its own file in the
 * system temp directory. The fixture builders depend on nothing else, and the command only
 * supplies labels, file names and a summary message. An exception skips the remaining writes and
 * is reported to the editor when one is present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using PatternStringInfo = Leaf.Branch.Utilities.StringingPatternAnalyzer.StringInfo;
using StringingMetrics = Leaf.Branch.Utilities.StringingPatternAnalyzer.StringingMetrics;

namespace ObteVio
{
    public class StringAnalyzerDemoCommand
    {
        [CommandMethod("LEAFSTRINGANALYZERDEMO")]
        public void LeafStringAnalyzerDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;

            try
            {
                StringingMetrics f1Empty = BuildF1Empty();
                StringingMetrics f2Mixed = BuildF2Mixed();
                StringingMetrics f3Solo = BuildF3Solo();

                // WriteText puts each label into the file name, giving files such as
                // leafstringanalyzer_demo_f1_detail.txt.
                WriteText("f1_detail", StringingPatternAnalyzer.GenerateDetailedReport(f1Empty, "F1_EMPTY"));
                WriteText("f2_detail", StringingPatternAnalyzer.GenerateDetailedReport(f2Mixed, "F2_MIXED"));
                WriteText("f3_detail", StringingPatternAnalyzer.GenerateDetailedReport(f3Solo, "F3_SOLO"));

                StringingMetrics cmpBefore = BuildCompareBefore();
                StringingMetrics cmpAfter = BuildCompareAfter();
                // CompareResults receives both fixtures plus two display labels; its text goes to
                // leafstringanalyzer_demo_compare.txt.
                string compareTxt = StringingPatternAnalyzer.CompareResults(
                    cmpBefore, cmpAfter, "Before_Carving", "After_Carving");
                File.WriteAllText(Path.Combine(Path.GetTempPath(),
                    "leafstringanalyzer_demo_compare.txt"), compareTxt);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFSTRINGANALYZERDEMO: emitted 3 detail reports + 1 compare report to {Path.GetTempPath()}");
                    ed.WriteMessage("\n  F1_EMPTY zero strings / F2_MIXED 3 strings (16.7% / 30.0% exact / 44.4% problematic) / F3_SOLO single 11.1% / CMP before vs after.");
                    ed.WriteMessage("\n  Invariants: I1 header / I2 CRLF / I3 summary field order / I4 per-string header / I5 per-string row / I6 problematic conditional / I7 strict >0.3 boundary / I8 problematic header / I9 empty metrics / I10 compare header / I11 HRatio BETTER/WORSE / I12 MaxVRun BETTER/WORSE / I13 determinism / I14 trailing CRLF.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFSTRINGANALYZERDEMO error: {ex.Message}");
                }
            }
        }

        private static void WriteText(string label, string body)
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(),
                "leafstringanalyzer_demo_" + label + ".txt"), body);
        }

        /// <summary>
        /// All counts are zero and Strings is an empty, non-null list, so the analyzer sees an
        /// empty input rather than a null.
        /// </summary>
        private static StringingMetrics BuildF1Empty()
        {
            return new StringingMetrics
            {
                TotalPanels = 0,
                TotalStrings = 0,
                HorizontalMoves = 0,
                VerticalMoves = 0,
                HorizontalRatio = 0.0,
                MaxVerticalRunLength = 0,
                TotalVerticalRuns = 0,
                Strings = new List<PatternStringInfo>()
            };
        }

        /// <summary>
        /// The totals agree with the three strings: 60 panels = 3 × 20, horizontal 10 + 7 + 5 = 22,
        /// vertical 2 + 3 + 4 = 9, HorizontalRatio = 22 / (22 + 9) ≈ 0.710, and the overall
        /// MaxVerticalRunLength 2 is the largest per-string value.
        /// </summary>
        private static StringingMetrics BuildF2Mixed()
        {
            var strings = new List<PatternStringInfo>();
            strings.Add(new PatternStringInfo
            {
                StringIndex = 1,
                Length = 20,
                HorizontalMoves = 10,
                VerticalMoves = 2,
                MaxVerticalRunLength = 1
            });
            // The vertical share V/(H+V) is 2/12 ≈ 16.7 % for string 1, 3/10 = 30.0 % here and 4/9
            // ≈ 44.4 % for string 3, the three figures quoted in the editor message; this string
            // sits exactly on 0.3.
            strings.Add(new PatternStringInfo
            {
                StringIndex = 2,
                Length = 20,
                HorizontalMoves = 7,
                VerticalMoves = 3,
                MaxVerticalRunLength = 1
            });
            strings.Add(new PatternStringInfo
            {
                StringIndex = 3,
                Length = 20,
                HorizontalMoves = 5,
                VerticalMoves = 4,
                MaxVerticalRunLength = 2
            });

            return new StringingMetrics
            {
                TotalPanels = 60,
                TotalStrings = 3,
                HorizontalMoves = 22,
                VerticalMoves = 9,
                HorizontalRatio = 22.0 / 31.0,
                MaxVerticalRunLength = 2,
                TotalVerticalRuns = 6,
                Strings = strings
            };
        }

        /// <summary>
        /// One string with 8 horizontal moves and 1 vertical move gives a ratio of 8/9 ≈ 0.889 and
        /// a vertical share of 1/9 ≈ 11.1 %.
        /// </summary>
        private static StringingMetrics BuildF3Solo()
        {
            var strings = new List<PatternStringInfo>();
            strings.Add(new PatternStringInfo
            {
                StringIndex = 1,
                Length = 10,
                HorizontalMoves = 8,
                VerticalMoves = 1,
                MaxVerticalRunLength = 1
            });

            return new StringingMetrics
            {
                TotalPanels = 10,
                TotalStrings = 1,
                HorizontalMoves = 8,
                VerticalMoves = 1,
                HorizontalRatio = 8.0 / 9.0,
                MaxVerticalRunLength = 1,
                TotalVerticalRuns = 1,
                Strings = strings
            };
        }

        /// <summary>
        /// The compare fixtures leave Strings empty, so only the totals differ; before, the ratio
        /// is 40/100 = 0.4 and the longest vertical run is 8.
        /// </summary>
        private static StringingMetrics BuildCompareBefore()
        {
            return new StringingMetrics
            {
                TotalPanels = 100,
                TotalStrings = 10,
                HorizontalMoves = 40,
                VerticalMoves = 60,
                HorizontalRatio = 0.4,
                MaxVerticalRunLength = 8,
                TotalVerticalRuns = 15,
                Strings = new List<PatternStringInfo>()
            };
        }

        /// <summary>
        /// After, the ratio rises to 70/100 = 0.7 while the longest vertical run falls to 3 and the
        /// run count falls from 15 to 5.
        /// </summary>
        private static StringingMetrics BuildCompareAfter()
        {
            return new StringingMetrics
            {
                TotalPanels = 100,
                TotalStrings = 10,
                HorizontalMoves = 70,
                VerticalMoves = 30,
                HorizontalRatio = 0.7,
                MaxVerticalRunLength = 3,
                TotalVerticalRuns = 5,
                Strings = new List<PatternStringInfo>()
            };
        }
    }
}

/*
 * Builds three fixed ProjectSummary snapshots and writes each to a .csv and a .json file in the
 * temp folder, using the snapshot's own ToCsv and ToJson. The first snapshot is all-default, the
 * second is a populated 168-panel project, and the third has a null in its cable list. The command
 * method runs the builders and EmitFixture one after another, so a fixture reaches disk only if
 * every earlier one was written. When a document is open, the editor gets either a summary or the
 * error message.
 */
using System;
using Exception = System.Exception;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.PaletteHarness;

namespace ObteVio
{
    /// <summary>
    /// Demo command — LEAFPROJECTSUMMARYDEMO. Emits 3
    /// .cs2py fixtures (F1 EMPTY-project, F2 MIXED-realistic,
    /// F3 NULL LargestCableSizes entry) covering all 14 JSON keys
    /// + per-cable formatting variants. ProjectSummary is a POCO;
    /// the demo constructs the frozen snapshot via object-init
    /// syntax and dumps it via ToCsv + ToJson for both round-trip
    /// verification and the py re-impl target.
    /// </summary>
    public class ProjectSummaryDemoCommand
    {
        [CommandMethod("LEAFPROJECTSUMMARYDEMO")]
        public void LeafProjectSummaryDemoCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Editor stays null when no drawing is active; every message below checks for that, so
            // the files are still written without an editor.
            Editor ed = doc != null ? doc.Editor : null;

            // Any exception from a builder, a serializer or a file write ends the run here;
            // fixtures already written stay on disk, and f3 is skipped if f2 fails.
            try
            {
                EmitFixture("f1", BuildF1Empty());
                EmitFixture("f2", BuildF2Mixed());
                EmitFixture("f3", BuildF3Null());

                if (ed != null)
                {
                    ed.WriteMessage(
                        "\nLEAFPROJECTSUMMARYDEMO: emitted 3 fixtures " +
                        "(f1/f2/f3) .csv + .json to " + Path.GetTempPath());
                    ed.WriteMessage(
                        "\n  F1_EMPTY all-default / F2_MIXED populated 168 panels / F3_NULL probes null-cable branch.");
                    ed.WriteMessage(
                        "\n  Invariants: I1 header / I2 invariant-culture / I3 F3 precision / I4 F2 precision / I5 int format / I6 CSV ascending sort / I7 CSV cable insertion order / I8 null cable empty / I9 CRLF / I10 trailing CRLF / I11 py re-impl byte-exact / I12 JSON parses / I13 JSON 2-space indent / I14 JSON insertion order / I15 JSON null preservation.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFPROJECTSUMMARYDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes one snapshot as two sibling files named after the label, e.g. label f2 gives
        /// leafprojectsummary_demo_f2.csv and leafprojectsummary_demo_f2.json; WriteAllText
        /// replaces any earlier file of the same name.
        /// </summary>
        private static void EmitFixture(string label, ProjectSummary s)
        {
            // Path.GetTempPath is the same folder the success message reports; the other demo
            // commands read the TEMP environment variable instead.
            var dir = Path.GetTempPath();
            var csvPath  = Path.Combine(dir, "leafprojectsummary_demo_" + label + ".csv");
            var jsonPath = Path.Combine(dir, "leafprojectsummary_demo_" + label + ".json");
            File.WriteAllText(csvPath,  s.ToCsv());
            File.WriteAllText(jsonPath, s.ToJson());
        }

        /// <summary>F1_EMPTY_PROJECT — all-default ProjectSummary.</summary>
        private static ProjectSummary BuildF1Empty()
        {
            return new ProjectSummary();
        }

        /// <summary>
        /// F2_MIXED_DC_ONLY — realistic populated project of 168 panels.
        /// Includes solar_strings_by_length variety (multi-length strings),
        /// largest_cable_sizes 3 deep.
        /// </summary>
        private static ProjectSummary BuildF2Mixed()
        {
            // TotalDcKwp and DcAcRatio agree with each other: 84.672 / 66.0 = 1.2829, stored as
            // 1.283. StringsByLength is filled through the indexer of the instance the property
            // already holds, so that property must be non-null after construction. Its keys go in
            // as 16, 12, 14, not in ascending order.
            return new ProjectSummary
            {
                PanelCount = 168,
                InverterCount = 3,
                StringCount = 12,
                TotalDcKwp = 84.672,         // 168 * 504 W / 1000
                TotalAcKw = 66.0,
                DcAcRatio = 1.283,
                TotalTrunkLength = 425.75,
                TotalBranchLength = 1240.33,
                CriticalFindings = 1,
                WarningFindings = 2,
                InfoFindings = 5,
                StringsByLength =
                {
                    [16] = 3,
                    [12] = 5,
                    [14] = 4,
                },
                LargestCableSizes = new System.Collections.Generic.List<string>
                {
                    "10 AWG x8",
                    "8 AWG x3",
                    "6 AWG x1",
                },
            };
        }

        /// <summary>F3_NULL_PER_ENTRY — null entry inside LargestCableSizes (None branch in json.dumps).</summary>
        private static ProjectSummary BuildF3Null()
        {
            // Here 15.12 / 12.5 = 1.2096, stored as 1.21, and 3 strings of length 14 account for
            // all 42 panels. The null sits in the middle of LargestCableSizes, between two
            // non-null sizes.
            return new ProjectSummary
            {
                PanelCount = 42,
                InverterCount = 1,
                StringCount = 3,
                TotalDcKwp = 15.12,
                TotalAcKw = 12.5,
                DcAcRatio = 1.21,
                TotalTrunkLength = 50.0,
                TotalBranchLength = 120.0,
                CriticalFindings = 0,
                WarningFindings = 1,
                InfoFindings = 2,
                StringsByLength = { [14] = 3 },
                LargestCableSizes = new System.Collections.Generic.List<string>
                {
                    "4 AWG x2",
                    null,
                    "2 AWG x1",
                },
            };
        }
    }
}

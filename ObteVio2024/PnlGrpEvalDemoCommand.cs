/*
 * Runs PanelGroupAutoTuner.Evaluate on a fixed set of panel layouts and writes each layout, its
 * gap and the returned metrics to leafpnlgrpeval_probes.json in the TEMP folder as one indented
 * JSON array. Every probe goes through AddProbe, which turns coordinate pairs into PanelInfo
 * objects, calls Evaluate and appends an anonymous record to the shared probes list. Serialization
 * and the file write happen only after all probes have run. A report goes to the editor when a
 * document is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// PanelGroupAutoTuner.Evaluate conformance probe. Run LEAFPNLGRPEVALDEMO
    /// to write the probe inputs and Evaluate results as JSON to the TEMP
    /// folder (leafpnlgrpeval_probes.json).
    ///
    /// Every panel is fed with angle 0, column dimension 5 and row dimension 3;
    /// every probe uses a gap of 2. Fixtures: null panels, empty panels, a
    /// single panel, two close panels, two far panels, two medium-distance
    /// panels, a three-panel chain, two clusters, a row-axis reject, a
    /// column-axis reject and a four-panel star.
    /// </summary>
    public class PnlGrpEvalDemoCommand
    {
        [CommandMethod("LEAFPNLGRPEVALDEMO")]
        public void LeafPnlGrpEvalDemoCommand()
        {
            // With no active document, doc and ed are null; the probes still run and the file is
            // still written, but no message is shown.
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc != null ? doc.Editor : null;
            try
            {
                // Holds one anonymous record per probe, in call order, which is also the order of
                // the JSON array.
                var probes = new List<object>();

                // A null list reaches Evaluate unchanged and is recorded as panels: null, while
                // the empty list below is recorded as [].
                AddProbe(probes, "null_panels", null, 2.0);
                AddProbe(probes, "empty_panels", new List<double[]>(), 2.0);

                AddProbe(probes, "single_panel", new List<double[]>
                {
                    new double[] { 0, 0 }
                }, 2.0);

                AddProbe(probes, "two_close_aligned_connect", new List<double[]>
                {
                    new double[] { 0, 0 },
                    new double[] { 6, 0 }
                }, 2.0);

                AddProbe(probes, "two_far_quickreject", new List<double[]>
                {
                    new double[] { 0, 0 },
                    new double[] { 1000, 0 }
                }, 2.0);

                // Centres 10 apart on x, between the 6 of the close pair and the 1000 of the far
                // pair.
                AddProbe(probes, "two_medium_projection_rej", new List<double[]>
                {
                    new double[] { 0, 0 },
                    new double[] { 10, 0 }
                }, 2.0);

                AddProbe(probes, "three_in_line_chain", new List<double[]>
                {
                    new double[] { 0, 0 },
                    new double[] { 6, 0 },
                    new double[] { 12, 0 }
                }, 2.0);

                // Two three-panel chains with centres 6 apart, the chains themselves 1000 apart.
                AddProbe(probes, "two_clusters", new List<double[]>
                {
                    new double[] { 0, 0 },
                    new double[] { 6, 0 },
                    new double[] { 12, 0 },
                    new double[] { 1000, 0 },
                    new double[] { 1006, 0 },
                    new double[] { 1012, 0 }
                }, 2.0);

                // Same 6 spacing as the close pair but along y; col_axis_reject keeps x and widens
                // the spacing to 8.
                AddProbe(probes, "row_axis_reject", new List<double[]>
                {
                    new double[] { 0, 0 },
                    new double[] { 0, 6 }
                }, 2.0);

                AddProbe(probes, "col_axis_reject", new List<double[]>
                {
                    new double[] { 0, 0 },
                    new double[] { 8, 0 }
                }, 2.0);

                // A centre panel with neighbours 6 away on either side along x and one 4 away
                // along y.
                AddProbe(probes, "union_find_star", new List<double[]>
                {
                    new double[] { 0, 0 },
                    new double[] { 6, 0 },
                    new double[] { -6, 0 },
                    new double[] { 0, 4 }
                }, 2.0);

                // If any earlier Evaluate call throws, execution never reaches this point, so no
                // file is written and only the error message appears.
                string sJSON = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, Path.Combine throws on the null and the catch below reports
                // it.
                string sPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafpnlgrpeval_probes.json");
                File.WriteAllText(sPath, sJSON);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFPNLGRPEVALDEMO: emitted " + probes.Count + " PanelGroupAutoTuner.Evaluate probes to " + sPath);
                    ed.WriteMessage("\n  Invariants: I1 count / I2-I12 per-probe / I13 frag+oversize<=groupCount / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFPNLGRPEVALDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the Evaluate input and its JSON mirror from the same values, so the file records
        /// exactly what Evaluate received. Each array needs at least two elements: index 0 is the
        /// centre x, index 1 the centre y, and further elements are ignored. Angle, column and row
        /// dimensions are fixed at 0, 5 and 3.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, List<double[]> panels, double gap)
        {
            List<PanelGroupAutoTuner.PanelInfo> panelInfos = null;
            List<object> panelsRaw = null;
            // Both lists stay null for a null input, which keeps the null case distinct from the
            // empty one in the output.
            if (panels != null)
            {
                panelInfos = new List<PanelGroupAutoTuner.PanelInfo>();
                panelsRaw = new List<object>();
                for (int i = 0; i < panels.Count; i++)
                {
                    double cx = panels[i][0];
                    double cy = panels[i][1];
                    panelInfos.Add(new PanelGroupAutoTuner.PanelInfo
                    {
                        CenterX = cx,
                        CenterY = cy,
                        Angle = 0.0,
                        ColumnDim = 5.0,
                        RowDim = 3.0
                    });
                    panelsRaw.Add(new
                    {
                        cx = cx,
                        cy = cy,
                        angle = 0.0,
                        columnDim = 5.0,
                        rowDim = 3.0
                    });
                }
            }

            PanelGroupAutoTuner.TuneResult result = PanelGroupAutoTuner.Evaluate(panelInfos, gap);
            object resultRaw = null;
            // A null result is kept as result: null in the record.
            if (result != null)
            {
                // Copies the TuneResult metrics under camelCase keys; groupSizes is serialized as
                // whatever collection Evaluate returned.
                resultRaw = new
                {
                    maxPanelGap = result.MaxPanelGap,
                    groupCount = result.GroupCount,
                    minGroupSize = result.MinGroupSize,
                    maxGroupSize = result.MaxGroupSize,
                    avgGroupSize = result.AvgGroupSize,
                    fragmentCount = result.FragmentCount,
                    oversizedCount = result.OversizedCount,
                    score = result.Score,
                    groupSizes = result.GroupSizes
                };
            }

            probes.Add(new
            {
                name = name,
                panels = panelsRaw,
                gap = gap,
                result = resultRaw
            });
        }
    }
}

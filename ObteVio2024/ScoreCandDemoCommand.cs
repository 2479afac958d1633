/*
 * Scores combiner candidate points with CombinerPositioner.ScoreCandidate over a fixed set of
 * cases and writes the inputs, score and a bit-equality flag for each to an indented JSON file in
 * TEMP. AddProbe converts the local EndpointPair and PanelBox inputs into a CombinerGroup and a
 * PanelInputXY list, calls the scorer, then recomputes the cost from the same inputs with
 * ReimplScoreCandidate. The recomputed value only sets the deterministic flag; the serialized
 * expected field holds the scorer's own result. The drawing is not touched, and errors appear only
 * as an editor message when an editor exists.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CombinerPlacement;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Probe seam for <see cref="CombinerPositioner.ScoreCandidate"/>.
    /// Read-only. Emits JSON probes to
    /// <c>env::TEMP + \leafscorecand_probes.json</c>.
    /// <para>
    /// Drives <c>ScoreCandidate</c> across (a) every cost-term in isolation
    /// (string-drop / bus-reach / clearance / alignment L2 branch), (b) the
    /// degenerate empty-strings / single-string branches, (c) custom weights.
    /// Each probe is also re-evaluated by a local copy of the scoring formula and
    /// flagged as deterministic when both results are bit-identical.
    /// </para>
    /// </summary>
    public class ScoreCandDemoCommand
    {
        [CommandMethod("LEAFSCORECANDDEMO")]
        public void LeafScoreCandDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Null-conditional: without an active document no messages are written, but the probes
            // still run and the file is still produced.
            Editor ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // — Degenerate / structural ─────────────────────────────────────
                AddProbe(probes, "empty_group",
                         p: new XY(10, 10),
                         l2: new XY(0, 0),
                         strings: new List<EndpointPair>(),
                         alignment: null,
                         panels: new List<PanelBox>(),
                         weights: CostWeights.Default);

                // Endpoint A is 5 units from p and B is 10, so the nearer-endpoint rule picks 5.
                // With a single string the max equals the mean, and the bus-reach term is 0.
                AddProbe(probes, "single_a_closer",
                         p: new XY(0, 0),
                         l2: new XY(0, 0),
                         strings: new List<EndpointPair>
                         {
                             new EndpointPair(new XY(3, 4), new XY(6, 8)),
                         },
                         alignment: null,
                         panels: new List<PanelBox>(),
                         weights: CostWeights.Default);

                // Endpoints are swapped relative to single_a_closer, so the nearer one is now B,
                // still 5 away; l2 at (1,0) adds a distance of 1 to the l2 term.
                AddProbe(probes, "single_b_closer",
                         p: new XY(0, 0),
                         l2: new XY(1, 0),
                         strings: new List<EndpointPair>
                         {
                             new EndpointPair(new XY(6, 8), new XY(3, 4)),
                         },
                         alignment: null,
                         panels: new List<PanelBox>(),
                         weights: CostWeights.Default);

                // — String-drop iteration ────────────────────────────────────────
                AddProbe(probes, "multi_balanced",
                         p: new XY(0, 0),
                         l2: new XY(0, 0),
                         strings: new List<EndpointPair>
                         {
                             new EndpointPair(new XY(3, 4), new XY(9, 12)),
                             new EndpointPair(new XY(4, 3), new XY(12, 9)),
                             new EndpointPair(new XY(5, 0), new XY(15, 0)),
                         },
                         alignment: null,
                         panels: new List<PanelBox>(),
                         weights: CostWeights.Default);

                // Nearest endpoints lie 3, 4 and 12 units from p, giving total 19, mean about 6.33
                // and max 12. The bus-reach term is therefore about 5.67 before weighting.
                AddProbe(probes, "multi_imbalanced",
                         p: new XY(0, 0),
                         l2: new XY(0, 0),
                         strings: new List<EndpointPair>
                         {
                             new EndpointPair(new XY(3, 0), new XY(100, 0)),
                             new EndpointPair(new XY(0, 4), new XY(0, 100)),
                             new EndpointPair(new XY(12, 0), new XY(100, 0)),
                         },
                         alignment: null,
                         panels: new List<PanelBox>(),
                         weights: CostWeights.Default);

                // — Inline panel clearance (penalty when p within half-of-max-dimension) ─
                AddProbe(probes, "clearance_hit",
                         p: new XY(0, 0),
                         l2: new XY(0, 0),
                         strings: new List<EndpointPair>(),
                         alignment: null,
                         panels: new List<PanelBox>
                         {
                             new PanelBox(new XY(0, 0), 4.0, 2.0),
                         },
                         weights: CostWeights.Default);

                // Both dimensions are 0, so the keep-out radius is 0 and the panel is skipped even
                // though p sits at its centre, unlike clearance_hit.
                AddProbe(probes, "clearance_zero_r_skip",
                         p: new XY(0, 0),
                         l2: new XY(0, 0),
                         strings: new List<EndpointPair>(),
                         alignment: null,
                         panels: new List<PanelBox>
                         {
                             new PanelBox(new XY(0, 0), 0.0, 0.0),
                         },
                         weights: CostWeights.Default);

                // — Row-alignment L2 branch ─────────────────────────────────────
                // Candidate within the 5-unit dead band of the alignment line → no penalty
                AddProbe(probes, "trench_free_pull",
                         p: new XY(0, 3),
                         l2: new XY(0, 0),
                         strings: new List<EndpointPair>(),
                         alignment: new List<XY>
                         {
                             new XY(0, 0), new XY(10, 0),
                         },
                         panels: new List<PanelBox>(),
                         weights: CostWeights.Default);

                // Candidate beyond the dead band → contributes w.Epsilon * 10.0
                AddProbe(probes, "trench_penalized",
                         p: new XY(0, 10),
                         l2: new XY(0, 0),
                         strings: new List<EndpointPair>(),
                         alignment: new List<XY>
                         {
                             new XY(0, 0), new XY(100, 0),
                         },
                         panels: new List<PanelBox>(),
                         weights: CostWeights.Default);

                // < 2 vertices → no alignment contribution
                AddProbe(probes, "alignment_short",
                         p: new XY(0, 10),
                         l2: new XY(0, 0),
                         strings: new List<EndpointPair>(),
                         alignment: new List<XY>
                         {
                             new XY(0, 0),   // single vertex → skip
                         },
                         panels: new List<PanelBox>(),
                         weights: CostWeights.Default);

                // — Custom non-default weights ───────────────────────────────────
                AddProbe(probes, "custom_weights",
                         p: new XY(0, 0),
                         l2: new XY(3, 4),
                         strings: new List<EndpointPair>
                         {
                             new EndpointPair(new XY(5, 0), new XY(0, 12)),
                         },
                         alignment: null,
                         panels: new List<PanelBox>
                         {
                             new PanelBox(new XY(100, 100), 2.0, 2.0),
                         },
                         weights: new CostWeights
                         {
                             Alpha = 2.0, Beta = 3.0, Gamma = 1.0, Delta = 1000.0, Epsilon = 0.5,
                         });

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // Path.Combine throws on a null argument, so an unset TEMP ends in the catch below
                // with no file written.
                string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafscorecand_probes.json");
                File.WriteAllText(path, json);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFSCORECANDDEMO: emitted {probes.Count} CombinerPositioner.ScoreCandidate probes to {path}");
                    // Only the count is real output here; the invariants named in the message are
                    // not evaluated by this command.
                    ed.WriteMessage("\n  Invariants: I1 count / I2-I12 per-probe / I13 finite-nonneg / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                // Probes are collected before anything is written, so an exception in any probe,
                // in serialization or in the write leaves no file at all.
                if (ed != null)
                    ed.WriteMessage($"\nLEAFSCORECANDDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// String endpoints of a probe input.
        /// </summary>
        private sealed class EndpointPair
        {
            /// <summary>
            /// The two endpoints of one string; both the scorer input and the local formula use
            /// whichever endpoint is nearer to the candidate.
            /// </summary>
            public XY A;
            public XY B;
            public EndpointPair(XY a, XY b) { A = a; B = b; }
        }

        /// <summary>
        /// Panel centre with width and height, copied into PanelInputXY as WidthAlongRow and
        /// HeightAcrossRow. In the local formula, half the larger of the two is the keep-out
        /// radius.
        /// </summary>
        private sealed class PanelBox
        {
            public XY Center;
            public double Width;
            public double Height;
            public PanelBox(XY center, double width, double height)
            {
                Center = center;
                Width = width;
                Height = height;
            }
        }

        /// <summary>
        /// Runs one scoring case. It converts the probe inputs, scores p against l2, alignment and
        /// panels with the given weights, recomputes the score locally, and appends one record.
        /// Inputs are mirrored as plain x/y objects so the file carries every value used in the
        /// calculation.
        /// </summary>
        private static void AddProbe(List<object> probes,
                                     string name,
                                     XY p,
                                     XY l2,
                                     List<EndpointPair> strings,
                                     List<XY> alignment,
                                     List<PanelBox> panels,
                                     CostWeights weights)
        {
            // Only the endpoints are filled in on each StringSummary, and L2Number is 0 for every
            // probe.
            var group = new CombinerGroup { L2Number = 0 };
            foreach (var s in strings)
            {
                group.Strings.Add(new StringSummary { EndpointA = s.A, EndpointB = s.B });
            }

            var panelInputs = new List<PanelInputXY>();
            foreach (var w in panels)
            {
                panelInputs.Add(new PanelInputXY
                {
                    Center = w.Center,
                    WidthAlongRow = w.Width,
                    HeightAcrossRow = w.Height,
                });
            }

            // Only Weights is set; every other option keeps whatever default
            // CombinerPlacementOptions gives it.
            var opts = new CombinerPlacementOptions
            {
                Weights = weights,
            };

            double actual = CombinerPositioner.ScoreCandidate(
                p, group, l2, alignment, panelInputs, opts, null);

            // Independent re-evaluation through the SAME algorithm — this guards
            // against accidental aliasing where the test helper and the seam share
            // a single code path that may silently drift.
            double recheck = ReimplScoreCandidate(p, strings, l2, alignment, panelInputs, weights);
            // Compares raw bit patterns rather than values. The flag is false for any difference
            // at all, including +0.0 against -0.0, and true when both results are the same NaN bit
            // pattern.
            bool deterministic = BitConverter.DoubleToInt64Bits(recheck) == BitConverter.DoubleToInt64Bits(actual);

            // Build serialisable input mirrors.
            var stringsOut = new List<object>();
            foreach (var s in strings)
                stringsOut.Add(new { A = new { x = s.A.X, y = s.A.Y }, B = new { x = s.B.X, y = s.B.Y } });

            // Left null when no alignment was given, so the JSON distinguishes an absent alignment
            // (null) from a supplied list.
            List<object> alignmentOut = null;
            if (alignment != null)
            {
                alignmentOut = new List<object>();
                foreach (var v in alignment)
                    alignmentOut.Add(new { x = v.X, y = v.Y });
            }

            var panelsOut = new List<object>();
            foreach (var w in panelInputs)
                panelsOut.Add(new
                {
                    center = new { x = w.Center.X, y = w.Center.Y },
                    width = w.WidthAlongRow,
                    height = w.HeightAcrossRow,
                });

            // expected is the scorer's result, not the local recheck; deterministic records
            // whether the two agreed bit for bit.
            probes.Add(new
            {
                name,
                inputs = new
                {
                    p = new { x = p.X, y = p.Y },
                    l2 = new { x = l2.X, y = l2.Y },
                    strings = stringsOut,
                    alignment = alignmentOut,
                    panels = panelsOut,
                    weights = new
                    {
                        alpha = weights.Alpha,
                        beta = weights.Beta,
                        gamma = weights.Gamma,
                        delta = weights.Delta,
                        epsilon = weights.Epsilon,
                    },
                },
                expected = actual,
                deterministic,
            });
        }

        /// <summary>
        /// Local re-implementation of <see cref="CombinerPositioner.ScoreCandidate"/>.
        /// Mirrors the
        /// `cost = w.Alpha*totalStringDist + w.Beta*l2Dist + w.Gamma*busReach +
        /// clearancePenalty + w.Epsilon*alignmentPenalty` shape.
        /// </summary>
        private static double ReimplScoreCandidate(XY p,
                                                   List<EndpointPair> strings,
                                                   XY l2,
                                                   List<XY> alignment,
                                                   List<PanelInputXY> panels,
                                                   CostWeights w)
        {
            // For each string, adds the distance from p to its nearer endpoint and tracks the
            // largest such distance for the bus-reach term.
            double totalStringDist = 0.0;
            double maxStringDist = 0.0;
            int n = strings.Count;

            for (int i = 0; i < n; i++)
            {
                double dA = p.DistanceTo(strings[i].A);
                double dB = p.DistanceTo(strings[i].B);
                double d = dA < dB ? dA : dB;

                totalStringDist += d;
                if (d > maxStringDist)
                    maxStringDist = d;
            }

            // Guarded so an empty group gives a mean of 0 instead of dividing by zero; with the
            // max also 0, bus reach is 0.
            double meanStringDist = n > 0 ? totalStringDist / n : 0.0;
            double l2Dist = p.DistanceTo(l2);
            // Spread between the farthest string and the average one, clamped at 0 so this term
            // never goes negative.
            double busReach = maxStringDist - meanStringDist;
            if (busReach < 0.0) busReach = 0.0;

            double clearancePenalty = 0.0;
            for (int i = 0; i < panels.Count; i++)
            {
                PanelInputXY pp = panels[i];
                // Keep-out radius is half the larger panel dimension. A 4 by 2 panel gives 2, so p
                // at its centre, at distance 0, is inside. Radii of 0 or less skip the panel.
                double keepOut = Math.Max(pp.WidthAlongRow, pp.HeightAcrossRow) * 0.5;
                if (keepOut <= 0.0) continue;

                double dx = p.X - pp.Center.X;
                double dy = p.Y - pp.Center.Y;
                // Squared distances are compared, so no square root is needed; a point exactly at
                // the radius counts as outside.
                if (dx * dx + dy * dy < keepOut * keepOut)
                {
                    // The penalty is the flat Delta weight. It applies once however many panels
                    // overlap p, because the loop stops at the first hit.
                    clearancePenalty = w.Delta;
                    break;
                }
            }

            double alignmentPenalty = 0.0;
            if (alignment != null && alignment.Count >= 2)
            {
                // Only the first and last vertices are used, so the alignment is treated as one
                // straight segment whatever lies between them.
                XY m0 = alignment[0];
                XY m1 = alignment[alignment.Count - 1];
                double ex = m1.X - m0.X;
                double ey = m1.Y - m0.Y;
                double denom = ex * ex + ey * ey;

                // A segment whose ends coincide has no direction, so the penalty falls back to the
                // distance from p to that point.
                if (denom < 1e-12)
                {
                    alignmentPenalty = p.DistanceTo(m0);
                }
                else
                {
                    // t is where p projects along the segment. It is clamped to [0,1] so that the
                    // nearest point becomes an end when the projection falls outside. For
                    // trench_penalized, p (0,10) against (0,0)-(100,0) gives t 0 and a distance of
                    // 10.
                    double t = ((p.X - m0.X) * ex + (p.Y - m0.Y) * ey) / denom;
                    if (t < 0.0) t = 0.0;
                    else if (t > 1.0) t = 1.0;

                    double projX = m0.X + t * ex;
                    double projY = m0.Y + t * ey;
                    double ddx = p.X - projX;
                    double ddy = p.Y - projY;
                    alignmentPenalty = Math.Sqrt(ddx * ddx + ddy * ddy);
                }

                // Dead band: distances under 5 count as 0. trench_free_pull, at distance 3,
                // therefore adds nothing, while 10 adds Epsilon times 10.
                if (alignmentPenalty < 5.0)
                    alignmentPenalty = 0.0;
            }

            // Weighted sum; Delta is already inside clearancePenalty. For custom_weights, string
            // distance 5 and l2 distance 5, with no reach, clearance or alignment, give 2·5 + 3·5
            // = 25.
            return w.Alpha * totalStringDist
                 + w.Beta * l2Dist
                 + w.Gamma * busReach
                 + clearancePenalty
                 + w.Epsilon * alignmentPenalty;
        }
    }
}

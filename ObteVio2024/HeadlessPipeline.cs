using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    /// <summary>
    /// Headless pipeline over pre-existing panel groups, with no WPF, no
    /// database and no blocks. It snapshots the input groups, runs
    /// OptimalPlanSolver, builds a MatrixJson per group and, when a bearer
    /// token is given, sends each matrix to the cloud stringer and parses
    /// data.best_result.info.visited_path.
    /// </summary>
    public static class HeadlessPipeline
    {
        // ════════════════════════════════════════════════════════════
        //  Matrix build
        // ════════════════════════════════════════════════════════════

        /// <summary>
        /// Build a MatrixJson from a SimGroup's current panels. Each panel is
        /// placed by rounding its offset from the minimum X/Y by the panel
        /// pitch; columns run along the longer dimension of the group.
        /// Occupied cells get code 1 and the panel handle, empty cells code 0
        /// and an empty Id.
        /// </summary>
        public static MatrixJson BuildMatrix(AutoFillSimulator.SimGroup sg,
                                             int panelsPerString,
                                             double panelWidth,
                                             double panelHeight,
                                             string installationDesign = "Roof",
                                             string dwgName = "HeadlessPipeline")
        {
            // Mutating sg.CurrentPanels after this call does not change the returned matrix,
            // because cell values are copied into new PanelJson objects.
            var panels = sg.CurrentPanels;
            var matrix = new MatrixJson
            {
                Dwgname = dwgName,
            };
            // An empty group yields a matrix with no rows, Modify [0,0] and no sequences. This
            // guards the Min/Max calls below, which throw on an empty sequence.
            if (panels == null || panels.Count == 0)
            {
                matrix.Modify = new List<int> { 0, 0 };
                matrix.Sequences = new List<int>();
                return matrix;
            }

            // Determine orientation by group dimension.
            double minX = panels.Min(p => p.X);
            double minY = panels.Min(p => p.Y);
            double maxX = panels.Max(p => p.X);
            double maxY = panels.Max(p => p.Y);
            double widthX = maxX - minX;
            double widthY = maxY - minY;
            // A square or single-panel group counts as X-major because of the >=.
            bool colIsX = widthX >= widthY;

            // A non-positive or near-zero pitch falls back to 1.0 to avoid dividing by zero. A bad
            // height falls back to the width, so square cells are assumed.
            double pw = panelWidth > 1e-6 ? panelWidth : 1.0;
            double ph = panelHeight > 1e-6 ? panelHeight : pw;

            // Build cell map: (GridRow, GridCol) -> SimPanel
            var cellMap = new Dictionary<(int, int), AutoFillSimulator.SimPanel>();
            foreach (var p in panels)
            {
                int gridRow, gridCol;
                if (colIsX)
                {
                    // Example: with pw 40, a panel 81 units right of minX lands in column
                    // round(2.025) = 2. Offsets of half a pitch or more round into the next cell.
                    gridCol = (int)Math.Round((p.X - minX) / pw);
                    gridRow = (int)Math.Round((p.Y - minY) / ph);
                }
                else
                {
                    // In the Y-major case the axes swap, so columns follow Y and rows follow X.
                    // Row 0 is always the minimum coordinate.
                    gridCol = (int)Math.Round((p.Y - minY) / ph);
                    gridRow = (int)Math.Round((p.X - minX) / pw);
                }
                // If two panels round to the same cell, the first in list order wins and the rest
                // are dropped from the matrix. In that case count can be lower than the group's
                // panel count.
                if (!cellMap.ContainsKey((gridRow, gridCol))) cellMap[(gridRow, gridCol)] = p;
            }

            // Every row has the same length, numCols, so the grid is rectangular and unoccupied
            // positions are padded with code-0 cells.
            int numRows = cellMap.Keys.Max(k => k.Item1) + 1;
            int numCols = cellMap.Keys.Max(k => k.Item2) + 1;

            int count = 0;
            for (int r = 0; r < numRows; r++)
            {
                var rowJson = new PanelRowJson();
                for (int c = 0; c < numCols; c++)
                {
                    var cell = new PanelJson();
                    if (cellMap.TryGetValue((r, c), out var p))
                    {
                        cell.Code = 1;
                        cell.Id = p.Handle;
                        cell.X = p.X;
                        cell.Y = p.Y;
                        cell.Angle = p.Angle;
                        count++;
                    }
                    else
                    {
                        cell.Code = 0;
                        cell.Id = "";
                    }
                    rowJson.Panels.Add(cell);
                }
                matrix.Rows.Add(rowJson);
            }

            // Modify: modules to add to complete the last string and the
            // remainder that would have to be removed instead.
            int remain = count % panelsPerString;
            // Example: 23 panels at 10 per string gives remain 3 and add 7. When count divides
            // evenly, both values are 0.
            int add = remain == 0 ? 0 : panelsPerString - remain;
            matrix.Modify = new List<int>
                {
                    add,    // AddModulesForTransparentSpace
                    remain, // ModulesMustRemove
                };

            // Left empty here. RunAsync fills it from StringComboFunc.
            matrix.Sequences = new List<int>();

            return matrix;
        }

        // ════════════════════════════════════════════════════════════
        //  Run the full pipeline across all input SimGroups + Solver
        // ════════════════════════════════════════════════════════════

        /// <summary>
        /// Snapshots the input groups, runs OptimalPlanSolver on them and builds
        /// one GroupResult per group. Returns both the pre-snapshot and the
        /// post-groups. The cloud is called only when bearerToken is set.
        /// </summary>
        public static async Task<RunResult> RunAsync(List<AutoFillSimulator.SimGroup> preGroupsIn,
                                                     int panelsPerString,
                                                     double panelWidth,
                                                     double panelHeight,
                                                     string bearerToken = null,
                                                     string installationDesign = "Roof",
                                                     string dwgName = "HeadlessPipeline")
        {
            // Snapshot the caller's input: current panels are reset to clones
            // of the original panels.
            var preSnapshot = preGroupsIn.Select(g => new AutoFillSimulator.SimGroup
            {
                Handle = g.Handle,
                Name = g.Name,
                Row = g.Row,
                CentroidX = g.CentroidX,
                CentroidY = g.CentroidY,
                OriginalPanels = g.OriginalPanels.Select(CloneSimPanel).ToList(),
                CurrentPanels = g.OriginalPanels.Select(CloneSimPanel).ToList(),
                GridRows = g.GridRows,
                GridCols = g.GridCols,
                ElectricalZoneName = g.ElectricalZoneName,
                ElevationZoneName = g.ElevationZoneName,
            }).ToList();

            // ── The input groups are used as the post groups ──
            var postGroups = preGroupsIn;

            // ── OptimalPlanSolver ──
            AutoFillSimulator.SimPlan plan = OptimalPlanSolver.RunSolver(postGroups, panelsPerString);

            // ── Per-group results (pre vs post + matrix) ──
            var results = new List<GroupResult>();
            // One client is shared by every group in the run.
            var client = new CloudStringerClient();
            foreach (var g in postGroups)
            {
                var r = new GroupResult
                {
                    Handle = g.Handle,
                    Name = g.Name,
                    PreCount = preSnapshot.First(p => p.Handle == g.Handle).CurrentPanels.Count,
                    PostCount = g.CurrentCount,
                };

                // Groups the solver emptied are still reported, but with no matrix and no cloud
                // call.
                if (g.CurrentCount == 0) { results.Add(r); continue; }

                try
                {
                    r.PostMatrix = BuildMatrix(g, panelsPerString, panelWidth, panelHeight,
                                               installationDesign, dwgName);
                    // Only the first two entries of the first two combos are read, so
                    // StringComboFunc must return at least a 2x2 shape or the catch records a
                    // matrix-build error.
                    var combo = ZoneDesignContract.StringComboFunc(panelsPerString, g.CurrentCount);
                    r.PostMatrix.Sequences = new List<int>
                    {
                        combo[0][0], combo[0][1],
                        combo[1][0], combo[1][1],
                    };
                }
                catch (Exception ex)
                {
                    r.CloudError = "matrix-build: " + ex.Message;
                    results.Add(r);
                    // A group that failed to build is never sent to the cloud.
                    continue;
                }

                // ── Cloud call with GridSplitter ──
                if (!string.IsNullOrEmpty(bearerToken))
                {
                    try
                    {
                        // Groups are sent one after another. Any cloud failure is stored on the
                        // group rather than aborting the whole run.
                        await SolveGroupWithGridSplitter(r, client, bearerToken).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // This assignment replaces any per-piece errors already appended to
                        // CloudError.
                        r.CloudError = ex.Message;
                    }
                }

                results.Add(r);
            }

            return new RunResult
            {
                PreGroups = preSnapshot,
                PostGroups = postGroups,
                Plan = plan,
                Groups = results,
            };
        }

        /// <summary>
        /// Solve one group in the cloud through the GridSplitHelper flow.
        /// 1. Serialize the matrix into a single piece.
        /// 2. PrepareForApiWithDepth splits it into the pieces to send.
        /// 3. Solve each piece; a failed piece leaves an empty slot.
        /// 4. RestitchResponses rebinds the piece outputs into one response.
        /// 5. Parse the first restitched response into the result.
        /// </summary>
        private static async Task SolveGroupWithGridSplitter(GroupResult r,
                                                             CloudStringerClient client,
                                                             string bearerToken)
        {
            string matrixJson = JsonConvert.SerializeObject(r.PostMatrix);
            var pieces = new List<string> { matrixJson };

            GridSplitHelper.ExtendedSplitMapping mapping;
            // The single matrix goes in and may come back as several pieces. The mapping records
            // how to recombine them for RestitchResponses.
            List<string> splitPieces = GridSplitHelper.PrepareForApiWithDepth(pieces, out mapping, 10, -1);

            // Solve each piece serially.
            var responses = new string[splitPieces.Count];
            for (int i = 0; i < splitPieces.Count; i++)
            {
                try
                {
                    responses[i] = await client.StringGroupAsync(splitPieces[i], bearerToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The empty string keeps responses index-aligned with splitPieces so
                    // restitching can still place the other pieces.
                    responses[i] = ""; // empty slot
                    // Errors accumulate in order, for example "piece_0: timeout; piece_2: ...".
                    r.CloudError += $"piece_{i}: {ex.Message}; ";
                }
            }

            var restitched = GridSplitHelper.RestitchResponses(new List<string>(responses), mapping);

            // Only the first restitched response is used. If it is empty or missing, CloudResponse
            // and VisitedPath stay null.
            if (restitched.Count > 0 && !string.IsNullOrEmpty(restitched[0]))
            {
                r.CloudResponse = restitched[0];
                ParseCloudResponse(r);

                // Fallback: if the cloud's visited_path was empty, rebuild it
                // from data.final_grid by walking the placed cells in Seq order.
                if (r.VisitedPath == null || r.VisitedPath.Count == 0) {
                    // The fallback also runs when visited_path was present but empty.
                    if (r.PostMatrix != null) ReconstructVisitedPathFromFinalGrid(r);
                }
            }
        }

        /// <summary>
        /// Walk data.final_grid of the cloud response in Seq order to produce
        /// the visited path. Used when the response carried no visited_path.
        /// </summary>
        private static void ReconstructVisitedPathFromFinalGrid(GroupResult r)
        {
            if (string.IsNullOrEmpty(r.CloudResponse)) return;
            JObject root;
            // An unparsable response is ignored silently here, because ParseCloudResponse has
            // already flagged it.
            try { root = JObject.Parse(r.CloudResponse); }
            catch { return; }
            var fg = root.SelectToken("data.final_grid") as JObject;
            if (fg == null) return;
            var rows = fg["Rows"] as JArray;
            if (rows == null) return;

            // Collect every placed cell with its seq, then sort by seq.
            var flat = new List<(int seq, int r, int c, string handle)>();
            for (int ri = 0; ri < rows.Count; ri++)
            {
                var panels = rows[ri]["Panels"] as JArray;
                if (panels == null) continue;
                for (int ci = 0; ci < panels.Count; ci++)
                {
                    var cell = panels[ci] as JObject;
                    if (cell == null) continue;
                    int code = cell["Code"]?.Value<int>() ?? 0;
                    int seq = cell["Seq"]?.Value<int>() ?? 0;
                    // Cells with seq 0 or a missing Seq are treated as unplaced and skipped.
                    if (code == 1 && seq > 0)
                    {
                        string handle = cell["Id"]?.Value<string>();
                        flat.Add((seq, ri, ci, handle));
                    }
                }
            }
            if (flat.Count == 0) return;
            // List.Sort is unstable, so cells sharing a seq value may come out in any order.
            flat.Sort((a, b) => a.seq.CompareTo(b.seq));
            r.VisitedPath = flat.Select(sp => new VisitedCell
            {
                Row = sp.r,
                Col = sp.c,
                Handle = sp.handle,
            }).ToList();
        }

        /// <summary>
        /// Walk the cloud JSON: data.best_result.info.visited_path ([row,col]
        /// arrays) — and resolve each cell back to the originating handle by
        /// looking at PostMatrix.Rows[row].Panels[col].
        /// </summary>
        public static void ParseCloudResponse(GroupResult r)
        {
            if (string.IsNullOrEmpty(r.CloudResponse)) return;
            JObject root;
            try { root = JObject.Parse(r.CloudResponse); }
            catch { r.CloudError += "; parse-failed"; return; }

            var info = root.SelectToken("data.best_result.info") as JObject;
            if (info == null) return;

            var seqLen = info["sequence_length"] as JArray;
            if (seqLen != null)
            {
                // Each entry must be an integer token, otherwise Value<int> throws out of this
                // method.
                r.StringLengths = seqLen.Select(t => t.Value<int>()).ToList();
            }

            var visited = info["visited_path"] as JArray;
            if (visited == null) return;

            // Set even when the array is empty. The caller checks Count to trigger the final_grid
            // fallback.
            r.VisitedPath = new List<VisitedCell>();
            foreach (var cell in visited)
            {
                // Malformed entries are skipped rather than recorded.
                if (!(cell is JArray pair) || pair.Count < 2) continue;
                int rowIdx = pair[0].Value<int>();
                int colIdx = pair[1].Value<int>();
                string handle = null;
                if (r.PostMatrix?.Rows != null &&
                    rowIdx >= 0 && rowIdx < r.PostMatrix.Rows.Count &&
                    colIdx >= 0 && colIdx < r.PostMatrix.Rows[rowIdx].Panels.Count)
                {
                    var p = r.PostMatrix.Rows[rowIdx].Panels[colIdx];
                    // Out-of-range or empty cells keep a null Handle but remain in the path, so
                    // path positions line up with the cloud's order.
                    if (p.Code == 1) handle = p.Id;
                }
                r.VisitedPath.Add(new VisitedCell
                {
                    Row = rowIdx,
                    Col = colIdx,
                    Handle = handle,
                });
            }
        }

        // ════════════════════════════════════════════════════════════
        //  Types
        // ════════════════════════════════════════════════════════════

        public sealed class VisitedCell
        {
            public int Row;
            public int Col;
            public string Handle;
        }

        public sealed class GroupResult
        {
            public string Handle;
            public string Name;
            public int PreCount;
            public int PostCount;
            public MatrixJson PostMatrix;
            public string CloudResponse;        // raw JSON (may be null)
            public string CloudError;           // null when no error
            public List<VisitedCell> VisitedPath;   // null when no cloud response
            /// <summary>sequence_length array from data.best_result.info — one entry per string.</summary>
            public List<int> StringLengths;
            /// <summary>Convenience accessor: number of strings in this group's stringing.</summary>
            public int NumStrings => StringLengths?.Count ?? 0;
        }

        public sealed class RunResult
        {
            public List<AutoFillSimulator.SimGroup> PreGroups;
            public List<AutoFillSimulator.SimGroup> PostGroups;
            public AutoFillSimulator.SimPlan Plan;
            public List<GroupResult> Groups;
        }

        // ════════════════════════════════════════════════════════════

        private static AutoFillSimulator.SimPanel CloneSimPanel(AutoFillSimulator.SimPanel src)
        {
            // The handle and coordinates go through the constructor and the grid and angle fields
            // are copied. Any other SimPanel state takes constructor defaults.
            return new AutoFillSimulator.SimPanel(src.Handle, src.X, src.Y)
            {
                GridRow = src.GridRow,
                GridCol = src.GridCol,
                Angle   = src.Angle,
            };
        }
    }

}
